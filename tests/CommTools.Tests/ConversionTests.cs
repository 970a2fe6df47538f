/*
 * Checks CommUtils's string conversions with fixed inputs and exact expected results: expanding
 * %NAME% environment variables, replacing the %APPLICATION_PATH% and %RELATIVE_PATH% markers and
 * file names from a table, replacing characters not allowed in file or path names, cutting a
 * leading drive letter, and escaping quotes and backslashes with a round trip back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void ConvertEnvironmentVariable_ReplacesSetAndUnsetNames()
        {
            // The variable is set on the process target, the same target passed to the conversion
            // below.
            Environment.SetEnvironmentVariable("COMMTOOLS_TEST_VAR", "value");

            string result = CommUtils.ConvertEnvironmentVariable("[%COMMTOOLS_TEST_VAR%][%COMMTOOLS_TEST_UNSET%] 100%",
                EnvironmentVariableTarget.Process);

            // The set name becomes its value, the unset name becomes empty, and the lone percent
            // sign with no closing partner stays as it is.
            Assert.Equal("[value][] 100%", result);
        }

        [Fact]
        public void ConvertPath_ReplacesAbstractPathsAndTheTable()
        {
            string appPath = Path.GetDirectoryName(typeof(CommUtils).Assembly.Location);

            // The application path is the folder holding the CommTools assembly, and the table
            // renames a.txt to b.txt, so "%APPLICATION_PATH%/x/a.txt" becomes appPath +
            // "/x/b.txt".
            Assert.Equal(appPath + "/x/b.txt", CommUtils.ConvertPath("%APPLICATION_PATH%/x/a.txt", new Dictionary<string, string> { { "a.txt", "b.txt" } }));
            Assert.Equal("./tool", CommUtils.ConvertPath("%RELATIVE_PATH%/tool"));
            Assert.Null(CommUtils.ConvertPath(null));
        }

        [Fact]
        public void ConvertInvalidNames_ReplaceInvalidCharacters()
        {
            // A file name loses both the slash and the NUL, while a path name keeps the slash as a
            // separator and loses only the NUL.
            Assert.Equal("a_b_c", CommUtils.ConvertInvalidFileName("a/b\0c", '_'));
            Assert.Equal("a/b_c", CommUtils.ConvertInvalidPathName("a/b\0c", '_'));
            Assert.Null(CommUtils.ConvertInvalidFileName(null));
        }

        [Fact]
        public void GetPathWithoutDiskID_RemovesOnlyALeadingDriveLetter()
        {
            Assert.Equal(@"\Temp\a.txt", CommUtils.GetPathWithoutDiskID(@"C:\Temp\a.txt"));
            // Here the drive letter follows a UNC prefix instead of starting the path, so the path
            // comes back unchanged.
            Assert.Equal(@"\\server\C:\share", CommUtils.GetPathWithoutDiskID(@"\\server\C:\share"));
            Assert.Throws<ArgumentNullException>(() => CommUtils.GetPathWithoutDiskID(null));
        }

        [Fact]
        public void AddSlashes_EscapesQuotesAndStripSlashesUndoesIt()
        {
            var utils = new CommUtils();
            string text = "It's \"x\" \\ `y`";

            string escaped = utils.AddSlashes(text);

            // Each single quote, double quote, backslash and backtick gets one backslash in front
            // of it.
            Assert.Equal("It\\'s \\\"x\\\" \\\\ \\`y\\`", escaped);
            Assert.Equal(text, utils.StripSlashes(escaped));
        }
    }
}
