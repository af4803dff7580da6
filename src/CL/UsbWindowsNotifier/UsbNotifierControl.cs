/*
 * Windows Forms control that turns Windows device-change broadcasts for HID device interfaces into
 * .NET events. The constructor reads Handle, which creates the window, and registers that window
 * with RegisterDeviceNotification for the HID class GUID. WndProc passes every message to
 * handleDeviceNotificationMessages before normal processing, which raises OnUsbDeviceConnected on
 * arrival and OnUsbDeviceDisconnected on complete removal. Handlers receive the raw Message and
 * can call IsNotificationForTargetDevice to test whether it concerns a given device path.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using CL.Usb;
using CL.Usb.WindowsNativeImpl;
using CL.Utilities;

namespace CL.UsbWindowsNotifier
{
    public class UsbNotifierControl : Control
    {
        public class UsbEventArgs : EventArgs
        {
            public Message Message
            {
                get; private set;
            }
            public UsbEventArgs(Message m)
            { Message = m; }
        }

        public delegate void UsbEventsHandler(object sender, UsbEventArgs e);
        /// <summary>
        /// Raised synchronously on the thread running the message loop, inside WndProc.
        /// </summary>
        public event UsbEventsHandler OnUsbDeviceConnected;
        public event UsbEventsHandler OnUsbDeviceDisconnected;

        private IntPtr _notificationHandle;
        private UsbDevice _dev;

        public UsbNotifierControl()
        {
            RegisterForDeviceNotifications(Handle);
        }

        private void RegisterForDeviceNotifications(IntPtr windowHandle)
        {
            UsbHidNative.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface
                = new UsbHidNative.DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;

            Int32 size = 0;
            Guid hidGuid = new Guid();

            UsbHidNative.HidD_GetHidGuid(ref hidGuid);

            try
            {
                size = Marshal.SizeOf(devBroadcastDeviceInterface);

                devBroadcastDeviceInterface.dbcc_size = size;
                devBroadcastDeviceInterface.dbcc_devicetype = UsbHidNative.DBT_DEVTYP_DEVICEINTERFACE;
                devBroadcastDeviceInterface.dbcc_reserved = 0;
                devBroadcastDeviceInterface.dbcc_classguid = hidGuid;

                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);

                Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

                // Flag 0 tells the call that the first argument is a window handle, so
                // notifications arrive as WM_DEVICECHANGE messages to WndProc.
                _notificationHandle = UsbHidNative.RegisterDeviceNotification(
                   windowHandle, devBroadcastDeviceInterfaceBuffer, 0);

                Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);

                Assert.IsTrue(_notificationHandle.ToInt32() != IntPtr.Zero.ToInt32(), "Unable to register the device for notifications");
            }
            catch (Exception e)
            {
                // Any failure, including the null-handle assert, is rethrown with the original as
                // inner exception, and the finally block still frees the buffer.
                throw new Exception( "An exception has been thrown during the USB notification registration.", e);
            }
            
            finally
            {
                // Free the memory allocated previously by AllocHGlobal.
                if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero) Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            }
             
        }

        protected override void WndProc(ref Message m)
        {
            handleDeviceNotificationMessages(m);
            base.WndProc(ref m);
        }

        public void handleDeviceNotificationMessages(Message m)
        {
            if (m.Msg != UsbHidNative.WM_DEVICECHANGE) return;
            
            // Other WM_DEVICECHANGE codes pass through without raising an event.
            switch (m.WParam.ToInt32())
            {
                case UsbHidNative.DBT_DEVICEARRIVAL:
                    if (OnUsbDeviceConnected != null) OnUsbDeviceConnected(this, new UsbEventArgs(m));
                    break;

                case UsbHidNative.DBT_DEVICEREMOVECOMPLETE:
                    if (OnUsbDeviceDisconnected != null) OnUsbDeviceDisconnected(this, new UsbEventArgs(m));
                    break;
            }
        }

        public bool IsNotificationForTargetDevice(string path, Message m)
        {

            UsbHidNative.DEV_BROADCAST_DEVICEINTERFACE_1 deviceNameStruct = new UsbHidNative.DEV_BROADCAST_DEVICEINTERFACE_1();
            UsbHidNative.DEV_BROADCAST_HDR devBroadcastHeader = new UsbHidNative.DEV_BROADCAST_HDR();
            // The common header is read first, to learn the broadcast type and total size before
            // the name is extracted.
            Marshal.PtrToStructure(m.LParam, devBroadcastHeader);

            if (devBroadcastHeader.dbch_devicetype == UsbHidNative.DBT_DEVTYP_DEVICEINTERFACE)
            {

                // The name length in characters is derived from the total size; e.g. dbch_size 132
                // gives (132 - 32) / 2 = 50 characters, read into a 51-element array.
                int deviceNamePosition = Convert.ToInt32((devBroadcastHeader.dbch_size - 32) / 2);
                deviceNameStruct.dbcc_name = new char[deviceNamePosition + 1];

                Marshal.PtrToStructure(m.LParam, deviceNameStruct);

                string deviceName = new string(deviceNameStruct.dbcc_name, 0, deviceNamePosition);
                // Both strings are lowercased and compared ignoring case, so only a
                // case-insensitive exact path matches; any other broadcast type returns false.
                if (String.Compare(deviceName.ToLower(new System.Globalization.CultureInfo("en-US")),
                    path.ToLower(new System.Globalization.CultureInfo("en-US")), true) == 0)
                    return true;
                return false;
            }
            return false;
        }
    }

}
