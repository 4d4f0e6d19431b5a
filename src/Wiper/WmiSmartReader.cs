/*
 * Reads raw SMART data for a physical disk by matching vendor and product tokens. The tokens come
 * from the disk's PNP device ID in Win32_DiskDrive. The reader then scans the ATAPI SMART data
 * instances in root\WMI and returns the VendorSpecific bytes of the first instance whose
 * InstanceName yields the same pair. Any failure along the way returns null instead of an
 * exception.
 */
using System;
using System.Linq;
using System.Management;

namespace Wiper
{
    internal static class WmiSmartReader
    {
        // Returns 512 bytes SMART data if readable, else null (access denied, not supported, driver differences, etc.)
        public static byte[] TryReadSmartData(int physicalDriveIndex)
        {
            // Every exception, including WMI access or namespace errors, is caught here and turned
            // into null.
            try
            {
                // We match by VEN/PROD from PNPDeviceID of the disk
                (string vendor, string product)? vp = TryGetVendorProductForDiskIndex(physicalDriveIndex);
                if (vp == null) return null;

                using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_ATAPISmartData"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string inst = (obj["InstanceName"] ?? "").ToString();
                        if (string.IsNullOrWhiteSpace(inst)) continue;

                        var ivp = ExtractVendorProduct(inst);
                        if (ivp == null) continue;

                        // Trimmed, case-insensitive compare; if two disks share the same vendor
                        // and product, the first instance listed wins.
                        if (StringEquals(ivp.Value.vendor, vp.Value.vendor) && StringEquals(ivp.Value.product, vp.Value.product))
                        {
                            var arr = obj["VendorSpecific"] as byte[];
                            if (arr != null)
                                return arr; // 512 bytes typically
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the pair from the first drive with this Index whose PNP ID yields a vendor;
        /// returns null if there is none.
        /// </summary>
        private static (string vendor, string product)? TryGetVendorProductForDiskIndex(int index)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Index, PNPDeviceID FROM Win32_DiskDrive WHERE Index=" + index))
            {
                foreach (ManagementObject d in searcher.Get())
                {
                    string pnp = (d["PNPDeviceID"] ?? "").ToString();
                    var vp = ExtractVendorProduct(pnp);
                    if (vp != null) return vp;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: "SCSI\DISK&amp;VEN_ABC&amp;PROD_XYZ\4&amp;1" gives vendor ABC and product XYZ.
        /// A missing vendor rejects the string, while a missing product becomes an empty string.
        /// </summary>
        private static (string vendor, string product)? ExtractVendorProduct(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Common PNP format: ...VEN_???&PROD_...
            string upper = s.ToUpperInvariant();

            string vendor = ExtractAfter(upper, "VEN_", new[] { '&', '\\' });
            if (string.IsNullOrWhiteSpace(vendor)) return null;

            string product = ExtractAfter(upper, "PROD_", new[] { '&', '\\' });
            if (string.IsNullOrWhiteSpace(product)) product = "";

            return (vendor, product);
        }

        /// <summary>
        /// Returns the trimmed text from the end of the token up to the nearest stop char, or to
        /// the end of the string. It returns null if the token is absent, ends the string, or is
        /// followed directly by a stop char.
        /// </summary>
        private static string ExtractAfter(string s, string token, char[] stopChars)
        {
            int idx = s.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;

            idx += token.Length;
            if (idx >= s.Length) return null;

            // read until stop char
            int end = s.Length;
            foreach (var c in stopChars)
            {
                int j = s.IndexOf(c, idx);
                if (j >= 0) end = Math.Min(end, j);
            }

            if (end <= idx) return null;

            return s.Substring(idx, end - idx).Trim();
        }

        private static bool StringEquals(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
