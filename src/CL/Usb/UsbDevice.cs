using System;

using CL.Communication;
using CL.Protocols;

namespace CL.Usb
{
    /// <summary>
    /// A USB device seen as a link of reports; commands go through a UsbHidGenericChannel over the
    /// device itself. Dispose closes it, and it can be opened again afterwards.
    /// </summary>
    public abstract class UsbDevice : Link, IDisposable
    {
        private readonly UsbHidGenericChannel _channel;

        protected UsbDevice()
        {
            _channel = new UsbHidGenericChannel(this);
        }

        public int VendorId { get; protected set; }
        public int ProductId { get; protected set; }
        public string SerialNumber { get; protected set; }
        public string Path { get; protected set; }

        public new Direction Direction
        {
            get { return LinkDirection; }
        }

        public void Send(GenericCommand cmd, byte report = 0)
        {
            _channel.Send(cmd, report);
        }

        public GenericCommand Get<cmdType>()
        {
            return _channel.Get<cmdType>();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
