using System.Management;

namespace Read_Atmos
{
    partial class PortLister
    {
        /// <summary>
        /// Asks WMI for the serial ports and returns the port name of the first one whose USB
        /// vendor and product ids match, or string.Empty when none does.
        /// </summary>
        private static string GetPortName(PortIdentifier portIdentifier)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                foreach (ManagementObject port in searcher.Get())
                {
                    var portInfo = new PortInfo(port["PNPDeviceID"]?.ToString() ?? "",
                        port["Caption"]?.ToString() ?? "", port["DeviceID"]?.ToString() ?? "");
                    if (portInfo.ID.VendorId == portIdentifier.VendorId &&
                        portInfo.ID.ProductId == portIdentifier.ProductId)
                    {
                        return portInfo.PortName;
                    }
                }
            }
            return string.Empty;
        }
    }
}
