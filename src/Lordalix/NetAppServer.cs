/*
 * Wraps an NaServer connection built from the parsed Config and issues the ONTAPI calls the sensor
 * needs. Each request is logged through the shared Logger before it is sent. Each public call
 * builds its request element, passes it through invoke, and reads the text of named children of
 * the results into string dictionaries. Failures raised by the server call are not caught here and
 * reach the caller.
 */
using Lordalix.Config;
using Lordalix.Logging;
using NetApp.Manage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NetAppOntapAPI
{
    public class NetAppServer
    {
        private readonly NaServer server;
        private readonly Logger log;

        public NetAppServer(Config config, ref Logger log)
        {
            this.log = log;
            // The indexer returns object, so Host, User and Password must hold strings and Port
            // and Timeout boxed ints, or the casts throw; HTTPS goes through Convert.ToBoolean,
            // which also turns an int such as 0 or 1 into false or true.
            server = new NaServer((string)config["Host"], (int)config["Port"], Convert.ToBoolean(config["HTTPS"]),
                (string)config["User"], (string)config["Password"], (int)config["Timeout"]);
        }

        public string Info() => server.Url;

        private XElement invoke(XElement api)
        {
            log.Debug($"Call: {api.ToString(SaveOptions.DisableFormatting)}");
            return server.InvokeElem(api);
        }

        // "NetApp Release 8.2.1 7-Mode: ..." gives generation 8, major 2, minor 1; a missing minor is 0.
        public Dictionary<string, string> getVersion()
        {
            // A reply with no version element gives null here, and the ?? turns it into an empty
            // string; the regex then fails, so generation and major come out empty and minor comes
            // out "0".
            string version = (string)invoke(new XElement("system-get-version")).Element("version");
            Match match = Regex.Match(version ?? "", @"Release (\d+)\.(\d+)(?:\.(\d+))?");
            return new Dictionary<string, string>
            {
                ["generation"] = match.Groups[1].Value,
                ["major"] = match.Groups[2].Value,
                ["minor"] = match.Groups[3].Success ? match.Groups[3].Value : "0",
            };
        }

        public Dictionary<string, string> getAPIVersion()
        {
            XElement results = invoke(new XElement("system-get-ontapi-version"));
            return new Dictionary<string, string>
            {
                ["major-version"] = (string)results.Element("major-version"),
                ["minor-version"] = (string)results.Element("minor-version"),
            };
        }

        // The counters of the first instance of the object "system", name to value.
        public Dictionary<string, string> getIOCounter(string nodeUUID)
        {
            XElement api = new XElement("perf-object-get-instances", new XElement("objectname", "system"));
            // With no node UUID the request asks for every instance of "system", and only the
            // first instance returned is read.
            if (!string.IsNullOrEmpty(nodeUUID))
                api.Add(new XElement("instance-uuids", new XElement("instance-uuid", nodeUUID)));
            XElement instance = invoke(api).Element("instances").Element("instance-data");
            // ToDictionary throws if a counter name appears twice in the instance.
            return instance.Element("counters").Elements("counter-data")
                .ToDictionary(c => (string)c.Element("name"), c => (string)c.Element("value"));
        }
    }
}
