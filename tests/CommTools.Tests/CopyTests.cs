/*
 * Exercises CommUtils's copy and delete helpers on real files in fresh temp folders. A copy job is
 * a list of source and destination pairs built by Pairs. The tests check how each CopyMethod
 * treats an existing destination, that missing destination folders are created, how the second
 * argument decides between throwing and skipping a bad pair, whole-tree copies with missing
 * sources skipped, and emptying a folder while keeping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    public class CopyTests
    {
        /// <summary>
        /// Arguments come in source, destination order and must be even in number, since each step
        /// reads i and i + 1.
        /// </summary>
        static List<KeyValuePair<string, string>> Pairs(params string[] sourceAndDest)
        {
            var list = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < sourceAndDest.Length; i += 2)
            {
                list.Add(new KeyValuePair<string, string>(sourceAndDest[i], sourceAndDest[i + 1]));
            }
            return list;
        }

        /// <summary>
        /// Rows: NotOverwrite keeps the old file whatever its date, Overwrite replaces it even when
        /// it is newer, and CopyIfNewerOrNotExist keeps a destination newer than the source but
        /// replaces an older one.
        /// </summary>
        [Theory]
        [InlineData(CommUtils.CopyMethod.NotOverwrite, false, "old")]
        [InlineData(CommUtils.CopyMethod.Overwrite, true, "new")]
        [InlineData(CommUtils.CopyMethod.CopyIfNewerOrNotExist, true, "old")]
        [InlineData(CommUtils.CopyMethod.CopyIfNewerOrNotExist, false, "new")]
        public void CopyFiles_AppliesTheMethodToAnExistingFile(CommUtils.CopyMethod method, bool destNewer, string expected)
        {
            string folder = TestPaths.NewFolder();
            string source = Path.Combine(folder, "source.txt");
            string dest = Path.Combine(folder, "dest.txt");
            // Two folder levels that don't exist yet, so the copy has to create them; every method
            // copies here because no file exists.
            string missing = Path.Combine(folder, "new", "dir", "copy.txt");
            File.WriteAllText(source, "new");
            File.WriteAllText(dest, "old");
            // Moving the destination's time an hour after or before the source's just-written time
            // decides which file counts as newer for CopyIfNewerOrNotExist.
            File.SetLastWriteTimeUtc(dest, DateTime.UtcNow.AddHours(destNewer ? 1 : -1));

            CommUtils.CopyFiles(Pairs(source, dest, source, missing), true, method);

            Assert.Equal(expected, File.ReadAllText(dest));
            Assert.Equal("new", File.ReadAllText(missing));
        }

        [Fact]
        public void CopyFiles_StopsOrSkipsWhenTheDestinationIsAFolder()
        {
            string folder = TestPaths.NewFolder();
            string source = Path.Combine(folder, "source.txt");
            string after = Path.Combine(folder, "after.txt");
            File.WriteAllText(source, "x");
            // The first pair points at an existing folder, which can't be written as a file; the
            // second is an ordinary copy that shows whether the run went on.
            var pairs = Pairs(source, TestPaths.NewFolder(), source, after);

            // With true the failure throws before the second pair is copied;
            // Assert.Throws<Exception> passes only for that exact type, not a subclass.
            Assert.Throws<Exception>(() => CommUtils.CopyFiles(pairs, true));
            Assert.False(File.Exists(after));

            // With false the folder pair is skipped and the next pair is still copied.
            CommUtils.CopyFiles(pairs, false);
            Assert.True(File.Exists(after));
        }

        [Fact]
        public void CopyFoldersOrFiles_CopiesTreesAndFilesAndSkipsMissing()
        {
            string source = TestPaths.NewFolder();
            string dest = Path.Combine(TestPaths.NewFolder(), "copy");
            Directory.CreateDirectory(Path.Combine(source, "sub", "deep"));
            File.WriteAllText(Path.Combine(source, "sub", "deep", "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "b.txt"), "b");
            string singleCopy = Path.Combine(dest, "single.txt");

            // Three pairs: a whole tree into a folder not yet made, one file into that same
            // folder, and a source that doesn't exist, which is expected to be skipped without an
            // error.
            CommUtils.CopyFoldersOrFiles(Pairs(source, dest, Path.Combine(source, "b.txt"), singleCopy,
                Path.Combine(source, "missing"), Path.Combine(dest, "missing")));

            Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "sub", "deep", "a.txt")));
            // b.txt arrives in dest through the tree copy, and again under another name through
            // the separate file pair.
            Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "b.txt")));
            Assert.Equal("b", File.ReadAllText(singleCopy));
            Assert.False(Directory.Exists(Path.Combine(dest, "missing")));

            // CopyFolders with an existing file as the destination folder is expected to throw
            // when the second argument is true.
            Assert.Throws<Exception>(() => CommUtils.CopyFolders(Pairs(source, singleCopy), true));
        }

        [Fact]
        public void DeleteAllFilesInFolder_EmptiesTheFolderOrThrowsWhenMissing()
        {
            string folder = TestPaths.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub", "deep"));
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");

            // Files and subfolders at every depth are removed, and the folder itself stays.
            CommUtils.DeleteAllFilesInFolder(folder);

            Assert.True(Directory.Exists(folder));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // A folder that doesn't exist throws DirectoryNotFoundException instead of being
            // ignored.
            Assert.Throws<DirectoryNotFoundException>(() => CommUtils.DeleteAllFilesInFolder(Path.Combine(folder, "missing")));
        }
    }
}
