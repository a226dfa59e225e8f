/*
 * Wraps a System.IO.Ports serial port for the protocol layer, reporting connect and write failures
 * as LanguageExt Fin values instead of exceptions. The constructor creates an unconfigured port.
 * Connect replaces it with one that has 8-second read and write timeouts and DTR and RTS enabled,
 * then opens it. ReadLine, flush and BytesToRead act on whichever port object is current.
 */
using LanguageExt;
using System.IO.Ports;

namespace Read_Atmos
{
    internal class ConnectionPort
    {
        private SerialPort? port;
        /// <summary>
        /// Milliseconds; once a port from Connect is in use, a ReadLine that gets no complete line
        /// in this time throws TimeoutException.
        /// </summary>
        private const int READ_TIMEOUT = 8_000;
        private const int WRITE_TIMEOUT = 8_000;

        private string PortName { get; set; }

        public int BytesToRead => port!.BytesToRead;

        public event EventHandler? evtWaiting;

        public ConnectionPort(string portName)
        {
            PortName = portName;
            port = new SerialPort(portName);
        }

        public void Open()
        {
            port!.Open();
        }

        public void Close()
        {
            port!.Close();
        }

        public Fin<string> Connect()
        {
            // Fails early only when the machine reports no serial ports at all; it does not check
            // that PortName is among them.
            if (SerialPort.GetPortNames().Length ==  0)
            {
                return Fin<string>.Fail("No serial ports found.");
            }
            try
            {
                port = new SerialPort(PortName);
                port.ReadTimeout = READ_TIMEOUT;
                port.WriteTimeout = WRITE_TIMEOUT;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.Open();
                return Fin<string>.Succ("");
            }
            catch (Exception ex)
            {
                return Fin<string>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Drains the receive buffer one character at a time until BytesToRead reaches zero; bytes
        /// arriving afterwards stay queued.
        /// </summary>
        public void flush()
        {
            if (port != null)
            {
                while (port.BytesToRead > 0)
                {
                    port.ReadChar();
                }
            }
        }

        internal string ReadLine()
        {
            if (port != null)
            {
                return port.ReadLine();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns Fail instead of throwing when the port is missing or closed, and wraps
        /// exceptions such as a write timeout.
        /// </summary>
        internal Fin<string> Write(string cmd)
        {
            if (port == null || !port.IsOpen)
            {
                return Fin<string>.Fail("Serial port is not open.");
            }
            try
            {
                port.Write(cmd);
                return Fin<string>.Succ("");
            }
            catch (Exception ex)
            {
                return Fin<string>.Fail(ex.Message);
            }
        }
    }
}
