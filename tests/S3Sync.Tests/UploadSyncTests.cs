/*
 * Runs three upload syncs into backup/. The first creates folder objects and files with their
 * local modified time. The second uploads a changed file and deletes the object whose local file
 * was removed. The third finds nothing to do.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class UploadSyncTests : SyncTest
    {
        public UploadSyncTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void UploadsNewAndChangedFilesAndDeletesObjectsWithNoLocalFile()
        {
            string a = WriteLocal("a.txt", "alpha");
            // The space and parentheses check that such names survive as key names.
            string b = WriteLocal("sub/b (1).txt", "bravo");

            Assert.Equal(0, Sync("upload", "-SyncDirection", "upload", "-S3FolderKeyName", "backup/"));
            // Folder objects are made for the target folder and for each subfolder.
            Assert.True(S3.ObjectExists("upload", "backup/"));
            Assert.True(S3.ObjectExists("upload", "backup/sub/"));
            Assert.Equal("alpha", File.ReadAllText(S3.ObjectPath("upload", "backup/a.txt")));
            Assert.Equal("bravo", File.ReadAllText(S3.ObjectPath("upload", "backup/sub/b (1).txt")));
            // The header holds the local last write time as a UTC Windows file time in decimal.
            Assert.Equal(File.GetLastWriteTimeUtc(a).ToFileTimeUtc().ToString(), S3.MetaHeader("upload", "backup/a.txt", "x-amz-meta-local-date-modified"));

            File.WriteAllText(a, "alpha, changed");
            // The new length and the later write time both mark a.txt as changed.
            File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(1));
            File.Delete(b);
            Assert.Equal(0, Sync("upload", "-SyncDirection", "upload", "-S3FolderKeyName", "backup/"));
            Assert.Equal("alpha, changed", File.ReadAllText(S3.ObjectPath("upload", "backup/a.txt")));
            Assert.False(S3.ObjectExists("upload", "backup/sub/b (1).txt"));
            Assert.Contains("Deleting S3 file.   KeyName=backup/sub/b (1).txt", Log);

            // With nothing changed since the last run, the log reports no changes.
            Assert.Equal(0, Sync("upload", "-SyncDirection", "upload", "-S3FolderKeyName", "backup/"));
            Assert.Contains("No changes were detected.", Log);
        }
    }
}
