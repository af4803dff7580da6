using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using CL.Communication;
using CL.Usb.WindowsNativeImpl;
using CL.UsbWindowsNotifier;
using CL.Utilities.AssemblyInfo;
using ImmoRRBinterface.Internal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// USB notifications, the console link and assembly information, with the test doing the
    /// host's part.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// A DEV_BROADCAST_DEVICEINTERFACE as the host sends it: 28 bytes, then the path in the
        /// platform's characters (UTF-16 on Windows; under Mono on Linux, UTF-8, which is how Mono
        /// marshals a char array).
        /// </summary>
        private static IntPtr DeviceInterfaceBroadcast(string path)
        {
            IntPtr buffer = Marshal.AllocHGlobal(1024);
            byte[] name = (Marshal.SystemDefaultCharSize == 2 ? Encoding.Unicode : Encoding.UTF8).GetBytes(path + "\0");
            Marshal.Copy(new byte[1024], 0, buffer, 1024);
            Marshal.WriteInt32(buffer, 0, 32 + 2 * path.Length);
            Marshal.WriteInt32(buffer, 4, UsbHidNative.DBT_DEVTYP_DEVICEINTERFACE);
            Marshal.Copy(name, 0, new IntPtr(buffer.ToInt64() + 28), name.Length);
            return buffer;
        }

        [Fact]
        public void NotifierRaisesPlugEventsForTheBox()
        {
            string path = ImmoRRBinternal.GetAllRrbGHIDDevices()[0].Path;
            IntPtr broadcast = DeviceInterfaceBroadcast(path);
            int connected = 0, disconnected = 0;
            using (var notifier = new UsbNotifierControl())
            {
                notifier.OnUsbDeviceConnected += (sender, e) => connected++;
                notifier.OnUsbDeviceDisconnected += (sender, e) => disconnected++;

                var arrival = Message.Create(notifier.Handle, UsbHidNative.WM_DEVICECHANGE, new IntPtr(UsbHidNative.DBT_DEVICEARRIVAL), broadcast);
                notifier.handleDeviceNotificationMessages(arrival);
                Assert.Equal(new[] { 1, 0 }, new[] { connected, disconnected });
                notifier.handleDeviceNotificationMessages(Message.Create(notifier.Handle, UsbHidNative.WM_DEVICECHANGE, new IntPtr(UsbHidNative.DBT_DEVICEREMOVECOMPLETE), broadcast));
                Assert.Equal(new[] { 1, 1 }, new[] { connected, disconnected });
                notifier.handleDeviceNotificationMessages(Message.Create(notifier.Handle, 0x0001, new IntPtr(UsbHidNative.DBT_DEVICEARRIVAL), broadcast));
                Assert.Equal(new[] { 1, 1 }, new[] { connected, disconnected });

                Assert.True(notifier.IsNotificationForTargetDevice(path.ToUpperInvariant(), arrival));
                Assert.False(notifier.IsNotificationForTargetDevice(path.Replace("0001", "0002"), arrival));
            }
            Marshal.FreeHGlobal(broadcast);
        }

        private class SlowReader : TextReader
        {
            private int _lines = 0;

            public override string ReadLine()
            {
                Thread.Sleep(1000);
                return "late line " + ++_lines;
            }
        }

        [Fact]
        public void ConsoleLinkReadsAndWritesLines()
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var written = new StringWriter();
            var link = new ConsoleLink();
            try
            {
                link.Open();
                Assert.True(link.IsOpen);
                Console.SetIn(new StringReader("first line\nsecond line\n"));
                Console.SetOut(written);

                Assert.Equal("first line", link.ReadLine());
                var bytes = new byte[6];
                Assert.Equal(6, link.Read(bytes, 0, 6));
                Assert.Equal("second", Encoding.ASCII.GetString(bytes));

                link.WriteLine("out");
                link.Write(Encoding.ASCII.GetBytes("bytes"), 0, 5);
                Assert.StartsWith("out\n", written.ToString());
                Assert.Contains("bytes\n", written.ToString());
                Assert.Throws<ArgumentException>(() => link.Write(Encoding.ASCII.GetBytes("a\nb"), 0, 3));

                Console.SetIn(new SlowReader());
                link.ReadTimeout = 100;
                Assert.Null(link.ReadLine());
                link.ReadTimeout = 5000;
                Assert.Equal("late line 1", link.ReadLine());
            }
            finally
            {
                link.Close();
                Console.SetIn(input);
                Console.SetOut(output);
            }
        }

        [Fact]
        public void AssemblyInfoGivesWhatTheBuildWrote()
        {
            Assembly cl = typeof(Link).Assembly;
            var info = new AssemblyInfo(cl.Location);
            Assert.Equal(cl.GetCustomAttribute<AssemblyTitleAttribute>().Title, info.AssemblyTitle);
            Assert.Equal(cl.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, info.AssemblyVersion);
            Assert.Equal(cl.GetCustomAttribute<AssemblyDescriptionAttribute>().Description, info.AssemblyDescription);
            Assert.Equal(cl.GetCustomAttribute<AssemblyProductAttribute>().Product, info.AssemblyProduct);
            Assert.Equal(cl.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, info.AssemblyCopyright);
            Assert.Equal(cl.GetCustomAttribute<AssemblyCompanyAttribute>().Company, info.AssemblyCompany);
        }
    }
}
