using System;

using CL.Usb;
using ImmoRRBinterface.Internal;
using PublicCommands = ImmoRRBinterface.Public.ImmoRrbCommands;

namespace RrbExample
{
    /// <summary>
    /// Lists the boxes, opens the first by serial number, shows its data, programs it and measures
    /// one external trigger.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var devices = ImmoRRBinternal.GetAllRrbGHIDDevices();
            foreach (UsbDevice device in devices)
                Console.WriteLine("Box {0} at {1}", device.SerialNumber, device.Path);
            if (devices.Count == 0)
            {
                Console.WriteLine("No box connected.");
                return 1;
            }

            var rrb = new ImmoRRBinternal(devices[0].SerialNumber);
            try
            {
                Console.WriteLine("Firmware {0}, name \"{1}\", ready LED {2}", rrb.Version, rrb.Config.Name, rrb.Config.ReadyLedOn ? "on" : "off");
                foreach (var key in rrb.Config.Keys)
                    Console.WriteLine("  {0}: key '{1}' {2} {3}", key.Key, (char)key.Value.Key, key.Value.Modifier, key.Value.Mode);

                rrb.SetKey(new ImmoRrbCommands.SetKey(1, (byte)'R', ImmoRrbCommands.KeyModifier.None, ImmoRrbCommands.PressMode.onDown));
                Console.WriteLine("Input Right is now key '{0}'", (char)rrb.Config.Keys["Input Right"].Key);
                rrb.SetName("Example box");
                Console.WriteLine("Renamed the box");

                rrb.SetTrigger(0, PublicCommands.ExtTriggerMode.Single);
                rrb.ArmTrigger();
                var status = rrb.WaitAcquisition();
                if (status == null)
                    Console.WriteLine("The trigger was turned off.");
                else
                    Console.WriteLine("Captured from key {0} after {1} us ({2} ticks)", status.Source, status.ElapsedTimeUs, status.Ticks);
            }
            finally
            {
                rrb.Close();
            }
            return 0;
        }
    }
}
