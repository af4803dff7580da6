/*
 * Reads and writes configuration layout 0 directly in the raw ConfigData and KeysData buffers, so
 * every property change is visible to Pack. Byte 0 holds the layout version in its low six bits
 * and the price segment in its top two. Byte 1 is the debounce threshold, bytes 2 to 18 the name,
 * 19 the key count, 20 the ready LED flag, 21 the sensor port direction and 22 its polarity.
 * KeysData holds KeyNumber key records, parsed once into a cached dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;

using CL.Protocols;
using CL.Communication;
using CL.Utilities;

namespace ImmoRRBinterface.Internal
{
    public class ConfigVersion_0 : Config
    {
        // Version for the functions
        private const byte VERSION = 0;

        // The maximal number of key available for the present hardware
        private const int CONF_MAX_KEY_N = 8;

        // The maximal size for the config data buffer
        private const int CONF_DATA_LENGTH = 60;

        // The maximal size for the key data buffer
        private const int KEY_DATA_LENGTH = 32;

        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        public override string Name
        {
            get
            {
                // The read covers the 17 bytes that the setter writes, so byte 19, the key count,
                // stays outside.
                return Utilities.GetAnsiString(ConfigData, 2, 17);
            }
            set
            {
                // Names longer than 17 characters keep only their first 17 and shorter ones are
                // zero-filled, e.g. "Desk" writes 4 letters and 13 zero bytes.
                Array.Copy(Encoding.ASCII.GetBytes(value.PadRight(17,'\0')), 0, ConfigData, 2, 17);
            }
        }

        /// <summary>
        /// Gets the version of the config.
        /// This is the exact opposite of the FW version!
        /// </summary>
        public override byte Version
        {
            // E.g. byte 0 = 0x81 gives version 1 here and price segment 2.
            get { return (byte)(ConfigData[0] & 0x3F); }
        }

        public override byte DebounceThreshold
        {
            get { return ConfigData[1]; }
            set { ConfigData[1] = value; }
        }

         public override ImmoRrbCommands.PriceSegment PriceSegment
        {
            get { 
                byte ps = (byte)(ConfigData[0] >> 6);
                // A top-two-bit value with no matching enum member falls back to Economy.
                foreach(object obj in  Enum.GetValues(typeof(ImmoRrbCommands.PriceSegment)))
                    if((int)(ImmoRrbCommands.PriceSegment)obj == ps) return (ImmoRrbCommands.PriceSegment)obj;
                return ImmoRrbCommands.PriceSegment.Economy;
            }
            // Only the top two bits change; e.g. byte 0x05 with segment 2 becomes 0x85, and any
            // higher bits of a larger value are dropped by the byte cast.
            set { ConfigData[0] = (byte)((ConfigData[0] & 0x3F) | ((int)value << 6)); }
        }

         public override byte KeyNumber
         {
             get { return ConfigData[19]; }
             set { ConfigData[19] = value; }
         }

         public override bool ReadyLedOn
         {
             get
             {
                 return ConfigData[20] == 1;
             }
             set
             {
                 ConfigData[20] = value ? (byte)1 : (byte)0;
             }
         }

         public override ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortDirection SensorPortDirection
         {
             get
             {
                 return (ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortDirection)ConfigData[21];
             }
             set
             {
                 ConfigData[21] = (byte)value;
             }
         }

         public override ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortPolarity SensorPortPolarity
         {
             get
             {
                 return (ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortPolarity)ConfigData[22];
             }
             set
             {
                 ConfigData[22] = (byte)value;
             }
         }

        /// <summary>
        /// Cache filled on the first Keys read; it is not refreshed if KeyNumber or KeysData change
        /// later.
        /// </summary>
        private Dictionary<string, ImmoRrbCommands.SetKey> _keys = null;

        public override Dictionary<string, ImmoRrbCommands.SetKey> Keys
        {
            get
            {
                if (_keys == null)
                {
                    try
                    {
                        _keys = new Dictionary<string, ImmoRrbCommands.SetKey>();
                        // i counts records and j is the byte offset; parsing stops once j reaches
                        // KeyNumber * SetKey.SIZE.
                        for (int i = 0, j = 0; j < KeyNumber * ImmoRrbCommands.SetKey.SIZE; i++)
                        {
                            ImmoRrbCommands.SetKey element = new ImmoRrbCommands.SetKey(KeysData[j], KeysData[j + 1], (ImmoRrbCommands.KeyModifier)KeysData[j + 2], (ImmoRrbCommands.PressMode)KeysData[j + 3]);
                            // A record whose first byte is 0xff is replaced by a default: id equal
                            // to its index, 0x3f, no modifier, onDown.
                            if (element.Id == 0xff) element = new ImmoRrbCommands.SetKey((byte)i, 0x3f, ImmoRrbCommands.KeyModifier.None, ImmoRrbCommands.PressMode.onDown);
                            string lbl = "";
                            // Ids 0 and 1 get fixed labels and other ids get "Input n"; two
                            // records with the same id produce the same label and make Add throw.
                            if (element.Id == 0) lbl = "Input Left"; else if (element.Id == 1) lbl = "Input Right"; else lbl = string.Format("Input {0}",element.Id);
                            _keys.Add(lbl, element);
                            j += element.Payload.Length;
                        }
                    }
                    catch
                    {
                        // Any failure, such as a short KeysData or a duplicate label, clears the
                        // cache so the next read parses again.
                        _keys = null;
                        throw new Exception("Device not properly programmed. Please contact the us! [Err=0x201]");
                    }
                }
                return _keys;
            }

            set
            {
                // The dictionary must hold exactly KeyNumber entries; KeysData is then rebuilt
                // from their payloads in enumeration order.
                Assert.IsTrue(value.Count == KeyNumber, "Invalid data length for the current number of keys by setting the property KeysSettings");

                _keys = value;

                KeysData = new byte[KeyNumber * ImmoRrbCommands.SetKey.SIZE];

                int num = 0;
                foreach (KeyValuePair<string, ImmoRrbCommands.SetKey> pair in _keys) 
                {
                    byte[] payload = pair.Value.Payload; 
                    Array.Copy(payload, 0, KeysData, num, payload.Length);
                    num += payload.Length;
                }
            }
        }

        public ConfigVersion_0(byte[] cfgData, byte[] keysData) : base(cfgData, keysData) { }

        /// <summary>
        /// Starts from zeroed buffers of 60 config and 32 key bytes, so KeyNumber is 0 and Keys is
        /// empty until they are set.
        /// </summary>
        public ConfigVersion_0() : base( new byte[CONF_DATA_LENGTH], new byte[KEY_DATA_LENGTH])
        {
            ConfigData[0] = 0;
        }

    }
}
