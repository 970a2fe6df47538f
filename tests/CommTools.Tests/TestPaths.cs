using System;
using System.IO;
using Xunit;

// LanrizoLogger, the current directory and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommTools.Tests
{
    static class TestPaths
    {
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "CommToolsTests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
