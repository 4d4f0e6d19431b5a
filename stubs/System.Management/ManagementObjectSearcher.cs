// Stand-in for the framework's System.Management (WMI), for non-Windows builds only: Mono's own
// throws NotImplementedException. It holds only the members Wiper calls and answers Wiper's WQL
// (SELECT ... FROM class [WHERE prop=value] and ASSOCIATORS OF {class.key="value"} WHERE
// AssocClass = ...) from the stand-in machine's disk descriptions, diskN.txt in the folder
// WIPER_MACHINE names (default stubs/machine), the same ones the kernel32 stand-in reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<(string assocClass, ManagementObject other)> Associations = new List<(string, ManagementObject)>();

        internal ManagementObject(string className) { ClassName = className; }

        public object this[string propertyName] => Properties.TryGetValue(propertyName, out var v) ? v : null;

        internal void Associate(string assocClass, ManagementObject other)
        {
            Associations.Add((assocClass, other));
            other.Associations.Add((assocClass, this));
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(
            @"^SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Associators = new Regex(
            @"^ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)=([""'])(.*)\3\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public IEnumerable<ManagementObject> Get()
        {
            var all = ReadMachine();
            var m = Select.Match(_query);
            if (m.Success)
                return all.Where(o => o.ClassName.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) &&
                    (!m.Groups[2].Success || Matches(o[m.Groups[2].Value], m.Groups[3].Value.Trim('\'', '"')))).ToList();

            m = Associators.Match(_query);
            if (!m.Success) throw new ArgumentException("Query not understood by the stand-in: " + _query);
            string key = m.Groups[4].Value.Replace("\\\\", "\\").Replace("\\\"", "\"");
            var source = all.FirstOrDefault(o => o.ClassName.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) &&
                Matches(o[m.Groups[2].Value], key));
            return source == null ? new List<ManagementObject>() : source.Associations
                .Where(a => a.assocClass.Equals(m.Groups[5].Value, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.other).ToList();
        }

        private static bool Matches(object value, string text)
        {
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Win32_DiskDrive, one Win32_DiskPartition and Win32_LogicalDisk per letter, and the SMART
        /// page of the disks whose description answers "wmi".
        /// </summary>
        private static List<ManagementObject> ReadMachine()
        {
            string dir = Environment.GetEnvironmentVariable("WIPER_MACHINE");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine("stubs", "machine");
            var all = new List<ManagementObject>();
            foreach (var file in Directory.GetFiles(dir, "disk*.txt").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                if (!int.TryParse(Path.GetFileNameWithoutExtension(file).Substring(4), out int index)) continue;
                var values = new Dictionary<string, string>();
                var attrs = new List<ulong[]>();
                foreach (var line in File.ReadAllLines(file))
                {
                    int colon = line.IndexOf(':');
                    if (line.TrimStart().StartsWith("#") || colon < 0) continue;
                    string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    if (key == "smart") attrs.Add(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ulong.Parse).ToArray());
                    else values[key] = value;
                }
                string Value(string key) => values.TryGetValue(key, out var v) ? v : "";

                var disk = new ManagementObject("Win32_DiskDrive");
                disk.Properties["DeviceID"] = @"\\.\PHYSICALDRIVE" + index;
                disk.Properties["Index"] = (uint)index;
                disk.Properties["InterfaceType"] = Value("interface");
                disk.Properties["PNPDeviceID"] = Value("pnp");
                all.Add(disk);

                var letters = Value("letters").Where(char.IsLetter).ToList();
                for (int p = 0; p < letters.Count; p++)
                {
                    var partition = new ManagementObject("Win32_DiskPartition");
                    partition.Properties["DeviceID"] = $"Disk #{index}, Partition #{p}";
                    var logical = new ManagementObject("Win32_LogicalDisk");
                    logical.Properties["Name"] = char.ToUpperInvariant(letters[p]) + ":";
                    disk.Associate("Win32_DiskDriveToDiskPartition", partition);
                    partition.Associate("Win32_LogicalDiskToPartition", logical);
                    all.Add(partition);
                    all.Add(logical);
                }

                if (!(" " + Value("answers") + " ").Contains(" wmi ")) continue;
                var smart = new ManagementObject("MSStorageDriver_ATAPISmartData");
                smart.Properties["InstanceName"] = Value("pnp") + "_0";
                smart.Properties["VendorSpecific"] = SmartPage(attrs);
                all.Add(smart);
            }
            return all;
        }

        // The ATA attribute page: a 2-byte revision, then 12-byte slots of id, flags, current,
        // worst and a 48-bit raw value; each "smart:" line is id, current, worst, threshold, raw.
        private static byte[] SmartPage(List<ulong[]> attrs)
        {
            var page = new byte[512];
            page[0] = 0x10;
            for (int i = 0; i < attrs.Count && i < 30; i++)
            {
                int off = 2 + 12 * i;
                page[off] = (byte)attrs[i][0];
                page[off + 1] = 0x03;
                page[off + 3] = (byte)attrs[i][1];
                page[off + 4] = (byte)attrs[i][2];
                for (int b = 0; b < 6; b++) page[off + 5 + b] = (byte)(attrs[i][4] >> (8 * b));
            }
            return page;
        }

        public void Dispose() { }
    }
}
