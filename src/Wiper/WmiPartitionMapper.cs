/*
 * Maps a physical disk number to its drive letters in two WMI association hops: first from the
 * disk to its partitions, then from each partition to its logical disks. Letters go into a
 * case-insensitive set, so a letter reached through more than one partition appears once. The
 * result is returned sorted. Device IDs are escaped before they are placed in the WQL query text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Wiper
{
    internal static class WmiPartitionMapper
    {
        /// <summary>
        /// Best-effort: returns drive letters that belong to the given PHYSICALDRIVEn.
        /// </summary>
        public static IReadOnlyList<string> GetDriveLettersForPhysicalDisk(int physicalDriveIndex)
        {
            // Ignoring case means "c:" and "C:" count as one entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For index 2 this gives \\.\PHYSICALDRIVE2.
            string diskDeviceId = @"\\.\PHYSICALDRIVE" + physicalDriveIndex.ToString();

            // The ID's backslashes are doubled by EscapeWmiString so they survive inside the
            // quoted WQL literal.
            string query =
                "ASSOCIATORS OF {" +
                "Win32_DiskDrive.DeviceID=\"" + EscapeWmiString(diskDeviceId) + "\"" +
                "} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

            using (var s1 = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject part in s1.Get())
                {
                    string partDeviceId = (part["DeviceID"] ?? "").ToString();
                    if (string.IsNullOrWhiteSpace(partDeviceId)) continue;

                    // Second hop: asks for the logical disks linked to this one partition.
                    string query2 =
                        "ASSOCIATORS OF {" +
                        "Win32_DiskPartition.DeviceID='" + EscapeWmiString(partDeviceId) + "'" +
                        "} WHERE AssocClass = Win32_LogicalDiskToPartition";

                    using (var s2 = new ManagementObjectSearcher(query2))
                    {
                        foreach (ManagementObject ld in s2.Get())
                        {
                            string letter = (ld["Name"] ?? "").ToString();
                            if (!string.IsNullOrWhiteSpace(letter))
                                set.Add(letter.Trim()); // usually "X:"
                        }
                    }
                }
            }

            return set.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Doubles each backslash and escapes each double quote, so \\.\X becomes \\\\.\\X; null
        /// gives an empty string.
        /// </summary>
        private static string EscapeWmiString(string s)
        {
            if (s == null) return "";
            return s.Replace(@"\", @"\\").Replace("\"", "\\\"");
        }
    }
}
