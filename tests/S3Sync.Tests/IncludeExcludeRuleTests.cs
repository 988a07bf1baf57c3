/*
 * Checks the local and S3 include and exclude rules in each direction. Local rules test full local
 * paths, with folder paths ending in a slash. S3 rules test key names. A bidirectional run must
 * stop when one side includes an item the other side's rules exclude. Each local file's text, and
 * each S3 object's body (its own key), states why it should or should not arrive, so a wrong
 * transfer shows which rule failed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace S3Sync.Tests
{
    public class IncludeExcludeRuleTests : SyncTest
    {
        public IncludeExcludeRuleTests(S3StandIn s3) : base(s3)
        {
        }

        [Fact]
        public void LocalRulesMatchTheFullLocalPathAndKeepItemsFromBeingUploaded()
        {
            WriteLocal("keep.txt", "k");
            WriteLocal("skip.tmp", "excluded file");
            WriteLocal("skip.log", "not an included file");
            WriteLocal("docs/keep.txt", "k");
            WriteLocal("docs/old/skip.txt", "excluded folder");
            WriteLocal("docs/logs/skip.txt", "excluded by folder expression");
            WriteLocal("other/skip.txt", "not an included folder");

            // The include-only folder pattern is anchored at the escaped full Local path.
            // ExcludeLocalFolders takes a full path with no trailing slash. /logs/$ can only match
            // because folder paths are tested with their trailing slash.
            Assert.Equal(0, Sync("rules", "-SyncDirection", "upload", "-S3FolderKeyName", "local/",
                "-ExcludeLocalFilesRegularExpression", @"\.tmp$",
                "-IncludeOnlyLocalFilesRegularExpression", @"\.(txt|tmp)$",
                "-ExcludeLocalFolders", Local + "docs/old",
                "-ExcludeLocalFoldersRegularExpression", "/logs/$",
                "-IncludeOnlyLocalFoldersRegularExpression", "^" + Regex.Escape(Local + "docs/")));

            // Files directly in Local are uploaded even though Local itself does not match
            // ^Local/docs/, so the top folder is not held to the folder include rule.
            Assert.True(S3.ObjectExists("rules", "local/keep.txt"));
            Assert.True(S3.ObjectExists("rules", "local/docs/keep.txt"));
            // skip.tmp matches both the include-only pattern and the exclude pattern, and the
            // exclude wins.
            Assert.False(S3.ObjectExists("rules", "local/skip.tmp"));
            Assert.False(S3.ObjectExists("rules", "local/skip.log"));
            // An excluded folder gets no folder object on S3, as well as no files.
            Assert.False(S3.ObjectExists("rules", "local/docs/old/"));
            Assert.False(S3.ObjectExists("rules", "local/docs/old/skip.txt"));
            Assert.False(S3.ObjectExists("rules", "local/docs/logs/skip.txt"));
            // other/ fails the include-only folder pattern, so the files under it are skipped too.
            Assert.False(S3.ObjectExists("rules", "local/other/skip.txt"));
        }

        [Fact]
        public void S3RulesMatchTheKeyNameAndKeepObjectsFromBeingDownloaded()
        {
            // Keys ending in a slash are folder objects and get an empty body. Every other key
            // uses its own name as its body, so a downloaded file shows which key it came from.
            foreach (string key in new[] { "s3/", "s3/keep.txt", "s3/skip.bak", "s3/skip.md", "s3/docs/", "s3/docs/keep.txt", "s3/docs/private/", "s3/docs/private/skip.txt", "s3/other/", "s3/other/skip.txt" })
            {
                S3Request("PUT", "rules", key, "", key.EndsWith("/") ? "" : key);
            }

            // The $ alternative in ^s3/(docs/|$) lets the top folder key s3/ itself match the
            // include-only folder pattern.
            Assert.Equal(0, Sync("rules", "-SyncDirection", "download", "-S3FolderKeyName", "s3/",
                "-ExcludeS3FilesRegularExpression", @"\.bak$",
                "-IncludeOnlyS3FilesRegularExpression", @"\.(txt|bak)$",
                "-ExcludeS3FoldersRegularExpression", "/private/$",
                "-IncludeOnlyS3FoldersRegularExpression", "^s3/(docs/|$)"));

            Assert.Equal("s3/keep.txt", File.ReadAllText(Local + "keep.txt"));
            Assert.Equal("s3/docs/keep.txt", File.ReadAllText(Local + "docs/keep.txt"));
            Assert.False(File.Exists(Local + "skip.bak"));
            Assert.False(File.Exists(Local + "skip.md"));
            // An excluded or not-included S3 folder is not even created locally.
            Assert.False(Directory.Exists(Local + "docs/private"));
            Assert.False(Directory.Exists(Local + "other"));
        }

        [Fact]
        public void BidirectionalRunStopsWhenOneSideIncludesWhatTheOtherSideExcludes()
        {
            WriteLocal("local.bak", "local");
            S3Request("PUT", "rules", "both/", "", "");
            S3Request("PUT", "rules", "both/remote.tmp", "", "remote");

            // local.bak passes the local rules but fails ExcludeS3FilesRegularExpression.
            // remote.tmp exists on S3 but fails ExcludeLocalFilesRegularExpression. Each would be
            // transferred again on every run, so the run ends with -1.
            Assert.Equal(-1, Sync("rules", "-S3FolderKeyName", "both/", "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge",
                "-ConflictWinner", "local", "-NoTimestampConflictWinner", "local", "-ConflictHandling", "rename",
                "-ExcludeS3FilesRegularExpression", @"\.bak$", "-ExcludeLocalFilesRegularExpression", @"\.tmp$"));

            // The error names the item on both sides and the rule that excludes it.
            Assert.Contains("***Error, a local item is included but the S3 rules exclude it, so it would be uploaded on every run.  Change the include and exclude rules so both sides agree.   LocalItem=" + Local + "local.bak   KeyName=both/local.bak   ExcludedBy=ExcludeS3FilesRegularExpression", Log);
            Assert.Contains("***Error, an S3 item is included but the local rules exclude it, so it would be downloaded on every run.  Change the include and exclude rules so both sides agree.   KeyName=both/remote.tmp   LocalItem=" + Local + "remote.tmp   ExcludedBy=ExcludeLocalFilesRegularExpression", Log);
            // Neither item is transferred before the run stops.
            Assert.False(S3.ObjectExists("rules", "both/local.bak"));
            Assert.False(File.Exists(Local + "remote.tmp"));
        }
    }
}
