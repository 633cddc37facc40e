// Stand-in for NetApp's Manageability SDK (ManageOntap.dll), which no registry serves: the members
// NetAppOntapAPI.NetAppServer calls, under the SDK's names, doing a real ZAPI exchange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace NetApp.Manage;

public class NaAuthException : Exception
{
    public NaAuthException(string message) : base(message)
    {
    }
}

public class NaApiFailedException : Exception
{
    public NaApiFailedException(string reason) : base(reason)
    {
    }
}

public class NaProtocolException : Exception
{
    public NaProtocolException(string message, Exception inner) : base(message, inner)
    {
    }
}

// children are found by local name, whatever the namespace
public class NaElement
{
    internal readonly XElement element;

    public NaElement(string name) : this(new XElement(name))
    {
    }

    internal NaElement(XElement element)
    {
        this.element = element;
    }

    public void AddNewChild(string name, string content)
    {
        element.Add(new XElement(name, content));
    }

    public void AddChildElement(NaElement child)
    {
        element.Add(child.element);
    }

    public NaElement GetChildByName(string name)
    {
        return GetChildren().Find(child => child.element.Name.LocalName == name);
    }

    public string GetChildContent(string name)
    {
        return GetChildByName(name)?.element.Value;
    }

    public List<NaElement> GetChildren()
    {
        return element.Elements().Select(child => new NaElement(child)).ToList();
    }
}

public class NaServer
{
    public enum AUTH_STYLE { LOGIN_PASSWORD }

    public enum TRANSPORT_TYPE { HTTP, HTTPS }

    readonly string host;
    readonly string version;
    string login;

    /// <summary>
    /// Style is stored but never read here, and LOGIN_PASSWORD is the only style, so every request
    /// sends Basic credentials from SetAdminUser; the SDK also offers other authentication styles.
    /// </summary>
    public AUTH_STYLE Style { get; set; }
    public TRANSPORT_TYPE TransportType { get; set; }
    public int Port { get; set; }
    public int TimeOut { get; set; }

    public NaServer(string host, int majorVersion, int minorVersion)
    {
        this.host = host;
        version = string.Format("{0}.{1}", majorVersion, minorVersion);
    }

    public void SetAdminUser(string user, string password)
    {
        login = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }

    // posts the request and returns the reply's passed <results>
    public NaElement InvokeElem(NaElement request)
    {
        string url = string.Format("{0}://{1}:{2}/servlets/netapp.servlets.admin.XMLrequest_filer", TransportType.ToString().ToLower(), host, Port);
        string body = string.Format("<netapp version=\"{0}\" xmlns=\"http://www.netapp.com/filer/admin\">{1}</netapp>", version, request.element);
        // as in the SDK, self-signed certificates of storage systems pass unverified
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
        using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(TimeOut) })
        {
            var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", login);
            NaElement results;
            try
            {
                HttpResponseMessage response = client.Send(message);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new NaAuthException(string.Format("Authorization failed for {0}", url));
                results = new NaElement(XDocument.Load(response.EnsureSuccessStatusCode().Content.ReadAsStream()).Root).GetChildByName("results")
                    ?? throw new NaProtocolException("No results in the reply", null);
            }
            catch (TaskCanceledException ex)
            {
                throw new TimeoutException(string.Format(": no reply within {0} seconds", TimeOut), ex);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is XmlException)
            {
                throw new NaProtocolException(ex.Message, ex);
            }
            if ((string)results.element.Attribute("status") != "passed")
                throw new NaApiFailedException((string)results.element.Attribute("reason"));
            return results;
        }
    }
}
