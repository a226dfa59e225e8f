/*
 * Queries an instrument over a ConnectionPort for its identity by sending "i" and scanning the
 * reply lines for version, date and serial number entries and a second-channel marker. readData is
 * the entry point: it pauses and drains the port around the query, and turns a read timeout into
 * an empty record. readInfo reads lines until a dashed separator follows a version or date entry.
 * It polls while the buffer is empty and re-sends the query once if any field is still missing.
 * The three Parse methods then cut each captured line down to its value, and MakeInfoString
 * formats the record for display.
 */
using System.Text;

namespace Read_Atmos
{

    internal class AtmosProtocol(ConnectionPort port)
    {
        private readonly ConnectionPort port = port;
        /// <summary>
        /// Raised every 200 ms while readInfo waits for more reply bytes, so a listener can show
        /// progress.
        /// </summary>
        public event EventHandler? evtWaiting;
        public record AtmosInfo(string Version, string Date, string SerialNumber, bool MultiChannel); // read only properties
        /// <summary>
        /// Trims each field and writes one "Label: value" line per field, showing the multi-channel
        /// flag as Yes or No.
        /// </summary>
        public static string MakeInfoString(AtmosInfo info)
        {
            var result = new StringBuilder();
            result.AppendLine(string.Format("Version: {0}", info.Version.Trim()));
            result.AppendLine(string.Format("Date: {0}", info.Date.Trim()));
            result.AppendLine(string.Format("Ser. No: {0}", info.SerialNumber.Trim()));
            result.AppendLine(string.Format("Multi: {0}", info.MultiChannel ? "Yes" : "No"));
            return result.ToString();
        }
        public AtmosInfo readData(string command)
        {
            // The pause before and after the drain lets stray bytes arrive so they are discarded
            // rather than read as part of the reply.
            Thread.Sleep(100);
            port.flush();
            Thread.Sleep(100);

            // This empty record is returned unchanged for any command other than "i", or when
            // readInfo throws TimeoutException, since the catch below swallows it.
            AtmosInfo atmosInfo = new("", "", "", false);
            if (command == "i")
            {
                try
                {
                    atmosInfo = readInfo();
                    Thread.Sleep(100); // let serial port settle
                    port.flush();
                }
                catch (TimeoutException)
                {
                    // could simply get timed out response every time, so give up
                }
            }
            return atmosInfo;
        }
        private AtmosInfo readInfo()
        {
            bool multi = false;
            port.Write("i\r\n");
            var version = string.Empty;
            var date = string.Empty;
            var serialNumber = string.Empty;
            bool nextDashLinEnds = false;
            bool endOfRead = false;
            // Gives the instrument time to start answering before the first line read, which
            // blocks and can throw TimeoutException.
            Thread.Sleep(200);
            string readLine;
            while (true) // go until dashed line
            {
                readLine = port.ReadLine();
                GetInfo(readLine, ref multi, ref version, ref date, ref serialNumber, ref nextDashLinEnds);
                // The loop ends only on a dashed line seen after a version or date entry has set
                // nextDashLinEnds, so separators earlier in the reply are passed over.
                if (readLine.Contains("-----------") & nextDashLinEnds)
                {
                    break;
                }
                bool charsAvailable = false;
                // When nothing is buffered, polls up to 40 times at 200 ms (about 8 s), raising
                // evtWaiting and pumping Windows Forms messages so the UI stays responsive; it
                // stops reading if no byte arrives in that time.
                if (port.BytesToRead == 0 || readLine.Contains("Customer") & endOfRead)
                {
                    for (var i = 0; i < 40; i++)
                    {
                        Thread.Sleep(200);
                        evtWaiting?.Invoke(this, EventArgs.Empty);
                        System.Windows.Forms.Application.DoEvents();
                        if (port.BytesToRead > 0)
                        {
                            charsAvailable = true;
                            break;
                        }
                    }
                    if (!charsAvailable)
                    {
                        break; // give up if nothing available
                    }
                }
                endOfRead = false;
            }
            // The port is drained and the query sent again; this second loop leaves only on the
            // closing dashed line and sleeps briefly whenever an empty line is read.
            if (version == string.Empty || serialNumber == string.Empty || date == string.Empty) // if any not read, try again
            {
                port.flush();
                port.Write("i\r\n");
                nextDashLinEnds = false;
                while (true) // go until dashed line
                {
                    readLine = port.ReadLine();
                    GetInfo(readLine, ref multi, ref version, ref date, ref serialNumber, ref nextDashLinEnds);
                    if (readLine.Contains("-----------") & nextDashLinEnds)
                    {
                        break;
                    }
                    if (readLine == "")
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                }
            }
            // strip off the unwanted prefixes
            var versionStr = ParseVersion(version);
            var dateStr = ParseDate(date);
            var serialNumberStr = ParseSerialNumber(serialNumber);
            var info = new AtmosInfo(versionStr, dateStr, serialNumberStr, multi);
            return info;
        }
        /// <summary>
        /// One line can match several checks, and a later line with the same label overwrites the
        /// earlier value. Any line containing Voi[2] marks the device multi-channel.
        /// </summary>
        private static void GetInfo(string str, ref bool multi, ref string version, ref string date, ref string serialNumber, ref bool nextDashLinEnds)
        {
            if (str.Contains("Version Number"))
            {
                nextDashLinEnds = true;  // version no is last but 1 entry
                version = str;
            }
            if (str.Contains("Serial Number"))
            {
                serialNumber = str;
            }
            if (str.Contains("Date"))
            {
                nextDashLinEnds = true;  // date is last entry, so next " ---" is end of readings
                date = str;
            }
            if (str.Contains("Voi[2]"))
            {
                multi = true;
            }
        }

        /// <summary>
        /// Takes the third space-separated token, so "Serial Number 12345" gives "12345"; fewer
        /// than three tokens gives N/A.
        /// </summary>
        private string ParseSerialNumber(string serialNumber)
        {
            string[] tokens = serialNumber.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 2)
            {
                if (tokens[2].Trim().Length == 0)
                {
                    serialNumber = "N/A";
                }
                else
                {
                    serialNumber = tokens[2];
                }
            }
            else
            {
                serialNumber = "N/A";
            }
            return serialNumber.Trim();
        }

        /// <summary>
        /// Returns the third space-separated token, or Unknown when the line has fewer than three.
        /// </summary>
        private string ParseDate(string date)
        {
            string[] tokens = date.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 2)
            {
                return tokens[2];
            }
            return "Unknown";
        }

        /// <summary>
        /// Joins the third and fourth tokens with a space, so "Version Number 1.2 beta" gives "1.2
        /// beta" and any later tokens are dropped; with exactly three tokens it returns the third,
        /// and with fewer it returns N/A.
        /// </summary>
        private string ParseVersion(string version)
        {
            string[] tokens = version.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 3)
            {
                return tokens[2] + " " + tokens[3];
            }
            else if (tokens.Length > 2)
            {
                return tokens[2];
            }
            return "N/A";
        }
    }
}
