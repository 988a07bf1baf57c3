/*
 * Checks that -LogFilePath expands tokens: <<yyyy-MM>> becomes the current month, and <BucketName>
 * and <S3FolderKeyName> become parameter values.
 */
using System;
using System.IO;
using Xunit;

namespace S3Sync.Tests
{
    public class LogFileTests : SyncTest
    {
        public LogFileTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void LogFilePathTakesTheDateFormatAndParameterTokens()
        {
            string logFilePath = Path.Combine(Work, "S3Sync <S3FolderKeyName> <BucketName> <<yyyy-MM>>.log");
            string month = DateTime.Now.ToString("yyyy-MM");

            Assert.Equal(0, Sync("logfile", "-LogFilePath", logFilePath, "-SyncDirection", "upload", "-S3FolderKeyName", "t1/"));
            // The slash in t1/ becomes an underscore in the file name.
            string named = Path.Combine(Work, "S3Sync t1_ logfile " + month + ".log");
            Assert.Contains("LogFilePath=" + named, File.ReadAllText(named));
            Assert.Contains("The program completed successfully.", File.ReadAllText(named));
            // Sync puts the test's arguments ahead of its own -LogFilePath, so this default log
            // file not existing shows the earlier value is the one used.
            Assert.False(File.Exists(LogFile));

            // With no S3FolderKeyName its token goes away with the space after it.
            Assert.Equal(0, Sync("logfile", "-LogFilePath", logFilePath, "-SyncDirection", "upload"));
            Assert.Contains("The program completed successfully.", File.ReadAllText(Path.Combine(Work, "S3Sync logfile " + month + ".log")));
        }
    }
}
