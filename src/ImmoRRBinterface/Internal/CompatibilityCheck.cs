/*
 * Matches a device's configuration layout against its firmware and reads the configuration from
 * the device. The static table maps "Major.Minor" firmware strings to a layout version, and
 * GetUpdatedConfigForDevice uses it to decide whether the device's current Config can be used as
 * is. GetConfigurationFromDevice runs two request-reply exchanges over a UsbDevice, accepts only
 * layout versions between MinAllowedVersion and MaxAllowedVersion, and builds the Config object
 * for that layout.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CL.Usb;
using CL.Utilities;

namespace ImmoRRBinterface.Internal
{
    public static class CompatibilityCheck
    {
        /// <summary>
        /// Minimum allowed version for the current build.
        /// </summary>
        public const int MinAllowedVersion = 0;

        /// <summary>
        /// Maximum allowed version for the current build.
        /// </summary>
        public const int MaxAllowedVersion = 0;


        /// <summary>
        /// A dictionary that delivers the version of the configuration based on its
        /// firmware version.
        /// </summary>
        private static Dictionary<string, int> _fwVersionToCfgMapping;

        // Static constructor
        static CompatibilityCheck()
        {
            _fwVersionToCfgMapping = new Dictionary<string, int>();
            // Firmware 1.0 and 1.1 both use layout 0.
            _fwVersionToCfgMapping.Add("1.0", 0);
            _fwVersionToCfgMapping.Add("1.1", 0);
        }

        /// <summary>
        /// Returns null for firmware major version 0 without consulting the table.
        /// </summary>
        public static Config GetUpdatedConfigForDevice(ImmoRRBinternal rrb)
        {
            // --------------------------------------------------------- //
            // Check the device version                                  //
            // --------------------------------------------------------- //
            if (rrb.Version.Major == 0)
                return null;

            // --------------------------------------------------------- //
            // Get the config version and Keys map version for the       //
            // current device                                            //
            // --------------------------------------------------------- //

            Config configCurrent = rrb.Config;

            Config configTarget= null;

            int configVersionTarget = -1;

            try
            {
                // The key uses major and minor only, e.g. Major 1, Minor 1 looks up "1.1"; a
                // missing key raises KeyNotFoundException, which is turned into the exception
                // below.
                configVersionTarget = _fwVersionToCfgMapping[String.Format("{0}.{1}", rrb.Version.Major, rrb.Version.Minor)];
            }
            catch
            {
                throw new Exception("The image does not have a default config definition!");
            }

            // --------------------------------------------------------- //
            // If the Firmware version do not match the Config and        //
            // Keys versions. We must convert the config file before set //
            // -------------------------------------------------------- //

            if (configCurrent.Version == configVersionTarget)
                return configCurrent;
            else
                return configTarget;
        }

        public static Config GetConfigurationFromDevice(UsbDevice dev)
        {
            // The configuration request and its reply complete before the keys map is requested,
            // one exchange at a time.
            dev.Send(new ImmoRrbCommands.GetDeviceConfig(), 0);

            ImmoRrbCommands.GetDeviceConfig cmdGetCfg = null;
            ImmoRrbCommands.GetKeysMap cmdGetKeyMap = null;

            int version = -1;

            try
            {
                cmdGetCfg = (ImmoRrbCommands.GetDeviceConfig)dev.Get<ImmoRrbCommands.GetDeviceConfig>();

                dev.Send(new ImmoRrbCommands.GetKeysMap(), 0);
                cmdGetKeyMap = (ImmoRrbCommands.GetKeysMap)dev.Get<ImmoRrbCommands.GetKeysMap>();
                try
                {
                    version = cmdGetCfg.Version;
                }
                catch (NotImplementedException)
                {
                    // A config that cannot report its version gets -1, which the range check below
                    // rejects.
                    version = -1;
                }
            }
            catch (NackDetected)
            {
                // A NackDetected from either exchange is reported as InvalidConfiguration.
                throw new InvalidConfiguration("Invalid configuration content.");
            }
          
            // With both bounds at 0, only version 0 passes; e.g. version 1 throws
            // InvalidConfiguration with this message.
            Assert.IsFalse<InvalidConfiguration>(version < MinAllowedVersion || version > MaxAllowedVersion,
                "This program does not supported your hardware version. Please consult our website in order to find the correct software version you need.");

            // Only layout 0 has a Config class here, and both payloads are handed to it as its
            // config and key bytes.
            if (cmdGetCfg.Version == 0)
                return new ConfigVersion_0(cmdGetCfg.Payload, cmdGetKeyMap.Payload);
            else
                throw new InvalidConfiguration("Invalid configuration version.");
        }

    }
}
