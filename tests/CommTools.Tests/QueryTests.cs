/*
 * Checks CommUtils's query helpers against what the test process can see for itself: the date-time
 * layout, file version strings, free space looked up by drive name, processor architecture read
 * from an environment variable, unused drive letters, the Windows version off Windows, searching
 * each drive for relative paths, and the WinPE registry key. Tests that change the environment or
 * the registry set them back before they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CommTools.Tests
{
    public class QueryTests
    {
        [Fact]
        public void GetDateTime_GivesDateAndTime()
        {
            // Digits in a "yyyy-MM-dd HH:mm:ss" layout, 19 characters in all.
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", CommUtils.GetDateTime());
        }

        [Fact]
        public void GetFileVersion_GivesTheProductVersionWithCommas()
        {
            string path = typeof(CommUtils).Assembly.Location;
            string version = FileVersionInfo.GetVersionInfo(path).ProductVersion;

            // With false the ProductVersion comes back unchanged; the default form separates its
            // parts with ", ", so this assembly's version is expected to start "1, 0, 0".
            Assert.Equal(version, CommUtils.GetFileVersion(path, false));
            Assert.StartsWith("1, 0, 0", CommUtils.GetFileVersion(path));
        }

        [Fact]
        public void GetFreeSize_FindsADriveByItsNameOrThrows()
        {
            DriveInfo drive = DriveInfo.GetDrives().First(d => d.IsReady);

            // The name is upper-cased, so wherever a drive name has letters the lookup has to
            // ignore case.
            Assert.True(CommUtils.GetFreeSize(drive.Name.ToUpper()) >= 0);
            // An unknown name throws the exact Exception type, since Assert.Throws doesn't accept
            // subclasses.
            Assert.Throws<Exception>(() => CommUtils.GetFreeSize("no such drive"));
        }

        [Fact]
        public void GetSystemArchitecture_ParsesTheVariable()
        {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            // "AMD64" maps to ProcessorArchitecture.Amd64, and a value with no match maps to None.
            Assert.Equal(ProcessorArchitecture.Amd64, CommUtils.GetSystemArchitecture(EnvironmentVariableTarget.Process));

            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "unknown");
            Assert.Equal(ProcessorArchitecture.None, CommUtils.GetSystemArchitecture(EnvironmentVariableTarget.Process));
            // Setting null removes the variable, so later tests don't see it.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
        }

        [Fact]
        public void GetUnusedDriverLetters_LeavesOutTakenLetters()
        {
            var taken = DriveInfo.GetDrives().Select(d => char.ToUpper(d.Name[0]));
            // Letters A to Z that start no drive name, each followed by a colon; Assert.Equal on
            // sequences also checks that they are in alphabetical order.
            var expected = Enumerable.Range('A', 26).Select(i => (char)i).Except(taken).Select(c => c + ":");

            Assert.Equal(expected, CommUtils.GetUnusedDriverLetters());
        }

        [Fact]
        public void GetWindowsOS_IsUnknownOffWindows()
        {
            Assert.Equal(WindowsOS.Unknown, CommUtils.GetWindowsOS());
        }

        [Fact]
        public void SearchPathInAllDrives_FindsAPathOnADriveAndKeepsTheDirectory()
        {
            string folder = TestPaths.NewFolder();
            File.WriteAllText(Path.Combine(folder, "found.txt"), "x");
            // The longest drive name that starts the folder path is the drive holding it, for
            // example "/tmp/" over "/" when /tmp is mounted on its own.
            DriveInfo drive = DriveInfo.GetDrives().Where(d => folder.StartsWith(d.Name)).OrderBy(d => d.Name.Length).Last();
            // The path relative to that drive's root, for example "tmp/CommToolsTests/x/found.txt"
            // when the root is "/".
            string relative = Path.Combine(folder, "found.txt").Substring(drive.Name.Length);
            string current = Directory.GetCurrentDirectory();

            string[] fullPath;
            // The DriveType list limits the search to drives of that type.
            CommUtils.SearchPathInAllDrives(new[] { relative, "no/such/path" }, out fullPath, new[] { drive.DriveType });

            Assert.Equal(Path.Combine(folder, "found.txt"), fullPath[0]);
            // A path found on no drive gives null at its index.
            Assert.Null(fullPath[1]);
            // The search leaves the current directory as it found it.
            Assert.Equal(current, Directory.GetCurrentDirectory());
        }

        [Fact]
        public void IsWinPE_ReadsTheWinPEVersionKey()
        {
            const string key = @"Software\Microsoft\Windows NT\CurrentVersion\WinPE";
            // false stops an exception when the key is absent, so the test starts with no key.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Assert.False(CommUtils.IsWinPE());

            // Registry.SetValue creates the key; once Version is set, GetWinPEVersion returns it
            // and IsWinPE becomes true.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, "Version", "10.0.19041.1");
            try
            {
                Assert.Equal("10.0.19041.1", CommUtils.GetWinPEVersion());
                Assert.True(CommUtils.IsWinPE());
            }
            finally
            {
                // The key is removed even when an assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
