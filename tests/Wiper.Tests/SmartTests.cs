using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Wiper.Tests
{
    public class SmartTests
    {
        private const string FailingDfpDisk = @"size: 1048576
adapter-bus: 1
answers: dfp predict
predict-failure: 1
smart: 5 1 1 140 2
";

        [Fact]
        public void TheSmartButtonReadsAtaThenDfpThenWmiAndReportsNoSmartAsNull()
        {
            // Dropping dfp leaves ATA as the only answer for disk 0; disk 4 is the same disk with
            // DFP answering as well.
            string ataOnly = Machine.SataDisk.Replace("answers: ata dfp", "answers: ata");
            using (new Machine(ataOnly, FailingDfpDisk, Machine.WmiOnlyDisk, Machine.UsbStick, Machine.SataDisk))
            using (var form = new MainForm())
            {
                var ata = form.Disks[0].ReadSmart();
                Assert.Equal(36, ata.TemperatureC);
                Assert.False(ata.PredictFailure);
                Assert.Contains("Temperature: 36 °C", ata.Summary);
                Assert.Contains("Reallocated (5): 7", ata.Summary);
                Assert.Contains("Pending (197): 3", ata.Summary);
                Assert.Contains("Power-On Hours (9): 4210", ata.Summary);
                // With ATA alone no threshold is expected, but disk 4 also answers DFP and yields
                // threshold 10 for attribute 5, the fourth number on its smart line.
                Assert.Null(ata.Attributes[0].Threshold);
                Assert.Equal((byte)10, form.Disks[4].ReadSmart().Attributes.First(a => a.Id == 5).Threshold);

                // Disk 1 answers DFP with predict-failure 1; its one attribute has current 1
                // against threshold 140, so it is failing because current is at or below the
                // threshold.
                var dfp = form.Disks[1].ReadSmart();
                Assert.True(dfp.PredictFailure);
                Assert.True(dfp.Attributes.Single().IsFailing);

                // The WMI disk lists 190 before 5, but attributes come back in id order; 35 is
                // attribute 190's raw value since there is no 194, and raw 101 reallocated trips
                // the heuristic, with IsFailing null because WMI gives no thresholds.
                var wmi = form.Disks[2].ReadSmart();
                Assert.Equal(new byte[] { 5, 190 }, wmi.Attributes.Select(a => a.Id));
                Assert.Equal(35, wmi.TemperatureC);
                Assert.True(wmi.PredictFailure);
                Assert.Null(wmi.Attributes[0].IsFailing);

                // The USB stick answers no source, so ReadSmart returns null rather than an empty
                // result.
                Assert.Null(form.Disks[3].ReadSmart());
            }
        }

        // Slots of 12 bytes from byte 2: id, flags (thresholds page: the threshold), -, current, worst, raw.
        private static byte[] Page(params (int slot, byte id, byte second, byte current, ulong raw)[] slots)
        {
            var page = new byte[512];
            foreach (var s in slots)
            {
                // Slot 29 starts at 2 + 12 * 29 = 350; the 512-byte page holds 30 such slots.
                int off = 2 + 12 * s.slot;
                page[off] = s.id;
                page[off + 1] = s.second;
                page[off + 3] = s.current;
                // Raw is stored little-endian in bytes off+5 to off+10, so 0x0000_0102_0304 is
                // written as 04 03 02 01 00 00.
                for (int b = 0; b < 6; b++) page[off + 5 + b] = (byte)(s.raw >> (8 * b));
            }
            return page;
        }

        [Fact]
        public void AttributesComeFromTheSlotsInIdOrderAndFailAtOrBelowTheirThreshold()
        {
            // The id-0 slot is expected to be skipped; id 1 has no threshold slot (null), id 5 is
            // failing at 10 <= 10, id 9 is not at 1 > 0, and id 12 is failing at 0 <= 0, so a zero
            // threshold still counts.
            var data = Page((29, 9, 0, 1, 0x0000_0102_0304), (0, 5, 0, 10, 0), (1, 0, 0, 50, 7), (2, 12, 0, 0, 0), (3, 1, 0, 1, 0));
            var thresholds = Page((0, 5, 10, 0, 0), (1, 9, 0, 0, 0), (2, 12, 0, 0, 0));

            var attrs = SmartParser.ParseAtaSmartAttributes(data, thresholds);
            Assert.Equal(new byte[] { 1, 5, 9, 12 }, attrs.Select(a => a.Id));
            Assert.Equal(new bool?[] { null, true, false, true }, attrs.Select(a => a.IsFailing));
            Assert.Equal(0x0102_0304UL, attrs[2].RawValue);
            Assert.Equal("Power-On Hours", attrs[2].Name);

            // A thresholds buffer of 100 bytes is expected to give no thresholds at all, so every
            // IsFailing is null.
            Assert.All(SmartParser.ParseAtaSmartAttributes(data, new byte[100]), a => Assert.Null(a.IsFailing));
        }

        private static List<SmartAttribute> Attrs(params (byte id, ulong raw)[] raws)
        {
            return raws.Select(r => new SmartAttribute { Id = r.id, RawValue = r.raw }).ToList();
        }

        [Fact]
        public void TemperatureTakesTheLowByteOfC2ThenBEAndRejectsOver100()
        {
            // Only the low byte of 0x0014_0028 counts, giving 0x28 = 40; a C2 value over 100 falls
            // back to BE, and a BE of 0xFF = 255 is also rejected, giving null.
            Assert.Equal(40, SmartParser.TryGetTemperatureC(Attrs((0xC2, 0x0014_0028), (0xBE, 30))));
            Assert.Equal(30, SmartParser.TryGetTemperatureC(Attrs((0xC2, 101), (0xBE, 30))));
            Assert.Null(SmartParser.TryGetTemperatureC(Attrs((0xC2, 101), (0xBE, 0xFF))));
            Assert.Null(SmartParser.TryGetTemperatureC(Attrs((0x09, 40))));
        }

        [Fact]
        public void TheHeuristicFlagsOver100ReallocatedOver1000PendingOrAnyOfflineUncorrectable()
        {
            // 100 reallocated and 1000 pending are the highest values that pass, while a single
            // offline uncorrectable flags the disk.
            Assert.False(SmartParser.HeuristicPredictFailure(Attrs((5, 100), (0xC5, 1000), (0xC6, 0))));
            Assert.True(SmartParser.HeuristicPredictFailure(Attrs((5, 101))));
            Assert.True(SmartParser.HeuristicPredictFailure(Attrs((0xC5, 1001))));
            Assert.True(SmartParser.HeuristicPredictFailure(Attrs((0xC6, 1))));
        }

        [Fact]
        public void WmiSmartDataIsMatchedToTheDiskByVendorAndProduct()
        {
            using (new Machine(
                "answers: wmi\npnp: SCSI\\DISK&VEN_ACME&PROD_ONE\\1\nsmart: 9 100 100 0 77\n",
                "pnp: SCSI\\DISK&VEN_ACME&PROD_TWO\\2\n",
                "pnp: SCSI\\disk&ven_acme&prod_one\\3\n",
                "pnp: SCSI\\DISK&PROD_ONE\\4\n"))
            {
                // Index 2 holds the first slot's id, as in Page. Disk 2 matches disk 0's data
                // although its pnp is lower case; disk 1 has another product and disk 3 has no
                // vendor.
                Assert.Equal(9, WmiSmartReader.TryReadSmartData(0)[2]);
                Assert.Null(WmiSmartReader.TryReadSmartData(1));
                Assert.Equal(9, WmiSmartReader.TryReadSmartData(2)[2]);
                Assert.Null(WmiSmartReader.TryReadSmartData(3));
            }
        }
    }
}
