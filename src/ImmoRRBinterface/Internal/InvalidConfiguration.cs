using CL.Utilities;

namespace ImmoRRBinterface.Internal
{
    /// <summary>
    /// Raised when the box's configuration can't be read or isn't supported.
    /// </summary>
    public class InvalidConfiguration : ClException
    {
        public InvalidConfiguration(string message) : base(message) { }
    }
}
