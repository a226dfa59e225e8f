/*
 * Reflection helpers reach MainForm's private fields and handlers, and the tests check the form's
 * startup state and what clicking Connect shows with and without the device script running.
 * Parallel test runs are turned off for the whole assembly because every device test uses the same
 * link path, and one test swaps the console output.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Read_Atmos.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Looks up a non-public instance field by name; if the field is renamed, GetField returns
        /// null and the call throws.
        /// </summary>
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

        /// <summary>
        /// Invokes a non-public instance method by name; an exception thrown inside arrives wrapped
        /// in TargetInvocationException.
        /// </summary>
        internal static object Call(object owner, string name, params object[] arguments) =>
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);

        /// <summary>
        /// The status text is the first item of the status strip.
        /// </summary>
        internal static string Status(MainForm form) => Field<StatusStrip>(form, "statusStrip").Items[0].Text;

        /// <summary>
        /// Clicks "Connect Atmos" as the window does, and closes the port when the test is done.
        /// </summary>
        internal static MainForm Connect()
        {
            var form = new MainForm();
            Call(form, "csMainButton_Click", form, EventArgs.Empty);
            // The port is closed when the test disposes the form, so it is released before the
            // next test starts its device.
            form.Disposed += (_, _) => Field<ConnectionPort?>(form, "connectionPort")?.Close();
            return form;
        }

        [Fact]
        public void StartShowsNotConnectedWithDownloadDisabled()
        {
            using var form = new MainForm();

            Assert.Equal("Read Atmos", form.Text);
            Assert.Equal("not connected", Status(form));
            Assert.False(Field<Panel>(form, "panelDownload").Enabled);
            Assert.False(Field<Button>(form, "btnExport").Enabled);
            Assert.False(Field<Button>(form, "btnOpenFile").Enabled);
        }

        [Theory]
        [InlineData("", "Multi: No")]
        [InlineData("--multi", "Multi: Yes")]
        public void ConnectShowsTheInstrumentsIdentification(string option, string multi)
        {
            using var device = new AtmosDevice($"--serial 4711 --version \"2.3 B\" --date 2-3-2025 {option}");
            using var form = Connect();

            // Line endings are normalised to LF so the expected text matches either style.
            Assert.Equal($"Version: 2.3 B\nDate: 2-3-2025\nSer. No: 4711\n{multi}\n",
                Field<TextBox>(form, "tbAtmosInfo").Text.Replace("\r\n", "\n"));
            Assert.Equal($"Connected to port {AtmosDevice.Link}", Status(form));
            Assert.True(Field<Panel>(form, "panelDownload").Enabled);
            Assert.True(Field<Button>(form, "btnExport").Enabled);
        }

        [Fact]
        public void ConnectWithoutInstrumentFindsNoPort()
        {
            // No device is running, so no serial port matches the Atmos ids.
            using var form = Connect();

            Assert.Equal("No Atmos port found.", Status(form));
            Assert.False(Field<Panel>(form, "panelDownload").Enabled);
        }
    }
}
