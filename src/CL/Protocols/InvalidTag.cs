/*
 * Exception for a tag mismatch, with the expected and received tag bytes written into its message.
 */
using CL.Utilities;

namespace CL.Protocols
{
    public class InvalidTag : ClException
    {
        public InvalidTag(string message) : base(message) { }

        public InvalidTag(byte expected, byte received)
            : base("Invalid tag [{0} vs {1}]", new object[] { expected, received }) { }
    }
}
