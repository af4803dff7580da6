using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using CL.Utilities;

namespace CL.Usb.WindowsNativeImpl
{
    /// <summary>
    /// A Windows HID device: each Read is one input report and each Write one output report.
    /// </summary>
    public class UsbHidDeviceImpl : UsbDevice
    {
        private delegate int ReadReportDelegate(byte[] report);

        private IntPtr _handle = IntPtr.Zero;
        private int _bufferInSize = 0;
        private int _bufferOutSize = 0;
        private readonly ReadReportDelegate _reader;
        private byte[] _pendingReport = null;
        private IAsyncResult _pendingRead = null;

        public UsbHidDeviceImpl(string path)
        {
            Path = path;
            _reader = new ReadReportDelegate(ReadReport);
        }

        /// <summary>
        /// The present HID devices with this vendor and product id, and serial number when one is
        /// given; they are returned closed.
        /// </summary>
        public static List<UsbDevice> FindAll(int vendorId, int productId, string serialNumber = null)
        {
            List<UsbDevice> devices = new List<UsbDevice>();
            Guid hidGuid = new Guid();
            UsbHidNative.HidD_GetHidGuid(ref hidGuid);

            IntPtr deviceInfoSet = UsbHidNative.SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, UsbHidNative.DIGCF_PRESENT | UsbHidNative.DIGCF_DEVICEINTERFACE);
            try
            {
                UsbHidNative.SP_DEVICE_INTERFACE_DATA interfaceData = new UsbHidNative.SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);

                for (int i = 0; UsbHidNative.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, i, ref interfaceData); i++)
                {
                    UsbHidDeviceImpl device = new UsbHidDeviceImpl(GetInterfacePath(deviceInfoSet, ref interfaceData));

                    // Access 0 reads the attributes of devices that others hold open.
                    IntPtr handle = OpenHandle(device.Path, 0);
                    if (handle == UsbHidNative.INVALID_HANDLE_VALUE) continue;
                    bool identified = device.ReadIdentity(handle);
                    UsbHidNative.CloseHandle(handle);

                    if (identified && device.VendorId == vendorId && device.ProductId == productId
                        && (serialNumber == null || device.SerialNumber == serialNumber))
                        devices.Add(device);
                }
            }
            finally
            {
                UsbHidNative.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return devices;
        }

        private static string GetInterfacePath(IntPtr deviceInfoSet, ref UsbHidNative.SP_DEVICE_INTERFACE_DATA interfaceData)
        {
            int size = 0;
            UsbHidNative.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref size, IntPtr.Zero);

            IntPtr detail = Marshal.AllocHGlobal(size);
            try
            {
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: 8 on 64-bit, 4 plus one character on
                // 32-bit; the path follows the 4-byte cbSize.
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);
                UsbHidNative.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, ref size, IntPtr.Zero);
                return Marshal.PtrToStringAuto(new IntPtr(detail.ToInt64() + 4));
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
            }
        }

        private static IntPtr OpenHandle(string path, uint access)
        {
            return UsbHidNative.CreateFile(path, access, UsbHidNative.FILE_SHARE_READ | UsbHidNative.FILE_SHARE_WRITE,
                IntPtr.Zero, UsbHidNative.OPEN_EXISTING, 0, IntPtr.Zero);
        }

        private bool ReadIdentity(IntPtr handle)
        {
            UsbHidNative.HIDD_ATTRIBUTES attributes = new UsbHidNative.HIDD_ATTRIBUTES();
            attributes.Size = Marshal.SizeOf(attributes);
            if (!UsbHidNative.HidD_GetAttributes(handle, ref attributes)) return false;
            VendorId = attributes.VendorID;
            ProductId = attributes.ProductID;

            byte[] serial = new byte[256];
            if (UsbHidNative.HidD_GetSerialNumberString(handle, serial, serial.Length))
                SerialNumber = Encoding.Unicode.GetString(serial).Split('\0')[0];
            return true;
        }

        public override void Open()
        {
            if (IsOpen) return;

            IntPtr handle = OpenHandle(Path, UsbHidNative.GENERIC_READ | UsbHidNative.GENERIC_WRITE);
            Assert.IsTrue<DeviceNotFound>(handle != UsbHidNative.INVALID_HANDLE_VALUE, "Unable to open the device {0}", Path);

            IntPtr preparsedData = IntPtr.Zero;
            UsbHidNative.HIDP_CAPS caps = new UsbHidNative.HIDP_CAPS();
            bool valid = ReadIdentity(handle) && UsbHidNative.HidD_GetPreparsedData(handle, ref preparsedData);
            if (valid)
            {
                valid = UsbHidNative.HidP_GetCaps(preparsedData, ref caps) == UsbHidNative.HIDP_STATUS_SUCCESS;
                UsbHidNative.HidD_FreePreparsedData(preparsedData);
            }
            if (!valid)
            {
                UsbHidNative.CloseHandle(handle);
                throw new DeviceNotFound(string.Format("Unable to read the HID capabilities of {0}", Path));
            }

            _bufferInSize = caps.InputReportByteLength;
            _bufferOutSize = caps.OutputReportByteLength;
            CanRead = _bufferInSize > 0;
            CanWrite = _bufferOutSize > 0;
            _handle = handle;
            IsOpen = true;
        }

        public override void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _pendingRead = null;
            UsbHidNative.CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }

        /// <summary>
        /// Reads one input report; returns 0 when none comes within ReadTimeout.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // ReadFile blocks, so it runs asynchronously and the wait is bounded by ReadTimeout. A
            // read left pending by a timeout is waited on by the next Read, so its report is kept.
            if (_pendingRead == null)
            {
                _pendingReport = new byte[_bufferInSize];
                _pendingRead = _reader.BeginInvoke(_pendingReport, null, null);
            }
            _pendingRead.AsyncWaitHandle.WaitOne(ReadTimeout);
            if (!_pendingRead.IsCompleted) return 0;

            int read = Math.Min(_reader.EndInvoke(_pendingRead), count);
            _pendingRead = null;
            Array.Copy(_pendingReport, 0, buffer, offset, read);
            return read;
        }

        private int ReadReport(byte[] report)
        {
            int read;
            return UsbHidNative.ReadFile(_handle, report, report.Length, out read, IntPtr.Zero) ? read : 0;
        }

        /// <summary>
        /// Writes one output report.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] report = new byte[count];
            Array.Copy(buffer, offset, report, 0, count);
            int written;
            if (!UsbHidNative.WriteFile(_handle, report, count, out written, IntPtr.Zero))
                throw new UsbWriteException(string.Format("Unable to write to the device {0}", Path));
        }

        public override int BufferInSize
        {
            get { return _bufferInSize; }
        }

        public override int BufferOutSize
        {
            get { return _bufferOutSize; }
        }

        public override int ByteToRead
        {
            get { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override string ReadLine()
        {
            throw new NotSupportedException();
        }

        public override void WriteLine(string str)
        {
            throw new NotSupportedException();
        }
    }
}
