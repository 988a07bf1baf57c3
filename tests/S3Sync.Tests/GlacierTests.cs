using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class GlacierTests : SyncTest
    {
        public GlacierTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void RestoresAGlacierObjectThenDownloadsIt()
        {
            // Stored as GLACIER, so it must be restored before it can be downloaded; the server
            // finishes restores after one second.
            S3Request("PUT", "glacier", "archived.txt", "", "cold data", "x-amz-storage-class", "GLACIER");

            Assert.Equal(0, Sync("glacier", "-SyncDirection", "download", "-GlacierRecheckWaitSeconds", "1"));
            Assert.Contains("Restoring Glacier file.  KeyName=archived.txt", Log);
            Assert.Contains("Waiting for Glacier restore jobs to complete.", Log);
            Assert.Equal("cold data", File.ReadAllText(Local + "archived.txt"));
        }
    }
}
