/*
 * Tests LanrizoLogger, whose state is static and lasts for the whole process, so each test ends
 * with UnInitialize and the size tests put SetParameter back to 10 files and 1048576 bytes. The
 * tests cover level filtering and the line layout, argument checks, an IOError return once the
 * file is gone, switching files from many threads without losing lines, and how many files each
 * LogType keeps. The private _lastLogDate field is set by reflection so every write looks like it
 * falls on a new day.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CommTools.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Log_WritesLevelsFromTheSetOneWithTheCallerName()
        {
            string logPath = Path.Combine(TestPaths.NewFolder(), "app.log");
            // The logger starts at Info with a size-based file type.
            Assert.Equal(LogReturnCode.Success, LanrizoLogger.Initialize(logPath, LogLevel.Info, LogType.LogFileSize, false, true));
            Assert.Equal(LogLevel.Info, LanrizoLogger.GetLogLevel());

            // Trace is below Info and is dropped, while Info and Fatal are written, which with the
            // Warn line makes three lines.
            LanrizoLogger.LogTrace("trace line");
            LanrizoLogger.LogInfo("info line");
            LanrizoLogger.LogFatal("fatal line");
            // The caller name given here replaces the one the logger finds by itself.
            LanrizoLogger.Log(LogLevel.Warn, "Named.Method()", "warn line");
            Assert.Equal(LogReturnCode.Success, LanrizoLogger.UnInitialize());
            // Once uninitialized, a log call returns NotInitialized instead of throwing.
            Assert.Equal(LogReturnCode.NotInitialized, LanrizoLogger.LogError("after"));

            string[] lines = File.ReadAllLines(logPath);
            Assert.Equal(3, lines.Length);
            // Each line ends with tab-separated fields: the level in angle brackets, the caller as
            // Class.Method() in square brackets, then the message; what comes before the first tab
            // isn't checked.
            Assert.EndsWith("\t<Info>\t[LoggerTests.Log_WritesLevelsFromTheSetOneWithTheCallerName()]\tinfo line", lines[0]);
            Assert.EndsWith("\t<Fatal>\t[LoggerTests.Log_WritesLevelsFromTheSetOneWithTheCallerName()]\tfatal line", lines[1]);
            Assert.EndsWith("\t<Warn>\t[Named.Method()]\twarn line", lines[2]);
        }

        [Fact]
        public void Initialize_RejectsAnEmptyPathAndOffOpensNoFile()
        {
            // A path of one space is rejected like an empty one, and LastErrorMessage says why.
            Assert.Equal(LogReturnCode.ParameterError, LanrizoLogger.Initialize(" "));
            Assert.NotEmpty(LanrizoLogger.LastErrorMessage);

            string folder = Path.Combine(TestPaths.NewFolder(), "logs");
            // Off still lets Initialize succeed but opens no file, which is why the logs folder is
            // never created, and every log call then returns something other than Success.
            Assert.Equal(LogReturnCode.Success, LanrizoLogger.Initialize(Path.Combine(folder, "app.log"), LogLevel.Off));
            Assert.NotEqual(LogReturnCode.Success, LanrizoLogger.LogFatal("nothing"));
            Assert.False(Directory.Exists(folder));
            LanrizoLogger.UnInitialize();
        }

        [Fact]
        public void Log_ReturnsIOErrorWhenTheFileIsDeleted()
        {
            LanrizoLogger.Initialize(Path.Combine(TestPaths.NewFolder(), "app.log"));
            // Deleting the open log file from outside makes the next write report IOError instead
            // of throwing.
            File.Delete(LanrizoLogger.FilePath);
            Assert.Equal(LogReturnCode.IOError, LanrizoLogger.LogInfo("lost"));
            LanrizoLogger.UnInitialize();
        }

        [Fact]
        public void Log_StartsNewFilesSafelyFromManyThreads()
        {
            string folder = TestPaths.NewFolder();
            // 1000 files and a 100-byte limit: 800 writes switch files many times, yet no file is
            // deleted, so every line can still be counted at the end.
            LanrizoLogger.SetParameter(1000, 100);
            LanrizoLogger.Initialize(Path.Combine(folder, "app.log"), LogLevel.Debug, LogType.LogFileSizeRolling, true, false);
            int failures = 0;
            var threads = new Thread[8];
            for (int t = 0; t < threads.Length; t++)
            {
                threads[t] = new Thread(() =>
                {
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            // A non-Success return and a thrown exception both count as one
                            // failure.
                            if (LanrizoLogger.LogInfo("line") != LogReturnCode.Success)
                            {
                                Interlocked.Increment(ref failures);
                            }
                        }
                        catch (Exception)
                        {
                            Interlocked.Increment(ref failures);
                        }
                    }
                });
                threads[t].Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            LanrizoLogger.UnInitialize();
            LanrizoLogger.SetParameter(10, 1048576);

            Assert.Equal(0, failures);
            // 8 threads times 100 lines is 800, summed over every file to show that no line was
            // lost or written twice while files were switched.
            Assert.Equal(800, Directory.GetFiles(folder).Sum(file => File.ReadAllLines(file).Length));
        }

        [Theory]
        [InlineData(LogType.LogFileSizeRolling, 2)]
        [InlineData(LogType.LogDailyRolling, 2)]
        [InlineData(LogType.LogFileSize, 1)]
        [InlineData(LogType.LogDaily, 1)]
        public void Log_StartsNewFilesAndKeepsTheRollingCount(LogType logType, int expectedFiles)
        {
            string folder = TestPaths.NewFolder();
            // The private static field is looked up by name, so renaming it in LanrizoLogger makes
            // this test fail.
            FieldInfo lastLogDate = typeof(LanrizoLogger).GetField("_lastLogDate", BindingFlags.NonPublic | BindingFlags.Static);
            // Two files kept and a 50-byte limit, so every line of more than 60 characters passes
            // the limit.
            LanrizoLogger.SetParameter(2, 50);
            LanrizoLogger.Initialize(Path.Combine(folder, "app.log"), LogLevel.Debug, logType, true, false);

            for (int i = 0; i < 5; i++)
            {
                // Each line passes the size limit, and each write comes on a new day.
                lastLogDate.SetValue(null, DateTime.Now.AddDays(-1));
                Thread.Sleep(5);
                Assert.Equal(LogReturnCode.Success, LanrizoLogger.LogError("line " + i + new string('x', 60)));
            }
            string current = LanrizoLogger.FilePath;
            LanrizoLogger.UnInitialize();
            LanrizoLogger.SetParameter(10, 1048576);

            string[] files = Directory.GetFiles(folder);
            // Each of the 5 writes starts a new file; the rolling types keep two, the current one
            // and one old, while the others delete the old file and leave only the current one.
            Assert.Equal(expectedFiles, files.Length);
            Assert.Contains(current, files);
            // The current file holds the last line written.
            Assert.Contains("line 4", File.ReadAllText(current));
        }
    }
}
