/*
 * Hashing helpers: SHA-256 of a string's UTF-8 bytes and MD5 of a file's contents, both as
 * lowercase hex, and a check of a file against the MD5 stored in a sidecar file named after it
 * with ".md5" appended.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

public class DeltaUtils
{
    public static string ComputeSha256Hash(string rawData)
    {
        using (SHA256 sha256Hash = SHA256.Create())
        {
            byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            StringBuilder builder = new StringBuilder(64);
            for (int i = 0; i < bytes.Length; i++) builder.Append(bytes[i].ToString("x2"));
            return builder.ToString();
        }
    }

    public static string CalculateMD5(string filename)
    {
        using (MD5 md5 = MD5.Create())
        using (FileStream stream = File.OpenRead(filename))
        {
            byte[] hashBytes = md5.ComputeHash(stream);
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }

    public static bool IsMD5Matching(string filePath)
    {
        string md5File = filePath + ".md5";
        // A missing sidecar counts as a mismatch, so the caller can't tell it apart from a changed
        // file.
        if (!File.Exists(md5File)) return false;

        using (var sr = new StreamReader(md5File))
        {
            string savedHash = sr.ReadLine();
            string currentHash = CalculateMD5(filePath);
            // Only the first line of the sidecar is compared, case-insensitively; an empty
            // sidecar is a mismatch.
            return savedHash != null && savedHash.Equals(currentHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
