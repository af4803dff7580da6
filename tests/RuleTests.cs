/*
 * Checks in-memory rules of the command types without a device: frame packing and parsing, version
 * text and revision bytes, the ConfigVersion_0 byte layout and key map, and argument checks for
 * keys, device names and trigger status. The asserted frames are laid out as command, total
 * length, ack and tag bytes, then the payload. NewConfig builds a 60-byte configuration with fixed
 * field values that the config tests read back and change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CL.Protocols;
using ImmoRRBinterface.Internal;
using Xunit;

using ClException = CL.Utilities.ClException;
using PublicCommands = ImmoRRBinterface.Public.ImmoRrbCommands;

namespace Tests
{
    /// <summary>
    /// Frames, versions, configuration and command rules that need no device.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GenericCommandPacksAndUnpacksFrame()
        {
            var first = new ImmoRrbCommands.PingPong();
            var command = new ImmoRrbCommands.SetKey(2, (byte)'x', ImmoRrbCommands.KeyModifier.LeftAlt, ImmoRrbCommands.PressMode.Continuous);

            byte[] frame = command.Pack();
            // The payload repeats the SetKey arguments in order: key index 2, character x,
            // modifier byte and press-mode byte; the length byte 8 equals the whole frame size.
            Assert.Equal(new byte[] { 7, 8, 1, command.Tag, 2, (byte)'x', 0x04, 2 }, frame);
            // Each new command takes the next tag, so the SetKey built right after PingPong has a
            // tag one higher.
            Assert.Equal((byte)(first.Tag + 1), command.Tag);

            var received = new GenericCommand(frame);
            Assert.Equal(new object[] { (byte)7, 8, (byte)1, command.Tag }, new object[] { received.Command, received.Length, received.Ack, received.Tag });
            Assert.Equal(command.Payload, received.Payload);
        }

        [Fact]
        public void GenericCommandRefusesInvalidBuffer()
        {
            // Both buffers state a length that differs from their size, 3 against 4 bytes and 9
            // against 5, so parsing must refuse them.
            Assert.Throws<ClException>(() => new GenericCommand(new byte[] { 1, 3, 1, 0 }));
            Assert.Throws<ClException>(() => new GenericCommand(new byte[] { 1, 9, 1, 0, 5 }));
        }

        [Fact]
        public void ImageVersionParsesDottedTextAndLittleEndianRevision()
        {
            var version = new ImmoBootCommands.ImageVersion("1.4.260");
            Assert.Equal(new[] { 1, 4, 260 }, new[] { version.Major, version.Minor, version.Revision });
            Assert.Equal("1.4.260", version.ToString());
            Assert.Throws<ClException>(() => new ImmoBootCommands.ImageVersion("1.4"));
            Assert.Throws<ClException>(() => new ImmoBootCommands.ImageVersion("1.x.2"));

            var reply = new ImmoBootCommands.GetVersion();
            // The revision is read little-endian from its two bytes: 0x04 + 0x01 * 256 = 260.
            reply.Unpack(new byte[] { 0, 8, 1, 0, 1, 4, 0x04, 0x01 });
            Assert.Equal("1.4.260", reply.Version.ToString());
        }

        private static ConfigVersion_0 NewConfig(params byte[] keys)
        {
            // Every key entry takes 4 bytes, so KeyNumber is the key byte count divided by 4.
            var config = new ConfigVersion_0(new byte[60], keys);
            config.ConfigData[0] = 0xC0;
            config.ConfigData[1] = 12;
            config.Name = "Box";
            config.KeyNumber = (byte)(keys.Length / 4);
            // Byte 20 holds the ready LED and byte 21 the sensor port direction, as the later
            // assert on bytes 20 and 21 shows.
            config.ConfigData[20] = 1;
            config.ConfigData[21] = 3;
            config.ConfigData[22] = 1;
            return config;
        }

        [Fact]
        public void ConfigVersion0ReadsAndWritesItsFields()
        {
            var config = NewConfig(0, (byte)'a', 0, 1);
            Assert.Equal(0, config.Version);
            Assert.Equal(ImmoRrbCommands.PriceSegment.Economy, config.PriceSegment);
            Assert.Equal(12, config.DebounceThreshold);
            Assert.Equal("Box", config.Name);
            Assert.True(config.ReadyLedOn);
            Assert.Equal(PublicCommands.SensorPortDirection.Sensor, config.SensorPortDirection);
            Assert.Equal(PublicCommands.SensorPortPolarity.HighToLow, config.SensorPortPolarity);

            // Byte 0 becomes 0xC5; setting the price segment then yields 0x45, so only the high
            // bits change and the low 0x05 bits survive.
            config.ConfigData[0] |= 0x05;
            config.PriceSegment = ImmoRrbCommands.PriceSegment.First;
            Assert.Equal(0x45, config.ConfigData[0]);

            // A 16-character name is written first so the shorter name must clear its leftover
            // bytes; KeyNumber must stay 1, so the name never spills into it.
            config.Name = "A longer name 17";
            config.Name = "Short";
            Assert.Equal("Short", config.Name);
            Assert.Equal(1, config.KeyNumber);

            config.ReadyLedOn = false;
            config.SensorPortDirection = PublicCommands.SensorPortDirection.TriggerOut;
            Assert.Equal(new byte[] { 0, 2 }, config.ConfigData.Skip(20).Take(2));

            var clone = (Config)config.Clone();
            // Clone is shallow: the copy shares the same ConfigData array.
            Assert.Same(config.ConfigData, clone.ConfigData);
            Assert.Equal(config.ConfigData.Concat(config.KeysData), config.Pack());
        }

        [Fact]
        public void ConfigVersion0KeyMapGivesLabelsDefaultsAndErrors()
        {
            // The all-0xff entry gives no input of its own; the map instead holds an Input Right
            // default with the payload asserted below.
            var keys = NewConfig(0, (byte)'a', 0, 1, 0xff, 0xff, 0xff, 0xff, 5, (byte)'c', 0, 0).Keys;
            Assert.Equal(new[] { "Input Left", "Input Right", "Input 5" }, keys.Keys);
            Assert.Equal(new byte[] { 1, 0x3f, 0, 1 }, keys["Input Right"].Payload);

            var duplicate = NewConfig(0, (byte)'a', 0, 1, 0, (byte)'b', 0, 1);
            // Two entries for input 0 make reading Keys throw an error whose message contains
            // 0x201.
            var error = Assert.Throws<Exception>(() => duplicate.Keys);
            Assert.Contains("0x201", error.Message);

            var config = NewConfig(0, (byte)'a', 0, 1, 1, (byte)'b', 0, 1);
            // An empty map is refused, while a map with both labels of this config is accepted and
            // rewritten into KeysData.
            Assert.Throws<ClException>(() => config.Keys = new Dictionary<string, ImmoRrbCommands.SetKey>());
            config.Keys = new Dictionary<string, ImmoRrbCommands.SetKey>
            {
                { "Input Left", new ImmoRrbCommands.SetKey(0, (byte)'c', ImmoRrbCommands.KeyModifier.None, ImmoRrbCommands.PressMode.onUp) },
                { "Input Right", new ImmoRrbCommands.SetKey(1, (byte)'d', ImmoRrbCommands.KeyModifier.None, ImmoRrbCommands.PressMode.onUp) },
            };
            // PressMode.onUp is written as 0 in the fourth byte of each entry.
            Assert.Equal(new byte[] { 0, (byte)'c', 0, 0, 1, (byte)'d', 0, 0 }, config.KeysData);
        }

        [Fact]
        public void SetKeyAddsShiftForUppercaseLetters()
        {
            var upper = new ImmoRrbCommands.SetKey(0, (byte)'Q', ImmoRrbCommands.KeyModifier.LeftControl, ImmoRrbCommands.PressMode.onDown);
            // For an uppercase letter the payload modifier byte gains shift (0x03 with
            // LeftControl), yet Modifier still reports only LeftControl.
            Assert.Equal(0x03, upper.Payload[2]);
            Assert.Equal(ImmoRrbCommands.KeyModifier.LeftControl, upper.Modifier);
            Assert.Equal(0, new ImmoRrbCommands.SetKey(0, (byte)'q', ImmoRrbCommands.KeyModifier.None, ImmoRrbCommands.PressMode.onDown).Payload[2]);
        }

        [Fact]
        public void SetDeviceNameTakesOneToSixteenCharacters()
        {
            var name = new ImmoRrbCommands.SetDeviceName("Sixteen chars ok");
            // The first payload byte is the name length, 16 here; 17 characters or an empty name
            // are refused.
            Assert.Equal(16, name.Payload[0]);
            Assert.Equal("Sixteen chars ok", name.Name);
            Assert.Throws<ClException>(() => new ImmoRrbCommands.SetDeviceName("Seventeen chars!!"));
            Assert.Throws<ClException>(() => new ImmoRrbCommands.SetDeviceName(""));
        }

        [Fact]
        public void ExtTriggerStatusGivesTicksAndTimesOnlyWhenCaptured()
        {
            var captured = new PublicCommands.GetExtTriggerStatus();
            // The two frames differ only in payload byte 4, 2 for Captured and 1 for the armed
            // case.
            captured.Unpack(new byte[] { 17, 12, 1, 0, 2, 2, 0, 0, 0, 10, 0, 3 });
            Assert.Equal(PublicCommands.ExtTriggerStatus.Captured, captured.Status);
            Assert.Equal(131080UL, captured.Ticks);
            Assert.Equal(3, captured.Source);
            // TimeSpan ticks are 100 ns, so 873866 ticks are 87386.6 µs, and ElapsedTimeUs is
            // expected to give the whole 87386.
            Assert.Equal(873866, captured.ElapsedTime.Ticks);
            Assert.Equal(87386UL, captured.ElapsedTimeUs);

            var armed = new PublicCommands.GetExtTriggerStatus();
            armed.Unpack(new byte[] { 17, 12, 1, 0, 1, 2, 0, 0, 0, 10, 0, 3 });
            // When the status is not Captured, both elapsed values are zero whatever the other
            // bytes hold.
            Assert.Equal(TimeSpan.Zero, armed.ElapsedTime);
            Assert.Equal(0UL, armed.ElapsedTimeUs);
        }
    }
}
