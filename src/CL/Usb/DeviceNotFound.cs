using CL.Utilities;

namespace CL.Usb
{
    /// <summary>
    /// Raised when no single device matches the request.
    /// </summary>
    public class DeviceNotFound : ClException
    {
        public DeviceNotFound(string message) : base(message) { }
    }
}
