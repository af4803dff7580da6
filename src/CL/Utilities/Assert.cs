using System;

namespace CL.Utilities
{
    /// <summary>
    /// Condition checks that throw ClException, or the given exception type, with a formatted
    /// message.
    /// </summary>
    public static class Assert
    {
        public static void IsTrue(bool condition, string format, params object[] args)
        {
            if (!condition) throw new ClException(format, args);
        }

        /// <summary>
        /// TException must have a constructor that takes the message.
        /// </summary>
        public static void IsTrue<TException>(bool condition, string format, params object[] args) where TException : Exception
        {
            if (!condition) throw (TException)Activator.CreateInstance(typeof(TException), ClException.Format(format, args));
        }

        public static void IsFalse<TException>(bool condition, string format, params object[] args) where TException : Exception
        {
            IsTrue<TException>(!condition, format, args);
        }
    }
}
