// Stand-in for WMI (System.Management) on machines without Windows. It answers the
// Win32_SerialPort query that PortLister.GetPortName makes from a plain table of the serial
// devices attached now: one line a device, DeviceID, Caption and PNPDeviceID separated by tabs.
// The table is the file named by WMI_SERIAL_PORTS, else /tmp/wmi-serial-ports.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var table = Environment.GetEnvironmentVariable("WMI_SERIAL_PORTS") ?? "/tmp/wmi-serial-ports";
            var ports = new List<ManagementObject>();
            if (File.Exists(table))
            {
                foreach (var line in File.ReadAllLines(table))
                {
                    var fields = line.Split('\t');
                    if (fields.Length == 3)
                    {
                        ports.Add(new ManagementObject(new Dictionary<string, object>
                        {
                            ["DeviceID"] = fields[0], ["Caption"] = fields[1], ["PNPDeviceID"] = fields[2]
                        }));
                    }
                }
            }
            return new ManagementObjectCollection(ports);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
