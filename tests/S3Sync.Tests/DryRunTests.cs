/*
 * Checks that a bidirectional merge run with LogOnlyMode set only writes its planned upload and
 * download to the log. S3, the local folder and the cache folder are all left unchanged.
 */
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class DryRunTests : SyncTest
    {
        public DryRunTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void LogOnlyModeListsTheChangesAndMakesNone()
        {
            WriteLocal("local only.txt", "local");
            S3Request("PUT", "dryrun", "s3 only.txt", "", "remote");

            // The run still exits with 0, so a log-only run counts as a success.
            Assert.Equal(0, Sync("dryrun", "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge", "-LogOnlyMode", "true", "-OutputLevel", "2"));
            Assert.Contains("Local file will be uploaded.   FileName=" + Local + "local only.txt", Log);
            Assert.Contains("S3 file will be downloaded.   KeyName=s3 only.txt", Log);
            Assert.False(S3.ObjectExists("dryrun", "local only.txt"));
            Assert.False(File.Exists(Local + "s3 only.txt"));
            // The cache folder stays empty, so the run saved no record of sync state.
            Assert.Empty(Directory.GetFiles(Cache));
        }
    }
}
