/*
 * Wraps one USB HID device identified by the fixed VID and PID, opened either by serial number or
 * from a given device object. Every command method here goes through ExecuteCommand, which sends a
 * request, reconnects once on a write failure and reads the typed reply. The trigger methods set,
 * arm and poll an external trigger, with WaitAcquisition looping until a capture or until the
 * trigger is off.
 */
using System;
using System.Linq;
using System.Threading;
using CL.Utilities;
using CL.Usb;
using static CL.Communication.Link;
using CL.Usb.WindowsNativeImpl;
using CL.Protocols;

namespace ImmoRRBinterface.Public
{
    public class ImmoRRBpublic
    {
        public ImmoRRBpublic(string serialNumber)
        {
            _device = GetRrbDeviceGHID(serialNumber);
        }

        /// <summary>
        /// Closes the held device when the object is collected.
        /// </summary>
        ~ImmoRRBpublic()
        {
            if (_device != null) _device.Close();
        }

        protected ImmoRRBpublic(UsbDevice dev)
        {
            Assert.IsTrue(IsRrb_GHID(dev), "The provided device is invalid");
            _device = dev;
            _device.Open();
        }

        /// <summary>
        /// Opens d and disposes it on leaving the using block whatever the result; a match needs
        /// the VID, the PID and an in-out direction.
        /// </summary>
        protected static bool IsRrb_GHID(UsbDevice d)
        {
            using (d)
            {
                d.Open();
                return d.VendorId == VID && d.ProductId == PID && d.Direction == Direction.InOut;
            }
        }

        /// <summary>
        /// Exactly one matching device must exist for the serial, otherwise DeviceNotFound is
        /// raised; the match is reopened, since the check disposed it.
        /// </summary>
        UsbDevice GetRrbDeviceGHID(string serial)
        {
            var dev = UsbHidDeviceImpl.FindAll(VID, PID, serial).Where(x => IsRrb_GHID(x)).ToList();
            Assert.IsTrue<DeviceNotFound>(dev.Count == 1, serial);
            var d = dev[0];
            Assert.IsTrue<DeviceNotFound>(d != null, serial);
            d.Open();
            return d;
        }

        /// <summary>
        /// Tries the send at most twice: on a UsbWriteException it closes the device, finds it
        /// again by serial, reopens it and stores it in _device. If the second send succeeds,
        /// counter stays 1 and the reply is read; if both throw, counter reaches 2 and the last
        /// write error is wrapped. A NACK reply becomes an ArgumentException naming the command
        /// type, with only the public command-class prefix stripped.
        /// </summary>
        protected GenericCommand ExecuteCommand<cmdType>( UsbDevice dev, GenericCommand cmd )
        {
            Exception exc = null;
            var counter = 0;
            for( ; counter < 2; counter++ )
            try
            {
                dev.Send( cmd );
                break;
            }
            catch( UsbWriteException e )
            {
                dev.Close();
                dev = GetRrbDeviceGHID( dev.SerialNumber );
                dev.Open();
                _device = dev;
                exc = e;
            }

            if( counter == 2 ) throw new Exception( "Invalid device.", exc );

            try
            {
                return dev.Get<cmdType>();
            }
            catch( NackDetected )
            {
                throw new ArgumentException( string.Format( "Invalid parameter or prerequisite for the command {0}.", typeof( cmdType ).ToString().Replace( "ImmoRRBinterface.Public.ImmoRrbCommands+", "" ) ) );
            }
        }

        public void Close()
        {
            if (_device != null && _device.IsOpen) _device.Close();
        }

        public void ArmTrigger()
        {
            this.ExecuteCommand<ImmoRrbCommands.ArmExtTrigger>(_device, new ImmoRrbCommands.ArmExtTrigger());
        }

        public ImmoRrbCommands.GetExtTriggerStatus GetTriggerStatus()
        {
            return (ImmoRrbCommands.GetExtTriggerStatus)this.ExecuteCommand<ImmoRrbCommands.GetExtTriggerStatus>(_device, new ImmoRrbCommands.GetExtTriggerStatus());
        }
        
        /// <summary>
        /// Polls every 50 ms with no time limit: Captured returns the status, Off returns null, and
        /// Armed or any other value keeps polling.
        /// </summary>
        public ImmoRrbCommands.GetExtTriggerStatus WaitAcquisition()
        {
            ImmoRrbCommands.GetExtTriggerStatus status = null;
            while (true)
            {
                status = GetTriggerStatus();
                if (status.Status == ImmoRrbCommands.ExtTriggerStatus.Captured) return status;
                if (status.Status == ImmoRrbCommands.ExtTriggerStatus.Off) return null;
                Thread.Sleep(50);
            }
        }

        public void SetTrigger(byte key, ImmoRrbCommands.ExtTriggerMode mode)
        {
            this.ExecuteCommand<ImmoRrbCommands.SetExtTrigger>(_device, new ImmoRrbCommands.SetExtTrigger(key, mode));
        }

        public void SetSensorPort(ImmoRrbCommands.SensorPortDirection dir, ImmoRrbCommands.SensorPortPolarity p)
        {
            this.ExecuteCommand<ImmoRrbCommands.SetSensorPort>(_device, new ImmoRrbCommands.SetSensorPort(dir, p));
        }

        public virtual void StoreCurrentConfig()
        {
            this.ExecuteCommand<ImmoRrbCommands.StoreCurrentConfig>(_device, new ImmoRrbCommands.StoreCurrentConfig());
        }

        protected static readonly int VID = 0x0091;
        protected static readonly int PID = 0x0001;
        /// <summary>
        /// ExecuteCommand replaces this after a reconnect, so a reference copied earlier may be the
        /// closed device.
        /// </summary>
        protected UsbDevice _device;
    }
}
