/*
 * Hands each test a new empty folder under the temp path and finds the stubs folder by walking up
 * from the test assembly's folder; the assembly attribute runs the tests one at a time.
 */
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
            // GetRandomFileName gives each call its own name, so folders from different calls and
            // runs don't clash.
            string path = Path.Combine(Path.GetTempPath(), "CommToolsTests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The repository's stubs/ folder, found above the test assembly.
        /// </summary>
        public static string Stubs
        {
            get
            {
                // The assembly folder is checked first, then each parent up to the root, so the
                // nearest stubs folder is the one returned.
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    {
                        return Path.Combine(dir.FullName, "stubs");
                    }
                }
                // Reached only when the root's parent is null and no level had a stubs folder.
                throw new DirectoryNotFoundException("stubs/ not found above the test assembly.");
            }
        }
    }
}
