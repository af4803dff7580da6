/*
 * Extends the public device wrapper with the device's image version and configuration, read by
 * Init right after the device is opened unless init is false. Init fetches the version, then the
 * configuration through CompatibilityCheck, and fails with NotSupportedException if no
 * configuration results. The commands that change stored settings, SetKey and StoreCurrentConfig,
 * rerun Init so Version and Config reflect the device afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmoRRBinterface.Public;
using CL.Utilities;
using CL.Usb;
using ImmoRRBinterface.Internal;
using System.IO;
using CL.Protocols;
using CL.Usb.WindowsNativeImpl;

namespace ImmoRRBinterface.Internal
{
    public class ImmoRRBinternal : ImmoRRBpublic
    {
        private ImmoBootCommands.ImageVersion _version;
        private Config _config = null;

        public ImmoRRBinternal( string serialNumber, bool init = true)
            : base(serialNumber)
        {
            if (init) Init();
        }

        public ImmoRRBinternal(UsbDevice dev, bool init = true) 
            : base(dev) 
        {
            if (init) Init();
        }

        /// <summary>
        /// Clearing _config first means any failure below leaves it null; exceptions from either
        /// read are swallowed, so every failure, including a version with major 0, ends in the
        /// NotSupportedException.
        /// </summary>
        protected virtual void Init()
        {
            _config = null;
            //Retrieve  internal firmware version
            try
            {
                var response = (ImmoBootCommands.GetVersion)ExecuteCommand<ImmoBootCommands.GetVersion>(_device, new ImmoBootCommands.GetVersion());
                _version = response.Version;
                _config = GetDeviceConfiguration();
            }
            catch
            {
                // certain version can't support this command, go ahead.
            }

            if (_config == null) throw new NotSupportedException("Invalid configuration version");
        }

        /// <summary>
        /// Needs _version already set, as Init does first; a major version of 0 yields null instead
        /// of querying the device.
        /// </summary>
        protected Config GetDeviceConfiguration()
        {
            Assert.IsTrue(IsDeviceOpen, "Invalid device");
            _config = null;

            if (_version.Major != 0)
            {
                return CompatibilityCheck.GetConfigurationFromDevice(_device);
            }
            else
                return null;
        }

        public bool IsDeviceOpen
        {
            get
            {
                if (_device != null)
                    return _device.IsOpen;

                return false;
            }
        }

        public bool IsDeviceConfigured
        {
            get
            {
                return IsDeviceOpen && _config != null;
            }
        }

        public string SerialCode 
        {
            // Takes the last four characters of the serial number, e.g. "AB01234" gives "1234"; a
            // serial shorter than four characters throws.
            get { return _device.SerialNumber.Substring(SerialNumber.Length - 4);}
        }

        public string SerialNumber 
        {
            get { return _device.SerialNumber;}
        }

        /// <summary>
        /// IsRrb_GHID opens and disposes each candidate while checking it; the UsbDevice
        /// constructor reopens a device taken from this list.
        /// </summary>
        public static List<UsbDevice> GetAllRrbGHIDDevices()
        {
            return UsbHidDeviceImpl.FindAll(VID, PID).Where(x => IsRrb_GHID(x)).ToList();
        }
    
        public Config Config 
        {
            get { return _config;}
            protected set { _config = value; }
        }

        public ImmoBootCommands.ImageVersion Version 
        {
            get { return _version; }
            protected set { _version = value; }
        }

        public string UsbPath
        {
            get { return _device.Path; }
        }

        public void SetKey(ImmoRrbCommands.SetKey key)
        {
            ExecuteCommand<ImmoRrbCommands.SetKey>(_device, key);
            Init();
        }

        /// <summary>
        /// Sends nothing when the name equals the cached one; otherwise checks the echoed name and
        /// updates the cached Config, which must already be loaded.
        /// </summary>
        public void SetName(string name)
        {
            if (name == Config.Name) return;

            var response = (ImmoRrbCommands.SetDeviceName)ExecuteCommand<ImmoRrbCommands.SetDeviceName>(_device, new ImmoRrbCommands.SetDeviceName(name));
            Assert.IsTrue(response.Name == name, ("Wrong  device name in the response {0}"), response.Name);
            Config.Name = name;
        }

        public void SetReadyLed(bool readyLedOn)
        {
            ExecuteCommand<ImmoRrbCommands.SetLed>(_device, new ImmoRrbCommands.SetLed(readyLedOn));
        }

        public void Reboot()
        {
            // Sends the reset without reading any reply.
            _device.Send(new ImmoBootCommands.Reset());
        }

        /// <summary>
        /// Sends the caller's command directly and waits for a PingPong reply, without
        /// ExecuteCommand's resend after reconnect or NACK translation; ArmBenchmark below works
        /// the same way with an ArmBenchmarkTrigger reply.
        /// </summary>
        public void PingPong(GenericCommand cmd)
        {
            _device.Send(cmd);
            _device.Get<ImmoRrbCommands.PingPong>();
        }
     
        public void ArmBenchmark(GenericCommand cmd)
        {
            _device.Send(cmd);
            _device.Get<ImmoRrbCommands.ArmBenchmarkTrigger>();
        }

        public void DisableBenchmark()
        {
            ExecuteCommand<ImmoRrbCommands.DisableBenchmarkTrigger>(_device, new ImmoRrbCommands.DisableBenchmarkTrigger());
        }

        public override void StoreCurrentConfig()
        {
            ExecuteCommand<ImmoRRBinterface.Public.ImmoRrbCommands.StoreCurrentConfig>(_device, new ImmoRRBinterface.Public.ImmoRrbCommands.StoreCurrentConfig());
            Init();
        }
    }
}
