/*
 * Talks to a pipette over a ConnectionPort: it relays the port's waiting event, sends commands and
 * reads the reply lines that follow, and parses a "key=value" information dump into a PipetteInfo.
 * Each exchange writes to the port and then reads line by line, and an empty line marks the end of
 * a reply, so two exchanges must not run at the same time on one port. MakeInfoString turns the
 * parsed struct back into text for display.
 */
using System;
using System.Threading;
using LanguageExt;
using LanguageExt.Common;
using static LanguageExt.Prelude;
using CultureInfo = System.Globalization.CultureInfo;

namespace Read_Atmos
{
	internal class PipetteProtocol
        {
            public event EventHandler evtWaiting;

            ConnectionPort port;
            public PipetteProtocol(ConnectionPort port) {
                this.port = port;
                // Forwards the port's waiting event with the original sender; the null check
                // allows the event to have no subscribers.
                port.evtWaiting += (sender, e) => evtWaiting?.Invoke(sender, e);
            }

            /// <summary>
            /// Keys that never arrive keep their defaults: null strings, 0 for the counts and false
            /// for MultiChannel.
            /// </summary>
            public struct PipetteInfo
            {
                public string SerialNumber;
                public string Version;
                public int Channels;
                public string Pn;
                public string Hw;
                public string Protocol;
                public string Description;
                public string CalFileVersion;
                public string CalExpireDate;
                public string EpnCode;
                public int CompareFile;
                public string NextService;
                public string Wirewriter;
                public string WWCode;
                public bool MultiChannel;
            }
        /// <summary>
        /// Writes the command and, if its echo comes back, prints each following line to the
        /// console until an empty line arrives. The return value is that final empty line, or "Echo
        /// failed" when no echo matched, so the reply text itself reaches only the console.
        /// </summary>
        public string DoCommandInParseableWay(string command, WaitForEcho wait)
        {
	        port.Write(command);
            if (!WaitForEcho(command, wait))
            {
                return "Echo failed";
            }

            string response;
            do{
                response = port.ReadLine();
                if (response.Length > 0)
                {
                    Console.WriteLine(response);
                }
                else
                {
                    break;
                }
            } while (true);
            return response;
        }

        /// <summary>
        /// Compares trimmed lines with the trimmed command until one matches or 500 ms have passed.
        /// The timeout is checked only between reads, so time spent inside a single ReadLine call
        /// is not cut short.
        /// </summary>
        bool WaitForEcho(string command, WaitForEcho wait)
        {
            // Wait for the echo of the command
            string? line = port.ReadLine().Trim();
            using var ch = new CancellationTokenSource(500);
                do{
                if(line == command.Trim())
                        return true;  // Return true if the echo is received
                    line = port.ReadLine().Trim();
                }while(!ch.Token.IsCancellationRequested);
                ch.Cancel();
                ch.Dispose();
                return false;  // Return false if the echo is not received within the timeout
        }
		/// <summary>
		/// Flushes, sends "K" and collects "key=value" lines until an empty line arrives. Each line
		/// fills the field of the first key it contains (Version only at the start, so that
		/// CalFileVersion keeps its own), and a line with no matching key is ignored.
		/// </summary>
		public PipetteInfo readData(string arg)
		{
			PipetteInfo val = default(PipetteInfo);
            string line;

            // Flushing first keeps earlier replies from being taken as info lines.
            port.flush();
            port.Write("K");
            do
            { // check for more characters

                line = port.ReadLine();
                if (line.Length > 0)
                {
                    if (line.Contains("SerNr"))
                    {
                        // The value is the text after the first '=' and before any second one, so
                        // "SerNr=A12" gives "A12".
                        var match = line.Split('=')[1];
                        val.SerialNumber = match;
                        continue;
                    }
                    if (line.StartsWith("Version"))
                    {
                        var match = line.Split('=')[1];
                        val.Version = match;
                        continue;
                    }
                    if (line.Contains("Channels"))
                    {
                        var match = line.Split('=')[1];
                        // A value that is not an integer leaves Channels at 0.
                        int.TryParse(match, out int channels);
                        val.Channels = channels;
                        continue;
                    }
                    if (line.Contains("P/N"))
                    {
                        var match = line.Split('=')[1];
                        val.Pn = match;
                        continue;
                    }
                    if (line.Contains("HW"))
                    {
                        var match = line.Split('=')[1];
                        val.Hw = match;
                        continue;
                    }
                    if (line.Contains("Protocol"))
                    {
                        var match = line.Split('=')[1];

                        val.Protocol = match;
                        continue;
                    }
                    if (line.Contains("Description"))
                    {
                        var match = line.Split('=')[1];
                        val.Description = match;
                        continue;
                    }
                    if (line.Contains("CalFileVersion"))
                    {
                        var match = line.Split('=')[1];
                        val.CalFileVersion = match;
                        continue;
                    }
                    if (line.Contains("CalExpireDate"))
                    {
                        var match = line.Split('=')[1];
                        val.CalExpireDate = match;
                        continue;
                    }
                    if (line.Contains("EpnCode"))
                    {
                        var match = line.Split('=')[1];
                        val.EpnCode = match;
                        continue;
                    }
                    if (line.Contains("CompareFile"))
                    {
                        var match = line.Split('=')[1];
                        int.TryParse(match, out int cmpf);
                        val.CompareFile = cmpf;
                        continue;
                    }
                    if (line.Contains("NextService"))
                    {
                        var match = line.Split('=')[1];
                        val.NextService = match;
                        continue;
                    }
                    if (line.Contains("Wirewriter"))
                    {
                        var match = line.Split('=')[1];
                        val.Wirewriter = match;
                        continue;
                    }
                    if (line.Contains("WW-Code"))
                    {
                        var match = line.Split('=')[1];
                        val.WWCode = match;
                        continue;
                    }
                    // This flag needs only the marker text in the line, with no '=' value.
                    if (line.Contains("MULTI-CHANNEL"))
                    {
                        val.MultiChannel = true;
                        continue;
                    }
                }
                else
                {
                    // An empty line ends the dump.
                    break;
                }

            } while (true);
            return val;
        }

		/// <summary>
		/// One "label: value" line per field, ending with " MULTI-CHANNEL" and a newline for
		/// multi-channel units or with an extra blank line otherwise. Unset fields print empty or
		/// 0.
		/// </summary>
		public static string MakeInfoString(PipetteInfo info)
        {
            return $"SerNr: {info.SerialNumber}"
                + $"\nVersion: {info.Version}"
                + $"\nChannels: {info.Channels}"
                + $"\nP/N: {info.Pn}"
                + $"\nHW: {info.Hw}"
                + $"\nProtocol: {info.Protocol}"
                + $"\nDescription: {info.Description}"
                + $"\nCalFileVersion: {info.CalFileVersion}"
                + $"\nCalExpireDate: {info.CalExpireDate}"
                + $"\nEpnCode: {info.EpnCode}"
                + $"\nCompareFile: {info.CompareFile}"
                + $"\nNextService: {info.NextService}"
                + $"\nWirewriter: {info.Wirewriter}"
                + $"\nWW-Code: {info.WWCode}"
                + (info.MultiChannel ? "\n MULTI-CHANNEL" : "\n") + "\n";
        }
    }
}
