/*
 * Reads ATA SMART data from an open physical drive handle through two legacy Windows device
 * controls. TryReadSmartData asks for a failure prediction, then reads the 512-byte attribute and
 * threshold pages via ReceiveSmartPage. ReceiveSmartPage packs an ATA SMART command into
 * SENDCMDINPARAMS and copies the page out of SENDCMDOUTPARAMS. Every native call uses unmanaged
 * buffers freed in finally blocks, laid out by the byte-packed structs at the end.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    /// <summary>
    /// Reads SMART values from ATA disk drives using legacy SMART DFP IOCTLs:
    /// - DFP_RECEIVE_DRIVE_DATA (0x7C088)
    /// - IOCTL_STORAGE_PREDICT_FAILURE (0x2D1100)
    /// </summary>
    internal static class SmartLegacyDfp
    {
        private const uint DFP_RECEIVE_DRIVE_DATA = 0x0007C088;          // Receive drive data (IDE, SCSI)
        private const uint IOCTL_STORAGE_PREDICT_FAILURE = 0x002D1100;   // Predict pending disk failure

        // SendCmdInParams bCommandReg values (ATA)
        private const byte IDE_EXECUTE_SMART_FUNCTION = 0xB0;             // B0h SMART

        // SendCmdInParams bFeaturesReg commands (SMART vendor data)
        private const byte SMART_READ_ATTRIBUTE_VALUES = 0xD0;            // returns 512 bytes
        private const byte SMART_READ_ATTRIBUTE_THRESHOLDS = 0xD1;        // returns 512 bytes

        // SMART signature registers
        private const byte SMART_CYL_LOW = 0x4F;
        private const byte SMART_CYL_HIGH = 0xC2;

        // Buffer sizes
        private const int READ_ATTRIBUTE_BUFFER_SIZE = 512;
        private const int READ_THRESHOLD_BUFFER_SIZE = 512;

        /// <summary>
        /// Returns the attribute page or null, and predictFail is null when the prediction call
        /// fails. If either page read throws, the attributes are null and thresholds is a
        /// zero-filled 512-byte buffer, so a failed threshold read also throws away attributes that
        /// were read.
        /// </summary>
        public static byte[] TryReadSmartData(
            SafeFileHandle physicalDriveHandle,
            int physicalDriveNumber,
            out bool? predictFail,
            out byte[] thresholds)
        {
            predictFail = null;
            // Only the low byte is kept; ReceiveSmartPage uses its lowest bit to pick the device.
            byte driveNumber = (byte)physicalDriveNumber;

            // 1) Predict failure (cheap quick “health hint”)
            try { predictFail = TryPredictFailure(physicalDriveHandle); } catch { /* ignore */ }

            // 2) Read attributes + thresholds
            try
            {
                var attrs = ReceiveSmartPage(physicalDriveHandle, driveNumber, SMART_READ_ATTRIBUTE_VALUES, READ_ATTRIBUTE_BUFFER_SIZE);
                // Both pages are read before attrs is checked, so thresholds is assigned on every
                // path that does not throw.
                thresholds = ReceiveSmartPage(physicalDriveHandle, driveNumber, SMART_READ_ATTRIBUTE_THRESHOLDS, READ_THRESHOLD_BUFFER_SIZE);

                if (attrs == null || attrs.Length < READ_ATTRIBUTE_BUFFER_SIZE) return null;
                return attrs;
            }
            catch
            {
                thresholds = new byte[READ_THRESHOLD_BUFFER_SIZE];
                return null;
            }
        }

        /// <summary>
        /// Any exception, including the Win32Exception from a failed device call, becomes null.
        /// </summary>
        public static byte[] TryReadSmartThresholds(SafeFileHandle physicalDriveHandle, int physicalDriveNumber)
        {
            try
            {
                byte driveNumber = (byte)physicalDriveNumber;
                return ReceiveSmartPage(physicalDriveHandle, driveNumber, SMART_READ_ATTRIBUTE_THRESHOLDS, READ_THRESHOLD_BUFFER_SIZE);
            }
            catch { return null; }
        }

        /// <summary>
        /// Sends the failure-prediction request with no input buffer. Returns null when the call
        /// fails, otherwise whether PredictFailure is nonzero; the vendor bytes are not examined.
        /// </summary>
        private static bool? TryPredictFailure(SafeFileHandle h)
        {
            // Output is STORAGE_PREDICT_FAILURE { ULONG PredictFailure; UCHAR VendorSpecific[512]; }
            int outSize = Marshal.SizeOf<STORAGE_PREDICT_FAILURE>();
            IntPtr outPtr = Marshal.AllocHGlobal(outSize);

            try
            {
                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    IOCTL_STORAGE_PREDICT_FAILURE,
                    IntPtr.Zero,
                    0,
                    outPtr,
                    (uint)outSize,
                    out _,
                    IntPtr.Zero);

                if (!ok) return null;

                var data = Marshal.PtrToStructure<STORAGE_PREDICT_FAILURE>(outPtr);
                return data.PredictFailure != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(outPtr);
            }
        }

        /// <summary>
        /// Issues one SMART read and returns exactly pageSize bytes, or throws Win32Exception if
        /// the device call fails. smartFeature goes in the feature register to pick the page,
        /// 0x4F/0xC2 go in the cylinder registers as the SMART signature, and 0xB0 is the SMART
        /// command.
        /// </summary>
        private static byte[] ReceiveSmartPage(SafeFileHandle h, byte driveNumber, byte smartFeature, int pageSize)
        {
            // bDriveHeadReg is 0xA0 plus bit 4 taken from the drive number's lowest bit: drives 0
            // and 2 give 0xA0, drives 1 and 3 give 0xB0.
            var inParams = new SENDCMDINPARAMS
            {
                cBufferSize = (uint)pageSize,
                bDriveNumber = driveNumber,
                bReserved = new byte[3],
                dwReserved = new uint[4],
                irDriveRegs = new IDEREGS
                {
                    bFeaturesReg = smartFeature,     // 0xD0 or 0xD1
                    bSectorCountReg = 0x01,
                    bSectorNumberReg = 0x01,
                    bCylLowReg = SMART_CYL_LOW,
                    bCylHighReg = SMART_CYL_HIGH,
                    bDriveHeadReg = (byte)(0xA0 | ((driveNumber & 1) << 4)),
                    bCommandReg = IDE_EXECUTE_SMART_FUNCTION
                },
                bBuffer = 0x00
            };

            // With Pack = 1 this is 33 bytes: 4 for cBufferSize, 8 for IDEREGS, 1 drive byte, 3
            // reserved bytes, 16 reserved dword bytes and the 1-byte bBuffer.
            int inSize = Marshal.SizeOf<SENDCMDINPARAMS>();
            IntPtr inPtr = Marshal.AllocHGlobal(inSize);
            Marshal.StructureToPtr(inParams, inPtr, false);

            // The 17-byte output struct plus the page, so a 512-byte page needs 529 bytes.
            int outSize = Marshal.SizeOf<SENDCMDOUTPARAMS>() + pageSize;
            IntPtr outPtr = Marshal.AllocHGlobal(outSize);

            try
            {
                bool ok = NativeMethods.DeviceIoControl(
                    h,
                    DFP_RECEIVE_DRIVE_DATA,
                    inPtr, (uint)inSize,
                    outPtr, (uint)outSize,
                    out uint _,
                    IntPtr.Zero);

                if (!ok)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DFP_RECEIVE_DRIVE_DATA failed");

                // bBuffer sits at offset 16 (the 4-byte size plus the 12-byte DRIVERSTATUS), where
                // the page starts. Copying 512 bytes from there covers bytes 16 through 527 of the
                // 529-byte buffer.
                int offset = (int)Marshal.OffsetOf<SENDCMDOUTPARAMS>(nameof(SENDCMDOUTPARAMS.bBuffer));
                var page = new byte[pageSize];
                Marshal.Copy(IntPtr.Add(outPtr, offset), page, 0, pageSize);
                return page;
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
                Marshal.FreeHGlobal(outPtr);
            }
        }

        // ---- Structs (match Windows legacy SMART DFP ABI) ----

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct DRIVERSTATUS
        {
            public byte bDriverError;
            public byte bIDEStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] bReserved;
            /// <summary>
            /// The two status bytes, two reserved bytes and two dwords make this struct 12 bytes,
            /// which fixes where SENDCMDOUTPARAMS.bBuffer lands.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public uint[] dwReserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct IDEREGS
        {
            public byte bFeaturesReg;
            public byte bSectorCountReg;
            public byte bSectorNumberReg;
            public byte bCylLowReg;
            public byte bCylHighReg;
            public byte bDriveHeadReg;
            public byte bCommandReg;
            public byte bReserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct SENDCMDINPARAMS
        {
            public uint cBufferSize;
            public IDEREGS irDriveRegs;
            public byte bDriveNumber;
            /// <summary>
            /// ReceiveSmartPage supplies arrays of exactly 3 and 4 elements, which StructureToPtr
            /// writes inline.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] bReserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] dwReserved;
            public byte bBuffer; // 0 for read commands
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct SENDCMDOUTPARAMS
        {
            public uint cBufferSize;
            public DRIVERSTATUS DriverStatus;
            /// <summary>
            /// Only the offset of this one-byte field is used; the page continues into the extra
            /// bytes allocated after the struct.
            /// </summary>
            public byte bBuffer; // start of returned page (cBufferSize bytes)
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct STORAGE_PREDICT_FAILURE
        {
            public uint PredictFailure;
            /// <summary>
            /// The 512 vendor bytes make the struct 516 bytes, which is the output size
            /// TryPredictFailure passes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] VendorSpecific;
        }
    }
}
