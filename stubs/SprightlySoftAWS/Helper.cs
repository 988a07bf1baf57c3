// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// Helper: the Content-Type of common file extensions and conversions between the two forms of an MD5.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SprightlySoftAWS.S3
{
    public class Helper
    {
        // File extension (lowercase, with its dot) to Content-Type.
        public Dictionary<string, string> GetContentTypesDictionary()
        {
            return new Dictionary<string, string>
            {
                { ".txt", "text/plain" }, { ".htm", "text/html" }, { ".html", "text/html" }, { ".css", "text/css" },
                { ".js", "application/javascript" }, { ".json", "application/json" }, { ".xml", "text/xml" }, { ".csv", "text/csv" },
                { ".rtf", "application/rtf" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
                { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".ico", "image/x-icon" }, { ".svg", "image/svg+xml" },
                { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
                { ".gz", "application/gzip" }, { ".tar", "application/x-tar" }, { ".7z", "application/x-7z-compressed" },
                { ".rar", "application/vnd.rar" }, { ".doc", "application/msword" },
                { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                { ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                { ".ppt", "application/vnd.ms-powerpoint" }, { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
                { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".mp4", "video/mp4" }, { ".avi", "video/x-msvideo" },
                { ".mov", "video/quicktime" }, { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" }, { ".wmv", "video/x-ms-wmv" },
                { ".exe", "application/octet-stream" }, { ".msi", "application/x-msdownload" }
            };
        }

        // Hex ETag (quotes allowed) to the base64 Content-MD5 form.
        public string ConvertETagToMD5(string ETag)
        {
            string Hex = (ETag ?? "").Replace("\"", "").Trim();
            byte[] Bytes = Enumerable.Range(0, Hex.Length / 2).Select(i => Convert.ToByte(Hex.Substring(i * 2, 2), 16)).ToArray();
            return Convert.ToBase64String(Bytes);
        }

        // Base64 MD5 to the lowercase hex ETag form.
        public string ConvertMD5ToETag(string MD5Base64)
        {
            return BitConverter.ToString(Convert.FromBase64String(MD5Base64)).Replace("-", "").ToLowerInvariant();
        }
    }
}
