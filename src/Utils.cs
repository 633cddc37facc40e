using System;
using System.Globalization;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace NetAppUtils;

public static class Utils
{
    // logs to the file named by the Debug setting, or nowhere
    public static Logger CreateLogger(Lordalix.Config.Config config)
    {
        var logging = new LoggingConfiguration();
        string path = config["Debug"] as string;
        if (path != null)
            logging.AddRuleForAllLevels(new FileTarget("debug") { FileName = path });
        LogManager.Configuration = logging;
        return LogManager.GetLogger("NicSensor");
    }

    // a value read from the server; a failure names it
    public static T Convert<T>(string value, string name)
    {
        try
        {
            return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            throw new FormatException(string.Format("{0}: cannot convert '{1}' to {2}", name, value, typeof(T).Name), ex);
        }
    }
}
