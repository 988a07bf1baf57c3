/*
 * For each -CompareFilesBy mode, the test uploads three files and then changes each one in a
 * single way: the content at the same size and time, the time only, or the size at the same time.
 * A second upload run must upload exactly the changes that this mode looks at. A third run must
 * then find nothing left to do.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class CompareRuleTests : SyncTest
    {
        /// <summary>
        /// A fixed past time makes it possible to give a file the same timestamp before and after
        /// an edit.
        /// </summary>
        static readonly DateTime Then = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        public CompareRuleTests(S3StandIn s3) : base(s3)
        {
        }

        // The object has the local file's bytes and modified time, i.e. it was uploaded from the file as it is now.
        bool UploadedAsItIsNow(string folder, string name)
        {
            // The header holds the local write time as Windows file time, written in decimal. It
            // must match the current file, so a skipped upload leaves the older value.
            string local = Path.Combine(Local, name);
            return File.ReadAllText(S3.ObjectPath("compare", folder + name)) == File.ReadAllText(local)
                && S3.MetaHeader("compare", folder + name, "x-amz-meta-local-date-modified") == File.GetLastWriteTimeUtc(local).ToFileTimeUtc().ToString();
        }

        /// <summary>
        /// Timestamp mode catches the time and size changes. Size mode misses the time-only change.
        /// ETag mode catches the content and size changes. None of the modes uploads the same-size
        /// edit unless it compares content.
        /// </summary>
        [Theory]
        [InlineData("Timestamp", false, true, true)]
        [InlineData("Size", false, false, true)]
        [InlineData("ETag", true, false, true)]
        public void CompareFilesByCatchesOnlyTheChangesItLooksAt(string mode, bool contentChangeCaught, bool timestampChangeCaught, bool sizeChangeCaught)
        {
            string folder = mode.ToLower() + "/";
            string content = WriteLocal("content.txt", "aaaa");
            string timestamp = WriteLocal("timestamp.txt", "bbbb");
            string size = WriteLocal("size.txt", "cccc");
            foreach (string file in new[] { content, timestamp, size })
            {
                File.SetLastWriteTimeUtc(file, Then);
            }
            Assert.Equal(0, Sync("compare", "-SyncDirection", "upload", "-S3FolderKeyName", folder, "-CompareFilesBy", mode));

            // Same length and the same time as before, so only a comparison of content can see
            // this edit.
            File.WriteAllText(content, "AAAA");
            File.SetLastWriteTimeUtc(content, Then);
            File.SetLastWriteTimeUtc(timestamp, Then.AddHours(1));
            // The content is two bytes longer and the time is set back, so the size changes but
            // the time matches.
            File.WriteAllText(size, "cccccc");
            File.SetLastWriteTimeUtc(size, Then);
            Assert.Equal(0, Sync("compare", "-SyncDirection", "upload", "-S3FolderKeyName", folder, "-CompareFilesBy", mode));

            Assert.Equal(contentChangeCaught, UploadedAsItIsNow(folder, "content.txt"));
            Assert.Equal(timestampChangeCaught, UploadedAsItIsNow(folder, "timestamp.txt"));
            Assert.Equal(sizeChangeCaught, UploadedAsItIsNow(folder, "size.txt"));

            Assert.Equal(0, Sync("compare", "-SyncDirection", "upload", "-S3FolderKeyName", folder, "-CompareFilesBy", mode));
            Assert.Contains("No changes were detected.", Log);
        }
    }
}
