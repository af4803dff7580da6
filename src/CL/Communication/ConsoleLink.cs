using System;
using System.Runtime.InteropServices;

namespace CL.Communication
{
    /// <summary>
    /// Read-only console link, shown in a console window created on Open.
    /// </summary>
    public class ConsoleLink : Link
    {
        [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool FreeConsole();

        private delegate string ReadLineDelegate();

        public ConsoleLink()
        {
            ReadTimeout = 10000;
            WriteTimeout = DEFAULT_TIMEOUT;
            CanRead = true;
            CanWrite = false;
        }

        public override void Open()
        {
            AllocConsole();
        }

        public override void Close()
        {
            FreeConsole();
        }

        public override int ByteToRead
        {
            get { return 0; }
        }

        public override string ReadLine()
        {
            ReadLineDelegate reader = new ReadLineDelegate(Console.ReadLine);
            // ReadLine runs asynchronously so that the wait can be bounded by ReadTimeout, 10 s
            // here.
            IAsyncResult result = reader.BeginInvoke(null, null);
            result.AsyncWaitHandle.WaitOne(ReadTimeout);

            // On timeout this returns null while the console read is left pending.
            if (result.IsCompleted)
                return reader.EndInvoke(result);
            else
                return null;
        }

        public override void WriteLine(string str)
        {
            // Console.WriteLine adds a newline after the ENDLINE already appended, so each call
            // ends with two line breaks.
            Console.WriteLine(string.Format("{0}{1}", str, ENDLINE));
        }

        public override int BufferInSize
        {
            get { throw new NotSupportedException(); }
        }

        public override int BufferOutSize
        {
            get { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }
    }
}
