using System;
using System.Linq;

using CL.Protocols;
using CL.Usb;
using ImmoRRBinterface.Internal;
using ImmoRRBinterface.Public;
using Xunit;

using NackDetected = CL.Utilities.NackDetected;
using InternalCommands = ImmoRRBinterface.Internal.ImmoRrbCommands;
using PublicCommands = ImmoRRBinterface.Public.ImmoRrbCommands;

namespace Tests
{
    /// <summary>
    /// What callers do with a box through ImmoRRBinternal and ImmoRRBpublic, on the stand-in boxes.
    /// </summary>
    public class BoxTests
    {
        private const string FirstBox = "RRB-2026-0001";
        private const string SecondBox = "RRB-2026-0002";

        private static InternalCommands.SetKey Key(byte id, char key)
        {
            return new InternalCommands.SetKey(id, (byte)key, InternalCommands.KeyModifier.None, InternalCommands.PressMode.onDown);
        }

        [Fact]
        public void FindsEveryBoxAndNothingElse()
        {
            var devices = ImmoRRBinternal.GetAllRrbGHIDDevices();
            Assert.Equal(new[] { FirstBox, SecondBox }, devices.Select(d => d.SerialNumber));
            Assert.All(devices, d => Assert.False(d.IsOpen));
        }

        [Fact]
        public void OpensOneBoxBySerialOrDevice()
        {
            var rrb = new ImmoRRBinternal(SecondBox);
            Assert.Equal("1.1.260", rrb.Version.ToString());
            Assert.True(rrb.IsDeviceConfigured);
            Assert.Equal(3, rrb.Config.KeyNumber);
            Assert.Same(rrb.Config, CompatibilityCheck.GetUpdatedConfigForDevice(rrb));
            Assert.Equal(new[] { SecondBox, "0002" }, new[] { rrb.SerialNumber, rrb.SerialCode });
            Assert.Contains("0002", rrb.UsbPath);
            rrb.Close();
            Assert.False(rrb.IsDeviceOpen);

            var byDevice = new ImmoRRBinternal(ImmoRRBinternal.GetAllRrbGHIDDevices()[0]);
            Assert.Equal(FirstBox, byDevice.SerialNumber);
            Assert.True(byDevice.IsDeviceConfigured);
            byDevice.Close();

            Assert.Throws<DeviceNotFound>(() => new ImmoRRBpublic("RRB-0000-0000"));
        }

        [Fact]
        public void ProgrammedKeyShowsInConfigAndRefusedKeyNamesCommand()
        {
            var rrb = new ImmoRRBinternal(FirstBox);
            rrb.SetKey(new InternalCommands.SetKey(2, (byte)'Z', InternalCommands.KeyModifier.RightAlt, InternalCommands.PressMode.onDown));
            var key = rrb.Config.Keys["Input 2"];
            Assert.Equal((byte)'Z', key.Key);
            Assert.Equal(0x40 | (byte)InternalCommands.KeyModifier.LeftShift, key.Payload[2]);

            var error = Assert.Throws<ArgumentException>(() => rrb.SetKey(Key(7, 'x')));
            Assert.Contains("SetKey", error.Message);
            rrb.Close();
        }

        [Fact]
        public void SetsNameAndReadyLed()
        {
            var rrb = new ImmoRRBinternal(FirstBox);
            string original = rrb.Config.Name;
            rrb.SetName("Renamed box");
            rrb.SetReadyLed(false);
            var reopened = new ImmoRRBinternal(FirstBox);
            Assert.Equal("Renamed box", reopened.Config.Name);
            Assert.False(reopened.Config.ReadyLedOn);
            rrb.SetReadyLed(true);
            rrb.SetName(original);
            rrb.Close();
            reopened.Close();
            reopened = new ImmoRRBinternal(FirstBox);
            Assert.Equal(original, reopened.Config.Name);
            reopened.Close();
        }

        [Fact]
        public void ExternalTriggerMeasuresAcquisitionUntilTurnedOff()
        {
            var rrb = new ImmoRRBinternal(SecondBox);
            rrb.SetTrigger(1, PublicCommands.ExtTriggerMode.Single);
            rrb.ArmTrigger();
            var captured = rrb.WaitAcquisition();
            Assert.Equal(PublicCommands.ExtTriggerStatus.Captured, captured.Status);
            Assert.Equal(1, captured.Source);
            Assert.True(captured.Ticks > 0 && captured.ElapsedTime.Ticks > 0 && captured.ElapsedTimeUs > 0);

            rrb.SetTrigger(1, PublicCommands.ExtTriggerMode.Disable);
            Assert.Equal(PublicCommands.ExtTriggerStatus.Off, rrb.GetTriggerStatus().Status);
            Assert.Null(rrb.WaitAcquisition());
            rrb.Close();
        }

        [Fact]
        public void SetsSensorPort()
        {
            var rrb = new ImmoRRBinternal(SecondBox);
            rrb.SetSensorPort(PublicCommands.SensorPortDirection.TriggerIn, PublicCommands.SensorPortPolarity.HighToLow);
            var reopened = new ImmoRRBinternal(SecondBox);
            Assert.Equal(PublicCommands.SensorPortDirection.TriggerIn, reopened.Config.SensorPortDirection);
            Assert.Equal(PublicCommands.SensorPortPolarity.HighToLow, reopened.Config.SensorPortPolarity);
            rrb.Close();
            reopened.Close();
        }

        [Fact]
        public void StoringConfigurationReadsItAgain()
        {
            var rrb = new ImmoRRBinternal(SecondBox);
            bool ledOn = !rrb.Config.ReadyLedOn;
            rrb.SetReadyLed(ledOn);
            rrb.StoreCurrentConfig();
            Assert.Equal(ledOn, rrb.Config.ReadyLedOn);
            rrb.Close();
        }

        [Fact]
        public void BenchmarkAndPingPongRunAndUnknownCommandIsNacked()
        {
            var rrb = new ImmoRRBinternal(FirstBox);
            rrb.ArmBenchmark(new InternalCommands.ArmBenchmarkTrigger(1, 0));
            rrb.DisableBenchmark();
            rrb.PingPong(new InternalCommands.PingPong());
            Assert.Throws<NackDetected>(() => rrb.PingPong(new GenericCommand(new byte[] { 0x63, 4, 1, 0 })));
            rrb.Close();
        }

        [Fact]
        public void CommandAfterRebootReconnectsAndRetries()
        {
            var rrb = new ImmoRRBinternal(FirstBox);
            rrb.Reboot();
            rrb.SetKey(Key(0, 'r'));
            Assert.True(rrb.IsDeviceOpen);
            Assert.Equal((byte)'r', rrb.Config.Keys["Input Left"].Key);
            rrb.Close();
        }
    }
}
