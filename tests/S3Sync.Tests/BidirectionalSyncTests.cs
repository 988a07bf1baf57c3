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

        int Bidirectional()
        {
            return Sync("bidirectional", "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge", "-ConflictWinner", "latesttimestamp", "-NoTimestampConflictWinner", "local", "-ConflictHandling", "rename");
        }

        [Fact]
        public void CarriesChangesOnBothSidesOverThroughTheCache()
        {
            string changed = WriteLocal("changed.txt", "first");
            string deleted = WriteLocal("deleted locally.txt", "local");
            string move = WriteLocal("move.txt", "moving");
            S3Request("PUT", "bidirectional", "from s3.txt", "", "s3");
            S3Request("PUT", "bidirectional", "deleted on s3.txt", "", "s3 delete");

            Assert.Equal(0, Bidirectional());
            Assert.Equal("s3", File.ReadAllText(Local + "from s3.txt"));
            Assert.Equal("first", File.ReadAllText(S3.ObjectPath("bidirectional", "changed.txt")));

            File.WriteAllText(changed, "second version");
            File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
            WriteLocal("added.txt", "added");
            File.Delete(deleted);
            Directory.CreateDirectory(Local + "moved");
            File.Move(move, Local + "moved/move.txt");
            S3Request("PUT", "bidirectional", "added on s3.txt", "", "new on s3");
            S3Request("DELETE", "bidirectional", "deleted on s3.txt", "", "");

            Assert.Equal(0, Bidirectional());
            Assert.Equal("second version", File.ReadAllText(S3.ObjectPath("bidirectional", "changed.txt")));
            Assert.Equal("added", File.ReadAllText(S3.ObjectPath("bidirectional", "added.txt")));
            Assert.Equal("new on s3", File.ReadAllText(Local + "added on s3.txt"));
            Assert.False(S3.ObjectExists("bidirectional", "deleted locally.txt"));
            Assert.False(File.Exists(Local + "deleted on s3.txt"));
            Assert.Contains("Renaming file on S3.   KeyName=move.txt   NewKeyName=moved/move.txt", Log);
            Assert.Equal("moving", File.ReadAllText(S3.ObjectPath("bidirectional", "moved/move.txt")));
            Assert.False(S3.ObjectExists("bidirectional", "move.txt"));

            Assert.Equal(0, Bidirectional());
            Assert.Contains("The cache files are valid and will be used.", Log);
            Assert.Contains("No changes were detected.", Log);
        }
    }
}
