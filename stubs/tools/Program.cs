// Stand-in for the Windows tools that LoggingSDK runs: netsh, wpr.exe, pktmon and explorer.exe
// (found on PATH through the scripts in path/), and adb.exe, etl2pcapng.exe and BTETLParse.exe
// (which the SDK carries in its resources and writes to its tool folder). It is not those tools:
// it keeps their state in the stand-in machine's folder (WINSTUB_MACHINE, by default
// $TMPDIR/winstub-machine), which it shares with the Windows API stand-in in stubs/winapi, and
// writes traces in that stand-in's plain text format. Run as WindowsTools.exe, the first argument
// names the tool; run under a tool's name, that name does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace WindowsTools
{
    internal static class Program
    {
        private static string Machine(params string[] parts)
        {
            string root = Environment.GetEnvironmentVariable("WINSTUB_MACHINE");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "winstub-machine");
            }
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        private static int Main(string[] args)
        {
            string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            if (tool == "WindowsTools" && args.Length > 0)
            {
                tool = Path.GetFileNameWithoutExtension(args[0]);
                args = args.Skip(1).ToArray();
            }

            switch (tool.ToLowerInvariant())
            {
                case "netsh": return Netsh(args);
                case "wpr": return Wpr(args);
                case "pktmon": return Pktmon(args);
                case "explorer": return Explorer(args);
                case "adb": return Adb(args);
                case "etl2pcapng": return args.Length == 2 ? WritePcapng(args[0], args[1], 1) : Usage("etl2pcapng <in.etl> <out.pcapng>");
                case "btetlparse": return args.Length == 3 && args[0] == "-pcapng" ? WritePcapng(args[2], args[1], 201) : Usage("BTETLParse -pcapng <out.pcapng> <in.etl>");
                default: return Usage("WindowsTools <netsh|wpr|pktmon|explorer|adb|etl2pcapng|BTETLParse> ...");
            }
        }

        private static int Usage(string usage)
        {
            Console.Error.WriteLine("Usage: " + usage);
            return 1;
        }

        private static int Fail(string message)
        {
            Console.WriteLine(message);
            return 1;
        }

        /// <summary>Values of name=value arguments.</summary>
        private static Dictionary<string, string> Options(IEnumerable<string> args)
        {
            return args.Where(arg => arg.Contains("="))
                .ToDictionary(arg => arg.Substring(0, arg.IndexOf('=')).ToLowerInvariant(), arg => arg.Substring(arg.IndexOf('=') + 1).Trim('"'));
        }

        private static int Netsh(string[] args)
        {
            var options = Options(args);
            if (args.Length < 2 || args[0] != "trace" || !options.TryGetValue("sessionname", out string session))
            {
                return Usage("netsh trace start capture=yes traceFile=<file> sessionname=<name> | netsh trace stop sessionname=<name>");
            }

            // Unlike netsh, which needs an elevated prompt for trace start and stop, this stub
            // never checks elevation; capture=yes is only echoed, and no packets are recorded.
            string state = Machine("netsh", session);
            if (args[1] == "start")
            {
                if (File.Exists(state))
                {
                    return Fail("A tracing session is already in progress.");
                }
                if (!options.TryGetValue("tracefile", out string traceFile))
                {
                    return Usage("netsh trace start traceFile=<file> sessionname=<name>");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(state));
                File.WriteAllText(state, traceFile);
                Console.WriteLine("Trace configuration:\nTrace File: " + traceFile + "\nCapture: " + (options.TryGetValue("capture", out string capture) ? capture : "no"));
                return 0;
            }
            if (args[1] == "stop")
            {
                if (!File.Exists(state))
                {
                    return Fail("There is no trace session currently in progress.");
                }
                string traceFile = File.ReadAllText(state);
                File.WriteAllText(traceFile, "Network trace (netsh stand-in)\nsession " + session + "\n");
                File.Delete(state);
                Console.WriteLine("Tracing session was successfully stopped.");
                return 0;
            }
            return Usage("netsh trace start|stop ...");
        }

        private static int Wpr(string[] args)
        {
            string recording = Machine("wpr", "recording");
            // wpr also accepts built-in profile names such as GeneralProfile with no file; here
            // args[1] must be a profile file, and -filemode and any further arguments are ignored.
            if (args.Length >= 2 && args[0] == "-start")
            {
                int bang = args[1].LastIndexOf('!');
                string profileFile = bang < 0 ? args[1] : args[1].Substring(0, bang);
                string profileName = bang < 0 ? null : args[1].Substring(bang + 1);
                if (File.Exists(recording))
                {
                    return Fail("The profiles are already running.");
                }

                XDocument document;
                try
                {
                    document = XDocument.Load(profileFile);
                }
                catch (Exception e)
                {
                    return Fail("Failed to read the profile file " + profileFile + ": " + e.Message);
                }
                XElement profile = document.Descendants("Profile").FirstOrDefault(p => profileName == null || (string)p.Attribute("Name") == profileName);
                if (profile == null)
                {
                    return Fail("The profile " + profileName + " was not found in " + profileFile + ".");
                }
                var providerNames = document.Descendants("EventProvider").ToDictionary(p => (string)p.Attribute("Id"), p => (string)p.Attribute("Name"));
                var lines = new List<string> { "profile " + (string)profile.Attribute("Name") };
                lines.AddRange(profile.Descendants("EventProviderId").Select(id => "provider " + providerNames[(string)id.Attribute("Value")]));
                Directory.CreateDirectory(Path.GetDirectoryName(recording));
                File.WriteAllLines(recording, lines);
                return 0;
            }
            if (args.Length >= 1 && (args[0] == "-stop" || args[0] == "-cancel"))
            {
                if (!File.Exists(recording))
                {
                    return Fail("There are no trace profiles running.");
                }
                if (args[0] == "-stop")
                {
                    if (args.Length < 2)
                    {
                        return Usage("wpr -stop <file.etl>");
                    }
                    File.WriteAllText(args[1], "WPR trace (wpr stand-in)\n" + File.ReadAllText(recording));
                }
                File.Delete(recording);
                return 0;
            }
            return Usage("wpr -start <profile.wprp>!<name> -filemode | -stop <file.etl> | -cancel");
        }

        private static int Pktmon(string[] args)
        {
            if (args.Length != 2 || args[0] != "etl2txt")
            {
                return Usage("pktmon etl2txt <file.etl>");
            }
            if (!File.Exists(args[1]))
            {
                return Fail("The file " + args[1] + " was not found.");
            }
            string txtFile = Path.ChangeExtension(args[1], ".txt");
            File.WriteAllLines(txtFile, File.ReadAllLines(args[1]).Select((line, index) => $"[{index + 1:D4}] {line}"));
            Console.WriteLine("Converted " + args[1] + " to " + txtFile);
            return 0;
        }

        private static int Explorer(string[] args)
        {
            Directory.CreateDirectory(Machine());
            // Records the arguments instead of opening a window.
            File.AppendAllText(Machine("explorer.log"), "open " + string.Join(" ", args) + "\n");
            return 0;
        }

        private static int Adb(string[] args)
        {
            // Each line of the devices file is a serial, optionally followed by the device's model.
            string devicesFile = Machine("adb", "devices");
            string[][] devices = File.Exists(devicesFile) ? File.ReadAllLines(devicesFile).Select(line => line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries)).Where(words => words.Length > 0).ToArray() : new string[0][];
            string command = args.Length > 0 ? args[0] : "";

            if (command == "devices")
            {
                Console.WriteLine("List of devices attached");
                foreach (string[] device in devices)
                {
                    Console.WriteLine(device[0] + "\tdevice");
                }
                return 0;
            }
            if (command == "-s" && args.Skip(2).SequenceEqual(new[] { "shell", "getprop", "ro.product.model" }))
            {
                string[] device = devices.FirstOrDefault(words => words[0] == args[1]);
                if (device == null)
                {
                    Console.Error.WriteLine("adb: device '" + args[1] + "' not found");
                    return 1;
                }
                Console.WriteLine(device.Length > 1 ? device[1] : "");
                return 0;
            }
            if (command == "kill-server")
            {
                // adb kill-server stops the adb server daemon; this stub does nothing and reports
                // success.
                return 0;
            }
            if (command == "bugreport" && args.Length == 2)
            {
                if (devices.Length == 0)
                {
                    return Fail("adb: no devices/emulators found");
                }
                // With several devices attached, adb bugreport without -s fails with a
                // more-than-one-device error; this stub takes the first serial, and the zip holds
                // one short text entry rather than a full report.
                string serial = devices[0][0];
                using (ZipArchive archive = ZipFile.Open(args[1], ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("bugreport-" + serial + ".txt").Open()))
                {
                    writer.WriteLine("Bug report of device " + serial + " (adb stand-in)");
                }
                Console.WriteLine("Bug report copied to " + args[1]);
                return 0;
            }
            return Usage("adb devices | -s <serial> shell getprop ro.product.model | bugreport <file.zip> | kill-server");
        }

        /// <summary>
        /// Writes a pcapng file: a section header block, an interface description block with the
        /// link type, and an enhanced packet block for each "packet &lt;hex&gt;" line of the trace.
        /// </summary>
        private static int WritePcapng(string etlFile, string pcapngFile, ushort linkType)
        {
            if (!File.Exists(etlFile))
            {
                return Fail("Failed to open " + etlFile);
            }
            var packets = File.ReadAllLines(etlFile).Where(line => line.StartsWith("packet "))
                .Select(line => Enumerable.Range(0, (line.Length - 7) / 2).Select(i => Convert.ToByte(line.Substring(7 + 2 * i, 2), 16)).ToArray()).ToList();

            using (var writer = new BinaryWriter(File.Create(pcapngFile)))
            {
                writer.Write(0x0A0D0D0Au); writer.Write(28u); writer.Write(0x1A2B3C4Du);
                writer.Write((ushort)1); writer.Write((ushort)0); writer.Write(-1L); writer.Write(28u);

                writer.Write(1u); writer.Write(20u); writer.Write(linkType); writer.Write((ushort)0); writer.Write(0u); writer.Write(20u);

                // etl2pcapng gives each packet the time stamp of its trace event; here every
                // packet gets the same current time.
                ulong microseconds = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10;
                foreach (byte[] packet in packets)
                {
                    int padded = (packet.Length + 3) / 4 * 4;
                    uint length = (uint)(32 + padded);
                    writer.Write(6u); writer.Write(length); writer.Write(0u);
                    writer.Write((uint)(microseconds >> 32)); writer.Write((uint)microseconds);
                    writer.Write((uint)packet.Length); writer.Write((uint)packet.Length);
                    writer.Write(packet); writer.Write(new byte[padded - packet.Length]);
                    writer.Write(length);
                }
            }
            Console.WriteLine("Converted " + packets.Count + " packets to " + pcapngFile);
            return 0;
        }
    }
}
