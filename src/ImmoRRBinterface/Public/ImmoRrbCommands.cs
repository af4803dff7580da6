/*
 * Defines command codes 15 to 19 and the request/reply objects for the external trigger, the
 * sensor port and storing the current configuration. Requests pack their enum arguments into one
 * byte each; GetExtTriggerStatus decodes a reply of at least eight bytes into a status, a tick
 * counter, a source and elapsed times derived from that counter.
 */
using System;
using CL.Usb;
using CL.Protocols;
using ImmoRRBinterface.Public;
using CL.Utilities;

namespace ImmoRRBinterface.Public
{
    public class ImmoRrbCommands
    {
        public enum Commands : int
        { 
            ExtTriggerSet = 15, 
            ExtTriggerArm = 16, 
            ExtTriggerGetStatus = 17, 
            SetSensorPort = 18, 
            StoreCurrentConfig = 19
        }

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

        public enum ExtTriggerMode
        {
            Disable = 0x01,
            Muted = 0x02,
            Single = 0x10,
            Normal = 0x20
        }

        public enum ExtTriggerStatus
        {
            Off = 0x00,
            Armed = 0x01,
            Captured = 0x02
        }

        public enum SensorPortDirection
        {
            None = 0x00,
            TriggerIn,
            TriggerOut,
            Sensor
        }

        public enum SensorPortPolarity
        {
            LowToHigh = 0x00,
            HighToLow
        }
        

        public class SetExtTrigger : GenericCommand
        {
            public SetExtTrigger()
            {
                Command = (int)Commands.ExtTriggerSet;
            }

            public SetExtTrigger(byte triggerKeyId, ExtTriggerMode mode)
            {
                Command = (int)Commands.ExtTriggerSet;
                // Payload is the trigger key id then the mode byte; Source and Mode read them back
                // in that order.
                Payload = new byte[] { triggerKeyId, (byte)mode };
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public byte Source
            {
                get { return Payload[0]; }
            }

            public ExtTriggerMode Mode
            {
                get { return (ExtTriggerMode)Payload[1]; }
            }
        }


        public class ArmExtTrigger : GenericCommand
        {
            public ArmExtTrigger()
            {
                Command = (int)Commands.ExtTriggerArm;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }


        public class GetExtTriggerStatus : GenericCommand
        {
            public GetExtTriggerStatus()
            {
                Command = (int)Commands.ExtTriggerGetStatus;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            /// <summary>
            /// Reply layout: byte 0 status, bytes 1–6 the counter read by Ticks, byte 7 the source.
            /// </summary>
            public ExtTriggerStatus Status
            {
                get { return (ExtTriggerStatus)Payload[0]; }
            }

            public byte Source
            {
                get { return Payload[7]; }
            }

            public ulong Ticks
            {
                get
                {
                    // h is bytes 1–4 and l bytes 5–6, both little-endian, and h is scaled by
                    // 0xFFFF (65535), e.g. h = 1 and l = 16 give 65551.
                    var h = (ulong)(Payload[4] << 24 | Payload[3] << 16 | Payload[2] << 8 | Payload[1]);
                    var l = (ulong)(Payload[6] << 8 | Payload[5]);
                    return ((h * 0xFFFF) + l);
                }
            }

            /// <summary>
            /// Caches the converted time; a zero value means not yet computed, so a capture whose
            /// counter is 0 is recomputed on each read.
            /// </summary>
            TimeSpan _time = new TimeSpan();
            public TimeSpan ElapsedTime
            {
                get
                {
                    if (Status == ExtTriggerStatus.Captured)
                    {
                        if (_time.Ticks == 0)
                        {
                            // TimeSpan ticks are 100 ns, so multiplying by 10/1.5 makes each
                            // counter tick 1/1.5 µs: 1500 counts become 10000 ticks, one
                            // millisecond.
                            _time = new TimeSpan( (long)(((double)(Ticks) * 10) / 1.5 ));
                        }
                    }
                    return _time;
                }
            }

            /// <summary>
            /// Same scale as ElapsedTime in whole microseconds, rounded down: 1500 counts give
            /// 1000. Returns 0 unless the status is Captured, just as ElapsedTime then returns a
            /// zero span.
            /// </summary>
            public ulong ElapsedTimeUs
            {
                get
                {
                    if (Status == ExtTriggerStatus.Captured){
                        return (ulong)((Ticks * 1000000UL) / 1500000.0);
                    }
                    else
                        return 0;
                }
            }
        }


        public class SetSensorPort : GenericCommand
        {
            public SetSensorPort()
            {
                Command = (int)Commands.SetSensorPort;
            }

            public SetSensorPort(SensorPortDirection dir, SensorPortPolarity p)
            {
                Command = (int)Commands.SetSensorPort;
                // Payload is direction then polarity, one byte each, e.g. Sensor with HighToLow
                // sends 03 01.
                Payload = new byte[] { (byte)dir, (byte)p };
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }

            public SensorPortDirection Direction
            {
                get { return (SensorPortDirection)Payload[0]; }
            }

            public SensorPortPolarity Mode
            {
                get { return (SensorPortPolarity)Payload[1];}
            }
        }

        public class StoreCurrentConfig : GenericCommand
        {
            public StoreCurrentConfig()
            {
                Command = (int)Commands.StoreCurrentConfig;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }
    }
}
