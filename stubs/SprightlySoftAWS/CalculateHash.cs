// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// CalculateHash: MD5 and SHA-256 of files, byte ranges of files and strings, in the forms S3 wants
// (ETag = hex MD5, Content-MD5 = base64 MD5, x-amz-content-sha256 = hex SHA-256).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SprightlySoftAWS.S3
{
    public class CalculateHash
    {
        // What the last method hashed, useful when it failed.
        public string LogData = "";

        public string CalculateETagFromFile(string LocalFile)
        {
            return Hex(HashFile(MD5.Create(), "ETag (MD5)", LocalFile, -1, -1));
        }

        public string CalculateMD5FromFile(string LocalFile)
        {
            return Convert.ToBase64String(HashFile(MD5.Create(), "MD5", LocalFile, -1, -1));
        }

        public string CalculateMD5FromFile(string LocalFile, long OffsetStart, long OffsetEnd)
        {
            return Convert.ToBase64String(HashFile(MD5.Create(), "MD5", LocalFile, OffsetStart, OffsetEnd));
        }

        public string CalculateMD5FromString(string Value)
        {
            return Convert.ToBase64String(HashString(MD5.Create(), "MD5", Value));
        }

        public string CalculateSHA256FromFile(string LocalFile)
        {
            return Hex(HashFile(SHA256.Create(), "SHA256", LocalFile, -1, -1));
        }

        public string CalculateSHA256FromFile(string LocalFile, long OffsetStart, long OffsetEnd)
        {
            return Hex(HashFile(SHA256.Create(), "SHA256", LocalFile, OffsetStart, OffsetEnd));
        }

        public string CalculateSHA256FromString(string Value)
        {
            return Hex(HashString(SHA256.Create(), "SHA256", Value));
        }

        static string Hex(byte[] Bytes)
        {
            return BitConverter.ToString(Bytes).Replace("-", "").ToLowerInvariant();
        }

        byte[] HashString(HashAlgorithm Algorithm, string Name, string Value)
        {
            byte[] Data = Encoding.UTF8.GetBytes(Value ?? "");
            LogData = Name + " of a string of " + Data.Length + " UTF-8 bytes.";
            using (Algorithm) return Algorithm.ComputeHash(Data);
        }

        // Hashes the whole file, or the inclusive byte range OffsetStart..OffsetEnd when both are >= 0, reading it in chunks.
        byte[] HashFile(HashAlgorithm Algorithm, string Name, string LocalFile, long OffsetStart, long OffsetEnd)
        {
            LogData = Name + " of file " + LocalFile + (OffsetStart >= 0 ? " bytes " + OffsetStart + "-" + OffsetEnd : " (whole file)") + ".";
            using (Algorithm)
            using (FileStream File = new FileStream(LocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long Remaining = File.Length;
                if (OffsetStart >= 0 && OffsetEnd >= 0)
                {
                    File.Seek(OffsetStart, SeekOrigin.Begin);
                    Remaining = OffsetEnd - OffsetStart + 1;
                }
                byte[] Buffer = new byte[1024 * 1024];
                while (Remaining > 0)
                {
                    int Read = File.Read(Buffer, 0, (int)Math.Min(Buffer.Length, Remaining));
                    if (Read == 0) throw new IOException("The file ended before the range to hash did. " + LogData);
                    Algorithm.TransformBlock(Buffer, 0, Read, null, 0);
                    Remaining -= Read;
                }
                Algorithm.TransformFinalBlock(Buffer, 0, 0);
                LogData += " Done.";
                return Algorithm.Hash;
            }
        }
    }
}
