using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace S3Sync.Tests
{
    public class LargeFileTests : SyncTest
    {
        public LargeFileTests(S3StandIn s3) : base(s3)
        {
        }

        /// <summary>
        /// Builds length characters cycling through 23 consecutive characters from first; with 'a'
        /// that is a to w, then a again.
        /// </summary>
        static string Text(int length, char first)
        {
            StringBuilder text = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                text.Append((char)(first + i % 23));
            }
            return text.ToString();
        }

        [Fact]
        public void UploadsInPartsAndResumesAnUnfinishedMultipartUpload()
        {
            // 5242880 bytes is 5 MiB. big.bin is one part plus 1000 bytes, so it takes 2 parts;
            // resume.bin is two parts plus 5 bytes, so it takes 3.
            const int PartSize = 5242880;
            string big = WriteLocal("big.bin", Text(PartSize + 1000, 'a'));
            string resume = WriteLocal("resume.bin", Text(2 * PartSize + 5, 'A'));

            S3Request("POST", "large", "resume.bin", "?uploads", "");
            string uploadId = Regex.Match(LastResponse, "<UploadId>(.*)</UploadId>").Groups[1].Value;
            S3Request("PUT", "large", "resume.bin", "?partNumber=1&uploadId=" + uploadId, File.ReadAllText(resume).Substring(0, PartSize));

            Assert.Equal(0, Sync("large", "-SyncDirection", "upload"));
            Assert.True(File.ReadAllBytes(big).SequenceEqual(File.ReadAllBytes(S3.ObjectPath("large", "big.bin"))));
            Assert.True(File.ReadAllBytes(resume).SequenceEqual(File.ReadAllBytes(S3.ObjectPath("large", "resume.bin"))));
            // An ETag ending in -2 marks an object assembled from 2 parts.
            Assert.EndsWith("-2", (string)S3.Metadata("large", "big.bin")["ETag"]);
            // The sync stores the multipart ETag computed from the local file as
            // x-amz-meta-multipart-etag, matching the library's own calculation.
            Assert.Equal(new SprightlySoftAWS.S3.CalculateHash().CalculateETagFromFile(big), S3.MetaHeader("large", "big.bin", "x-amz-meta-multipart-etag"));
            // Part 1 went up once, in the unfinished upload; the run sent only part 2 and 3.
            Assert.Single(Regex.Matches(S3.RequestLog.ToString(), @"PUT /large/resume\.bin\?\S*partNumber=1(&|\s)"));
            Assert.Single(Regex.Matches(S3.RequestLog.ToString(), @"PUT /large/resume\.bin\?\S*partNumber=2(&|\s)"));
        }
    }
}
