using System;
using System.IO;
using CommTools;

namespace CommToolsExample
{
    /// <summary>
    /// Writes the MD5 manifest of a folder beside it and checks the folder against it, with a log
    /// in the temp folder. Returns 0 when the check passes, 1 when it fails.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.WriteLine("Usage: CommToolsExample folder");
                return 1;
            }

            LanrizoLogger.Initialize(Path.Combine(Path.GetTempPath(), "CommToolsExample.log"), LogLevel.Info);
            LanrizoLogger.LogInfo("Checking " + args[0]);

            DirectoryMD5.Create(args[0]);
            bool pass = DirectoryMD5.Check(args[0]);

            LanrizoLogger.LogInfo("Log: " + LanrizoLogger.FilePath);
            LanrizoLogger.UnInitialize();
            return pass ? 0 : 1;
        }
    }
}
