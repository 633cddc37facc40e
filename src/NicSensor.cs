/*
 * Implements a command-line network interface sensor. It registers the expected settings, parses
 * the arguments and reads them back, then opens a NetAppServer connection. Over that connection it
 * queries the system version, the API version and the counters of one NIC chosen by its UUID. It
 * turns five counters into channels of a Prtg result, uses the link state as the result text and
 * prints the result to the console. Every failure path also prints a Prtg result flagged as an
 * error rather than letting the exception escape, so the caller always gets a result to read.
 */
using System;
using System.Collections.Generic;
using NetAppOntapAPI;
using System.Diagnostics;
using Lordalix.Xml;
using NetAppUtils;
using NetApp.Manage;

namespace Lordalix
{
    class NicSensor
    {
        /// <summary>
        /// Runs the whole sensor in one pass. A parse failure returns early, a successful query
        /// prints one result, and each handled exception prints one error result.
        /// </summary>
        static void Main(string[] args)
        {
            Prtg Result;

            //
            // Set up configuration manager
            //

            var config = Lordalix.Config.Config.Instance;

            // string identifiers, description, mandatory
            config.Items.Add(new Lordalix.Config.ConfigItem("Host", "host", "The host address of the server", true));
            config.Items.Add(new Lordalix.Config.ConfigItem("User", "user", "The user to login", true));
            config.Items.Add(new Lordalix.Config.ConfigItem("Password", "password", "The password for login", true));
            // Defaults to 443 and is bounded to the valid TCP port range of 1 to 65535.
            config.Items.Add(new Lordalix.Config.ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535 });
            // Held as an integer with a default of 1 and converted to a boolean at the HTTPS
            // lookup further down.
            config.Items.Add(new Lordalix.Config.ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            config.Items.Add(new Lordalix.Config.ConfigItem("SensorID", "sensorid", "The ID of the sensor", true));
            config.Items.Add(new Lordalix.Config.ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));
            config.Items.Add(new Lordalix.Config.ConfigItem("UUID", "uuid", "Nic UUID", true));
            config.Items.Add(new Lordalix.Config.ConfigItem("Debug", "debug", "Path to debug log", false));
            config.Items.Add(new Lordalix.Config.ConfigItem("Cache", "cache", "Path to cache directory", false));


            // parse global variables for operational parameters
            string info;
            // On failure, info carries the parse message. It is printed as an error result before
            // any logger or connection exists.
            if (!config.parseArguments(args, out info))
            {
                // parse error
                Result = new Prtg(info, true);
                Console.WriteLine(Result);
                return;
            }

            // get our configuration parameters

            string host = config["Host"] as string;
            string user = config["User"] as string;
            string password = config["Password"] as string;
            // These lookups and casts run before the try block, so the catch handlers below do not
            // cover them.
            int port = (int)config["port"];
            string sensorId = config["sensorid"] as string;
            int timeout = (int)config["Timeout"];

            // initialise our logger
            var logger = Utils.CreateLogger(config);

            // Convert.ToBoolean maps 0 to false and any other integer to true, so the default of 1
            // selects HTTPS.
            bool https = Convert.ToBoolean(config["https"]);
            
            // read sensor-specific parameters
            string uuid = config["UUID"] as string;

