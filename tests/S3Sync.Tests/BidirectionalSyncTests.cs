/*
 * Runs bidirectional sync on one S3 folder several times, changing files on each side between
 * runs. The first test checks that additions, edits and deletes on either side reach the other
 * side, that a local move becomes a key rename, and that a third run with no edits reuses the
 * cache and finds nothing to do. The second test does the same for folders: a folder deleted on
 * either side goes away on the other, and a locally renamed folder is carried over as key renames.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class BidirectionalSyncTests : SyncTest
    {
        public BidirectionalSyncTests(S3StandIn s3) : base(s3)
        {
        }

        /// <summary>
        /// Both tests share these options: merge on the first run, the newest timestamp wins, local
        /// wins when timestamps cannot decide, and a losing copy is renamed.
        /// </summary>
        int Bidirectional(string folder)
        {
            return Sync("bidirectional", "-S3FolderKeyName", folder, "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge", "-ConflictWinner", "latesttimestamp", "-NoTimestampConflictWinner", "local", "-ConflictHandling", "rename");
        }

        [Fact]
        public void CarriesChangesOnBothSidesOverThroughTheCache()
        {
            // The first run is a merge, so local files go up and the two objects put on S3 come
            // down.
            string changed = WriteLocal("changed.txt", "first");
            string deleted = WriteLocal("deleted locally.txt", "local");
            string move = WriteLocal("move.txt", "moving");
            S3Request("PUT", "bidirectional", "changes/s3 dir/from s3.txt", "", "s3");
            S3Request("PUT", "bidirectional", "changes/deleted on s3.txt", "", "s3 delete");

            Assert.Equal(0, Bidirectional("changes/"));
            Assert.Equal("s3", File.ReadAllText(Local + "s3 dir/from s3.txt"));
            Assert.Equal("first", File.ReadAllText(S3.ObjectPath("bidirectional", "changes/changed.txt")));

            File.WriteAllText(changed, "second version");
            // Setting the time a minute ahead makes the edit plainly newer than what the first run
            // recorded.
            File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
            WriteLocal("added.txt", "added");
            File.Delete(deleted);
            Directory.CreateDirectory(Local + "moved");
            // The log check below shows that a move is sent as a rename of the S3 key rather than
            // as a new upload.
            File.Move(move, Local + "moved/move.txt");
            S3Request("PUT", "bidirectional", "changes/added on s3.txt", "", "new on s3");
            S3Request("DELETE", "bidirectional", "changes/deleted on s3.txt", "", "");

            Assert.Equal(0, Bidirectional("changes/"));
            Assert.Equal("second version", File.ReadAllText(S3.ObjectPath("bidirectional", "changes/changed.txt")));
            Assert.Equal("added", File.ReadAllText(S3.ObjectPath("bidirectional", "changes/added.txt")));
            Assert.Equal("new on s3", File.ReadAllText(Local + "added on s3.txt"));
            Assert.False(S3.ObjectExists("bidirectional", "changes/deleted locally.txt"));
            Assert.False(File.Exists(Local + "deleted on s3.txt"));
            Assert.Contains("Renaming file on S3.   KeyName=changes/move.txt   NewKeyName=changes/moved/move.txt", Log);
            Assert.Equal("moving", File.ReadAllText(S3.ObjectPath("bidirectional", "changes/moved/move.txt")));
            Assert.False(S3.ObjectExists("bidirectional", "changes/move.txt"));

            // With nothing changed since the second run, this run must take its state from the
            // cache.
            Assert.Equal(0, Bidirectional("changes/"));
            Assert.Contains("The cache files are valid and will be used.", Log);
            Assert.Contains("No changes were detected.", Log);
        }

        [Fact]
        public void CarriesFolderDeletesAndMovesOver()
        {
            // Each file makes its own folder, so the first run has three folders to carry over.
            WriteLocal("deleted locally/b.txt", "b");
            WriteLocal("deleted on s3/c.txt", "c");
            WriteLocal("old name/d.txt", "d");
            Assert.Equal(0, Bidirectional("folders/"));

            Directory.Delete(Local + "deleted locally", true);
            S3Request("DELETE", "bidirectional", "folders/deleted on s3/c.txt", "", "");
            // The file and its folder key are both deleted, so the folder no longer exists on S3.
            S3Request("DELETE", "bidirectional", "folders/deleted on s3/", "", "");
            Directory.Move(Local + "old name", Local + "new name");

            Assert.Equal(0, Bidirectional("folders/"));
            Assert.False(S3.ObjectExists("bidirectional", "folders/deleted locally/"));
            Assert.False(S3.ObjectExists("bidirectional", "folders/deleted locally/b.txt"));
            Assert.False(Directory.Exists(Local + "deleted on s3"));
            // The folder deleted on S3 is not removed outright locally: it is moved into the trash
            // under Work/xdg.
            Assert.True(Directory.Exists(Path.Combine(Work, "xdg/Trash/files/deleted on s3")));
            Assert.Contains("Renaming file on S3.   KeyName=folders/old name/d.txt   NewKeyName=folders/new name/d.txt", Log);
            Assert.True(S3.ObjectExists("bidirectional", "folders/new name/"));
            // A folder rename moves the folder key as well as the files under it.
            Assert.False(S3.ObjectExists("bidirectional", "folders/old name/"));
        }
    }
}
