/*
 * Wire format for a command: a 4-byte header of Command, total Length, Ack and Tag, followed by
 * Payload. Length counts the header too, so a 2-byte payload gives Length 6.
 */
using System;

using CL.Utilities;

namespace CL.Protocols
{
    public class GenericCommand
    {
        public const byte HEADER_LEN = 4;

        public static readonly byte ACK = 1;
        public static readonly byte NACK = 0;

        private static byte _tag = 0;

        public byte[] Payload { get; protected set; }
        public byte Command { get; protected set; }
        public byte Ack { get; protected set; }
        public byte Tag { get; protected set; }
        public int Length { get; protected set; }

        public GenericCommand()
        {
            // The shared counter is a byte, so tags wrap from 255 back to 0.
            Tag = _tag++;
        }

        public GenericCommand(byte[] content)
        {
            Unpack(content);
        }

        public virtual byte[] Pack()
        {
            byte[] buffer = new byte[Length];
            buffer[0] = Command;
            buffer[1] = (byte)Length;
            buffer[2] = Ack;
            buffer[3] = Tag;
            Array.Copy(Payload, 0, buffer, HEADER_LEN, Payload.Length);
            return buffer;
        }

        public virtual void Unpack(byte[] b)
        {
            try
            {
                Command = b[0];
                Length = b[1];
                Ack = b[2];
                Tag = b[3];
                // A Length below 4 gives a negative size, and a short buffer gives an index fault;
                // either one is reported as ClException.
                Payload = new byte[Length - HEADER_LEN];
                Array.Copy(b, HEADER_LEN, Payload, 0, Payload.Length);
            }
            catch
            {
                throw new ClException("Invalid command buffer");
            }
        }
    }
}
