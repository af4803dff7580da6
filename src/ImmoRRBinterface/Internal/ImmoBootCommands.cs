/*
 * Builds the command objects for reading the device's image version and for resetting the device;
 * both send an empty payload. ImageVersion holds a major.minor.revision triple, built from reply
 * bytes or parsed from a dotted string, and prints back in that dotted form.
 */
using System;
using CL.Protocols;
using CL.Utilities;

namespace ImmoRRBinterface.Internal
{
	public class ImmoBootCommands
	{
		public enum Commands : int
		{
			GetVersion = 0,
            Reset = 5
		}

        public class ImageVersion {
            public int Major { get; private set; }
            public int Minor { get; private set; }
            public int Revision { get; private set; }

            public ImageVersion( int major, int minor, int revision ) {
                Major = major; Minor = minor; Revision = revision;
            }

            public ImageVersion( string version ) {
                try {
                    var values = version.Split( '.' );
                    Major = int.Parse( values[0] );
                    Minor = int.Parse( values[1] );
                    Revision = int.Parse( values[2] );
                } catch {
                    throw new ClException( "Invalid RRB version: \"{0}\"", version );
                }
            }

            public override string ToString() {
                return string.Format( "{0}.{1}.{2}", Major, Minor, Revision );
            }

        }

        public class GetVersion : GenericCommand
		{
			public GetVersion()
			{
				Command = (int)Commands.GetVersion;
				Payload = new byte[0];
				Length = HEADER_LEN + Payload.Length;
				Ack = GenericCommand.ACK;
			}

            /// <summary>
            /// Decodes the device's reply, so it needs a reply payload of at least four bytes: byte
            /// 0 is major, byte 1 minor, and bytes 2–3 a little-endian revision, e.g. 02 05 10 01
            /// gives 2.5.272.
            /// </summary>
            public ImageVersion Version { get {
                return new ImageVersion( Payload[0], Payload[1], Payload[3] << 8 | Payload[2] );
            }}
		}


        public class Reset : GenericCommand
        {
            public Reset()
            {
                Command = (int)Commands.Reset;
                Payload = new byte[0];
                Length = HEADER_LEN + Payload.Length;
                Ack = GenericCommand.ACK;
            }
        }
	}
}
