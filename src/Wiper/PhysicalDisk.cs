using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Wiper
{
    /// <summary>
    /// One \\.\PHYSICALDRIVEn and the grid row that shows it.
    /// </summary>
    internal sealed class PhysicalDisk
    {
        private const int ChunkBytes = 1 << 20;

        public int Number { get; private set; }
        public DiskProtocol Protocol { get; private set; }
        public WipeRow Row { get; private set; }

        /// <summary>
        /// SATA disks take model and serial from ATA IDENTIFY, others (and SATA disks that refuse
        /// ATA pass-through) from the storage device query. A disk that cannot be opened gets a row
        /// saying why.
        /// </summary>
        public static PhysicalDisk Read(int number)
        {
            string path = @"\\.\PHYSICALDRIVE" + number;
            try
            {
                using (var h = NativeMethods.OpenPhysicalDrive(number))
                {
                    var id = StorageQueryDevice.TryGetDeviceIdentity(h);
                    var protocol = ToProtocol(StorageQueryAdapter.TryGetAdapterBusType(h) ?? id?.BusType ?? 0);
                    if (protocol == DiskProtocol.Unknown) protocol = ToProtocol(WmiDiskInfo.TryGetByIndex(number));

                    string model = $"{id?.VendorId} {id?.ProductId}".Trim(), serial = id?.SerialNumber, ataSerial = null;
                    if (protocol == DiskProtocol.SATA)
                    {
                        try
                        {
                            byte[] identify = AtaIoctl.IdentifyDevice(h);
                            model = AtaIdentifyParse.Model(identify);
                            serial = ataSerial = AtaIdentifyParse.Serial(identify);
                        }
                        catch (Win32Exception) { /* no ATA pass-through: keep the device query's */ }
                    }

                    long size = DiskCapacity.GetLengthBytes(h);
                    var letters = WmiPartitionMapper.GetDriveLettersForPhysicalDisk(number);
                    return new PhysicalDisk
                    {
                        Number = number,
                        Protocol = protocol,
                        Row = new WipeRow
                        {
                            Key = DiskKey.BuildStableKey(null, null, ataSerial, id?.SerialNumber, model, path),
                            Model = model,
                            Serial = serial,
                            Operation = "Idle",
                            Message = $"{protocol}, {FormatSize(size)}, " +
                                (letters.Count == 0 ? "no letters" : string.Join(" ", letters))
                        }
                    };
                }
            }
            catch (Win32Exception ex)
            {
                return new PhysicalDisk { Number = number, Row = new WipeRow { Model = path, Operation = "Error", Message = ex.Message } };
            }
        }

        /// <summary>
        /// SATA disks are asked through ATA pass-through first (thresholds from the DFP read), then
        /// any disk through the legacy DFP calls, then WMI. Null when none of them has SMART data.
        /// </summary>
        public SmartReport ReadSmart()
        {
            byte[] data = null, thresholds = null;
            bool? predictFail = null;
            using (var h = NativeMethods.OpenPhysicalDrive(Number))
            {
                if (Protocol == DiskProtocol.SATA)
                {
                    try
                    {
                        AtaIoctl.SmartEnableOperations(h);
                        data = AtaIoctl.ReadSmartData(h);
                        thresholds = SmartLegacyDfp.TryReadSmartThresholds(h, Number);
                    }
                    catch (Win32Exception) { /* no ATA pass-through */ }
                }
                data ??= SmartLegacyDfp.TryReadSmartData(h, Number, out predictFail, out thresholds);
            }
            data ??= WmiSmartReader.TryReadSmartData(Number);
            if (data == null) return null;

            var attributes = SmartParser.ParseAtaSmartAttributes(data, thresholds);
            int? temperature = SmartParser.TryGetTemperatureC(attributes);
            bool failing = predictFail ?? SmartParser.HeuristicPredictFailure(attributes);
            return new SmartReport
            {
                Attributes = attributes,
                TemperatureC = temperature,
                PredictFailure = failing,
                Summary = SmartParser.BuildSummary(attributes, temperature, failing)
            };
        }

        /// <summary>
        /// Locks and dismounts the disk's volumes, then writes each pattern over the whole disk,
        /// one pass per pattern, reporting after every chunk. A failed write is counted and passed
        /// over. The volumes get their letters back at the end, also on failure. Returns the last
        /// progress.
        /// </summary>
        public (int Pass, long Written, long Length, int BadWrites) Wipe(IReadOnlyList<byte[]> patterns,
            IProgress<(int Pass, long Written, long Length, int BadWrites)> progress)
        {
            var last = (Pass: 0, Written: 0L, Length: 0L, BadWrites: 0);
            using (var volumes = new VolumeDismounter())
            {
                volumes.LockAndDismount(WmiPartitionMapper.GetDriveLettersForPhysicalDisk(Number));
                using (var h = NativeMethods.OpenPhysicalDrive(Number))
                {
                    long length = DiskCapacity.GetLengthBytes(h);
                    var chunk = new byte[ChunkBytes];
                    for (int pass = 1; pass <= patterns.Count; pass++)
                    {
                        // The pattern repeated past one chunk, so a chunk at any offset copies from it.
                        byte[] pattern = patterns[pass - 1];
                        var repeated = new byte[ChunkBytes + pattern.Length];
                        for (int i = 0; i < repeated.Length; i++) repeated[i] = pattern[i % pattern.Length];

                        for (long pos = 0; pos < length; pos += ChunkBytes)
                        {
                            int count = (int)Math.Min(ChunkBytes, length - pos);
                            Buffer.BlockCopy(repeated, (int)(pos % pattern.Length), chunk, 0, count);
                            bool written = NativeMethods.WriteAt(h, pos, chunk, count);
                            last = (pass, pos + count, length, last.BadWrites + (written ? 0 : 1));
                            progress.Report(last);
                        }
                    }
                }
            }
            return last;
        }

        // STORAGE_BUS_TYPE: 1 SCSI, 3 ATA, 7 USB, 8 RAID, 0x0A SAS, 0x0B SATA, 0x11 NVMe.
        private static DiskProtocol ToProtocol(byte busType)
        {
            switch (busType)
            {
                case 0x01: case 0x0A: return DiskProtocol.SCSI;
                case 0x03: case 0x0B: return DiskProtocol.SATA;
                case 0x07: return DiskProtocol.USB;
                case 0x08: return DiskProtocol.RAID;
                case 0x11: return DiskProtocol.NVMe;
                default: return DiskProtocol.Unknown;
            }
        }

        private static DiskProtocol ToProtocol(WmiDiskInfo info)
        {
            if (info == null) return DiskProtocol.Unknown;
            if (info.InterfaceType == "USB" || info.LooksLikeUsb()) return DiskProtocol.USB;
            if (info.InterfaceType == "IDE") return DiskProtocol.SATA;
            if (info.InterfaceType == "SCSI") return DiskProtocol.SCSI;
            return DiskProtocol.Unknown;
        }

        private static string FormatSize(long bytes)
        {
            return bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.#} GiB" : $"{bytes >> 20} MiB";
        }
    }
}
