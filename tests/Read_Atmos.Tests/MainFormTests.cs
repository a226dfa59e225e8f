using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Read_Atmos.Tests
{
    public class MainFormTests
    {
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

        [Fact]
        public void StartShowsNotConnectedWithDownloadDisabled()
        {
            using var form = new MainForm();

            Assert.Equal("Read Atmos", form.Text);
            Assert.Equal("not connected", Field<StatusStrip>(form, "statusStrip").Items[0].Text);
            Assert.False(Field<Panel>(form, "panelDownload").Enabled);
            Assert.False(Field<Button>(form, "btnExport").Enabled);
            Assert.False(Field<Button>(form, "btnOpenFile").Enabled);
        }
    }
}