            // The handlers run from most to least specific. The final Exception handler must stay
            // last, or it would catch the NetApp exceptions before their own handlers.
            try
            {
                // Create and initialize the NetAppServer object.
                NetAppServer server = new NetAppServer(host, port, user, password, https, timeout, ref logger);
                // The logger is passed by reference into the server constructor, and the same
                // logger is used for the debug output here.
                logger.Debug(string.Format("Server: {0}", server.Info()));

                // Get the version
                Dictionary<string, string> version;
                // Reading a key missing from a returned dictionary throws KeyNotFoundException.
                // The general handler catches it and reports "Error".
                version = server.getVersion();

                int gen = Utils.Convert<int>(version["generation"], "gen");
                int major = Utils.Convert<int>(version["major"], "major");
                int minor = Utils.Convert<int>(version["minor"], "minor");
                
                // get API version
                Dictionary<string, string> apiversion;
                apiversion = server.getAPIVersion();
                
                // The API version is only logged at debug level. None of the counter queries below
                // read it.
                int ontapiMajor = Utils.Convert<int>(apiversion["major-version"], "api_major");
                int ontapiMinor = Utils.Convert<int>(apiversion["minor-version"], "api_minor");
                logger.Debug(string.Format("Ontapi: {0}.{1}",ontapiMajor, ontapiMinor));
                
                // get NIC counters
                Dictionary<string, string> nic;
                // The counters are keyed by name, and each channel below reads one key from this
                // dictionary.
                nic = server.getNicCounter(uuid);

                // no errors

                Result = new Prtg("OK");

                // received bytes
                
                ulong rx_bytes = Utils.Convert<ulong>(nic["rx_bytes"],"rx_bytes"); // bytes received
                // The raw counter goes into the channel unchanged. Setting Mode to Difference is
                // left to the result consumer rather than computing a delta here.
                Result.Results.Add(new Lordalix.Xml.Result("Bytes received", rx_bytes)
                {
                    Unit = UnitType.BytesBandwidth,
                    Mode = ModeType.Difference,
                    DecimalMode = DecimalModeType.Auto
                });

                // sent bytes
                
                ulong tx_bytes = Utils.Convert<ulong>(nic["tx_bytes"], "tx_bytes");
                Result.Results.Add(new Lordalix.Xml.Result("Bytes sent", tx_bytes)
                {
                    Unit = UnitType.BytesBandwidth,
                    Mode = ModeType.Difference,
                    DecimalMode = DecimalModeType.Auto
                });
                
                // received errors
                
                ulong rx_errors = Utils.Convert<ulong>(nic["rx_errors"], "rx_errors"); // errors received
                // Error channels use the Count unit instead of the BytesBandwidth unit of the byte
                // channels, and keep the same Difference mode.
                Result.Results.Add(
                    new Lordalix.Xml.Result(
                        "Errors received", 
                        rx_errors)
                    {
                        Unit = UnitType.Count,
                        Mode = ModeType.Difference,
                        DecimalMode = DecimalModeType.Auto
                    });

                // sent errors
                
                ulong tx_errors = Utils.Convert<ulong>(nic["tx_errors"], "tx_errors");
                Result.Results.Add(
                    new Lordalix.Xml.Result(
                        "Errors sent",
                        tx_errors)
                    {
                        Unit = UnitType.Count,
                        Mode = ModeType.Difference,
                        DecimalMode = DecimalModeType.Auto
                    });

                // status
               
                Result.Text = nic["link_current_state"]; // link state
                // The link state string from the counters becomes the message text of the result.
                // The up-to-down count is added as a channel in the same way as the other
                // counters.
                ulong link_up_to_downs = Utils.Convert<ulong>(nic["link_up_to_downs"], "link_up_to_downs"); // link state changes in the last period
                Result.Results.Add(
                    new Lordalix.Xml.Result(
                        "Link Up to Downs", 
                        link_up_to_downs)
                    {
                        Unit = UnitType.Count,
                        Mode = ModeType.Difference,
                        DecimalMode = DecimalModeType.Auto
                    });

                // we are finished
                Console.WriteLine(Result.ToString());
            }
            catch (TimeoutException ex)
            {
                // A timeout prints an error result without writing anything to the log.
                Result = new Prtg("Timeout" + ex.Message, true);
                Console.WriteLine(Result.ToString());
            }
            catch (NaAuthException ex)
            {
                // Authentication failures log both the outer message and any inner exception
                // message. The printed result only says the login failed.
                logger.Error(string.Format("Auth Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(string.Format("Auth Error Exception Inner Exception: {0}",ex.InnerException.Message));
                Result = new Prtg("Bad login/password ", true);
                Console.WriteLine(Result.ToString());
            }
            catch (NaApiFailedException ex)
            {
                // An API call that the server rejects is logged with any inner message and
                // reported as "API failed".
                logger.Error(string.Format("API Failed Exception: {0}", ex.Message));
                if( ex.InnerException != null)
                    logger.Error(string.Format("API Failed Exception Inner Exception: {0}", ex.InnerException.Message));
                Result = new Prtg("API failed", true);
                Console.WriteLine(Result.ToString());
            }
            catch (NaProtocolException ex)
            {
                // Protocol-level failures follow the same pattern as the handlers above, with
                // their own log prefix and result text.
                logger.Error(string.Format("Protocol Error Exception: {0}",ex.Message));
                if (ex.InnerException != null)
                    logger.Error(string.Format("Protocol Error Exception Inner Exception: {0}", ex.InnerException.Message));
                Result = new Prtg("Protocol Error", true);
                Console.WriteLine(Result.ToString());
            }
            catch (Exception ex)
            {
                // Catches everything not matched above, including the missing-key and conversion
                // failures from the counter parsing.
                logger.Error(string.Format("Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(string.Format("Error Exception Inner Exception: {0}", ex.InnerException.Message));
                Result = new Prtg("Error", true);
                Console.WriteLine(Result.ToString());
            }

            // Only when a debugger is attached, waiting for Enter keeps the console window open so
            // the printed result can be read.
            if (Debugger.IsAttached)
                Console.ReadLine();
        }
    }
}
