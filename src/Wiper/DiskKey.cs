using System;
using System.Security.Cryptography;
using System.Text;

namespace Wiper
{
    internal static class DiskKey
    {
        /// <summary>
        /// The first non-blank identifier in this order wins, trimmed. Only when all four are blank
        /// are model and path combined as "model|path". Equal inputs always give the same key.
        /// </summary>
        public static string BuildStableKey(
            string vpd83,
            string vpd80,
            string serial,
            string storageSerial,
            string model,
            string fallbackPath)
        {
            string basis =
                FirstNonEmpty(vpd83) ??
                FirstNonEmpty(vpd80) ??
                FirstNonEmpty(serial) ??
                FirstNonEmpty(storageSerial) ??
                ((model ?? "").Trim() + "|" + fallbackPath);

            basis = (basis ?? "").Trim();

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(basis);
                var hash = sha.ComputeHash(bytes);

                // Short stable key
                return BitConverter.ToString(hash, 0, 12).Replace("-", "");
            }
        }

        private static string FirstNonEmpty(string s)
        {
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return null;
        }
    }
}
