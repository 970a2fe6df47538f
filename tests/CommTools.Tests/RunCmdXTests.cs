/*
 * Checks RunCmdX.exe's exit codes and printed text: the command's own exit code normally, 0 at
 * once with /n, 255 and the usage text when only a switch is given, and 255 with an [ERROR] line
 * when the command can't be started. The child's PATH is the stubs folder ahead of the usual PATH
 * unless a test passes its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    /// <summary>
    /// RunCmdX.exe as its users start it: under mono, in a child process.
    /// </summary>
    public class RunCmdXTests
    {
        static int RunCmdX(string arguments, out string output, string path = null)
        {
            // The program path is quoted so that a base directory with spaces stays one argument
            // to mono.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunCmdX.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ':' is the Unix PATH separator, and the stubs folder goes first so its programs are
            // found before any others with the same name.
            startInfo.EnvironmentVariables["PATH"] = path ?? TestPaths.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(startInfo))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // because reading both one after the other can deadlock when the child fills the
                // pipe that isn't being read.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void RunCmdX_ReturnsTheCommandsExitCode()
        {
            string output;
            Assert.Equal(3, RunCmdX("\"echo from the command; exit 3\"", out output));
            Assert.Contains("from the command", output);
        }

        [Fact]
        public void RunCmdX_WithNReturnsZeroWithoutWaiting()
        {
            string output;
            var watch = Stopwatch.StartNew();
            // The command sends its own output to /dev/null so it doesn't hold the test's pipes
            // open while it sleeps; with /n RunCmdX returns 0, and finishing within 4 of the 5
            // seconds shows it didn't wait.
            Assert.Equal(0, RunCmdX("\"exec >/dev/null 2>&1; sleep 5; exit 3\" /n", out output));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        }

        [Fact]
        public void RunCmdX_PrintsUsageWithoutACommand()
        {
            string output;
            // /T alone is a switch with no command, so only the usage text is printed.
            Assert.Equal(255, RunCmdX("/T", out output));
            Assert.Contains("Usage: RunCmdX.exe command [/T]", output);
        }

        [Fact]
        public void RunCmdX_ReportsAStartThatFails()
        {
            string output;
            // PATH holds only the tests' temp root, where nothing RunCmdX could start is found, so
            // the start fails.
            Assert.Equal(255, RunCmdX("\"exit 0\"", out output, Path.GetDirectoryName(TestPaths.NewFolder())));
            Assert.Contains("[ERROR] ", output);
        }
    }
}
