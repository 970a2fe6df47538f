/*
 * Runs sh through the CommUtils.RunProcess overloads to check the exit code, the callback that
 * receives the started Process, captured standard output and error, the working directory, and the
 * rejection of a blank program name. RunProcessWithoutWaiting returns before the child ends, so
 * its test waits on the Process handed to the callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CommTools.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void RunProcess_ReturnsTheExitCodeAndCallsBack()
        {
            Process started = null;

            // The quotes make "exit 3" the single script after sh's -c.
            int exitCode = CommUtils.RunProcess("sh", "-c \"exit 3\"", callback: p => started = p);

            Assert.Equal(3, exitCode);
            Assert.NotNull(started);
        }

        [Fact]
        public void RunProcess_CapturesOutputInTheWorkingDirectory()
        {
            string folder = TestPaths.NewFolder();
            string stdOutput, stdError;

            int exitCode = CommUtils.RunProcess("sh", out stdOutput, out stdError, "-c \"pwd; echo failed >&2; exit 2\"", workingDirectory: folder);

            Assert.Equal(2, exitCode);
            // pwd prints the working directory that was passed in, and Trim removes the trailing
            // newline.
            Assert.Equal(folder, stdOutput.Trim());
            Assert.Equal("failed", stdError.Trim());
        }

        [Fact]
        public void RunProcess_RefusesNoProgram()
        {
            // A name of one space counts as missing and throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => CommUtils.RunProcess(" "));
        }

        [Fact]
        public void RunProcessWithoutWaiting_StartsTheProgram()
        {
            string folder = TestPaths.NewFolder();
            Process started = null;

            CommUtils.RunProcessWithoutWaiting("sh", "-c \"echo done > out.txt\"", workingDirectory: folder, callback: p => started = p);

            // The callback has already run when the call returns, so started isn't null; the wait
            // is bounded at 10 seconds.
            Assert.True(started.WaitForExit(10000));
            Assert.Equal("done", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());
        }
    }
}
