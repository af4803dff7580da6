/*
 * Talks to GPIB instruments through a serial-attached controller that accepts '++' commands. Every
 * instance shares one static SerialPort: the first Open creates and configures it, later Opens
 * only raise _usageCounter, and the last Close releases it. WriteLine sends '++addr' when the
 * shared last address differs from its own, and ReadLine then polls the port for the reply. A
 * ReadLine must therefore follow a WriteLine from the same link, or the static _lastGpibAddress
 * mismatches and it throws. Because _lastGpibAddress starts at -1, a read before any write always
 * throws.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace CL.Communication
{
    public static class Gpib
    {
        /// <summary>
        /// Standard IEEE 488.2 identification query string.
        /// </summary>
        public static readonly string Id = "*IDN?";
    }

    public class PrologixLink : Link
    {
        /// <summary>
        /// Shared by all instances; null until the first Open creates it.
        /// </summary>
        private static SerialPort _serialPort = null;
        private static int _usageCounter = 0;
        private static int _lastGpibAddress = -1;

        private string _serialPortName;
        private int _gpibAddress;
        private bool _queryDevice = true;

        public override int ByteToRead
        {
            get { return _serialPort.BytesToRead; }
        }

        public PrologixLink(int gpibAddress, string comName)
        {
            _serialPortName = comName;
            _gpibAddress = gpibAddress;

            // Only 1 to 30 inclusive pass; anything else throws before any port is touched.
            if (_gpibAddress < 1 || _gpibAddress > 30)
                throw new ArgumentException("GPIB address must be a number between 1 and 30.");

            CanRead = true;
            CanWrite = true;
            ReadTimeout = 3000;
        }

        public override void Open()
        {
            if (_usageCounter == 0)
            {
                string[] portNames = SerialPort.GetPortNames();
                if (!portNames.Contains(_serialPortName))
                    throw new Exception("Serial port " + _serialPortName + " doesn't exist in your system!");

                _serialPort = new SerialPort();
                _serialPort.PortName = _serialPortName;
                _serialPort.Open();
                _serialPort.Write("++rst\n");
                _serialPort.Write("++mode 1\n");
                _serialPort.Write("++ifc\n");
                _serialPort.Write("++eos 3\n");
                _serialPort.Write("++auto 0\n");
                // Keeps the controller's own read timeout, 2900 ms, just under the 3000 ms
                // ReadTimeout the constructor sets.
                _serialPort.Write("++read_tmo_ms 2900\n");
                _queryDevice = true;
            }
            _usageCounter++;
            IsOpen = true;
        }

        public void AllowAutomaticRead(bool setAutomatic)
        {
            string command = "++auto 0\n";
            if (setAutomatic)
                command = "++auto 1\n";

            _serialPort.Write(command);
            // In automatic mode ReadLine skips sending '++read eoi' and only waits for data.
            _queryDevice = !setAutomatic;
        }

        public override void Close()
        {
            // The shared port is closed by the last link that uses it.
            _usageCounter--;
            IsOpen = false;
            if (_usageCounter == 0 && _serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.WriteLine("++mode 0");
                _serialPort.Dispose();
                _serialPort.Close();
            }
        }

        public override string ReadLine()
        {
            string result = "";

            if (_gpibAddress != _lastGpibAddress)
                throw new Exception("GPIB address changed unexpectedly.");
            _lastGpibAddress = _gpibAddress;

            if (_queryDevice)
            {
                _serialPort.Write("++read eoi\n");
                Console.Write(".");
            }

            // The timeout counts from the last received chunk, not from the start, so a reply that
            // keeps trickling in can take longer than ReadTimeout overall.
            DateTime lastReception = DateTime.Now;
            TimeSpan elapsed = new TimeSpan();
            TimeSpan timeout = new TimeSpan(0, 0, 0, 0, ReadTimeout);

            while (timeout.CompareTo(elapsed) > 0)
            {
                Thread.Sleep(10);
                string received = _serialPort.ReadExisting();
                if (received.Length > 0)
                {
                    lastReception = DateTime.Now;
                    result += received;
                    // Only a chunk whose last character is '\n' ends the read; e.g. chunks "1.2"
                    // then "34\n" return "1.234".
                    if (received[received.Length - 1] == '\n')
                    {
                        result = result.Remove(result.Length - 1);
                        Console.Write("\n");
                        return result;
                    }
                }
                elapsed = DateTime.Now - lastReception;
            }

            throw new TimeoutException(string.Format("No message received, timeout = {0}ms", ReadTimeout));
        }

        public override void WriteLine(string str)
        {
            if (_gpibAddress != _lastGpibAddress)
                _serialPort.Write(string.Format("++addr {0}\n", _gpibAddress));

            _serialPort.Write(str + "\n");
            _lastGpibAddress = _gpibAddress;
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
