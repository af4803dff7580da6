/*
 * Defines the command codes, flag and option enums, and request/reply objects for key mapping,
 * device naming, configuration reads, ping, benchmark triggering and the ready LED. Each full
 * constructor packs its arguments into Payload, sets Length to the header plus payload size and
 * expects an ACK; for commands that take arguments, the parameterless constructor sets only the
 * command code. The read-only properties decode Payload by position, so they give meaningful
 * values only on a command whose Payload holds the matching bytes, such as a reply.
 */
using System;
using System.Text;
using CL.Protocols;
using CL.Utilities;

namespace ImmoRRBinterface.Internal
{
    public class ImmoRrbCommands
    {
        public enum Commands : int
        {
            SetKey = 7,
            PingPong = 8,
            SetDeviceName = 9,
            GetDeviceConfig = 10,
            GetKeysMap = 11,
            ArmBenchmarkTrigger = 12,
            DisableBenchmarkTrigger = 13,
            SetLed = 20
        }

        /// <summary>
        /// Bit flags: several modifiers combine with | into the single modifier byte, e.g.
        /// LeftControl | LeftShift is 0x03.
        /// </summary>
        public enum KeyModifier
        {
            None = 0x00,
            LeftControl = 0x01,
            LeftShift = 0x02,
            LeftAlt = 0x04,
            LeftGui = 0x08,
            RightControl = 0x10,
            RightShift = 0x20,
            RightAlt = 0x40,
            RightGui = 0x80
        }

        public enum PressMode
        {
            onUp = 0x00,
            onDown,
            Continuous
        }

        public enum PriceSegment
        {
            Invalid = 0,
            First = 1,
            Business = 2,
            Economy = 3
        }

        public class GetDeviceConfig : GenericCommand
        {
            public GetDeviceConfig()
            {
                Command = (int)Commands.GetDeviceConfig;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public byte Version 
            {
                // Keeps the low six bits of the first reply byte, so 0xC3 reads as version 3.
                get { return (byte)(Payload[0] & 0x3F);}
            }
        }


        public class GetKeysMap : GenericCommand
        {
            public GetKeysMap()
            {
                Command = (int)Commands.GetKeysMap;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }


        public class SetKey : GenericCommand
        {
            public SetKey()
            {
                Command = (int)Commands.SetKey;
            }

            /// <summary>
            /// Payload is id, key, modifier, press mode. An uppercase ASCII key A–Z gets LeftShift
            /// added, e.g. 'A' with LeftControl sends modifier 0x03; lowercase and other keys keep
            /// the modifier given.
            /// </summary>
            public SetKey(byte id, byte key, KeyModifier modifier, PressMode mode)
            {
                Command = (int)Commands.SetKey;
                if (key >= 'A' && key <= 'Z') modifier |= KeyModifier.LeftShift;
                Payload = new byte[] { id, key, (byte)modifier, (byte)mode };
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public byte Id {
                get { return Payload[0]; }
            }

            public byte Key
            {
                get { return Payload[1]; }
            }

            public KeyModifier Modifier
            {
                // The LeftShift bit is cleared on read for an uppercase letter, so the shift
                // added for it, or requested explicitly with it, is not reported back.
                get { return (KeyModifier)(Key >= 'A' && Key <= 'Z' ? Payload[2] & ~(int)KeyModifier.LeftShift : Payload[2]); }
            }

            public PressMode Mode
            {
                get { return (PressMode)Payload[3]; }
            }

            /// <summary>
            /// Matches the four payload bytes the full constructor writes.
            /// </summary>
            public const int SIZE = 4;
        }


        public class SetDeviceName : GenericCommand
        {
            /// <summary>
            /// Names longer than this are rejected by the assertion in the constructor.
            /// </summary>
            static readonly int MAX_LENGTH = 16;

            public SetDeviceName()
            {
                Command = (int)Commands.SetDeviceName;
            }

            /// <summary>
            /// Payload is one length byte followed by the ASCII bytes of the name, e.g. "Lab1"
            /// becomes 04 'L' 'a' 'b' '1', five bytes. Null, empty or over-16-character names fail
            /// the assertion; non-ASCII characters are encoded as '?'.
            /// </summary>
            public SetDeviceName(string name)
            {
                Command = (int)Commands.SetDeviceName;
                Assert.IsTrue(!string.IsNullOrEmpty(name) && name.Length <= MAX_LENGTH, "The requested name is invalid or too long.");
                Payload = new byte[1 + name.Length];
                Payload[0] = (byte)name.Length;
                Array.Copy(Encoding.ASCII.GetBytes(name), 0, Payload, 1, name.Length);
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public byte NameLength 
            {
                get { return Payload[0]; }
            }

            public string Name 
            {
                // Reads NameLength bytes after the length prefix, so the prefix must not exceed
                // the remaining payload.
                get { return Encoding.ASCII.GetString(Payload, 1, NameLength); }
            }
        }


        public class PingPong : GenericCommand
        {
            public PingPong()
            {
                Command = (int)Commands.PingPong;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }


        public class DisableBenchmarkTrigger : GenericCommand
        {
            public DisableBenchmarkTrigger()
            {
                Command = (int)Commands.DisableBenchmarkTrigger;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }


        public class ArmBenchmarkTrigger : GenericCommand
        {
            public ArmBenchmarkTrigger()
            {
                Command = (int)Commands.ArmBenchmarkTrigger;
            }

            /// <summary>
            /// The payload puts inputKeyId first and triggerKeyId second, the reverse of the
            /// parameter order, so KeyId reads back the input key.
            /// </summary>
            public ArmBenchmarkTrigger(byte triggerKeyId, byte inputKeyId)
            {
                Command = (int)Commands.ArmBenchmarkTrigger;
                Payload = new byte[] { inputKeyId, triggerKeyId };
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public byte KeyId
            {
                get { return Payload[0]; }
            }
        }


        public class SetLed : GenericCommand
        {
            public SetLed()
            {
                Command = (int)Commands.SetLed;
            }

            public SetLed(bool readyLedOn)
            {
                Command = (int)Commands.SetLed;
                // One byte: 1 for the ready LED on, 0 for off.
                Payload = new byte[] { readyLedOn ? ((byte)1) : ((byte)0) };
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public bool ReadyLedOn
            {
                // Only the exact value 1 reads as on; any other byte, including 2, reads as off.
                get { return Payload[0] == 1;} 
            }
        }
    }
}
