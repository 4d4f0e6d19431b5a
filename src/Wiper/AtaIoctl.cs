using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    internal static class AtaIoctl
    {
        // Value = 0x4D030 (315440)
        private const uint IOCTL_ATA_PASS_THROUGH_DIRECT = 0x4D030;

        // ATA flags
        private const ushort ATA_FLAGS_DATA_IN = 0x0002;
        private const ushort ATA_FLAGS_DRDY_REQUIRED = 0x0001;

        /// <summary>
        /// Field order and sizes must match the native ATA_PASS_THROUGH_DIRECT, because the struct
        /// is marshalled byte for byte into the IOCTL buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ATA_PASS_THROUGH_DIRECT
        {
            public ushort Length;
            public ushort AtaFlags;
            public byte PathId;
            public byte TargetId;
            public byte Lun;
            public byte ReservedAsUchar;
            public uint DataTransferLength;
            public uint TimeOutValue;
            public uint ReservedAsUlong;
            public IntPtr DataBuffer;

            // CurrentTaskFile / PreviousTaskFile are IDEREGS-like 8-byte register files.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PreviousTaskFile;

            /// <summary>
            /// Both task files must be exactly 8-byte arrays before StructureToPtr. The previous
            /// task file stays all zero in both callers, so no 48-bit extended register values are
            /// sent.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] CurrentTaskFile;
        }

        // Non-data ATA command (no DataTransferLength)
        public static void SmartEnableOperations(SafeFileHandle h)
        {
            // SMART enable ops: cmd 0xB0, features 0xD8
            AtaNonData(h, cmd: 0xB0, feat: 0xD8, sc: 0x00, lbaMid: 0x4F, lbaHigh: 0xC2);
        }
              
        /// <summary>
        /// Sends one command that moves no data, with a 5-second timeout. Throws Win32Exception
        /// carrying the OS error code on failure.
        /// </summary>
        private static void AtaNonData(SafeFileHandle h, byte cmd, byte feat, byte sc, byte lbaMid, byte lbaHigh)
        {
            var ptd = new ATA_PASS_THROUGH_DIRECT
            {
                Length = (ushort)Marshal.SizeOf<ATA_PASS_THROUGH_DIRECT>(),
                AtaFlags = ATA_FLAGS_DRDY_REQUIRED, // no data transfer
                PathId = 0,
                TargetId = 0,
                Lun = 0,
                ReservedAsUchar = 0,
                DataTransferLength = 0,
                TimeOutValue = 5,
                DataBuffer = IntPtr.Zero,
                PreviousTaskFile = new byte[8],
                CurrentTaskFile = new byte[8]
            };

            // Current Task File (8-byte IDEREGS-like)
            // [0]=Features, [1]=SectorCount, [2]=SectorNumber, [3]=CylinderLow, [4]=CylinderHigh, [5]=DeviceHead, [6]=Command
            ptd.CurrentTaskFile[0] = feat;
            ptd.CurrentTaskFile[1] = sc;
            ptd.CurrentTaskFile[2] = 0;
            // LBA mid 0x4F and high 0xC2 are the signature ATA requires for SMART subcommands.
            // IDENTIFY passes zero here.
            ptd.CurrentTaskFile[3] = lbaMid;
            ptd.CurrentTaskFile[4] = lbaHigh;
            ptd.CurrentTaskFile[5] = 0;
            ptd.CurrentTaskFile[6] = cmd;

            int size = Marshal.SizeOf<ATA_PASS_THROUGH_DIRECT>();
            // The same block is both input and output: the driver writes the resulting task file
            // back into it, and that result is not read.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(ptd, ptr, false);

                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    IOCTL_ATA_PASS_THROUGH_DIRECT,
                    ptr, (uint)size,
                    ptr, (uint)size,
                    out _,
                    IntPtr.Zero);

                if (!ok)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Returns the raw 512-byte IDENTIFY block, which AtaIdentifyParse reads.
        /// </summary>
        public static byte[] IdentifyDevice(SafeFileHandle h)
        {
            // ATA IDENTIFY DEVICE = 0xEC
            return AtaDataIn512(h, cmd: 0xEC, feat: 0, sc: 0, lbaMid: 0, lbaHigh: 0);
        }

        /// <summary>
        /// Sector count 1 requests the single 512-byte SMART data sector.
        /// </summary>
        public static byte[] ReadSmartData(SafeFileHandle h)
        {
            // SMART READ DATA: Features=0xD0, Command=0xB0
            return AtaDataIn512(h, cmd: 0xB0, feat: 0xD0, sc: 0x01, lbaMid: 0x4F, lbaHigh: 0xC2);
        }

        // Basic ATA taskfile passthrough using ATA Pass Through Direct.
        private static byte[] AtaDataIn512(SafeFileHandle h, byte cmd, byte feat, byte sc, byte lbaMid, byte lbaHigh)
        {
            // Both callers' commands return exactly one 512-byte sector, so the buffer size and
            // DataTransferLength are fixed.
            byte[] data = new byte[512];
            // Pinned so the address placed in DataBuffer stays valid while the driver writes
            // straight into this array.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            // Starts at zero so the finally block frees only what was actually allocated.
            IntPtr outPtr = IntPtr.Zero;

            try
            {
                var ptd = new ATA_PASS_THROUGH_DIRECT
                {
                    Length = (ushort)Marshal.SizeOf<ATA_PASS_THROUGH_DIRECT>(),
                    AtaFlags = ATA_FLAGS_DATA_IN | ATA_FLAGS_DRDY_REQUIRED,
                    PathId = 0,
                    TargetId = 0,
                    Lun = 0,
                    ReservedAsUchar = 0,
                    DataTransferLength = 512,
                    TimeOutValue = 5,
                    DataBuffer = pinned.AddrOfPinnedObject(),
                    PreviousTaskFile = new byte[8],
                    CurrentTaskFile = new byte[8]
                };

                // Command Block Registers
                // [0]=Features, [1]=SectorCount, [2]=SectorNumber, [3]=CylinderLow, [4]=CylinderHigh, [5]=DeviceHead, [6]=Command
                ptd.CurrentTaskFile[0] = feat;
                ptd.CurrentTaskFile[1] = sc;
                ptd.CurrentTaskFile[2] = 0;
                ptd.CurrentTaskFile[3] = lbaMid;
                ptd.CurrentTaskFile[4] = lbaHigh;
                ptd.CurrentTaskFile[5] = 0; // Device/Head
                ptd.CurrentTaskFile[6] = cmd;

                int size = Marshal.SizeOf<ATA_PASS_THROUGH_DIRECT>();
                outPtr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(ptd, outPtr, false);

                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    IOCTL_ATA_PASS_THROUGH_DIRECT,
                    outPtr, (uint)size,
                    outPtr, (uint)size,
                    out _,
                    IntPtr.Zero);

                if (!ok)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "IOCTL_ATA_PASS_THROUGH_DIRECT failed");

                // Data buffer is already filled by the ioctl (DataBuffer points to 'data')
                return data;
            }
            finally
            {
                if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
                // Unpinned only after DeviceIoControl has returned, when the driver no longer
                // writes into the array.
                if (pinned.IsAllocated) pinned.Free();
            }
        }
    }
}
