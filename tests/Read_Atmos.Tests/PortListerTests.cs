/*
 * Checks that PortInfo leaves the vendor and product ids empty for both PNP device id forms given:
 * a plain serial port and an FTDI bus id.
 */
using Xunit;

namespace Read_Atmos.Tests
{
    public class PortListerTests
    {
        [Theory]
        [InlineData(@"ACPI\PNP0501\0")]
        [InlineData(@"FTDIBUS\VID_0403+PID_6001")]
        public void PortInfoWithoutVidPartHasEmptyIds(string pnpDeviceId)
        {
            var info = new PortInfo(pnpDeviceId, "Communications Port", "COM1");

            Assert.Equal("", info.ID.VendorId);
            Assert.Equal("", info.ID.ProductId);
        }
    }
}
