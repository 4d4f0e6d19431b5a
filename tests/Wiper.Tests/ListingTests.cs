using System.Linq;
using System.Text;
using Xunit;

namespace Wiper.Tests
{
    public class ListingTests
    {
        [Fact]
        public void TheWindowListsOneRowPerDiskWithModelSerialProtocolSizeAndLetters()
        {
            using (new Machine(Machine.SataDisk, Machine.UsbStick))
            using (var form = new MainForm())
            {
                Assert.Equal(2, form.Rows.Count);
                var sata = form.Rows[0];
                Assert.Equal("Samsung SSD 870 EVO 500GB", sata.Model);
                Assert.Equal("S6PNNS0T512345K", sata.Serial);
                Assert.Equal("SATA, 1 MiB, C:", sata.Message);
                var usb = form.Rows[1];
                Assert.Equal("SanDisk Cruzer Blade", usb.Model);
                Assert.Equal("4C5300012305", usb.Serial);
                Assert.Equal("USB, 4 MiB, E: F:", usb.Message);
                Assert.Equal(DiskProtocol.USB, form.Disks[1].Protocol);
            }
        }

        [Fact]
        public void TheStatusLineSummarisesTheOperationColumnAsRowsChange()
        {
            using (new Machine(Machine.SataDisk, Machine.UsbStick))
            using (var form = new MainForm())
            {
                form.Show();
                Assert.Equal("Total: 2, Idle: 2", form.Status.Text);
                form.Rows[1].Operation = "Wiping";
                Assert.Equal("Total: 2, Idle: 1, Wiping: 1", form.Status.Text);
            }
        }

        [Fact]
        public void AtaStringsAreByteSwappedPerWordAndNeedTheWholeField()
        {
            var id = new byte[512];
            Encoding.ASCII.GetBytes("oMed l").CopyTo(id, 54);
            Encoding.ASCII.GetBytes("1S").CopyTo(id, 20);
            Assert.Equal("Model", AtaIdentifyParse.Model(id));
            Assert.Equal("S1", AtaIdentifyParse.Serial(id));
            Assert.Null(AtaIdentifyParse.Model(id.Take(93).ToArray()));
            Assert.Equal("S1", AtaIdentifyParse.Serial(id.Take(40).ToArray()));
        }

        [Fact]
        public void TheDiskKeyTakesTheFirstNonBlankIdentifierElseModelAndPath()
        {
            string key = DiskKey.BuildStableKey(" ", null, " S1 ", "STORAGE", "m", "p");
            Assert.Equal(DiskKey.BuildStableKey(null, null, "S1", null, null, null), key);
            Assert.NotEqual(DiskKey.BuildStableKey(null, null, null, "STORAGE", null, null), key);
            Assert.Equal(DiskKey.BuildStableKey("V83", "V80", "S1", null, null, null), DiskKey.BuildStableKey("V83", null, null, null, null, null));

            string fallback = DiskKey.BuildStableKey(null, "", null, null, " m ", "p");
            Assert.Equal(DiskKey.BuildStableKey(null, null, null, null, "m", "p"), fallback);
            Assert.NotEqual(DiskKey.BuildStableKey(null, null, null, null, "m", "q"), fallback);
            Assert.Equal(24, fallback.Length);
        }
    }
}
