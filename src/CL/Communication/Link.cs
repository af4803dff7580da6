/*
 * Abstract line-oriented transport: subclasses supply Open, Close, ReadLine and WriteLine, and
 * this base maps byte-array Read and Write onto those line calls through ASCII encoding. Direction
 * and display name are derived rather than stored: LinkDirection comes from the CanRead and
 * CanWrite flags that subclass constructors set, and Name comes from ToString. Both timeouts start
 * at DEFAULT_TIMEOUT, 1000 ms, until a subclass or caller changes them.
 */
using System;
using System.Linq;
using System.Text;

namespace CL.Communication
{
    public abstract class Link
    {
        protected const string ENDLINE = "\n";
        protected const int DEFAULT_TIMEOUT = 1000;

        protected int _wTimeout = DEFAULT_TIMEOUT;
        protected int _rTimeout = DEFAULT_TIMEOUT;

        public abstract void Open();
        public abstract void Close();
        public abstract int BufferInSize { get; }
        public abstract int BufferOutSize { get; }
        public abstract int ByteToRead { get; }
        public abstract void Flush();
        public abstract string ReadLine();
        public abstract void WriteLine(string str);

        public Link()
        {
            IsOpen = false;
        }

        public bool IsOpen { get; protected set; }

        public Direction LinkDirection
        {
            get
            {
                if (CanRead && CanWrite) return Direction.InOut;
                else if (CanRead) return Direction.In;
                else if (CanWrite) return Direction.Out;
                else return Direction.Unknown;
            }
        }

        /// <summary>
        /// With the default ToString, the full type name CL.Communication.PrologixLink yields
        /// PrologixLink.
        /// </summary>
        public string Name
        {
            get
            {
                string[] parts = ToString().Split('.');
                return parts.Last();
            }
        }

        public virtual bool CanRead { get; internal set; }

        public virtual int ReadTimeout
        {
            get { return _rTimeout; }
            set { _rTimeout = value; }
        }

        /// <summary>
        /// Reads one line and copies at most count bytes; the rest of a longer line is dropped. No
        /// line read (a timeout) gives 0.
        /// </summary>
        public virtual int Read(byte[] buffer, int offset, int count)
        {
            string line = ReadLine();
            if (line == null) return 0;
            byte[] data = Encoding.ASCII.GetBytes(line);
            int length = Math.Min(count, data.Length);
            Buffer.BlockCopy(data, 0, buffer, offset, length);
            return length;
        }

        public virtual bool CanWrite { get; internal set; }

        public virtual int WriteTimeout
        {
            get { return _wTimeout; }
            set { _wTimeout = value; }
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        {
            // The scan covers the whole array, not just the offset..count slice, so a newline
            // anywhere in buffer rejects the call.
            if (buffer.Contains(Convert.ToByte(ENDLINE[0])))
                throw new ArgumentException("Endline character is not supported by Write method");

            WriteLine(Encoding.ASCII.GetString(buffer, offset, count));
        }

        /// <summary>
        /// InOut equals In | Out numerically, which matches how LinkDirection combines the two
        /// flags.
        /// </summary>
        public enum Direction
        {
            Unknown = 0,
            In = 1,
            Out = 2,
            InOut = 3,
        }
    }
}
