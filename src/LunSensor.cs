/*
 * Reads connection and sensor settings from the command line, then uses a NetAppServer to fetch
 * the storage and API versions and the counters of the LUN named by the UUID setting. The returned
 * key/value pairs become Result channels on a Prtg object, which is written to the console as the
 * program's only output. If argument parsing fails, or any step inside the try block throws, a
 * Prtg built with an error message and the true flag is printed instead. The logger is created
 * only after parsing succeeds, because it is built from the parsed configuration.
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
    class LunSensor
    {
        static void Main(string[] args)
        {
            Config.Config config = Config.Config.Instance;
            config.Items.Add(new ConfigItem("Host", "host", "The host address of the server", true, true));
            config.Items.Add(new ConfigItem("User", "user", "The user to login", true, true));
            config.Items.Add(new ConfigItem("Password", "password", "The password for login", true, true));
            // Port is bounded to 1..65535 and defaults to 443; HTTPS and Timeout are integers with
            // defaults of 1 and 60 seconds' label respectively.
            config.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535 });
            config.Items.Add(new ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            config.Items.Add(new ConfigItem("SensorID", "sensorid", "The ID of the sensor", true, true));
            config.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));
            config.Items.Add(new ConfigItem("UUID", "uuid", "Nic UUID", true, true));
            config.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false, true));
            config.Items.Add(new ConfigItem("Cache", "cache", "Path to cache directory", false, true));

            string error;
            // On failure the program prints the parse error and returns before a logger exists, so
            // this path logs nothing.
            if (!config.parseArguments(args, out error)) {
                Prtg prtg = new Prtg(error, true);
                Console.WriteLine(prtg);
                return;
            }

            Logger logger = Utils.CreateLogger(config);
            // The as cast yields null rather than throwing if the UUID item does not hold a
            // string.
            string uuid = config["UUID"] as string;

            try
            {

                // The logger is passed by ref, so the constructor may replace the variable that
                // the later Debug calls and catch blocks use.
                NetAppServer server = new NetAppServer(config, ref logger);
                logger.Debug(string.Format("Server: {0}", server.Info()));
                Dictionary<string, string> version = server.getVersion();
                // A missing generation, major or minor key throws KeyNotFoundException here, which
                // ends in the general catch and prints "Error".
                int version_gen = Utils.Convert<int>(version["generation"], "gen");
                int version_major = Utils.Convert<int>(version["major"], "major");
                int version_minor = Utils.Convert<int>(version["minor"], "minor");

                Dictionary<string, string> api_version = server.getAPIVersion();
                int api_version_major = Utils.Convert<int>(api_version["major-version"], "api_major");
                int api_version_minor = Utils.Convert<int>(api_version["minor-version"], "api_minor");
                logger.Debug(string.Format("Ontapi: {0}.{1}", api_version_major, api_version_minor));

                // Every channel below reads from this one dictionary.
                Dictionary<string, string> lunInfo = server.getLunCounter(uuid);

                Prtg output = new Prtg("OK");

                string state = lunInfo["state"];
                int stateValue;
                // Any state not listed, including a differently cased one, falls to the default
                // and reports 0, the same value as online.
                switch(state)
                {
                    case "online": stateValue = 0; break;
                    case "offline": stateValue = 1; break;
                    case "foreign_lun_error": stateValue = 2; break;
                    case "nvfail": stateValue = 3; break;
                    case "space_error": stateValue = 4; break;
                    default: stateValue = 0; break;
                }

                // The integer is shown through the named value lookup rather than as a raw number.
                output.Results.Add(new Result("Lun State", stateValue) { Unit = UnitType.Custom, ValueLookup = "prtg.standardlookups.netapp.lunstate" });

                ulong size = Utils.Convert<ulong>(lunInfo["size"], "size");
                ulong sizeUsed = Utils.Convert<ulong>(lunInfo["size-used"], "size_used");
                // The comparison keeps the unsigned subtraction from wrapping when used exceeds
                // size; for example, size 1000 and used 250 give 750 free, while used 1200 gives
                // 0.
                ulong sizeFree = size > sizeUsed ? size - sizeUsed : 0;
                // The float cast keeps the division from being integer division; 750 free of 1000
                // gives 75.0.
                float percentFree = ((float)sizeFree / size) * 100;

                output.Results.Add(new Result("Bytes free", sizeFree) { Unit = UnitType.BytesDisk, DecimalMode = DecimalModeType.One });
                output.Results.Add(new Result("Bytes free %", percentFree) { Unit = UnitType.Percent, DecimalMode = DecimalModeType.One });

                // Only the exact string "true" counts as mapped (1); "false", a missing-case
                // variant or any other text reports 2.
                int mappedValue = lunInfo["mapped"] == "true" ? 1 : 2;
                output.Results.Add(new Result("Mapped", mappedValue) { Unit = UnitType.Custom, ValueLookup = "prtg.standardlookups.yesno.stateyesok" });

                // Only read-ops is checked, yet the block also indexes other-ops, read-blocks,
                // scsi-errors, write-blocks and write-ops, so any one of them missing throws and
                // the whole run prints "Error" instead of partial output.
                if (lunInfo.ContainsKey("read-ops"))
                {
                    long otherOps = Utils.Convert<long>(lunInfo["other-ops"], "other-ops");
                    // Counter mode marks these as running totals, so the displayed value is
                    // derived from the change between readings rather than the raw number.
                    output.Results.Add(new Result("Other ops", otherOps) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });

                    long readBlocks = Utils.Convert<long>(lunInfo["read-blocks"], "read-blocks");
                    output.Results.Add(new Result("Read blocks", readBlocks) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });

                    long readOps = Utils.Convert<long>(lunInfo["read-ops"], "read-ops");
                    output.Results.Add(new Result("Read ops", readOps) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });

                    long scsiErrors = Utils.Convert<long>(lunInfo["scsi-errors"], "scsi-errors");
                    output.Results.Add(new Result("SCSI errors", scsiErrors) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });

                    long writeBlocks = Utils.Convert<long>(lunInfo["write-blocks"], "write-blocks");
                    output.Results.Add(new Result("Write blocks", writeBlocks) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });

                    long writeOps = Utils.Convert<long>(lunInfo["write-ops"], "write-ops");
                    output.Results.Add(new Result("Write ops", writeOps) { Unit = UnitType.Count, Mode = ModeType.Counter, DecimalMode = DecimalModeType.One });
                }

                // Output is written only after every channel is added, so an exception above
                // leaves no partial success output before the error message.
                Console.WriteLine(output);
            }
            catch (TimeoutException e)
            {
                Prtg prtg = new Prtg("Timeout: " + e.Message, true);
                Console.WriteLine(prtg);
            }
            catch (NaAuthException e)
            {
                // Details go to the log, while the console shows only the fixed authentication
                // message.
                logger.Error(string.Format("Auth Error Exception: {0}", e.Message));
                if (e.InnerException != null) { logger.Error(string.Format("Auth Error Exception Inner Exception: {0}", e.InnerException.Message)); }
                Prtg prtg = new Prtg(Utils.ExceptionAuthenticationError, true);
                Console.WriteLine(prtg);
            }
            catch (NaApiFailedException e)
            {
                logger.Error(string.Format("API Failed Exception: {0}", e.Message));
                if (e.InnerException != null) { logger.Error(string.Format("API Failed Exception Inner Exception: {0}", e.InnerException.Message)); }
                Prtg prtg = new Prtg("API failed", true);
                Console.WriteLine(prtg);
            }
            catch (NaProtocolException e)
            {
                logger.Error(string.Format("Protocol Error Exception: {0}", e.Message));
                if (e.InnerException != null) { logger.Error(string.Format("Protocol Error Exception Inner Exception: {0}", e.InnerException.Message)); }
                Prtg prtg = new Prtg("Protocol Error", true);
                Console.WriteLine(prtg);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Error Exception: {0}", e.Message));
                if (e.InnerException != null) { logger.Error(string.Format("Error Exception Inner Exception: {0}", e.InnerException.Message)); }
                Prtg prtg = new Prtg("Error", true);
                Console.WriteLine(prtg);
            }

            // Under a debugger the console waits for Enter so the printed output stays visible.
            if (Debugger.IsAttached)
            {
                Console.ReadLine();
            }
        }
    }
}
