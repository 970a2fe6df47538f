/*
 * Tests that CommUtils and DiskpartScript start outside programs found through PATH and report
 * their exit codes or results, using the stub programs in TestPaths.Stubs. The constructor puts
 * the stubs folder in front of PATH, and Dispose puts the saved value back. xUnit builds a new
 * instance for each test, so each test starts with the stubs first, even after a test replaces
 * PATH entirely.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CommTools.Tests
{
    /// <summary>
    /// The jobs that start Windows programs, here the stand-ins in stubs/.
    /// </summary>
    public class WindowsProgramTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor changes PATH, so Dispose restores the value from before the
        /// test.
        /// </summary>
        readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public WindowsProgramTests()
        {
            // The entries are joined with ':', the PATH separator used on Unix-like systems.
            Environment.SetEnvironmentVariable("PATH", TestPaths.Stubs + ":" + _path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
        }

        [Fact]
        public void RunCommandAndRunDism_ReturnTheProgramsExitCode()
        {
            Assert.Equal(4, CommUtils.RunCommand("exit 4"));
            Assert.Equal(0, CommUtils.RunDism(new[] { "/Online", "/Get-Features" }));
            // An empty argument list must give a nonzero exit code.
            Assert.NotEqual(0, CommUtils.RunDism(new string[0]));
        }

        [Fact]
        public void RunDiskPart_FailsAScriptWithAnUnknownCommand()
        {
            Assert.Equal(0, CommUtils.RunDiskPart("select disk 0\nlist partition"));
            Assert.NotEqual(0, CommUtils.RunDiskPart("select disk 0\nwipe everything"));
        }

        [Fact]
        public void CleanAndFormat_RunsForMbrAndGpt()
        {
            Assert.True(CommUtils.CleanAndFormat(1));
            Assert.True(CommUtils.CleanAndFormat(1, "fat32", true));
        }

        [Fact]
        public void SetMbrActivePartition_RejectsPartitionsOutOfRange()
        {
            // Partition numbers 0 and 129 throw, while 128 is accepted, so the accepted range
            // includes 128 and excludes both neighbours.
            Assert.Throws<ArgumentException>(() => CommUtils.SetMbrActivePartition(0));
            Assert.Throws<ArgumentException>(() => CommUtils.SetMbrActivePartition(129));
            CommUtils.SetMbrActivePartition(128, 1);
        }

        [Fact]
        public void DiskpartScript_RunsAWholeLayoutAndDeletesTheScript()
        {
            var script = new DiskpartScript();
            script.Rem("Layout of disk 0");
            script.SelectDisk(0);
            script.Clean();
            script.ConvertGpt();
            script.CreatePartition(PartitionType.ESP, 100);
            script.Format(FileSystemType.FAT32, "SYSTEM", true);
            script.AssignLetter(DriveLetter.S);
            script.CreatePartition(PartitionType.MSR, 16);
            script.CreatePartition(PartitionType.Normal, 0);
            script.Format(FileSystemType.NTFS, "", true);
            script.AssignLetter(DriveLetter.NotSpecify);
            script.AttributesVolumeSetHidden(true);
            script.SetId("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
            script.GptAttributes("0x8000000000000001");
            script.CreatePartition(true, false, 1024);
            script.SelectPartition(1);
            script.DeletePartition(true, true);
            script.DetailDisk();
            script.ListVolume();
            script.RemoveAll();
            script.Exit();
            string name = "layout" + Path.GetRandomFileName();

            // Run with true must leave no file in the temp folder whose name starts with name
            // followed by '_'.
            Assert.True(script.Run(name, true));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), name + "_*"));

            script.Rem("kept");
            // With false the file stays, and Single() requires exactly one match. The file must
            // hold the Rem text as "rem kept".
            Assert.True(script.Run(name, false));
            Assert.Contains("rem kept", File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), name + "_*").Single()));
        }

        [Fact]
        public void Reboot_RunsShutdownOrFallsBackToWpeutil()
        {
            string log = Path.Combine(TestPaths.NewFolder(), "reboot.log");
            LanrizoLogger.Initialize(log, LogLevel.Info, LogType.LogFileSize, false);

            // PATH is only the stubs folder here, so shutdown is found and gets the given delay
            // plus /f.
            Environment.SetEnvironmentVariable("PATH", TestPaths.Stubs);
            CommUtils.Reboot(true, 5);

            // A folder with wpeutil and no shutdown.
            string wpeOnly = TestPaths.NewFolder();
            File.Copy(Path.Combine(TestPaths.Stubs, "wpeutil"), Path.Combine(wpeOnly, "wpeutil"));
            Environment.SetEnvironmentVariable("PATH", wpeOnly);
            // With no shutdown on PATH, the call with defaults still logs its shutdown attempt
            // with /t 0 and no /f, then logs wpeutil reboot. That gives three launch lines in all.
            CommUtils.Reboot();
            LanrizoLogger.UnInitialize();

            string[] lines = File.ReadAllLines(log).Where(l => l.Contains("[RunProcessWithoutWaiting]")).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("] shutdown /r /t 5 /f", lines[0]);
            Assert.EndsWith("] shutdown /r /t 0", lines[1]);
            Assert.EndsWith("] wpeutil reboot", lines[2]);
        }
    }
}
