/*
 * Base for protocols that exchange GenericCommand objects over a Link held in _link, which
 * subclasses assign. Send packs a command and writes it whole. Get reads one BufferInSize block,
 * treats a short read as no reply (null), rebuilds the reply as cmdType and asserts that it
 * carries ACK.
 */
using System;

using CL.Communication;
using CL.Utilities;

namespace CL.Protocols
{
    public abstract class Channel
    {
        internal Link _link;

        public Link.Direction LinkDirection
        {
            get { return _link.LinkDirection; }
        }

        public bool IsOpen
        {
            get { return _link.IsOpen; }
        }

        protected Channel() { }

        public virtual void Open()
        {
            if (_link != null && !_link.IsOpen) _link.Open();
        }

        public virtual void Close()
        {
            if (_link != null && _link.IsOpen) _link.Close();
        }

        public virtual void Send(GenericCommand cmd, byte report)
        {
            byte[] payload = cmd.Pack();
            Assert.IsTrue(payload.Length <= _link.BufferOutSize, "UsbHidGenericProtocol payload buffer is too big. {0}", new object[] { payload.Length });
            _link.Write(payload, 0, payload.Length);
        }

        public virtual GenericCommand Get<cmdType>()
        {
            byte[] buffer = new byte[_link.BufferInSize];
            int read = _link.Read(buffer, 0, buffer.Length);
            if (read != buffer.Length) return null;

            // cmdType needs a public parameterless constructor and must derive from
            // GenericCommand; otherwise cmd is null here and Unpack fails.
            GenericCommand cmd = typeof(cmdType).GetConstructor(new Type[0]).Invoke(new object[0]) as GenericCommand;
            cmd.Unpack(buffer);
            Assert.IsTrue(cmd.Ack == GenericCommand.ACK, "Nack detected [{0}]", new object[] { cmd.ToString() });
            return cmd;
        }
    }
}
