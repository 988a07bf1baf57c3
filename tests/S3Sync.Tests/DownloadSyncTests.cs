/*
 * Checks a download-only run. An S3 folder key and a file carrying the local-date-modified header
 * become a local folder and a file with that write time. A local file that is not on S3 is moved
 * to a trash under Work/xdg, along with a trashinfo record of its original path. With
 * -DeleteLocalItemsToRecycleBin false, a second extra file is deleted without any trash copy.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class DownloadSyncTests : SyncTest
    {
        public DownloadSyncTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void CreatesFilesAndFoldersWithTheirTimestampsAndDeletesLocalExtras()
        {
            DateTime modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            S3Request("PUT", "download", "docs/", "", "");
            // The header carries the write time as Windows file time. The downloaded file must get
            // exactly this time as its last write time.
            S3Request("PUT", "download", "docs/report (final).txt", "", "report", "x-amz-meta-local-date-modified", modified.ToFileTimeUtc().ToString());
            string trash = Path.Combine(Work, "xdg");
            string extra = WriteLocal("extra.txt", "not on S3");

            Assert.Equal(0, Sync("download", "-SyncDirection", "download"));
            Assert.True(Directory.Exists(Local + "docs"));
            Assert.Equal("report", File.ReadAllText(Local + "docs/report (final).txt"));
            Assert.Equal(modified, File.GetLastWriteTimeUtc(Local + "docs/report (final).txt"));
            Assert.False(File.Exists(extra));
            Assert.Equal("not on S3", File.ReadAllText(Path.Combine(trash, "Trash/files/extra.txt")));
            Assert.Contains("Path=" + extra, File.ReadAllText(Path.Combine(trash, "Trash/info/extra.txt.trashinfo")));

            string second = WriteLocal("second.txt", "also not on S3");
            Assert.Equal(0, Sync("download", "-SyncDirection", "download", "-DeleteLocalItemsToRecycleBin", "false"));
            Assert.False(File.Exists(second));
            Assert.False(File.Exists(Path.Combine(trash, "Trash/files/second.txt")));
        }
    }
}
