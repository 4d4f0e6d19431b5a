/*
 * Asks the storage stack for a drive's adapter descriptor and returns its bus type byte.
 * TryGetAdapterBusType marshals a standard adapter-property query into unmanaged memory and sends
 * it with the query-property control code. It reads back a byte-packed STORAGE_ADAPTER_DESCRIPTOR
 * and frees both buffers in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    internal static class StorageQueryAdapter
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

        private enum STORAGE_PROPERTY_ID : int
        {
            StorageDeviceProperty = 0,
            StorageAdapterProperty = 1
        }

        private enum STORAGE_QUERY_TYPE : int
        {
            PropertyStandardQuery = 0
        }

        /// <summary>
        /// Pack = 1 gives a 9-byte query: two 4-byte enums and one byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public STORAGE_PROPERTY_ID PropertyId;
            public STORAGE_QUERY_TYPE QueryType;
            public byte AdditionalParameters;
        }

        /// <summary>
        /// BusType lies at offset 24, after five 4-byte fields and four 1-byte flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STORAGE_ADAPTER_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            public uint MaximumTransferLength;
            public uint MaximumPhysicalPages;
            public uint AlignmentMask;
            public byte AdapterUsesPio;
            public byte AdapterScansDown;
            public byte CommandQueueing;
            public byte AcceleratedTransfer;
            public byte BusType; // STORAGE_BUS_TYPE
            public ushort BusMajorVersion;
            public ushort BusMinorVersion;
            public byte SrbType;
            public byte AddressType;
        }

        /// <summary>
        /// Returns null when the device call fails; otherwise the raw BusType byte, which is not
        /// mapped to any enum here.
        /// </summary>
        public static byte? TryGetAdapterBusType(SafeFileHandle h)
        {
            var query = new STORAGE_PROPERTY_QUERY
            {
                PropertyId = STORAGE_PROPERTY_ID.StorageAdapterProperty,
                QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
                AdditionalParameters = 0
            };

            int inSize = Marshal.SizeOf<STORAGE_PROPERTY_QUERY>();
            IntPtr inPtr = Marshal.AllocHGlobal(inSize);
            Marshal.StructureToPtr(query, inPtr, false);

            // The output buffer is exactly the descriptor size, so only the fixed fields are
            // requested.
            int outSize = Marshal.SizeOf<STORAGE_ADAPTER_DESCRIPTOR>();
            IntPtr outPtr = Marshal.AllocHGlobal(outSize);

            try
            {
                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    inPtr, (uint)inSize,
                    outPtr, (uint)outSize,
                    out uint _,
                    IntPtr.Zero);

                if (!ok) return null;

                var d = Marshal.PtrToStructure<STORAGE_ADAPTER_DESCRIPTOR>(outPtr);
                return d.BusType;
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(outPtr);
            }
        }
    }
}
