using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Wiper.Tests
{
    public class WipeTests
    {
        private static WipeRow WipeAndWait(MainForm form, PhysicalDisk disk)
        {
            form.Show();
            form.Wipe(disk);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Application.DoEvents lets queued messages run while this thread waits; after 60 s
            // the row is returned as it stands and the assertions then fail.
            while (disk.Row.Operation == "Wiping" && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return disk.Row;
        }

        [Fact]
        public void AWipeWritesEachPatternOverTheDiskAndGivesTheLettersBack()
        {
            using (var machine = new Machine(Machine.UsbStick))
            using (var form = new MainForm())
            {
                try
                {
                    // Pass 2 writes the 3-byte pattern last, so the image must hold A5 5A 01
                    // repeated from byte 0 to the end, although 4194304 is not a multiple of 3.
                    bsmarkers.bsmarkerslist.AddRange(new[] { new byte[] { 0xDE, 0xAD }, new byte[] { 0xA5, 0x5A, 0x01 } });
                    var row = WipeAndWait(form, form.Disks[0]);

                    Assert.Equal("Done", row.Operation);
                    Assert.Equal(2, row.Pass);
                    Assert.Equal("100", row.Percent);
                    Assert.Equal(0, row.BadSectors);
                    Assert.Equal("Total: 1, Done: 1", form.Status.Text);
                    byte[] image = machine.Image(0);
                    Assert.Equal(4194304, image.Length);
                    Assert.True(image.Select((b, i) => b == new byte[] { 0xA5, 0x5A, 0x01 }[i % 3]).All(ok => ok));
                    // Both letters F and E taken from the stick must resolve to volume paths again
                    // after the wipe.
                    Assert.StartsWith(@"\\?\Volume{", NativeMethods.GetVolumeGuidForDriveLetter("E:"));
                    Assert.StartsWith(@"\\?\Volume{", NativeMethods.GetVolumeGuidForDriveLetter("F:"));
                }
                finally
                {
                    bsmarkers.bsmarkerslist.Clear();
                }
            }
        }

        [Fact]
        public void AFailedWriteIsCountedAndPassedOverAndNoPatternWritesZeros()
        {
            // The bad sectors replace the letters, and with no patterns in the list the wipe
            // writes zeros.
            using (var machine = new Machine(Machine.UsbStick.Replace("letters: F E", "bad: 3000-3001")))
            using (var form = new MainForm())
            {
                string image = Path.Combine(machine.Dir, "disk0.img");
                File.WriteAllBytes(image, Enumerable.Repeat((byte)0xFF, 4194304).ToArray());
                var row = WipeAndWait(form, form.Disks[0]);

                Assert.Equal("Done", row.Operation);
                Assert.Equal(1, row.BadSectors);
                Assert.Equal("100", row.Percent);
                byte[] bytes = File.ReadAllBytes(image);
                // Exactly 1048576 bytes stay 0xFF and BadSectors is 1, so the whole 1 MiB span
                // holding byte 3000 * 512 = 1536000 is expected to be skipped and counted once.
                Assert.Equal(1048576, bytes.Count(b => b == 0xFF));
                Assert.Equal(0xFF, bytes[3000 * 512]);
                Assert.Equal(0, bytes[0]);
            }
        }

        [Fact]
        public void ThrottledProgressDeliversOnlyTheNewestValueOfABurst()
        {
            var got = new List<int>();
            using (var progress = new ThrottledProgress<int>(v => { lock (got) got.Add(v); }, 50))
            {
                // 1000 reports arrive in one tight burst; after the wait the newest value, 1000,
                // must be the last delivered, with at most two deliveries in all.
                for (int i = 1; i <= 1000; i++) progress.Report(i);
                Thread.Sleep(300);
            }
            // The callback can run on another thread, so reads take the same lock it uses.
            lock (got)
            {
                Assert.Equal(1000, got.Last());
                Assert.True(got.Count <= 2);
            }
        }
    }
}
