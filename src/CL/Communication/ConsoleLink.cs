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

        private ReadLineDelegate _reader = new ReadLineDelegate(Console.ReadLine);
        private IAsyncResult _pendingRead = null;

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
            IsOpen = true;
        }

        public override void Close()
        {
            FreeConsole();
            IsOpen = false;
        }

        public override int ByteToRead
        {
            get { return 0; }
        }

        public override string ReadLine()
        {
            // ReadLine runs asynchronously so that the wait can be bounded by ReadTimeout, 10 s
            // here. A read left pending by an earlier timeout is waited on again, so its line is
            // not lost.
            if (_pendingRead == null) _pendingRead = _reader.BeginInvoke(null, null);
            IAsyncResult result = _pendingRead;
            result.AsyncWaitHandle.WaitOne(ReadTimeout);

            // On timeout this returns null while the console read stays pending for the next call.
            if (result.IsCompleted)
            {
                _pendingRead = null;
                return _reader.EndInvoke(result);
            }
            else
                return null;
        }

        public override void WriteLine(string str)
        {
            Console.Write(string.Format("{0}{1}", str, ENDLINE));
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
