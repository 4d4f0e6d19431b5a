/*
 * Turns raw ATA SMART pages into SmartAttribute records, then derives a temperature, a failure
 * heuristic and a text summary from them. ParseAtaSmartAttributes walks the 30 twelve-byte entries
 * of the attribute page. It joins each entry to its threshold from ParseThresholdMap by ID and
 * labels it from a fixed name table. The other methods look attributes up by ID in that list, and
 * SmartReport holds the list, temperature, failure flag and summary together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wiper
{
    internal static class SmartParser
    {
        /// <summary>
        /// ParseAtaSmartAttributes labels IDs missing from this table "Unknown".
        /// </summary>
        private static readonly Dictionary<byte, string> Names = new Dictionary<byte, string>
        {
            { 0x01, "Raw Read Error Rate" },
            { 0x03, "Spin-Up Time" },
            { 0x04, "Start/Stop Count" },
            { 0x05, "Reallocated Sectors Count" },
            { 0x07, "Seek Error Rate" },
            { 0x09, "Power-On Hours" },
            { 0x0A, "Spin Retry Count" },
            { 0x0C, "Power Cycle Count" },
            { 0xB8, "End-to-End Error" },
            { 0xBB, "Reported Uncorrectable Errors" },
            { 0xBC, "Command Timeout" },
            { 0xBE, "Airflow Temperature" },
            { 0xBF, "G-Sense Error Rate" },
            { 0xC0, "Power-Off Retract Count" },
            { 0xC1, "Load/Unload Cycle Count" },
            { 0xC2, "Temperature" },
            { 0xC4, "Reallocation Event Count" },
            { 0xC5, "Current Pending Sector Count" },
            { 0xC6, "Offline Uncorrectable" },
            { 0xC7, "UDMA CRC Error Count" },
        };

        /// <summary>
        /// Returns entries sorted by ID. A thresholds buffer that is null or shorter than 512 bytes
        /// leaves every Threshold and IsFailing null; the call still succeeds.
        /// </summary>
        public static List<SmartAttribute> ParseAtaSmartAttributes(byte[] smart512, byte[] thresholds)
        {
            if (smart512 == null) throw new ArgumentNullException(nameof(smart512));
            if (smart512.Length < 512) throw new ArgumentException("SMART buffer must be 512 bytes.", nameof(smart512));

            var thresholdMap = (thresholds != null && thresholds.Length >= 512)
                ? ParseThresholdMap(thresholds)
                : null;

            var result = new List<SmartAttribute>(30);

            for (int i = 0; i < 30; i++)
            {
                // Entries start after the 2-byte page header and are 12 bytes apart. Entry 0 is at
                // offset 2 and entry 29 at offset 350, whose raw bytes end at 360, inside the 512.
                int off = 2 + (i * 12);
                byte id = smart512[off + 0];
                // An ID of 0 marks an empty slot.
                if (id == 0) continue;

                // bytes 1..2: flags, byte 3: current, byte 4: worst, bytes 5..10: raw (48-bit)
                byte current = smart512[off + 3];
                byte worst = smart512[off + 4];

                // The raw value is six little-endian bytes: 0x10 0x27 0 0 0 0 gives 0x2710 =
                // 10000.
                ulong raw =
                    smart512[off + 5] |
                    ((ulong)smart512[off + 6] << 8) |
                    ((ulong)smart512[off + 7] << 16) |
                    ((ulong)smart512[off + 8] << 24) |
                    ((ulong)smart512[off + 9] << 32) |
                    ((ulong)smart512[off + 10] << 40);

                string name = Names.TryGetValue(id, out var n) ? n : "Unknown";

                byte? thr = null;
                if (thresholdMap != null && thresholdMap.TryGetValue(id, out var t)) thr = t;

                // IsFailing is true once the normalized current value is at or below the
                // threshold: current 30 with threshold 36 gives true, current 100 gives false.
                var attr = new SmartAttribute
                {
                    Id = id,
                    Name = name,
                    Current = current,
                    Worst = worst,
                    RawValue = raw,
                    Threshold = thr,
                    IsFailing = thr.HasValue ? (current <= thr.Value) : (bool?)null
                };

                result.Add(attr);
            }

            // Duplicate IDs are kept as separate entries, and the stable OrderBy leaves them in
            // page order.
            return result.OrderBy(a => a.Id).ToList();
        }

        /// <summary>
        /// Uses the same 12-byte entry layout as the attribute page but takes the threshold from
        /// byte 1. A repeated ID keeps the last threshold seen.
        /// </summary>
        private static Dictionary<byte, byte> ParseThresholdMap(byte[] thresholds512)
        {
            var map = new Dictionary<byte, byte>();

            for (int i = 0; i < 30; i++)
            {
                int off = 2 + (i * 12);
                byte id = thresholds512[off + 0];
                if (id == 0) continue;

                byte threshold = thresholds512[off + 1]; // second byte for thresholds page
                map[id] = threshold;
            }

            return map;
        }

        /// <summary>
        /// Temperature in °C from the low byte of the raw value of 0xC2, falling back to 0xBE.
        /// </summary>
        public static int? TryGetTemperatureC(IReadOnlyList<SmartAttribute> attrs)
        {
            var t194 = attrs.FirstOrDefault(a => a.Id == 0xC2);
            var t190 = attrs.FirstOrDefault(a => a.Id == 0xBE);

            int? tempA = (t194 != null) ? (int)(t194.RawValue & 0xFF) : (int?)null;
            int? tempB = (t190 != null) ? (int)(t190.RawValue & 0xFF) : (int?)null;

            // Only the low byte is used, so readings run from 0 to 255 and those above 100 are
            // rejected. For example, a low byte of 0xC8 (200) falls through to 0xBE or to null.
            if (tempA is >= 0 and <= 100) return tempA;
            if (tempB is >= 0 and <= 100) return tempB;
            return null;
        }

        /// <summary>
        /// A simple heuristic for “this drive is unhealthy” using common reallocation/pending sector counters.
        /// </summary>
        public static bool HeuristicPredictFailure(IReadOnlyList<SmartAttribute> attrs)
        {
            // Common red flags: reallocated (5), pending (197), offline uncorrectable (198)
            ulong Get(byte id)
            {
                var a = attrs.FirstOrDefault(x => x.Id == id);
                return a?.RawValue ?? 0;
            }

            // Missing attributes count as 0, so a drive without these IDs is never flagged. 101
            // reallocated sectors, 1001 pending sectors or any offline uncorrectable sector
            // returns true; 100 and 1000 do not.
            ulong realloc = Get(0x05);
            ulong pending = Get(0xC5);
            ulong offlineUnc = Get(0xC6);

            if (realloc > 100) return true;
            if (pending > 1000) return true;
            if (offlineUnc > 0) return true;

            return false;
        }

        /// <summary>
        /// Attributes absent from the list print as 0, the same as a real zero count. predictFail
        /// is printed on the heuristic line whatever the caller computed it from.
        /// </summary>
        public static string BuildSummary(IReadOnlyList<SmartAttribute> attrs, int? tempC, bool predictFail)
        {
            ulong Get(byte id)
            {
                var a = attrs.FirstOrDefault(x => x.Id == id);
                return a?.RawValue ?? 0;
            }

            var s = new System.Text.StringBuilder();
            s.AppendLine("SMART summary:");
            s.AppendLine($"  Temperature: {(tempC.HasValue ? $"{tempC.Value} °C" : "N/A")}");
            s.AppendLine($"  Heuristic failure risk: {(predictFail ? "YES (watch this drive)" : "no obvious red flags")}");
            s.AppendLine($"  Reallocated (5): {Get(0x05)}");
            s.AppendLine($"  Pending (197): {Get(0xC5)}");
            s.AppendLine($"  Offline Unc. (198): {Get(0xC6)}");
            s.AppendLine($"  Reported Unc. (187): {Get(0xBB)}");
            s.AppendLine($"  CRC Errors (199): {Get(0xC7)}");
            s.AppendLine($"  Power-On Hours (9): {Get(0x09)}");
            return s.ToString();
        }
    }

    public sealed class SmartReport
    {
        public IReadOnlyList<SmartAttribute> Attributes { get; set; }
        public int? TemperatureC { get; set; }
        public bool PredictFailure { get; set; }
        public string Summary { get; set; }
    }
}
