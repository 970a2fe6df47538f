/*
 * Runs one command line through cmd.exe, hidden unless /T is given, and returns the child's exit
 * code or, with /N, returns 0 as soon as the child has started. Logging goes to a file under
 * C:\OEM when that folder exists and to a new temporary file otherwise, and is set up before the
 * arguments are parsed. Usage errors and start failures both return -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RunCmdX
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Initialize logger
            string logFilePath;
            if (Directory.Exists(@"C:\OEM"))
            {
                logFilePath = @"C:\OEM\Preload\Logs\RunCmdX\RunCmdX.log";
            }
            else
            {
                // GetTempFileName creates an empty file with a unique name, so each run without
                // C:\OEM logs to a new file.
                logFilePath = Path.GetTempFileName();
            }
            CommTools.LanrizoLogger.SetParameter(100ul, 1073741824ul);
            CommTools.LanrizoLogger.Initialize(logFilePath, CommTools.LogLevel.Debug, CommTools.LogType.LogFileSizeRolling, true, false);


            // Parse input arguments
            string command = null;
            bool showWindow = false;
            bool notWaitUntilExiting = false;
            // Switches match case-insensitively; any other argument becomes the command and a
            // later one replaces an earlier one, so a command with spaces must arrive as one
            // quoted argument.
            foreach (string param in args)
            {
                if (String.Compare(param, "/T", true) == 0)
                {
                    showWindow = true;
                }
                else if (String.Compare(param, "/N", true) == 0)
                {
                    notWaitUntilExiting = true;
                }
                else
                {
                    command = param;
                }
            }
            if (String.IsNullOrEmpty(command))
            {
                Console.WriteLine("Usage: " + Path.GetFileName(Application.ExecutablePath) + " command [/T]");
                Console.WriteLine("/T: show window");
                return -1;
            }

            // Run process
            using (var process = new Process())
            {
                process.StartInfo.FileName = @"cmd.exe";
                // The command is wrapped in one pair of quotes after /C, so dir C:\ runs as
                // cmd.exe /C "dir C:\".
                process.StartInfo.Arguments = @"/C """ + command + @"""";
                CommTools.LanrizoLogger.LogInfo("Command: " + command);

                if (!showWindow)
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                }

                try
                {
                    process.Start();
                    // With /N the exit code is never read, and the 0 returned only means the
                    // process started.
                    if (!notWaitUntilExiting)
                    {
                        process.WaitForExit();
                    }
                    else
                    {
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    CommTools.LanrizoLogger.LogError(ex.Message);
                    Console.Error.WriteLine("[ERROR] " + ex.Message);
                    return -1;
                }

                return process.ExitCode;
            }
        }
    }
}
