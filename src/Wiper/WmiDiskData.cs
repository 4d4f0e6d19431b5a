/*
 * Queries WMI's Win32_DiskDrive class for physical drive numbers and for one drive's interface
 * type and PnP device ID. GetPhysicalDriveNumbers lazily yields the number parsed from each
 * DeviceID. WmiDiskInfo.TryGetByIndex looks a drive up by Index, and LooksLikeUsb tests its PnP
 * device ID.
 */
using System.Collections.Generic;
using System.Management;

namespace Wiper
{
    internal static class WmiDiskEnumerator
    {
        public static IEnumerable<int> GetPhysicalDriveNumbers()
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_DiskDrive");
            foreach (ManagementObject mo in searcher.Get())
            {
                string deviceId = (mo["DeviceID"] ?? "").ToString(); // "\\.\PHYSICALDRIVE0"
                int n = ParsePhysicalDriveNumber(deviceId);
                if (n >= 0) yield return n;
            }
        }

        /// <summary>
        /// Takes the text after PHYSICALDRIVE, ignoring case, so \\.\PHYSICALDRIVE3 gives 3. A
        /// missing prefix, nothing after it or a non-number gives -1, which GetPhysicalDriveNumbers
        /// skips.
        /// </summary>
        private static int ParsePhysicalDriveNumber(string deviceId)
        {
            var s = (deviceId ?? "").ToUpperInvariant();
            int idx = s.IndexOf("PHYSICALDRIVE");
            if (idx < 0) return -1;
            idx += "PHYSICALDRIVE".Length;
            if (idx >= s.Length) return -1;
            return int.TryParse(s.Substring(idx), out int n) ? n : -1;
        }
    }

    internal sealed class WmiDiskInfo
    {
        public string InterfaceType { get; set; }
        public string PnpDeviceId { get; set; }

        public static WmiDiskInfo TryGetByIndex(int index)
        {
            // Only the first returned object is used; no match returns null.
            using var searcher = new ManagementObjectSearcher($"SELECT InterfaceType, PNPDeviceID FROM Win32_DiskDrive WHERE Index={index}");
            foreach (ManagementObject mo in searcher.Get())
                return new WmiDiskInfo
                {
                    InterfaceType = (mo["InterfaceType"] ?? "").ToString(),
                    PnpDeviceId = (mo["PNPDeviceID"] ?? "").ToString()
                };
            return null;
        }

        public bool LooksLikeUsb()
        {
            // The ID is upper-cased first, so the three substring checks ignore case.
            var pnp = (PnpDeviceId ?? "").ToUpperInvariant();
            return pnp.Contains("USBSTOR") || pnp.Contains("USB\\") || pnp.Contains("VID_");
        }
    }
}
