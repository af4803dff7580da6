using System;
using System.Collections.Generic;

using CL.Communication;
using CL.Protocols;

namespace ImmoRRBinterface.Internal
{
    /// <summary>
    /// This class represent the configuration of the RRB device.
    /// </summary>
    public abstract class Config : ICloneable
    {
        /// <summary>
        /// Gets or sets the configuration data. This method is provided if and only if you want to copy and paste
        /// configuration to another device.
        /// </summary>
        public byte[] ConfigData { get; internal set; }

        /// <summary>
        /// Gets or sets the keys data. This method is provided if and only if you want to copy and paste
        /// configuration to another device.
        /// </summary>
        public byte[] KeysData { get; internal set; }

        public abstract string Name { get; set; }
        public abstract bool ReadyLedOn { get; set; }
        public abstract ImmoRrbCommands.PriceSegment PriceSegment { get; set; }
        public abstract byte Version { get; }
        public abstract byte DebounceThreshold { get; set; }
        public abstract byte KeyNumber { get; set; }
        public abstract Dictionary<string, ImmoRrbCommands.SetKey> Keys { get; set; }
        public abstract ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortDirection SensorPortDirection { get; set; }
        public abstract ImmoRRBinterface.Public.ImmoRrbCommands.SensorPortPolarity SensorPortPolarity { get; set; }


        public Config(byte[] cfgData, byte[] keysData)
        {
            ConfigData = cfgData;
            KeysData = keysData;
        }

        /// <summary>
        /// The output is the config bytes followed directly by the key bytes, with no separator or
        /// length prefix.
        /// </summary>
        public byte[] Pack()
        {
            byte[] retval = new byte[ConfigData.Length + KeysData.Length];

            Array.Copy(ConfigData, 0, retval, 0, ConfigData.Length);
            Array.Copy(KeysData, 0, retval, ConfigData.Length, KeysData.Length);

            return retval;
        }

        /// <summary>
        /// This is a shallow copy, so the clone shares ConfigData and KeysData with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
