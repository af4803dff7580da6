using CL.Utilities;

namespace CL.Usb
{
    /// <summary>
    /// Raised when a report can't be written to the device.
    /// </summary>
    public class UsbWriteException : ClException
    {
        public UsbWriteException(string message) : base(message) { }
    }
}
