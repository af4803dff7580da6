namespace CL.Utilities
{
    /// <summary>
    /// Raised when a reply carries NACK instead of ACK.
    /// </summary>
    public class NackDetected : ClException
    {
        public NackDetected(string message) : base(message) { }
    }
}
