// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// AWS request signing, version 2 (HMAC-SHA1) and version 4 (HMAC-SHA256), shared by REST and the transfer classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SprightlySoftAWS
{
    internal static class S3Signer
    {
        static readonly HashSet<string> SubResources = new HashSet<string>(StringComparer.Ordinal)
        {
            "acl", "cors", "delete", "lifecycle", "location", "logging", "notification", "partNumber", "policy", "requestPayment",
            "restore", "tagging", "torrent", "uploadId", "uploads", "versionId", "versioning", "versions", "website"
        };

        // Percent-encodes the way AWS wants it: A-Z a-z 0-9 - _ . ~ stay, every other UTF-8 byte becomes %XX.
        public static string AwsEncode(string Value)
        {
            StringBuilder Result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(Value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    Result.Append(c);
                else
                    Result.Append('%').Append(((int)b).ToString("X2"));
            }
            return Result.ToString();
        }

        // Decodes a path however it was escaped (Mono's Uri unescapes some characters) and encodes it again the AWS way.
        public static string CanonicalPath(string Path)
        {
            return string.Join("/", Path.Split('/').Select(Segment => AwsEncode(Uri.UnescapeDataString(Segment))));
        }

        // The query as (decoded name, decoded value, had "=") triples, without the leading "?".
        static IEnumerable<Tuple<string, string, bool>> QueryPairs(string Query)
        {
            foreach (string Pair in (Query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int Equal = Pair.IndexOf('=');
                string Name = Equal < 0 ? Pair : Pair.Substring(0, Equal);
                string Value = Equal < 0 ? "" : Pair.Substring(Equal + 1);
                yield return Tuple.Create(Uri.UnescapeDataString(Name), Uri.UnescapeDataString(Value), Equal >= 0);
            }
        }

        static string Find(Dictionary<string, string> Headers, string Name)
        {
            if (Headers == null) return "";
            foreach (KeyValuePair<string, string> Header in Headers)
            {
                if (string.Equals(Header.Key, Name, StringComparison.OrdinalIgnoreCase)) return Header.Value ?? "";
            }
            return "";
        }

        // The headers whose lowercased names pass the filter, lowercased, trimmed (inner runs of spaces made one for
        // version 4), merged with "," and sorted by name.
        static SortedDictionary<string, string> Canonical(Dictionary<string, string> Headers, Func<string, bool> Include, bool CollapseSpaces)
        {
            SortedDictionary<string, string> Result = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> Header in Headers ?? new Dictionary<string, string>())
            {
                string Name = Header.Key.Trim().ToLowerInvariant();
                if (!Include(Name)) continue;
                string Value = CollapseSpaces ? string.Join(" ", (Header.Value ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) : (Header.Value ?? "").Trim();
                Result[Name] = Result.ContainsKey(Name) ? Result[Name] + "," + Value : Value;
            }
            return Result;
        }

        static byte[] HmacSha256(byte[] Key, string Data)
        {
            using (HMACSHA256 Hmac = new HMACSHA256(Key)) return Hmac.ComputeHash(Encoding.UTF8.GetBytes(Data));
        }

        static string Hex(byte[] Bytes)
        {
            return BitConverter.ToString(Bytes).Replace("-", "").ToLowerInvariant();
        }

        public static string SignV2(string BucketName, string AbsolutePath, string Query, string Method, Dictionary<string, string> Headers, string AccessKeyId, string SecretAccessKey, out string StringToSign)
        {
            string Path = string.IsNullOrEmpty(AbsolutePath) ? "/" : AbsolutePath;
            if (!string.IsNullOrEmpty(BucketName) && !(Path + "/").StartsWith("/" + BucketName + "/", StringComparison.Ordinal))
            {
                Path = "/" + BucketName + Path;
            }
            StringBuilder Resource = new StringBuilder(CanonicalPath(Path));
            List<string> Parts = QueryPairs(Query).Where(p => SubResources.Contains(p.Item1)).OrderBy(p => p.Item1, StringComparer.Ordinal)
                .Select(p => p.Item3 ? p.Item1 + "=" + p.Item2 : p.Item1).ToList();
            if (Parts.Count > 0) Resource.Append("?").Append(string.Join("&", Parts));

            StringBuilder ToSign = new StringBuilder();
            ToSign.Append(Method.ToUpperInvariant()).Append('\n');
            ToSign.Append(Find(Headers, "Content-MD5").Trim()).Append('\n');
            ToSign.Append(Find(Headers, "Content-Type").Trim()).Append('\n');
            ToSign.Append(Find(Headers, "x-amz-date") != "" ? "" : Find(Headers, "Date").Trim()).Append('\n');
            foreach (KeyValuePair<string, string> Header in Canonical(Headers, Name => Name.StartsWith("x-amz-", StringComparison.Ordinal), false))
            {
                ToSign.Append(Header.Key).Append(':').Append(Header.Value).Append('\n');
            }
            ToSign.Append(Resource);
            StringToSign = ToSign.ToString();

            using (HMACSHA1 Hmac = new HMACSHA1(Encoding.UTF8.GetBytes(SecretAccessKey)))
            {
                return "AWS " + AccessKeyId + ":" + Convert.ToBase64String(Hmac.ComputeHash(Encoding.UTF8.GetBytes(StringToSign)));
            }
        }

        public static string SignV4(Dictionary<string, string> Headers, string RequestURL, string ServiceName, string Region, string Method, string HashedPayload, string AccessKeyId, string SecretAccessKey, out string Signature, out string StringToSign)
        {
            if (string.IsNullOrEmpty(Region)) Region = "us-east-1";
            // Split the URL by hand so that the path and query are the ones the caller built, not Mono's re-escaped form.
            string Url = RequestURL;
            int Scheme = Url.IndexOf("://", StringComparison.Ordinal);
            string Rest = Url.Substring(Scheme + 3);
            int QueryStart = Rest.IndexOf('?');
            string Query = QueryStart < 0 ? "" : Rest.Substring(QueryStart + 1);
            if (QueryStart >= 0) Rest = Rest.Substring(0, QueryStart);
            int PathStart = Rest.IndexOf('/');
            string Path = PathStart < 0 ? "/" : Rest.Substring(PathStart);

            Uri Parsed = new Uri(RequestURL);
            string Host = Parsed.IsDefaultPort ? Parsed.Host : Parsed.Host + ":" + Parsed.Port;

            SortedDictionary<string, string> Signed = Canonical(Headers, Name => Name.StartsWith("x-amz-", StringComparison.Ordinal) || Name == "content-type" || Name == "content-md5", true);
            Signed["host"] = Host;
            string SignedHeaders = string.Join(";", Signed.Keys);

            string CanonicalQuery = string.Join("&", QueryPairs(Query)
                .Select(p => AwsEncode(p.Item1) + "=" + AwsEncode(p.Item2))
                .OrderBy(s => s, StringComparer.Ordinal));

            StringBuilder Request = new StringBuilder();
            Request.Append(Method.ToUpperInvariant()).Append('\n');
            Request.Append(CanonicalPath(Path)).Append('\n');
            Request.Append(CanonicalQuery).Append('\n');
            foreach (KeyValuePair<string, string> Header in Signed) Request.Append(Header.Key).Append(':').Append(Header.Value).Append('\n');
            Request.Append('\n').Append(SignedHeaders).Append('\n').Append(HashedPayload);

            string AmzDate = Find(Headers, "x-amz-date").Trim();
            if (AmzDate == "") AmzDate = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            string Day = AmzDate.Substring(0, 8);
            string Scope = Day + "/" + Region + "/" + ServiceName + "/aws4_request";
            using (SHA256 Sha = SHA256.Create())
            {
                StringToSign = "AWS4-HMAC-SHA256\n" + AmzDate + "\n" + Scope + "\n" + Hex(Sha.ComputeHash(Encoding.UTF8.GetBytes(Request.ToString())));
            }

            byte[] Key = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + SecretAccessKey), Day);
            Key = HmacSha256(Key, Region);
            Key = HmacSha256(Key, ServiceName);
            Key = HmacSha256(Key, "aws4_request");
            Signature = Hex(HmacSha256(Key, StringToSign));
            return "AWS4-HMAC-SHA256 Credential=" + AccessKeyId + "/" + Scope + ", SignedHeaders=" + SignedHeaders + ", Signature=" + Signature;
        }
    }
}
