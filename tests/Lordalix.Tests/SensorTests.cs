/*
 * End-to-end tests that run the built sensor as a separate dotnet process and parse the PRTG XML
 * it prints. Filer cases start the stub filer on a free loopback port, serving the data from
 * filer.xml or a changed copy of it, and point the sensor at that port. Other cases use a port
 * that is either closed or accepts connections and never answers. Each test then checks the error
 * flag, the text, or the count and values of the channels.
 */
using NetAppUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Lordalix.Tests
{
    public class SensorTests
    {
        private static readonly XElement Data = XElement.Load(Path.Combine(AppContext.BaseDirectory, "filer.xml"));

        private static XElement Sensor(string args)
        {
            // Only standard output is read. The working directory is the test output folder, where
            // Lordalix.dll is expected to be.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Lordalix.dll " + args)
                { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            using Process process = Process.Start(start);
            return XElement.Parse(process.StandardOutput.ReadToEnd());
        }

        private static XElement SensorAt(int port, string args = "") =>
            Sensor($"-host=127.0.0.1 -port={port} -https=0 -user=admin -password=secret -sensorid=1 {args}");

        // A free loopback port that accepts connections and never answers.
        private static TcpListener Listen(out int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        private static XElement SensorAgainst(XElement data, string args = "")
        {
            // Binding port 0 makes the system pick a free port, and stopping the listener at once
            // frees that port for the stub filer.
            Listen(out int port).Stop();
            using HttpListener filer = Filer.Program.Start($"http://127.0.0.1:{port}/", data);
            return SensorAt(port, args);
        }

        private static long Channel(XElement prtg, string channel) =>
            (long)prtg.Elements("result").Single(r => (string)r.Element("channel") == channel).Element("value");

        [Theory]
        [InlineData(null, "error Missing parameter -host: The host address of the server")]
        [InlineData("-host=", "error Missing value for -host")]
        [InlineData("-PORT=70000", "error -port must be from 1 to 65535")]
        [InlineData("-timeout=abc", "error -timeout is not a number")]
        [InlineData("-colour=red", "error Unknown parameter -colour")]
        public void WrongParameterGivesError(string arg, string text)
        {
            // With no argument the sensor runs with no parameters at all, so the first missing
            // required item, host, is reported; every other case supplies the required items and
            // adds one bad argument.
            XElement prtg = Sensor(arg == null ? "" : "-host=h -user=a -password=b -sensorid=1 " + arg);
            Assert.Equal("1", (string)prtg.Element("error"));
            Assert.StartsWith(text, (string)prtg.Element("text"));
        }

        [Fact]
        public void NodeCounters()
        {
            XElement node = Data.Elements("instance").Last();
            XElement prtg = SensorAgainst(Data, "-nodeuuid=" + (string)node.Attribute("uuid"));
            Assert.Equal("OK", (string)prtg.Element("text"));
            Assert.Equal(22, prtg.Elements("result").Count());
            Assert.Equal((long)node.Attribute("cifs_ops"), Channel(prtg, "CIFS Ops"));
            // The channel is expected to equal the raw counter multiplied by 1024.
            Assert.Equal((long)node.Attribute("disk_data_read") * 1024, Channel(prtg, "Disk Read"));
        }

        [Fact]
        public void LegacyFilerGivesFewerChannels()
        {
            XElement legacy = new XElement(Data);
            // A 7-Mode version string makes the same data give 15 channels instead of the 22 seen
            // in NodeCounters.
            legacy.SetAttributeValue("version", "NetApp Release 8.2.1 7-Mode: Fri Mar 21 14:48:58 PDT 2014");
            XElement prtg = SensorAgainst(legacy);
            Assert.Equal(15, prtg.Elements("result").Count());
            // No node UUID is given, so the stub returns every instance and the sensor reads the
            // first one, which is Data's first instance.
            Assert.Equal((long)Data.Element("instance").Attribute("net_data_sent") * 1024, Channel(prtg, "Network Write"));
        }

        [Theory]
        [InlineData(true, "-password=wrong", Utils.ExceptionAuthenticationError)]
        [InlineData(true, "-nodeuuid=unknown", "API failed")]
        [InlineData(false, "", "Protocol Error")]
        [InlineData(false, "-timeout=1", "Timeout")]
        public void FilerRefusesGivesError(bool filer, string arg, string text)
        {
            using TcpListener silent = Listen(out int port);
            // An empty argument closes the port, so the connection is refused and a protocol error
            // follows; with -timeout=1 the listener stays open and silent, so the call times out.
            // The two filer cases ignore this listener.
            if (arg == "")
                silent.Stop();
            XElement prtg = filer ? SensorAgainst(Data, arg) : SensorAt(port, arg);
            Assert.Equal("1", (string)prtg.Element("error"));
            Assert.StartsWith(text, (string)prtg.Element("text"));
        }

        [Fact]
        public void DebugLogHoldsCalls()
        {
            // GetTempFileName creates an empty file, and the Logger appends to it.
            string path = Path.GetTempFileName();
            SensorAgainst(Data, "-debug=" + path);
            string log = File.ReadAllText(path);
            File.Delete(path);
            Assert.Contains("system-get-version", log);
            Assert.Contains("perf-object-get-instances", log);
            // The log is also expected to hold the ONTAPI version, written as major.minor.
            Assert.Contains("Ontapi: 1.110", log);
        }
    }
}
