/*
 * Checks that uploads are signed with the chosen signature version and that a wrong secret or a
 * missing bucket makes the bucket listing fail, stopping the run before enumeration.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class SignatureTests : SyncTest
    {
        public SignatureTests(S3StandIn s3) : base(s3)
        {
        }

        /// <summary>
        /// Each case gives the version, the Authorization header prefix that must appear in the
        /// log, and the other scheme's prefix that must not.
        /// </summary>
        [Theory]
        [InlineData("2", "-RequestHeader=Authorization:AWS AKIDEXAMPLE:", "-RequestHeader=Authorization:AWS4-HMAC-SHA256 ")]
        [InlineData("4", "-RequestHeader=Authorization:AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/", "-RequestHeader=Authorization:AWS AKIDEXAMPLE:")]
        public void SignsWithTheChosenVersionAndAWrongSecretIsRefused(string version, string signedAs, string notSignedAs)
        {
            string folder = "v" + version + "/";
            WriteLocal("a.txt", "signed");
            // At OutputLevel 3 the log holds the request headers checked below. Each version
            // writes under its own folder, v2/ or v4/.
            Assert.Equal(0, Sync("signatures", "-SignatureVersion", version, "-OutputLevel", "3", "-SyncDirection", "upload", "-S3FolderKeyName", folder));
            Assert.Equal("signed", File.ReadAllText(S3.ObjectPath("signatures", folder + "a.txt")));
            Assert.Contains(signedAs, Log);
            Assert.DoesNotContain(notSignedAs, Log);

            Assert.Equal(-1, Sync("signatures", "-SignatureVersion", version, "-AWSSecretAccessKey", new string('x', 40), "-SyncDirection", "upload", "-S3FolderKeyName", folder));
            Assert.Contains("***Error, listing the bucket failed. Amazon returned a SignatureDoesNotMatch error. Check that your credentials are correct.", Log);
            Assert.DoesNotContain("Enumerating S3 and local files.", Log);
        }

        [Fact]
        public void AMissingBucketCancelsTheSync()
        {
            WriteLocal("a.txt", "nowhere to go");
            Assert.Equal(-1, Sync("signatures", "-BucketName", "nosuchbucket", "-SyncDirection", "upload"));
            Assert.Contains("***Error, listing the bucket failed.", Log);
            Assert.Contains("NoSuchBucket", Log);
            Assert.DoesNotContain("SignatureDoesNotMatch", Log);
            Assert.DoesNotContain("Enumerating S3 and local files.", Log);
        }
    }
}
