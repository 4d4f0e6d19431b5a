/*
 * Names the bus protocols a disk can use; Unknown is zero, so a default value falls there.
 */
namespace Wiper
{
    public enum DiskProtocol
    {
        Unknown = 0,
        USB,
        SATA,
        SCSI,
        NVMe,
        RAID
    }
}
