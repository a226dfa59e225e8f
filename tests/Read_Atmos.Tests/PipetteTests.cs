/*
 * With the device script in --pipette mode, these tests check that PortLister finds the pipette
 * port by its USB ids and not the Atmos port, that readData fills every PipetteInfo field from the
 * device's answers, and that a command sent with WaitForEcho.Yes returns an empty string and
 * writes the reply to the console.
 */
using System.IO;
using Xunit;

namespace Read_Atmos.Tests
{
    public class PipetteTests
    {
        /// <summary>
        /// Fails the test at once if Connect does not succeed; the caller closes the port.
        /// </summary>
        private static ConnectionPort ConnectPipette()
        {
            var port = new ConnectionPort(PortLister.GetPipettePortName());
            Assert.True(port.Connect().IsSucc);
            return port;
        }

        [Fact]
        public void PipettePortIsFoundByItsUsbIds()
        {
            using var device = new AtmosDevice("--pipette");

            Assert.Equal(AtmosDevice.Link, PortLister.GetPipettePortName());
            // The Atmos lookup finds no port whose ids match, so GetPortName returns string.Empty.
            Assert.Equal("", PortLister.GetAtmosPortName());
            Assert.Contains(AtmosDevice.Link, PortLister.GetAvailablePorts());
        }

        [Theory]
        [InlineData("", 1, false)]
        [InlineData("--multi", 8, true)]
        public void ReadDataFillsEveryField(string option, int channels, bool multi)
        {
            using var device = new AtmosDevice($"--pipette --serial 0815 --version \"4.2 C\" {option}");
            var port = ConnectPipette();

            var info = new PipetteProtocol(port).readData("");
            port.Close();

            // Grouping the fields into tuples lets one assertion show every mismatch together.
            Assert.Equal(("0815", "4.2 C", channels, "EP-1200", "3", "2", "Electronic pipette"),
                (info.SerialNumber, info.Version, info.Channels, info.Pn, info.Hw, info.Protocol, info.Description));
            Assert.Equal(("7", "1-12-2027", "E-55", 4, "1-6-2027", "WR9", "77", multi),
                (info.CalFileVersion, info.CalExpireDate, info.EpnCode, info.CompareFile, info.NextService,
                    info.Wirewriter, info.WWCode, info.MultiChannel));
            var text = PipetteProtocol.MakeInfoString(info);
            Assert.Contains("SerNr: 0815\nVersion: 4.2 C\n", text);
            Assert.Contains("\nCalFileVersion: 7\n", text);
            // The MULTI-CHANNEL marker appears only when the device reports several channels.
            Assert.Equal(multi, text.Contains(" MULTI-CHANNEL"));
        }

        [Fact]
        public void CommandWaitsForItsEchoAndPrintsTheReply()
        {
            using var device = new AtmosDevice("--pipette --serial 42");
            var port = ConnectPipette();
            var console = Console.Out;
            var output = new StringWriter();
            // The console is redirected to capture the printed reply and is restored in finally,
            // so later tests write to the real console even if an assertion fails.
            Console.SetOut(output);
            try
            {
                Assert.Equal("", new PipetteProtocol(port).DoCommandInParseableWay("K\n", WaitForEcho.Yes));
            }
            finally
            {
                Console.SetOut(console);
                port.Close();
            }

            // The reply is written as a console line, so it ends with Environment.NewLine.
            Assert.StartsWith("SerNr=42" + Environment.NewLine, output.ToString());
        }
    }
}
