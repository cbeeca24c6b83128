// Stand-in for NetApp's Manageability SDK, which no package registry serves: the part that the sensor uses.
// XElement carries the XML in place of NaElement.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaException : Exception
    {
        public NaException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class NaAuthException : NaException
    {
        public NaAuthException(string message) : base(message) { }
    }

    public class NaApiFailedException : NaException
    {
        public NaApiFailedException(string reason) : base(reason) { }
    }

    public class NaProtocolException : NaException
    {
        public NaProtocolException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class NaServer
    {
        private readonly HttpClient client;

        public string Url { get; }

        public NaServer(string host, int port, bool https, string user, string password, int timeoutSeconds)
        {
            Url = $"{(https ? "https" : "http")}://{host}:{port}/servlets/netapp.servlets.admin.XMLrequest_filer";
            client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }

        public XElement InvokeElem(XElement api)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                string request = new XElement("netapp", new XAttribute("version", "1.0"), api).ToString();
                response = client.PostAsync(Url, new StringContent(request, Encoding.UTF8, "text/xml")).GetAwaiter().GetResult();
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (TaskCanceledException e)
            {
                throw new TimeoutException($": no answer in {client.Timeout.TotalSeconds} s", e);
            }
            catch (HttpRequestException e)
            {
                throw new NaProtocolException(e.Message, e);
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new NaAuthException("Login refused");
            XElement results = null;
            try
            {
                results = XElement.Parse(body).Element("results");
            }
            catch (XmlException) { }
            if (results == null)
                throw new NaProtocolException($"No ONTAPI results (HTTP {(int)response.StatusCode})");
            if ((string)results.Attribute("status") != "passed")
                throw new NaApiFailedException((string)results.Attribute("reason"));
            return results;
        }
    }
}
