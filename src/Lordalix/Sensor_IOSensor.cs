/*
 * Reads one NetApp node's cumulative I/O counters and prints them as a single PRTG sensor result
 * on standard output. Main registers the accepted options, parses the arguments, connects, and
 * reads the ONTAP version to choose legacy mode. It then fetches the counter dictionary for the
 * configured node and passes it, with that flag, to addResults, which appends one channel per
 * counter. Failures during connection and reading are caught by exception type, logged, and
 * printed as an error result instead of the counter result.
 */
using NetApp.Manage;
using NetAppOntapAPI;
using NetAppUtils;
using Lordalix.Config;
using Lordalix.Logging;
using Lordalix.Xml;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lordalix
{
    internal class IOSensor
    {

        /// <summary>
        /// Looks up each counter by fixed key and appends channels in a fixed order. A missing key
        /// throws KeyNotFoundException, and Main's general catch turns it into the "Error" result,
        /// so every key read here must exist in the dictionary for the mode in use. Legacy mode
        /// skips the partner, iSCSI data and tape channels and reads none of their keys. Every
        /// channel uses Difference mode, so the running totals are sent as they are and the change
        /// between scans is what is shown.
        /// </summary>
        private static void addResults(ref Dictionary<string, string> counter, ref Prtg prtg, bool legacy)
        {
            long cifs_ops = Utils.Convert<Int64>(counter["cifs_ops"], "cifs_ops");
            prtg.Results.Add(new Result("CIFS Ops", cifs_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            long fcp_ops = Utils.Convert<Int64>(counter["fcp_ops"], "fcp_ops");
            prtg.Results.Add(new Result("FCP Ops", fcp_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 http_ops = Utils.Convert<Int64>(counter["http_ops"], "http_ops");
            prtg.Results.Add(new Result("HTTP Ops", http_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 iscsi_ops = Utils.Convert<Int64>(counter["iscsi_ops"], "iscsi_ops");
            prtg.Results.Add(new Result("ISCSI Ops", iscsi_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 nfs_ops = Utils.Convert<Int64>(counter["nfs_ops"], "nfs_ops");
            prtg.Results.Add(new Result("NFS Ops", nfs_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            if (!legacy)
            {
                // The key read is "partner_ops", reported under the iSCSI partner label.
                Int64 iscsi_partner_ops = Utils.Convert<Int64>(counter["partner_ops"], "iscsi_partner_ops");
                prtg.Results.Add(new Result("ISCSI Partner Ops", iscsi_partner_ops) { Unit = UnitType.CountPerSecond, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            }

            // From here on, each data counter is multiplied by 1024 before being reported in a
            // byte unit. For example, a counter of 5 becomes 5120.
            Int64 disk_data_read = Utils.Convert<Int64>(counter["disk_data_read"], "disk_data_read");
            prtg.Results.Add(new Result("Disk Read", disk_data_read * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 disk_data_written = Utils.Convert<Int64>(counter["disk_data_written"], "disk_data_written");
            prtg.Results.Add(new Result("Disk Write", disk_data_written * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 fcp_data_recv = Utils.Convert<Int64>(counter["fcp_data_recv"], "fcp_data_recv");
            prtg.Results.Add(new Result("FCP Read", fcp_data_recv * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 fcp_data_sent = Utils.Convert<Int64>(counter["fcp_data_sent"], "fcp_data_sent");
            prtg.Results.Add(new Result("FCP Write", fcp_data_sent * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 hdd_data_read = Utils.Convert<Int64>(counter["hdd_data_read"], "hdd_data_read");
            prtg.Results.Add(new Result("HDD Read", hdd_data_read * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 hdd_data_written = Utils.Convert<Int64>(counter["hdd_data_written"], "hdd_data_written");
            prtg.Results.Add(new Result("HDD Write", hdd_data_written * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            // The iSCSI receive and send counters are reported only for non-legacy systems. This
            // is done in two separate guarded blocks with the same condition.
            if (!legacy)
            {
                Int64 iscsi_data_recv = Utils.Convert<Int64>(counter["iscsi_data_recv"], "iscsi_data_recv");
                prtg.Results.Add(new Result("ISCSI Read", iscsi_data_recv * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            }
            if (!legacy)
            {
                Int64 iscsi_data_sent = Utils.Convert<Int64>(counter["iscsi_data_sent"], "iscsi_data_sent");
                prtg.Results.Add(new Result("ISCSI Write", iscsi_data_sent * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            }
            // The two network channels use the BytesDisk unit, while the other data channels use
            // BytesBandwidth.
            Int64 net_data_recv = Utils.Convert<Int64>(counter["net_data_recv"], "net_data_recv");
            prtg.Results.Add(new Result("Network Read", net_data_recv * 1024) { Unit = UnitType.BytesDisk, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 net_data_sent = Utils.Convert<Int64>(counter["net_data_sent"], "net_data_sent");
            prtg.Results.Add(new Result("Network Write", net_data_sent * 1024) { Unit = UnitType.BytesDisk, Mode = ModeType.Difference, ValueLookup = "", DecimalMode = DecimalModeType.Auto });
            if (!legacy)
            {
                Int64 partner_data_recv = Utils.Convert<Int64>(counter["partner_data_recv"], "partner_data_recv");
                prtg.Results.Add(new Result("ISCSI Partner Read", partner_data_recv * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            }
            if (!legacy)
            {
                Int64 partner_data_sent = Utils.Convert<Int64>(counter["partner_data_sent"], "partner_data_sent");
                prtg.Results.Add(new Result("ISCSI Partner Write", partner_data_sent * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            }
            Int64 ssd_data_read = Utils.Convert<Int64>(counter["ssd_data_read"], "ssd_data_read");
            prtg.Results.Add(new Result("SSD Read", ssd_data_read * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, DecimalMode = DecimalModeType.Auto });
            Int64 ssd_data_written = Utils.Convert<Int64>(counter["ssd_data_written"], "ssd_data_written");
            prtg.Results.Add(new Result("SSD Write", ssd_data_written * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, ValueLookup = "", DecimalMode = DecimalModeType.Auto });
            // Tape read and write channels are added last and only outside legacy mode. This keeps
            // the channel order identical between runs on the same system.
            if (!legacy)
            {
                Int64 tape_data_read = Utils.Convert<Int64>(counter["tape_data_read"], "tape_data_read");
                prtg.Results.Add(new Result("Tape Read", tape_data_read * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, ValueLookup = "", DecimalMode = DecimalModeType.Auto });

            }
            if (!legacy)
            {
                Int64 tape_data_written = Utils.Convert<Int64>(counter["tape_data_written"], "tape_data_written");
                prtg.Results.Add(new Result("Tape Write", tape_data_written * 1024) { Unit = UnitType.BytesBandwidth, Mode = ModeType.Difference, ValueLookup = "", DecimalMode = DecimalModeType.Auto });
            }
        }
        /// <summary>
        /// Runs one sensor scan and writes exactly one result to the console on each path that
        /// reaches output. That covers the argument error, the normal result, and each handled
        /// exception.
        /// </summary>
        static void Main(string[] args)
        {
            Dictionary<string, string> counter;
            Prtg prtgResult;
            string NodeUUID;

            Config.Config config = Config.Config.Instance;

            // The options must be registered before parseArguments runs, because parsing checks
            // the arguments against this list. Port defaults to 443 within the range 1 to 65535.
            // Timeout defaults to 60, and HTTPS defaults to 1.
            config.Items.Add(new ConfigItem("Host", "host", "The host address of the server", true, true));
            config.Items.Add(new ConfigItem("User", "user", "The user to login", true, true));
            config.Items.Add(new ConfigItem("Password", "password", "The password for login", true, true));
            config.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535 });
            config.Items.Add(new ConfigItem("NodeUUID", "nodeuuid", "Node UUID", false, true));
            config.Items.Add(new ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            config.Items.Add(new ConfigItem("SensorID", "sensorid", "The ID of the sensor", true, true));
            config.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false, true));
            config.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));

            // When parsing fails, the error result carries the parser's message. The method
            // returns before a logger or connection is created.
            if (!config.parseArguments(args, out string returnMessage))
            {
                prtgResult = new Prtg("error " + returnMessage, true);
                Console.WriteLine(prtgResult);
                return;
            }
            // Legacy stays false unless the version check below sets it. With false, all counters
            // are expected.
            bool legacy = false;

            Logger log = Utils.CreateLogger(config);
            // The "as" cast yields null if the option is absent or not a string. That value is
            // passed unchanged to getIOCounter.
            NodeUUID = config["NodeUUID"] as string;
            try
            {
                NetAppServer filer = new NetAppServer(config, ref log);
                log.Debug($"Server: {filer.Info()}");

                Dictionary<string, string> version = filer.getVersion();
                // The generation, major and minor values come from the filer's version dictionary.
                // A missing key or a failed conversion lands in the general catch below.
                int gen = Utils.Convert<Int32>(version["generation"], "gen");
                int major = Utils.Convert<Int32>(version["major"], "major");
                int minor = Utils.Convert<Int32>(version["minor"], "minor");

                Dictionary<string, string> apiVersion = filer.getAPIVersion();
                // The ONTAP API version is only written to the debug log. It plays no part in
                // choosing legacy mode.
                int ontap_major = Utils.Convert<Int32>(apiVersion["major-version"], "api_major");
                int ontap_minor = Utils.Convert<Int32>(apiVersion["minor-version"], "api_minor");
                log.Debug($"Ontapi: {ontap_major}.{ontap_minor}");

                // Only generation 8 with a major below 3 selects legacy mode. For example, 8.2 is
                // legacy, while 8.3 and 9.x are not.
                if ((gen == 8) && (major < 3))
                {
                    log.Debug($"Switched to legacy mode major < 3.x \n");
                    legacy = true;
                }

                // The OK result is built before the counters are read. If reading or adding
                // channels throws, this object is replaced in a catch and never printed.
                prtgResult = new Prtg("OK");
                counter = filer.getIOCounter(NodeUUID);
                addResults(ref counter, ref prtgResult, legacy);
                Console.WriteLine(prtgResult.ToString());
            }
            catch (TimeoutException e)
            {
                // The timeout text is concatenated directly with the exception message, with no
                // separator.
                prtgResult = new Prtg("Timeout" + e.Message, true);
                Console.WriteLine(prtgResult.ToString());
            }
            catch (NaAuthException e)
            {
                // Authentication failures log the message and any inner message. The printed text
                // comes from Utils.ExceptionAuthenticationError rather than the exception itself.
                log.Error($"Auth Error Exception: {e.Message}");
                if (e.InnerException != null)
                {
                    log.Error($"Auth Error Exception Inner Exception: {e.InnerException.Message}");
                }
                prtgResult = new Prtg(Utils.ExceptionAuthenticationError, true);
                Console.WriteLine(prtgResult.ToString());
            }
            catch (NaApiFailedException e)
            {
                // ONTAP API failures are logged in detail but reported to PRTG only as "API
                // failed".
                log.Error($"API Failed Exception: {e.Message}");
                if (e.InnerException != null)
                {
                    log.Error($"API Failed Exception Inner Exception: {e.InnerException.Message}");
                }
                prtgResult = new Prtg("API failed", true);
                Console.WriteLine(prtgResult.ToString());
            }
            catch (NaProtocolException e)
            {
                // Protocol failures are logged in detail but reported only as "Protocol Error".
                log.Error($"Protocol Error Exception: {e.Message}");
                if (e.InnerException != null)
                {
                    log.Error($"Protocol Error Exception Inner Exception: {e.InnerException.Message}");
                }
                prtgResult = new Prtg("Protocol Error", true);
                Console.WriteLine(prtgResult.ToString());
            }
            catch (Exception e)
            {
                // This catches everything the specific handlers above do not, including missing
                // dictionary keys and conversion failures. Only the generic "Error" text reaches
                // PRTG, so the debug log is where the cause is recorded.
                log.Error($"Error Exception: {e.Message}");
                if (e.InnerException != null)
                {
                    log.Error($"Error Exception Inner Exception: {e.InnerException.Message}");
                }
                prtgResult = new Prtg("Error", true);
                Console.WriteLine(prtgResult.ToString());
            }
            // When a debugger is attached, the program waits for Enter so the console output stays
            // visible. In normal runs it exits at once.
            if (Debugger.IsAttached)
            {
                Console.ReadLine();
            }
        }
    }

}
