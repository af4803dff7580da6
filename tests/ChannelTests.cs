using System;
using System.Collections.Generic;

using CL.Communication;
using CL.Protocols;
using Xunit;

using ClException = CL.Utilities.ClException;
using NackDetected = CL.Utilities.NackDetected;
using InternalCommands = ImmoRRBinterface.Internal.ImmoRrbCommands;

namespace Tests
{
    /// <summary>
    /// UsbHidGenericChannel's framing and reply checks, over a link that plays back given reports.
    /// </summary>
    public class ChannelTests
    {
        private class ReportLink : Link
        {
            public readonly Queue<byte[]> Replies = new Queue<byte[]>();
            public byte[] Written;

            public override void Open() { }
            public override void Close() { }
            public override int BufferInSize { get { return 65; } }
            public override int BufferOutSize { get { return 65; } }
            public override int ByteToRead { get { return 0; } }
            public override void Flush() { }
            public override string ReadLine() { return null; }
            public override void WriteLine(string str) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Replies.Count == 0) return 0;
                byte[] reply = Replies.Dequeue();
                Array.Copy(reply, 0, buffer, offset, reply.Length);
                return count;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Written = buffer;
            }
        }

        private static byte[] Report(byte command, byte ack, byte tag, params byte[] payload)
        {
            var report = new byte[65];
            report[1] = command;
            report[2] = (byte)(4 + payload.Length);
            report[3] = ack;
            report[4] = tag;
            payload.CopyTo(report, 5);
            return report;
        }

        [Fact]
        public void SendsReportAndGetsMatchingReply()
        {
            var link = new ReportLink();
            var channel = new UsbHidGenericChannel(link);
            var command = new InternalCommands.SetLed(true);
            channel.Send(command, 3);
            Assert.Equal(65, link.Written.Length);
            Assert.Equal(new byte[] { 3, 20, 5, 1, command.Tag, 1, 0 }, new ArraySegment<byte>(link.Written, 0, 7));
            var reportSized = new byte[65];
            reportSized[1] = 65;
            Assert.Throws<ClException>(() => channel.Send(new GenericCommand(reportSized), 3));

            link.Replies.Enqueue(Report(20, 1, (byte)(command.Tag - 1), 0));
            link.Replies.Enqueue(Report(20, 1, command.Tag, 1));
            var reply = (InternalCommands.SetLed)channel.Get<InternalCommands.SetLed>();
            Assert.True(reply.ReadyLedOn);
            Assert.Null(channel.Get<InternalCommands.SetLed>());
        }

        [Fact]
        public void RefusesNackWrongTagAndWrongCommand()
        {
            var link = new ReportLink();
            var channel = new UsbHidGenericChannel(link);
            var command = new InternalCommands.PingPong();
            channel.Send(command, 0);

            link.Replies.Enqueue(Report(8, 0, command.Tag));
            Assert.Throws<NackDetected>(() => channel.Get<InternalCommands.PingPong>());

            link.Replies.Enqueue(Report(8, 1, (byte)(command.Tag + 1)));
            link.Replies.Enqueue(Report(8, 1, (byte)(command.Tag + 2)));
            link.Replies.Enqueue(Report(8, 1, command.Tag));
            Assert.Contains("Invalid tag", Assert.Throws<ClException>(() => channel.Get<InternalCommands.PingPong>()).Message);

            link.Replies.Clear();
            link.Replies.Enqueue(Report(9, 1, command.Tag));
            Assert.Contains("Invalid command", Assert.Throws<ClException>(() => channel.Get<InternalCommands.PingPong>()).Message);
        }
    }
}
