using System;
using System.Text;

namespace Wiper
{
    internal static class AtaIdentifyParse
    {
        // ATA IDENTIFY DEVICE is 512 bytes; strings are in WORDs (2 bytes each)
        public static string Serial(byte[] id512)
        {
            // Words 10-19: a 20-character field.
            return ReadAtaString(id512, byteOffset: 20, wordCount: 10);
        }

        public static string Model(byte[] id512)
        {
            // Words 27-46: a 40-character field.
            return ReadAtaString(id512, byteOffset: 54, wordCount: 20);
        }

        private static string ReadAtaString(byte[] data, int byteOffset, int wordCount)
        {
            // Returns null when the buffer cannot hold the whole field, rather than a partial
            // string.
            if (data == null || data.Length < byteOffset + wordCount * 2) return null;

            // ATA strings are stored as word-wise byte-swapped ASCII
            // So we must swap each pair of bytes, then decode ASCII.
            var raw = new byte[wordCount * 2];
            Buffer.BlockCopy(data, byteOffset, raw, 0, raw.Length);
            // Without the swap, every pair of characters would come out reversed.
            for (int i = 0; i < raw.Length; i += 2)
            {
                byte tmp = raw[i];
                raw[i] = raw[i + 1];
                raw[i + 1] = tmp;
            }

            string s = Encoding.ASCII.GetString(raw);

            // ATA strings are often right-padded with spaces, and sometimes contain NULs.
            return s.Trim('\0', ' ');
        }
    }
}
