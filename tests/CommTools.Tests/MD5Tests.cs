/*
 * Checks CommUtils.ComputeMD5Hash and DirectoryMD5. The digest is upper-case hex, and null comes
 * back for a missing or empty path. Create writes a manifest named folder + ".MD5" beside the
 * folder; a passing Check writes no log, while a failing one writes folder + ".MD5.log" listing
 * only the changed or deleted files.
 */
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    public class MD5Tests
    {
        [Fact]
        public void ComputeMD5Hash_GivesUpperHexOrNullForNoFile()
        {
            string file = Path.Combine(TestPaths.NewFolder(), "abc.txt");
            File.WriteAllText(file, "abc");

            // The expected digest of the three bytes "abc", upper-case and with no separators.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CommUtils.ComputeMD5Hash(file));
            Assert.Null(CommUtils.ComputeMD5Hash(file + ".missing"));
            Assert.Null(CommUtils.ComputeMD5Hash(""));
        }

        [Fact]
        public void Check_PassesThenLogsAChangedFile()
        {
            string folder = Path.Combine(TestPaths.NewFolder(), "data");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");

            DirectoryMD5.Create(folder);
            // The manifest has an MD5= entry for files in subfolders too.
            Assert.Contains("MD5=" + CommUtils.ComputeMD5Hash(Path.Combine(folder, "sub", "b.txt")), File.ReadAllText(folder + ".MD5"));
            Assert.True(DirectoryMD5.Check(folder));
            Assert.False(File.Exists(folder + ".MD5.log"));

            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "changed");
            Assert.False(DirectoryMD5.Check(folder));
            string log = File.ReadAllText(folder + ".MD5.log");
            Assert.Contains("b.txt", log);
            Assert.DoesNotContain("a.txt", log);

            // The manifest can be written again after a check, and a deleted file fails it.
            DirectoryMD5.Create(folder);
            // Create ran again after the failed check, so a.txt is in the new manifest, and
            // deleting it now makes the check fail.
            File.Delete(Path.Combine(folder, "a.txt"));
            Assert.False(DirectoryMD5.Check(folder));
            Assert.Contains("a.txt", File.ReadAllText(folder + ".MD5.log"));
        }

        [Fact]
        public void Check_FailsWithoutAManifest()
        {
            // A fresh empty folder has no manifest beside it, so Check returns false instead of
            // throwing.
            Assert.False(DirectoryMD5.Check(TestPaths.NewFolder()));
        }
    }
}
