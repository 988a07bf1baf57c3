/*
 * Checks that renaming a folder and a file on S3 to a different letter case only is repeated
 * locally by the next bidirectional run. After that run only the new names may exist, with no copy
 * left under the old case.
 */
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class CaseRenameTests : SyncTest
    {
        public CaseRenameTests(S3StandIn s3) : base(s3)
        {
        }

        int Bidirectional()
        {
            return Sync("conflicts", "-S3FolderKeyName", "case/", "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge", "-ConflictWinner", "local", "-NoTimestampConflictWinner", "local", "-ConflictHandling", "rename");
        }

        // A folder and a file renamed on S3 in other letter case only; the first run also lists a local subfolder.
        [Fact]
        public void ACaseOnlyRenameOnS3IsRepeatedLocally()
        {
            WriteLocal("docs/notes.txt", "notes");
            WriteLocal("readme.txt", "read me");
            Assert.Equal(0, Bidirectional());

            // Each rename is done as a put of the new-case key followed by a delete of the old
            // key, so the content exists on S3 at every moment.
            S3Request("PUT", "conflicts", "case/Docs/", "", "");
            S3Request("PUT", "conflicts", "case/Docs/notes.txt", "", "notes");
            S3Request("DELETE", "conflicts", "case/docs/notes.txt", "", "");
            S3Request("DELETE", "conflicts", "case/docs/", "", "");
            S3Request("PUT", "conflicts", "case/README.txt", "", "read me");
            S3Request("DELETE", "conflicts", "case/readme.txt", "", "");

            Assert.Equal(0, Bidirectional());
            Assert.True(File.Exists(Local + "Docs/notes.txt"));
            Assert.False(Directory.Exists(Local + "docs"));
            Assert.True(File.Exists(Local + "README.txt"));
            Assert.False(File.Exists(Local + "readme.txt"));
        }
    }
}
