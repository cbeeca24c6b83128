// Stand-in for a NetApp filer, not a filer: answers the sensor's ONTAPI calls over plain HTTP from a file like filer.xml.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Filer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], XElement.Load(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, XElement data)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        answer(listener.GetContext(), data);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void answer(HttpListenerContext context, XElement data)
        {
            string login = $"{data.Attribute("user").Value}:{data.Attribute("password").Value}";
            if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login)))
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }
            XElement api = XElement.Load(context.Request.InputStream).Elements().First();
            XElement results = new XElement("results", new XAttribute("status", "passed"));
            // Only these three calls are answered, unlike a real filer, which serves many more
            // ONTAPI calls; this stub answers every other call with a failed result.
            switch (api.Name.LocalName)
            {
                case "system-get-version":
                    results.Add(new XElement("version", data.Attribute("version").Value));
                    break;
                case "system-get-ontapi-version":
                    results.Add(new XElement("major-version", data.Attribute("major-version").Value),
                        new XElement("minor-version", data.Attribute("minor-version").Value));
                    break;
                case "perf-object-get-instances" when (string)api.Element("objectname") == "system":
                    string[] uuids = api.Descendants("instance-uuid").Select(u => u.Value).ToArray();
                    XElement[] instances = data.Elements("instance")
                        .Where(i => uuids.Length == 0 || uuids.Contains(i.Attribute("uuid").Value)).ToArray();
                    if (instances.Length < uuids.Length)
                        results = failed(13040, "Instance not found");
                    else
                        results.Add(new XElement("instances", instances.Select(i => new XElement("instance-data",
                            new XElement("uuid", i.Attribute("uuid").Value),
                            new XElement("counters", i.Attributes().Where(a => a.Name != "uuid").Select(a =>
                                new XElement("counter-data", new XElement("name", a.Name.LocalName), new XElement("value", a.Value))))))));
                    break;
                default:
                    results = failed(13005, "Unable to find API: " + api);
                    break;
            }
            context.Response.Close(Encoding.UTF8.GetBytes(new XElement("netapp", new XAttribute("version", "1.0"), results).ToString()), false);
        }

        private static XElement failed(int errno, string reason) =>
            new XElement("results", new XAttribute("status", "failed"), new XAttribute("errno", errno), new XAttribute("reason", reason));
    }
}
