/*
 * Creates a conflict by changing a.txt both locally and on S3 after a first merge run, then runs
 * bidirectional sync again with each winner and each handling. With rename, both sides end with
 * the winner under the original name and the loser under a name tagged with the losing side and a
 * timestamp. With overwrite, only the winner is left. In every case the local folder and the S3
 * folder must hold the same file names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace S3Sync.Tests
{
    // A file changed on both sides since the last bidirectional run.
    public class ConflictTests : SyncTest
    {
        const string LocalText = "changed locally";
        /// <summary>
        /// The S3 text is longer, so the two versions differ in size as well as in content.
        /// </summary>
        const string S3Text = "changed on S3, and longer";
        string Folder;

        public ConflictTests(S3StandIn s3) : base(s3)
        {
        }

        int Bidirectional(string winner, string handling)
        {
            return Sync("conflicts", "-S3FolderKeyName", Folder, "-SyncDirection", "bidirectional", "-FirstTimeBidirectionalSync", "merge",
                "-ConflictWinner", winner, "-NoTimestampConflictWinner", winner, "-ConflictHandling", handling);
        }

        // Merges a.txt once, changes it on both sides, then runs again; returns the names in the local folder and in the S3 folder.
        void ChangeOnBothSidesAndSync(string winner, string handling, out string[] localNames, out string[] s3Names)
        {
            // Each winner and handling pair gets its own S3 folder, so the cases of the theories
            // do not see each other's files.
            Folder = winner + "-" + handling + "/";
            string a = WriteLocal("a.txt", "first");
            Assert.Equal(0, Bidirectional(winner, handling));
            Assert.Equal("first", File.ReadAllText(S3.ObjectPath("conflicts", Folder + "a.txt")));

            File.WriteAllText(a, LocalText);
            File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(1));
            S3Request("PUT", "conflicts", Folder + "a.txt", "", S3Text);
            Assert.Equal(0, Bidirectional(winner, handling));

            localNames = Directory.GetFiles(Local).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // S3 names are read from the directory on disk under S3.ObjectPath. Names ending in
            // .meta.json and the .folder entry are left out.
            s3Names = Directory.GetFiles(Path.GetDirectoryName(S3.ObjectPath("conflicts", Folder))).Select(Path.GetFileName).Where(n => !n.EndsWith(".meta.json") && n != ".folder").OrderBy(n => n).ToArray();
            Assert.Equal(localNames, s3Names);
        }

        [Theory]
        [InlineData("local")]
        [InlineData("s3")]
        public void RenameKeepsTheLosingCopyUnderANameTaggedWithItsSide(string winner)
        {
            string[] localNames, s3Names;
            ChangeOnBothSidesAndSync(winner, "rename", out localNames, out s3Names);

            string winning = winner == "local" ? LocalText : S3Text;
            string losing = winner == "local" ? S3Text : LocalText;
            // The losing copy is tagged "S3" when S3 loses and with this machine's name when the
            // local side loses.
            string loser = winner == "local" ? "S3" : Environment.MachineName;
            Assert.Equal(2, localNames.Length);
            Assert.Equal("a.txt", localNames[0]);
            // Expected form: "a.txt (SIDE - yyyy-MM-dd HH.mm.ss).txt". Since "a.txt" is a prefix
            // of this name, sorting puts the plain name at index 0.
            Assert.Matches("^a\\.txt \\(" + Regex.Escape(loser) + " - \\d{4}-\\d\\d-\\d\\d \\d\\d\\.\\d\\d\\.\\d\\d\\)\\.txt$", localNames[1]);
            Assert.Equal(winning, File.ReadAllText(Local + "a.txt"));
            Assert.Equal(winning, File.ReadAllText(S3.ObjectPath("conflicts", Folder + "a.txt")));
            Assert.Equal(losing, File.ReadAllText(Local + localNames[1]));
            // The renamed losing copy must also exist on S3 under the same name.
            Assert.Equal(losing, File.ReadAllText(S3.ObjectPath("conflicts", Folder + localNames[1])));
        }

        [Theory]
        [InlineData("local")]
        [InlineData("s3")]
        public void OverwriteKeepsOnlyTheWinner(string winner)
        {
            string[] localNames, s3Names;
            ChangeOnBothSidesAndSync(winner, "overwrite", out localNames, out s3Names);

            string winning = winner == "local" ? LocalText : S3Text;
            Assert.Equal(new[] { "a.txt" }, localNames);
            Assert.Equal(winning, File.ReadAllText(Local + "a.txt"));
            Assert.Equal(winning, File.ReadAllText(S3.ObjectPath("conflicts", Folder + "a.txt")));
        }
    }
}
