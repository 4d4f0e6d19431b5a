using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    internal static class DiskCapacity
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct GET_LENGTH_INFORMATION { public long Length; }

        /// <summary>
        /// Takes no input buffer and returns the size in bytes of the disk or volume the handle
        /// refers to.
        /// </summary>
        private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;

        public static long GetLengthBytes(SafeFileHandle hDisk)
        {
            int size = Marshal.SizeOf<GET_LENGTH_INFORMATION>();
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                bool ok = NativeMethods.DeviceIoControl(hDisk, IOCTL_DISK_GET_LENGTH_INFO,
                    IntPtr.Zero, 0, ptr, (uint)size, out _, IntPtr.Zero);
                if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "IOCTL_DISK_GET_LENGTH_INFO failed");

                // Read only after the call succeeded, so the block holds the driver's value.
                return Marshal.PtrToStructure<GET_LENGTH_INFORMATION>(ptr).Length;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
