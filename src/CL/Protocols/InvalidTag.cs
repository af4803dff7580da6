using CL.Utilities;

namespace CL.Protocols
{
    /// <summary>
    /// Raised when a reply tag differs from the expected one.
    /// </summary>
    public class InvalidTag : ClException
    {
        public InvalidTag(string message) : base(message) { }

        public InvalidTag(byte excpected, byte received)
            : base("Invalid tag [{0} vs {1}]", new object[] { excpected, received }) { }
    }
}
