/*
 * Reads a drive's vendor, product, revision and serial strings plus its bus type from the storage
 * device descriptor. TryGetDeviceIdentity sends a standard device-property query into a 4096-byte
 * buffer and reads the four string offsets and the bus type at fixed positions. ReadAnsiAtOffset
 * turns each offset into a trimmed string, and StorageDeviceIdentity carries the result out.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    public sealed class StorageDeviceIdentity
    {
        public string VendorId { get; set; }
        public string ProductId { get; set; }
        public string ProductRevision { get; set; }
        public string SerialNumber { get; set; }
        public byte BusType { get; set; } // STORAGE_BUS_TYPE
    }

    internal static class StorageQueryDevice
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

        private enum STORAGE_PROPERTY_ID : int
        {
            StorageDeviceProperty = 0
        }

        private enum STORAGE_QUERY_TYPE : int
        {
            PropertyStandardQuery = 0
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public STORAGE_PROPERTY_ID PropertyId;
            public STORAGE_QUERY_TYPE QueryType;
            public byte AdditionalParameters;
        }

        /// <summary>
        /// Returns null when the device call fails. A single field is null when the descriptor
        /// gives a zero offset for it.
        /// </summary>
        public static StorageDeviceIdentity TryGetDeviceIdentity(SafeFileHandle h)
        {
            var query = new STORAGE_PROPERTY_QUERY
            {
                PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty,
                QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
                AdditionalParameters = 0
            };

            int inSize = Marshal.SizeOf<STORAGE_PROPERTY_QUERY>();
            IntPtr inPtr = Marshal.AllocHGlobal(inSize);
            Marshal.StructureToPtr(query, inPtr, false);

            // A fixed 4096 bytes leaves room for the descriptor and the strings stored after its
            // fixed fields.
            uint outSize = 4096;
            IntPtr outPtr = Marshal.AllocHGlobal((int)outSize);

            try
            {
                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    inPtr, (uint)inSize,
                    outPtr, outSize,
                    out uint _,
                    IntPtr.Zero);

                if (!ok) return null;

                // Offsets follow the descriptor layout: Version and Size take 8 bytes and four
                // type and flag bytes follow. The four offset dwords sit at 12, 16, 20 and 24 and
                // the bus type byte at 28. Each offset counts from the start of the buffer.
                int vendorIdOffset = Marshal.ReadInt32(outPtr, 12);   // Vendor
                int productIdOffset = Marshal.ReadInt32(outPtr, 16);  // Product
                int productRevisionOffset = Marshal.ReadInt32(outPtr, 20);
                int serialNumberOffset = Marshal.ReadInt32(outPtr, 24);
                byte busType = Marshal.ReadByte(outPtr, 28);

                return new StorageDeviceIdentity
                {
                    VendorId = ReadAnsiAtOffset(outPtr, vendorIdOffset),
                    ProductId = ReadAnsiAtOffset(outPtr, productIdOffset),
                    ProductRevision = ReadAnsiAtOffset(outPtr, productRevisionOffset),
                    SerialNumber = ReadAnsiAtOffset(outPtr, serialNumberOffset),
                    BusType = busType
                };
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(outPtr);
            }
        }

        private static string ReadAnsiAtOffset(IntPtr basePtr, int off)
        {
            // Zero means the descriptor has no such string. Otherwise the text is read up to its
            // terminating null and surrounding whitespace is trimmed.
            if (off <= 0) return null;
            var s = Marshal.PtrToStringAnsi(IntPtr.Add(basePtr, off));
            return s?.Trim();
        }
    }
}
