/*
 * Configures one storage connection in the constructor and turns three ZAPI calls into
 * dictionaries of strings for the caller. Every call goes through invoke, which logs the API name
 * at debug level. It then sends either a bare element of that name or a request built beforehand.
 * Replies are walked by child element name, and the values stay strings for the caller to convert.
 */
using System.Collections.Generic;
using System.Linq;
using NetApp.Manage;
using NLog;

namespace NetAppOntapAPI;

// The calls the sensor makes to a storage system over ZAPI.
public class NetAppServer
{
    readonly NaServer server;
    readonly string info;
    readonly Logger logger;

    public NetAppServer(string host, int port, string user, string password, bool https, int timeout, ref Logger logger)
    {
        this.logger = logger;
        // The info line holds host, port, transport and user but never the password.
        info = string.Format("{0}:{1} over {2} as {3}", host, port, https ? "HTTPS" : "HTTP", user);
        server = new NaServer(host, 1, 0);
        server.Style = NaServer.AUTH_STYLE.LOGIN_PASSWORD;
        server.SetAdminUser(user, password);
        server.TransportType = https ? NaServer.TRANSPORT_TYPE.HTTPS : NaServer.TRANSPORT_TYPE.HTTP;
        server.Port = port;
        server.TimeOut = timeout;
    }

    public string Info()
    {
        return info;
    }

    NaElement invoke(string api, NaElement request = null)
    {
        logger.Debug(string.Format("Invoke: {0}", api));
        // When a request is passed, the API name is only logged; the request element's own name
        // decides which call is made.
        return server.InvokeElem(request ?? new NaElement(api));
    }

    static Dictionary<string, string> read(NaElement element, params string[] names)
    {
        // The keys follow the order of the names given, and ToDictionary throws ArgumentException
        // if a name is repeated.
        return names.ToDictionary(name => name, name => element.GetChildContent(name));
    }

    public Dictionary<string, string> getVersion()
    {
        // The version numbers sit two levels down, under version-tuple and then
        // system-version-tuple.
        NaElement version = invoke("system-get-version").GetChildByName("version-tuple").GetChildByName("system-version-tuple");
        return read(version, "generation", "major", "minor");
    }

    public Dictionary<string, string> getAPIVersion()
    {
        return read(invoke("system-get-ontapi-version"), "major-version", "minor-version");
    }

    // the counters of one nic_common instance, each name to its value
    public Dictionary<string, string> getNicCounter(string uuid)
    {
        var request = new NaElement("perf-object-get-instances");
        request.AddNewChild("objectname", "nic_common");
        var uuids = new NaElement("instance-uuids");
        uuids.AddNewChild("instance-uuid", uuid);
        request.AddChildElement(uuids);
        // Only the first instance-data element is read, which fits a request that names a single
        // uuid.
        NaElement instance = invoke("perf-object-get-instances", request).GetChildByName("instances").GetChildByName("instance-data");
        // ToDictionary throws ArgumentException if two counters share a name.
        return instance.GetChildByName("counters").GetChildren()
            .ToDictionary(counter => counter.GetChildContent("name"), counter => counter.GetChildContent("value"));
    }
}
