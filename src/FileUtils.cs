/*
 * Computes a file's SHA-256 hash as a lower-case hex string and compares it with an expected
 * value, so a caller can check a file before using it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ElraNex
{
    class FileUtils
    {
        public static string ComputeSHA256Checksum(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                // BitConverter gives dash-separated upper-case pairs such as 0A-FF; dropping the
                // dashes and lowering the case gives 0aff.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool VerifySHA256Checksum(string filePath, string expectedChecksum)
        {
            string actual = ComputeSHA256Checksum(filePath);
            // The comparison ignores case, so an upper-case expected value also matches.
            return string.Equals(actual, expectedChecksum, StringComparison.OrdinalIgnoreCase);
        }
    }
}
