/*
 * Checks CommUtils's eject and shell calls, with their answers steered by two environment
 * variables: CDROM_STANDIN lists the drive letters EjectMedia accepts, and SHELL_STANDIN sets
 * whether the start menu, a full-screen app, the desktop or no shell is showing. Dispose clears
 * both after each test.
 */
using System;
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    /// <summary>
    /// The jobs that call Windows DLLs, here the native stand-ins in stubs/: an optical drive whose
    /// letters CDROM_STANDIN lists, and a shell whose mode SHELL_STANDIN holds.
    /// </summary>
    public class ShellTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterward, so a mode set in one
        /// test never reaches the next.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CDROM_STANDIN", null);
            Environment.SetEnvironmentVariable("SHELL_STANDIN", null);
        }

        [Fact]
        public void EjectMedia_EjectsAListedDriveAndRefusesOthers()
        {
            Environment.SetEnvironmentVariable("CDROM_STANDIN", "E");

            CommUtils.EjectMedia('E');
            // The form with no argument also succeeds when only E is listed.
            CommUtils.EjectMedia();
            // A letter that isn't listed throws IOException.
            Assert.Throws<IOException>(() => CommUtils.EjectMedia('F'));
        }

        [Theory]
        [InlineData("desktop", false, false)]
        [InlineData("startmenu", true, false)]
        [InlineData("metroapp", false, true)]
        public void ShellQueries_AnswerByTheMode(string mode, bool startMenu, bool metroApp)
        {
            Environment.SetEnvironmentVariable("SHELL_STANDIN", mode);

            Assert.Equal(startMenu, CommUtils.IsStartMenu());
            Assert.Equal(metroApp, CommUtils.IsMetroAppFromWindow(Win32Api.GetForegroundWindow()));
            // IsMetroUI is expected to be true when either the start menu or a full-screen app is
            // showing.
            Assert.Equal(startMenu || metroApp, CommUtils.IsMetroUI());
        }

        [Theory]
        [InlineData("startmenu")]
        [InlineData("metroapp")]
        [InlineData("desktop")]
        public void SwitchToDesktop_LeavesTheShellOnTheDesktop(string mode)
        {
            Environment.SetEnvironmentVariable("SHELL_STANDIN", mode);

            // Every mode returns true, the desktop one included, and afterward both queries report
            // false.
            Assert.True(CommUtils.SwitchToDesktop());

            Assert.False(CommUtils.IsStartMenu());
            Assert.False(CommUtils.IsMetroUI());
        }

        [Fact]
        public void SwitchBetweenDesktopAndStartMenu_FailsWithNoShell()
        {
            Environment.SetEnvironmentVariable("SHELL_STANDIN", "none");

            // With no shell, both switch calls return false instead of throwing.
            Assert.False(CommUtils.SwitchBetweenDesktopAndStartMenu());
            Assert.False(CommUtils.SwitchToDesktopFromMetroApp());
        }
    }
}
