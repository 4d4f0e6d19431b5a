using System;
using System.IO;
using Xunit;

// The stand-in kernel32 and WMI read the machine that WIPER_MACHINE names, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wiper.Tests
{
    /// <summary>
    /// A stand-in machine in a temp folder, which is also the working folder (patterns.xml): one
    /// diskN.txt per disk (the keys of stubs/machine).
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wiper-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDir = Directory.GetCurrentDirectory();

        public Machine(params string[] disks)
        {
            Directory.CreateDirectory(Dir);
            for (int n = 0; n < disks.Length; n++) File.WriteAllText(Path.Combine(Dir, $"disk{n}.txt"), disks[n]);
            Environment.SetEnvironmentVariable("WIPER_MACHINE", Dir);
            Directory.SetCurrentDirectory(Dir);
        }

        public byte[] Image(int n) => File.ReadAllBytes(Path.Combine(Dir, $"disk{n}.img"));

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDir);
            Environment.SetEnvironmentVariable("WIPER_MACHINE", null);
            Directory.Delete(Dir, true);
        }

        public const string SataDisk = @"size: 1048576
adapter-bus: 11
device-bus: 11
product: Samsung SSD 870
serial: S6PN
ata-model: Samsung SSD 870 EVO 500GB
ata-serial: S6PNNS0T512345K
answers: ata dfp
interface: IDE
pnp: SCSI\DISK&VEN_SAMSUNG&PROD_SSD_870_EVO\4&2F3A1B&0&000000
letters: C
smart: 5 100 100 10 7
smart: 9 98 98 0 4210
smart: 194 64 48 0 36
smart: 197 100 100 0 3
";

        public const string WmiOnlyDisk = @"size: 1048576
device-bus: 0
product: ST1000DM010-2EP102
serial: ZN1ABC23
answers: wmi
interface: IDE
pnp: SCSI\DISK&VEN_ST1000DM&PROD_010-2EP102\4&1C2D3E4F&0&010000
smart: 190 65 55 45 35
smart: 5 100 100 10 101
";

        public const string UsbStick = @"size: 4194304
device-bus: 7
vendor: SanDisk
product: Cruzer Blade
serial: 4C5300012305
interface: USB
pnp: USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER_BLADE&REV_1.00\4C5300012305&0
letters: F E
";
    }
}
