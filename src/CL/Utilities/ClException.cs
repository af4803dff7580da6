using System;

namespace CL.Utilities
{
    /// <summary>
    /// Base of the library's exceptions. The message is formatted with the arguments when there
    /// are any, and taken as it is otherwise.
    /// </summary>
    public class ClException : Exception
    {
        public ClException(string format, params object[] args)
            : base(Format(format, args)) { }

        internal static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
