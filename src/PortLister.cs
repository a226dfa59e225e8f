/*
 * Lists serial ports and identifies USB serial devices by vendor and product id. The two lookup
 * helpers pass a fixed PortIdentifier to GetPortName. PortInfo derives its PortIdentifier from a
 * Plug and Play device id string, and GetAvailablePorts returns the names reported by
 * SerialPort.GetPortNames.
 */
using System.IO.Ports;
using System.Management;

namespace Read_Atmos
{
    // get available port numbers

    partial class PortLister
    {
        public static string[] GetAvailablePorts()
        {
            string[] portList = SerialPort.GetPortNames(); // gets all ports
            return portList;
        }

        public static string GetAtmosPortName() {
            var portIdentifier = new PortIdentifier { VendorId = "303A", ProductId = "1001" };
            return GetPortName(portIdentifier);
        }

        public static string GetPipettePortName()
        {
            var portIdentifier = new PortIdentifier { VendorId = "24BC", ProductId = "2202" };
            return GetPortName(portIdentifier);
        }
    }

    internal class PortInfo
    {
        private string PNPDeviceID { get; set; }
        public PortIdentifier ID { get; set; }
        public string Caption {  get; set; }
        public string PortName { get; set; }

        /// <summary>
        /// deviceID is stored as PortName, and the vendor and product ids are parsed from the Plug
        /// and Play id.
        /// </summary>
        public PortInfo(string pNPDeviceID, string caption, string deviceID)
        {
            this.PNPDeviceID = pNPDeviceID;
            var (vendorId, productId) = GetVendorAndProductId(pNPDeviceID);
            ID = new () { VendorId = vendorId, ProductId = productId };

            this.Caption = caption;
            this.PortName = deviceID;
        }
        /// <summary>
        /// Splits on backslash and ampersand, so "USB\VID_1234&amp;PID_5678\ABC" yields USB,
        /// VID_1234, PID_5678 and ABC. Dropping the first four characters of the second and third
        /// parts gives 1234 and 5678. An id without VID in its second part gives two empty strings.
        /// </summary>
        private static (string vendorId, string productId) GetVendorAndProductId(string pNPDeviceID)
        {
            string[] parts = pNPDeviceID.Split(new[] { '\\', '&' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 && parts[1].Contains("VID"))
            {
                string vendorId = parts[1].Substring(4); // "VID" == 3 characters, then "_"
                string productId = parts[2].Substring(4);
                return (vendorId, productId);
            }
            return ("", "");
        }
    }

    /// <summary>
    /// Both ids are required, so every object initializer must set them.
    /// </summary>
    internal class PortIdentifier()
    {
        public required string VendorId { get; set; }
        public required string ProductId { get; set; }
    }
}
