/*
 * Carries GenericCommand objects in fixed-size HID reports whose first byte is the report id. Send
 * pads each packed command into a BufferOutSize report and records its tag. Get strips the report
 * id, unpacks the reply and accepts it only when its tag equals that recorded tag, so each Get
 * relies on a preceding Send.
 */
using System;
using System.Linq;

using CL.Communication;
using CL.Utilities;

namespace CL.Protocols
{
    public class UsbHidGenericChannel : Channel
    {
        private byte _lastTagSent = 0;

        public UsbHidGenericChannel(Link link)
        {
            _link = link;
        }

        public override void Send(GenericCommand cmd, byte report)
        {
            byte[] payload = cmd.Pack();
            Assert.IsTrue(payload.Length < _link.BufferOutSize, "UsbHidGenericProtocol payload buffer is too big. {0}", new object[] { payload.Length });

            // Every write is a full BufferOutSize report that starts with the report id, so the
            // payload can be at most BufferOutSize - 1 bytes.
            byte[] buffer = new byte[_link.BufferOutSize];
            buffer[0] = report;
            Array.Copy(payload, 0, buffer, 1, payload.Length);
            _link.Write(buffer, 0, buffer.Length);
            _lastTagSent = cmd.Tag;
        }

        public override GenericCommand Get<cmdType>()
        {
            int retries = 0;
            GenericCommand cmd = null;
            byte expectedCommand = 255;

            do
            {
                byte[] buffer = new byte[_link.BufferInSize];
                // This sets the link's timeout for later reads as well, not only for this call.
                _link.ReadTimeout = 2000;
                int read = _link.Read(buffer, 0, buffer.Length);
                if (read != buffer.Length) return null;

                // Skip the report id
                buffer = buffer.Skip(1).ToArray();

                cmd = typeof(cmdType).GetConstructor(new Type[0]).Invoke(new object[0]) as GenericCommand;
                // expectedCommand is the Command value the fresh cmdType object holds before
                // Unpack overwrites it.
                expectedCommand = cmd.Command;
                cmd.Unpack(buffer);

                Assert.IsTrue<NackDetected>(cmd.Ack == GenericCommand.ACK, "Nack detected [{0}]", new object[] { cmd.ToString() });
            } while (cmd.Tag != _lastTagSent && retries++ < 1);

            // The loop reads at most twice: a first tag mismatch leaves retries at 1 and reads
            // again, and a second mismatch ends the loop so this assert fails.
            Assert.IsTrue(cmd.Tag == _lastTagSent, "Invalid tag [{0} vs {1}, {2}]", new object[] { _lastTagSent, cmd.Tag, cmd.ToString() });
            Assert.IsTrue(cmd.Command == expectedCommand, "Invalid command [{0} vs {1}, {2}]", new object[] { expectedCommand, cmd.Command, cmd.ToString() });

            return cmd;
        }
    }
}
