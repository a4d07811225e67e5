using System;
using System.Threading;

namespace FenveNor.SerialPortModel
{
    /// <summary>
    /// A serial port for the instruments' infra-red link, over the framework's own serial port.
    /// Open and Close nest: the device opens on the first Open and closes on the last Close, so a
    /// caller that already holds the port open may call them again.
    /// </summary>
    public class SerialPort
    {
        public enum EBaudRate
        {
            BAUD_9600 = 9600
        }

        public enum EParity
        {
            PARITY_NONE = System.IO.Ports.Parity.None
        }

        public enum EDataBits
        {
            DATABITS_8 = 8
        }

        public enum EStopBits
        {
            STOPBITS_2 = System.IO.Ports.StopBits.Two
        }

        /// <summary>
        /// Stands for the USB/serial adapter in SystemPorts.
        /// </summary>
        public const string USB_INTERFACE = "USB";

        private System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();
        private int openCount = 0;
        private bool xonXoff = false;
        private bool rtsCts = false;
        private bool infraRedLink = false;

        public string PortName { get; set; }

        /// <summary>
        /// Use the USB/serial adapter: the first system port whose name holds "USB".
        /// </summary>
        public bool UseUsbInterface { get; set; }

        public EBaudRate BaudRate
        {
            set { this.port.BaudRate = (int)value; }
        }

        public EParity Parity
        {
            set { this.port.Parity = (System.IO.Ports.Parity)value; }
        }

        public EDataBits DataBits
        {
            set { this.port.DataBits = (int)value; }
        }

        public EStopBits StopBits
        {
            set { this.port.StopBits = (System.IO.Ports.StopBits)value; }
        }

        public bool XonXoff
        {
            set { this.xonXoff = value; }
        }

        /// <summary>
        /// The framework's port has no DTR/DSR handshake, so only RTS/CTS and XON/XOFF take effect.
        /// </summary>
        public bool DtrDsr
        {
            set { }
        }

        public bool RtsCts
        {
            set { this.rtsCts = value; }
        }

        public bool Dtr
        {
            set { this.port.DtrEnable = value; }
        }

        public bool Rts
        {
            set { this.port.RtsEnable = value; }
        }

        /// <summary>
        /// An infra-red link is half duplex: whatever is still queued when a command goes out is
        /// stale, or the link's echo, so it is dropped first.
        /// </summary>
        public bool infraRed
        {
            set { this.infraRedLink = value; }
        }

        /// <summary>
        /// "USB" first, then the system's serial ports.
        /// </summary>
        public string[] SystemPorts
        {
            get
            {
                string[] names = System.IO.Ports.SerialPort.GetPortNames();
                string[] ports = new string[names.Length + 1];

                ports[0] = USB_INTERFACE;
                Array.Copy(names, 0, ports, 1, names.Length);
                return ports;
            }
        }

        /// <summary>
        /// Bytes waiting to be read; 0 when the port is closed or has gone.
        /// </summary>
        public int BytesUsedRQ
        {
            get
            {
                try
                {
                    return this.port.BytesToRead;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Bytes still to be sent; 0 when the port is closed or has gone.
        /// </summary>
        public int BytesUsedTQ
        {
            get
            {
                try
                {
                    return this.port.BytesToWrite;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns false when the port can't be opened.
        /// </summary>
        public bool Open()
        {
            if (this.openCount == 0)
            {
                string name = this.PortName;

                if (this.UseUsbInterface)
                {
                    name = Array.Find(System.IO.Ports.SerialPort.GetPortNames(), p => p.ToUpperInvariant().Contains(USB_INTERFACE));
                }
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }
                try
                {
                    this.port.PortName = name;
                    if (this.xonXoff)
                    {
                        this.port.Handshake = this.rtsCts ? System.IO.Ports.Handshake.RequestToSendXOnXOff : System.IO.Ports.Handshake.XOnXOff;
                    }
                    else
                    {
                        this.port.Handshake = this.rtsCts ? System.IO.Ports.Handshake.RequestToSend : System.IO.Ports.Handshake.None;
                    }
                    this.port.Open();
                }
                catch (Exception)
                {
                    return false;
                }
            }
            this.openCount++;
            return true;
        }

        public void Close()
        {
            if (this.openCount > 0)
            {
                this.openCount--;
                if (this.openCount == 0)
                {
                    this.port.Close();
                }
            }
        }

        public bool WriteBinary(byte[] buffer)
        {
            try
            {
                if (this.infraRedLink)
                {
                    this.port.DiscardInBuffer();
                }
                this.port.Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// What has arrived so far, without waiting; null when nothing has.
        /// </summary>
        public byte[] ReadBinary()
        {
            try
            {
                int count = this.port.BytesToRead;

                if (count > 0)
                {
                    byte[] buffer = new byte[count];
                    return (this.port.Read(buffer, 0, count) == count) ? buffer : null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Exactly count bytes, or null when they have not all arrived within timeoutMs; what did
        /// arrive is then left queued.
        /// </summary>
        public byte[] ReadBinary(int count, int timeoutMs)
        {
            try
            {
                long endTime = DateTime.Now.Ticks + timeoutMs * 10000L;

                while (this.port.BytesToRead < count)
                {
                    if (DateTime.Now.Ticks >= endTime)
                    {
                        return null;
                    }
                    Thread.Sleep(10);
                }

                byte[] buffer = new byte[count];
                int read = 0;

                while (read < count)
                {
                    read += this.port.Read(buffer, read, count - read);
                }
                return buffer;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
