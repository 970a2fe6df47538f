/*
 * Collects static Windows helpers for disk preparation through diskpart scripts written to
 * temporary files, file and folder copying, process launching, drive and OS queries, and Start
 * screen versus desktop detection. Every launcher here (RunProcess, RunProcessWithoutWaiting and,
 * through RunProcess, RunCommand, RunDism, RunDiskPart, CleanAndFormat and SetMbrActivePartition)
 * passes the executable through ConvertPath before starting it, so the path tokens work
 * everywhere. CopyFoldersOrFiles splits its list by source type and feeds CopyFolders, which
 * recurses level by level and ends each level in CopyFiles. The Metro checks each create the
 * shell's app visibility COM object on every call, and SwitchToDesktop picks a switching helper
 * from their answers. No fields are kept; only SearchPathInAllDrives changes the process current
 * directory, and it restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using Microsoft.Win32;

#pragma warning disable 1591    // Missing XML comment for publicly visible type or member

namespace CommTools
{
    public class CommUtils
    {
        /// <summary>
        /// Chooses what CopyFiles does when the destination file already exists; a missing
        /// destination is copied under every value.
        /// </summary>
        public enum CopyMethod
        {
            NotOverwrite = 0,
            Overwrite = 1,
            /// <summary>
            /// Skips only when the destination's last write time is strictly later than the
            /// source's, so equal timestamps are copied again.
            /// </summary>
            CopyIfNewerOrNotExist = 2,
        }

        /// <summary>
        /// Builds a diskpart script that wipes the disk, optionally converts it to GPT, creates one
        /// primary partition and quick-formats it; for Disk 1 with gpt true the lines are select
        /// disk 1, clean, convert gpt, create partition primary, format fs=ntfs override quick.
        /// Returns true only when diskpart exits with 0.
        /// </summary>
        public static bool CleanAndFormat(uint Disk, string fileSystem = "ntfs", bool gpt = false)
        {
            var command = new StringBuilder();
            command.AppendLine("select disk " + Disk);
            command.AppendLine("clean");
            // convert gpt comes after clean because diskpart converts only an empty disk.
            if (gpt)
            {
                command.AppendLine("convert gpt");
            }
            command.AppendLine("create partition primary");
            // fileSystem is inserted as given, so it must be a file system name diskpart's format
            // command accepts, such as ntfs or fat32.
            command.AppendLine("format fs=" + fileSystem + " override quick");

            return RunDiskPart(command.ToString()) == 0;
        }

        /// <summary>
        /// Compute hash according to the given input file.
        /// </summary>
        /// <param name="filePath">Input file path</param>
        /// <returns>The hash of the input file.</returns>
        public static string ComputeMD5Hash(string filePath)
        {
            // Null, empty or missing paths return null rather than throwing, so callers must test
            // the result for null.
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }
            if (!File.Exists(filePath))
            {
                return null;
            }

            // Compute hash  
            using (var md5 = new MD5CryptoServiceProvider())
            {
                // FileShare.Read lets other readers keep the file open while it is hashed; the 8
                // KB value only sets the read buffer size.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8 * 1024))
                {
                    md5.ComputeHash(fs);
                    fs.Close();
                }
                // md5.Hash holds the digest of the whole stream once ComputeHash has returned.
                var hash = md5.Hash;

                // Convert to string
                var result = new StringBuilder();
                // Each byte becomes two uppercase hex digits, so the 16-byte digest always yields
                // 32 characters; a byte 0x0A gives "0A".
                foreach (byte b in hash)
                {
                    result.Append(string.Format("{0:X2}", b));
                }
                
                // Finish
                return result.ToString(); 
            }
        }

        /// <summary>
        /// Convert environment variable present in specified string.
        /// </summary>
        /// <param name="text">Specifies the string to be converted.</param>
        /// <param name="target">One of the EnvironmentVariableTarget values. Specifies where to get environment variable.</param>
        /// <returns>A string in which environment variable has been converted.</returns>
        public static string ConvertEnvironmentVariable(string text, EnvironmentVariableTarget target = EnvironmentVariableTarget.Machine)
        {
            // Replaces each %NAME% with NAME's value from the chosen target, which defaults to the
            // machine-wide settings rather than this process's environment, so variables set only
            // in the process are not seen. The pattern needs at least one character and excludes
            // %, tab, CR and LF, so "%%" and a lone % are left as they are.
            string result = Regex.Replace(
                text,
                @"%([^%\t\r\n]+)%",
                m =>
                {
                    try
                    {
                        return Environment.GetEnvironmentVariable(m.Groups[1].ToString(), target);
                    }
                    catch
                    {
                        // When the lookup throws, the match text itself is returned, so the %NAME%
                        // stays in the output.
                        return m.ToString();
                    }
                },
                RegexOptions.Singleline);

            return result;
        }

        /// <summary>
        /// Copy files.
        /// </summary>
        /// <param name="copyList">A list specifies to-be-copied files.</param>
        /// <param name="stopIfAnyFail">True to stop copying if any error occurs.</param>
        /// <exception cref="System.Exception">Thrown when exception occurred while copying.</exception>
        /// <exception cref="System.ArgumentNullException">Thrown when copyList==null.</exception>
        public static void CopyFiles(List<KeyValuePair<string, string>> copyList, bool stopIfAnyFail = true, CopyMethod copyMethod = CopyMethod.Overwrite)
        {
            if (copyList == null)
            {
                throw new ArgumentNullException("copyList", "[CopyFiles] Please specify 'copyList'.");
            }

            foreach (var item in copyList)
            {
                var source = item.Key;
                var dest = item.Value;

                // Entries with a blank source or destination are skipped without logging or error.
                if (!String.IsNullOrWhiteSpace(source) && !String.IsNullOrWhiteSpace(dest))
                {
                    LanrizoLogger.LogInfo("[CopyFiles] Copy " + source + " to " + dest + " ...");

                    // An existing destination file falls through to the copy under Overwrite, and
                    // under CopyIfNewerOrNotExist unless it is newer; a destination that is a
                    // folder is an error.
                    if (File.Exists(dest))
                    {
                        // NotOverwrite skips any existing destination file regardless of
                        // timestamps.
                        if (copyMethod == CopyMethod.NotOverwrite)
                        {
                            LanrizoLogger.LogInfo("[CopyFiles] " + dest + " exist, skip copying.");
                            continue;
                        }
                        else if (copyMethod == CopyMethod.CopyIfNewerOrNotExist && new FileInfo(dest).LastWriteTimeUtc > new FileInfo(source).LastWriteTimeUtc)
                        {
                            LanrizoLogger.LogInfo("[CopyFiles] " + dest + " exist and is newer than " + source + ", skip copying.");
                            continue;
                        }
                    }
                    else if (Directory.Exists(dest))
                    {
                        // A folder at the destination path throws with stopIfAnyFail, before any
                        // later entry is processed; otherwise only this entry is skipped.
                        LanrizoLogger.LogError("[CopyFiles] " + dest + " exist but is a folder.");
                        if (stopIfAnyFail)
                        {
                            throw new Exception(dest + " exist but is a folder.");
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Creating missing parent folders and copying share one try, so a failure in
                    // either, including a missing source file reported by File.Copy, is logged and
                    // then rethrown or skipped according to stopIfAnyFail.
                    try
                    {
                        var parent = Path.GetDirectoryName(dest);
                        if (!Directory.Exists(parent))
                        {
                            LanrizoLogger.LogInfo("[CopyFiles] Create " + parent + "...");
                            Directory.CreateDirectory(parent);
                        }
                        // Overwrite is always true here because the skip decisions have already
                        // run; reaching this line means the destination may be replaced.
                        File.Copy(source, dest, true);
                    }
                    catch (Exception ex)
                    {
                        LanrizoLogger.LogError("[CopyFiles] Failed copying " + source + " to " + dest + ": " + ex.Message);
                        if (stopIfAnyFail)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copy folders.
        /// </summary>
        /// <param name="copyList">A list specifies to-be-copied folders.</param>
        /// <param name="stopIfAnyFail">True to stop copying if any error occurs.</param>
        /// <exception cref="System.Exception">Thrown when exception occurred while copying.</exception>
        /// <exception cref="System.ArgumentNullException">Thrown when copyList==null.</exception>
        public static void CopyFolders(List<KeyValuePair<string, string>> copyList, bool stopIfAnyFail, CopyMethod copyMethod = CopyMethod.Overwrite)
        {
            if (copyList == null)
            {
                throw new ArgumentNullException("copyList", "[CopyFolders] Please specify 'copyList'.");
            }

            foreach (var item in copyList)
            {
                var source = item.Key;
                var dest = item.Value;

                if (!String.IsNullOrWhiteSpace(source) && !String.IsNullOrWhiteSpace(dest))
                {
                    LanrizoLogger.LogInfo("[CopyFiles] Copy " + source + " to " + dest + " ...");

                    // A file at the destination path blocks the folder copy; it throws with
                    // stopIfAnyFail, otherwise the entry is skipped.
                    if (File.Exists(dest))
                    {
                        LanrizoLogger.LogError("[CopyFolders] " + dest + " exist but is a file.");
                        if (stopIfAnyFail)
                        {
                            throw new Exception(dest + " exist but is a file.");
                        }
                        continue;
                    }
                    else if(!Directory.Exists(dest))
                    {
                        LanrizoLogger.LogInfo("[CopyFolders] Create " + dest + "...");
                        // A failure to create the destination folder is always rethrown, even when
                        // stopIfAnyFail is false.
                        try
                        {
                            Directory.CreateDirectory(dest);
                        }
                        catch (Exception ex)
                        {
                            LanrizoLogger.LogError("[CopyFolders] Failed creating " + dest + ": " + ex.Message);
                            throw;
                        }
                    }

                    // A missing source folder makes the enumeration below throw, and that
                    // exception is not caught in this method, so it leaves whatever stopIfAnyFail
                    // says.
                    var directory = new DirectoryInfo(source);

                    var list = new List<KeyValuePair<string, string>>();
                    // Example: source D:\a holding folder b and file c.txt, dest E:\x: E:\x is
                    // created, the recursive call copies D:\a\b to E:\x\b, then CopyFiles copies
                    // D:\a\c.txt to E:\x\c.txt.
                    foreach (var dir in directory.EnumerateDirectories())
                    {
                        list.Add(new KeyValuePair<string, string>(dir.FullName, Path.Combine(dest, dir.Name)));
                    }
                    // Subfolders are handled before the files of this level, and the same
                    // stopIfAnyFail and copyMethod pass down every level.
                    CopyFolders(list, stopIfAnyFail, copyMethod);

                    list = new List<KeyValuePair<string, string>>();
                    foreach (var file in directory.EnumerateFiles())
                    {
                        list.Add(new KeyValuePair<string, string>(file.FullName, Path.Combine(dest, file.Name)));
                    }
                    // copyMethod applies file by file, so copying into an existing tree reuses
                    // existing folders and keeps or replaces each file on its own.
                    CopyFiles(list, stopIfAnyFail, copyMethod);
                }
            }
        }

        /// <summary>
        /// Copy files/folders.
        /// </summary>
        /// <param name="copyList">A list specifies to-be-copied folders.</param>
        /// <param name="stopIfAnyFail">True to stop copying if any error occurs.</param>
        /// <exception cref="System.Exception">Thrown when exception occurred while copying.</exception>
        /// <exception cref="System.ArgumentNullException">Thrown when copyList==null.</exception>
        public static void CopyFoldersOrFiles(List<KeyValuePair<string, string>> copyList, bool stopIfAnyFail = true, CopyMethod copyMethod = CopyMethod.Overwrite)
        {
            // Sorts each entry by what its source is at this moment: existing files go to
            // CopyFiles, existing folders to CopyFolders, and anything else only produces a
            // warning.
            var folderCopyList = new List<KeyValuePair<string, string>>();
            var fileCopyList = new List<KeyValuePair<string, string>>();

            foreach (var item in copyList)
            {
                if (File.Exists(item.Key))
                {
                    fileCopyList.Add(item);
                }
                else if (Directory.Exists(item.Key))
                {
                    folderCopyList.Add(item);
                }
                else
                {
                    LanrizoLogger.LogWarn(item.Key + " doesn't exist, skip copying.");
                }
            }

            // All folder entries are copied before any file entry, so a file whose destination
            // lies inside a copied folder is written after that folder's content.
            CopyFolders(folderCopyList, stopIfAnyFail, copyMethod);
            CopyFiles(fileCopyList, stopIfAnyFail, copyMethod);
        }

        /// <summary>
        /// Empties the folder but keeps the folder itself: subfolders are deleted recursively
        /// first, then top-level files. A delete that throws, for example on a read-only file,
        /// stops the method with part of the content already removed.
        /// </summary>
        public static void DeleteAllFilesInFolder(string folderPath)
        {
            // Null or empty gives ArgumentNullException and a missing folder
            // DirectoryNotFoundException, both before anything is deleted.
            if (String.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentNullException("folderPath", "folderPath cannot be null or empty string.");
            }

            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException("The folder '" + folderPath + "' does not exist.");
            }

            foreach (string directory in Directory.GetDirectories(folderPath))
            {
                Directory.Delete(directory, true);
            }

            foreach (string file in Directory.GetFiles(folderPath))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Ejects each CD-ROM drive in DriveInfo order; a name such as "E:\" yields the letter 'E'.
        /// An IOException from one drive ends the loop, so later drives are not ejected.
        /// </summary>
        public static void EjectMedia()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.CDRom)
                {
                    EjectMedia(drive.Name[0]);
                }
            }
        }

        /// <summary>
        /// Opens the volume device path, e.g. \\.\E: for 'E', sends the storage eject request and
        /// closes the handle.
        /// </summary>
        public static void EjectMedia(char driveLetter)
        {
            // Open drive
            var drivePath = @"\\.\" + driveLetter + @":";
            var handle = Win32Api.CreateFile(drivePath, 0xC0000000u, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // -1 is the invalid handle value CreateFile returns on failure; any other value is
            // treated as an open handle.
            if (handle.ToInt64() == -1)
            {
                throw new IOException("Unable to open drive " + driveLetter);
            }

            // Send command
            uint IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;
            uint bytesReturned = 0;
            // The DeviceIoControl result is not checked, so a drive that does not eject raises no
            // error here.
            Win32Api.DeviceIoControl(handle, IOCTL_STORAGE_EJECT_MEDIA, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);

            // Close handle
            Win32Api.CloseHandle(handle);
        }

        /// <summary>
        /// Local time with a 24-hour clock and zero-padded fields, so strings from the same time
        /// zone sort in time order.
        /// </summary>
        public static string GetDateTime()
        {
            return String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
        }

        public static string GetFileVersion(string fullPath, bool formatted=true)
        {
            var productVersion = FileVersionInfo.GetVersionInfo(fullPath).ProductVersion;
            if (!formatted || productVersion == null)
            {
                return productVersion;
            }

            return String.Join(", ", productVersion.Split(new[] { '.',' ',',' }));
        }

        /// <summary>
        /// Get the amount of free space of the specified drive.
        /// </summary>
        /// <exception cref="System.Exception">The exception is thrown if the specified drive letter doesn't exist or is unready.</exception>
        public static long GetFreeSize(string driveLetter)
        {
            // Matching is a case-insensitive prefix test on the root name, so "c", "C:" and "C:\"
            // all select drive C; drives that are not ready are passed over. A null argument fails
            // here, before any drive is checked.
            driveLetter = driveLetter.ToLower();

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && !string.IsNullOrWhiteSpace(drive.Name) && drive.Name.ToLower().StartsWith(driveLetter))
                {
                    // TotalFreeSpace counts all free bytes on the volume, not just those available
                    // under the current user's quota.
                    return drive.TotalFreeSpace;
                }
            }

            throw new Exception("The specified drive letter doesn't exist or is unready.");
        }

        /// <summary>
        /// Removes only a leading drive letter and colon, so C:\Windows becomes \Windows; UNC and
        /// relative paths come back unchanged.
        /// </summary>
        public static string GetPathWithoutDiskID(string fullPath)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException("fullPath", "fullPath cannot be null.");
            }

            var result = Regex.Replace(fullPath, @"^[a-zA-Z]:", "");
            return result;
        }

        /// <summary>
        /// Parses PROCESSOR_ARCHITECTURE from the machine scope by default, ignoring case, so AMD64
        /// maps to Amd64 and x86 to X86; a missing or unmatched value gives None.
        /// </summary>
        public static ProcessorArchitecture GetSystemArchitecture(EnvironmentVariableTarget target = EnvironmentVariableTarget.Machine)
        {
            var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", target);

            ProcessorArchitecture result;
            if (Enum.TryParse(arch, true, out result))
            {
                return result;
            }

            return ProcessorArchitecture.None;
        }

        /// <summary>
        /// Lists letters A to Z that no drive returned by GetDrives uses, each as "X:"; with only C
        /// and D present the result begins A:, B:, E:. Empty CD drives and mapped network drives
        /// count as taken because GetDrives lists them.
        /// </summary>
        public static string[] GetUnusedDriverLetters()
        {
            List<string> result = new List<string>();
            string[] taken = DriveInfo.GetDrives().Select(item => item.Name.Substring(0, 1)).ToArray();
            for (int i = 'A'; i <= 'Z'; i++)
            {
                if (!taken.Contains(Convert.ToChar(i).ToString(), StringComparer.OrdinalIgnoreCase))
                {
                    result.Add((char)i + ":");
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Maps Environment.OSVersion to a WindowsOS value by platform and version numbers;
        /// anything not listed, including NT 6.x with minor above 3 and any later major version,
        /// gives Unknown.
        /// </summary>
        public static WindowsOS GetWindowsOS()
        {
            OperatingSystem os = Environment.OSVersion;

            if (os.Platform == PlatformID.Win32Windows)
            {
                if (os.Version.Major == 4)
                {
                    // Win32Windows covers only minors 0, 10 and 90 of version 4; any other minor
                    // falls through to Unknown.
                    switch (os.Version.Minor)
                    {
                        case 0:
                            return WindowsOS.Windows95;
                        case 10:
                            if (os.Version.Revision == 2222)
                                return WindowsOS.Windows98SE;
                            return WindowsOS.Windows98;
                        case 90:
                            return WindowsOS.WindowsME;
                    }
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                switch (os.Version.Major)
                {
                    case 3:
                        return WindowsOS.WindowsNT3;
                    case 4:
                        return WindowsOS.WindowsNT4;
                    case 5:
                        // Major 5 with any nonzero minor is reported as WindowsXP, so 5.1 and 5.2
                        // both land there.
                        if (os.Version.Minor == 0)
                            return WindowsOS.Windows2000;
                        return WindowsOS.WindowsXP;
                    case 6:
                        if (os.Version.Minor == 0)
                            return WindowsOS.WindowsVista;
                        if (os.Version.Minor == 1)
                            return WindowsOS.Windows7;
                        if (os.Version.Minor == 2)
                            return WindowsOS.Windows8;
                        if (os.Version.Minor == 3)
                            return WindowsOS.Windows81;
                        break;
                }
            }

            return WindowsOS.Unknown;
        }

        /// <summary>
        /// Null means the WinPE Version value was not found or could not be read. Registry.GetValue
        /// returns null for an absent key and its third argument when only the value is missing;
        /// that argument is an enum, not a string, so as string turns that case into null too.
        /// Access errors are swallowed.
        /// </summary>
        public static string GetWinPEVersion()
        {
            try
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\WinPE", "Version", RegistryValueKind.String) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Determine whether or not the current mode is Start Menu.
        /// </summary>
        /// <returns>True if the the current mode is Start Menu.</returns>
        /// <exception cref="System.InvalidOperationException">Thrown when some winapi calls the exceptions.</exception>
        public static bool IsStartMenu()
        {
            // If the COM class is not registered, Activator.CreateInstance throws its own
            // exception here instead of the InvalidOperationException below.
            Type appVisibilityType = Type.GetTypeFromCLSID(new Guid("7E5FE3D9-985F-4908-91F9-EE19F9FD1514"));
            Win32Api.IAppVisibility appVisibility = (Win32Api.IAppVisibility)Activator.CreateInstance(appVisibilityType);

            bool result;
            // Any HRESULT other than S_OK, including other success codes, is treated as failure.
            Win32Api.HRESULT hresult = appVisibility.IsLauncherVisible(out result);
            if (hresult != Win32Api.HRESULT.S_OK)
            {
                throw new InvalidOperationException("IsLauncherVisible() failed.");
            }

            return result;
        }

        /// <summary>
        /// True only when the reported visibility on the monitor is MAV_APP_VISIBLE; every other
        /// state gives false, and a non-S_OK result throws.
        /// </summary>
        public static bool IsMetroAppFromMonitor(IntPtr monitorHandle)
        {
            Type appVisibilityType = Type.GetTypeFromCLSID(new Guid("7E5FE3D9-985F-4908-91F9-EE19F9FD1514"));
            Win32Api.IAppVisibility appVisibility = (Win32Api.IAppVisibility)Activator.CreateInstance(appVisibilityType);

            Win32Api.MONITOR_APP_VISIBILITY visibilityResult;
            Win32Api.HRESULT hresult = appVisibility.GetAppVisibilityOnMonitor(monitorHandle, out visibilityResult);
            if (hresult != Win32Api.HRESULT.S_OK)
            {
                throw new InvalidOperationException("GetAppVisibilityOnMonitor() failed.");
            }

            return visibilityResult == Win32Api.MONITOR_APP_VISIBILITY.MAV_APP_VISIBLE;
        }

        public static bool IsMetroAppFromWindow(IntPtr windowHandle)
        {
            // The flag argument tells MonitorFromWindow which monitor to return for the window; a
            // zero handle is treated as failure and throws.
            var monitorHandle = Win32Api.MonitorFromWindow(windowHandle, 2);
            if (monitorHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed getting monitor from window.");
            }

            return IsMetroAppFromMonitor(monitorHandle);
        }

        /// <summary>
        /// Determine whether the user is on Metro UI (Start menu or Metro app).
        /// </summary>
        public static bool IsMetroUI()
        {
            // Checks the foreground window, not this process's window, and the app check runs only
            // when the Start screen is not visible; either check can throw.
            var activeWindow = Win32Api.GetForegroundWindow();
            return IsStartMenu() || CommUtils.IsMetroAppFromWindow(activeWindow);
        }

        /// <summary>
        /// Any non-empty WinPE Version value counts as running under WinPE.
        /// </summary>
        public static bool IsWinPE()
        {
            var winpeVersion = GetWinPEVersion();
            return !String.IsNullOrEmpty(winpeVersion);
        }

        /// <summary>
        /// Starts shutdown with /r /t and the timeout, adding /f when forced; timeout 30 with force
        /// gives "/r /t 30 /f". Nothing waits for it, so wpeutil runs only when starting shutdown
        /// itself throws, not when shutdown fails after starting.
        /// </summary>
        public static void Reboot(bool forceRestart=false, uint timeout=0)
        {
            // If WinPE is used, shutdown.exe cannot reboot since some dependent service may be not started.
            // Therefore, wpeutil.exe has to be used.

            try
            {
                RunProcessWithoutWaiting("shutdown", "/r /t " + timeout + (forceRestart ? " /f" : ""));
            }
            catch
            {
                RunProcessWithoutWaiting("wpeutil", "reboot");
            }
        }

        /// <summary>
        /// Starts the program after ConvertPath expansion, hands the running Process to callback,
        /// then blocks until exit and returns the exit code. An empty or missing workingDirectory
        /// is ignored and the child inherits the current directory.
        /// </summary>
        public static int RunProcess(string executeFile, string arguments = null, bool createNoWindow = true, bool useShellExecute=false, string workingDirectory = null, ProcessCallback callback = null)
        {
            if (String.IsNullOrWhiteSpace(executeFile))
            {
                throw new ArgumentNullException("executeFile", "Please specify 'executeFile'.");
            }
            executeFile = CommUtils.ConvertPath(executeFile);

            LanrizoLogger.Log(LogLevel.Info, "[RunProcess] " + executeFile + " " + arguments);

            using (var process = new Process())
            {
                process.StartInfo.CreateNoWindow = createNoWindow;
                process.StartInfo.UseShellExecute = useShellExecute;
                // The hidden window style is set only for shell execute, where CreateNoWindow has
                // no effect.
                if (useShellExecute)
                {
                    if (createNoWindow)
                    {
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                }

                process.StartInfo.FileName = executeFile;
                process.StartInfo.Arguments = arguments ?? String.Empty;
                if (!String.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                {
                    process.StartInfo.WorkingDirectory = workingDirectory;
                }
                process.Start();

                if (callback != null)
                {
                    // Events are enabled before the callback so it can subscribe to Exited; the
                    // callback runs on this thread after Start and before the wait, and the
                    // Process is disposed when this method returns.
                    process.EnableRaisingEvents = true;
                    callback(process);
                }

                process.WaitForExit();

                // The exit code is logged as eight hex digits, so -1 appears as FFFFFFFF.
                LanrizoLogger.Log(LogLevel.Info, "[RunProcess] exit code=" + process.ExitCode.ToString("X8"));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Same launch as the other overload, but both output streams are captured as text and are
        /// available only after the child exits. Because the streams are redirected,
        /// useShellExecute must stay false or Start throws.
        /// </summary>
        public static int RunProcess(string executeFile, out string stdOutput, out string stdError, string arguments = null, bool createNoWindow = true, bool useShellExecute = false, string workingDirectory = null, ProcessCallback callback = null)
        {
            stdOutput = null;
            stdError = null;

            if (String.IsNullOrWhiteSpace(executeFile))
            {
                throw new ArgumentNullException("executeFile", "Please specify 'executeFile'.");
            }
            executeFile = CommUtils.ConvertPath(executeFile);

            LanrizoLogger.Log(LogLevel.Info, "[RunProcess] " + executeFile + " " + arguments);

            using (var process = new Process())
            {
                process.StartInfo.CreateNoWindow = createNoWindow;
                process.StartInfo.UseShellExecute = useShellExecute;
                if (useShellExecute)
                {
                    if (createNoWindow)
                    {
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                }

                process.StartInfo.FileName = executeFile;
                process.StartInfo.Arguments = arguments ?? String.Empty;
                if (!String.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                {
                    process.StartInfo.WorkingDirectory = workingDirectory;
                }

                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardInput = true;

                process.Start();

                if (callback != null)
                {
                    process.EnableRaisingEvents = true;
                    callback(process);
                }

                // stderr is drained asynchronously while stdout is read to the end on this thread,
                // so a child that fills one pipe while the other is being read cannot block both
                // sides.
                var stdErrorTask = process.StandardError.ReadToEndAsync();
                stdOutput = process.StandardOutput.ReadToEnd();

                // The wait starts only after ReadToEnd has returned, which happens once the child
                // has closed its stdout.
                process.WaitForExit();

                stdError = stdErrorTask.Result;

                LanrizoLogger.Log(LogLevel.Info, "[RunProcess] exit code=" + process.ExitCode.ToString("X8"));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the program and returns at once, without waiting, disposing the Process or
        /// reading its exit code; work that needs the result has to go through the callback, for
        /// which events are enabled.
        /// </summary>
        public static void RunProcessWithoutWaiting(string executeFile, string arguments = null, bool createNoWindow = true, bool useShellExecute=false, string workingDirectory = null, ProcessCallback callback = null)
        {
            if (String.IsNullOrWhiteSpace(executeFile))
            {
                throw new ArgumentNullException("executeFile", "Please specify 'executeFile'.");
            }
            executeFile = CommUtils.ConvertPath(executeFile);

            LanrizoLogger.Log(LogLevel.Info, "[RunProcessWithoutWaiting] " + executeFile + " " + arguments);

            var process = new Process();
            process.StartInfo.CreateNoWindow = createNoWindow;
            process.StartInfo.UseShellExecute = useShellExecute;
            if (useShellExecute)
            {
                if (createNoWindow)
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
            }

            process.StartInfo.FileName = executeFile;
            process.StartInfo.Arguments = arguments ?? String.Empty;
            if (!String.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
            {
                process.StartInfo.WorkingDirectory = workingDirectory;
            }
            process.Start();

            if (callback != null)
            {
                process.EnableRaisingEvents = true;
                callback(process);
            }
        }

        /// <summary>
        /// Runs the text through cmd.exe /C, so pipes, redirection and built-ins such as dir work;
        /// "dir C:\" runs as cmd.exe /C dir C:\. The returned code is cmd's, which follows the last
        /// command it ran.
        /// </summary>
        public static int RunCommand(string command, bool createNoWindow = true, string workingDirectory = null, ProcessCallback callback = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentNullException("command", "Please specify 'command'.");
            }

            return RunProcess("cmd.exe", "/C " + command, createNoWindow, workingDirectory: workingDirectory, callback: callback);
        }

        /// <summary>
        /// Joins the arguments with single spaces and adds no quoting, so an argument containing
        /// spaces must carry its own quotes; {"/Online", "/Get-Features"} becomes "/Online
        /// /Get-Features".
        /// </summary>
        public static int RunDism(string[] arguments, bool createNoWindow = true, string workingDirectory = null, ProcessCallback callback = null)
        {
            return RunProcess("dism", String.Join(" ", arguments), createNoWindow, workingDirectory: workingDirectory, callback: callback);
        }

        /// <summary>
        /// Writes the script to a randomly named file in the current directory, runs diskpart /s on
        /// it and returns diskpart's exit code; the file is then deleted and a failed delete is
        /// ignored.
        /// </summary>
        public static int RunDiskPart(string diskpartScript, bool createNoWindow = true, string workingDirectory = null, ProcessCallback callback = null)
        {
            string tempFile;
            // The loop retries only while a file with the drawn name already exists.
            do
            {
                tempFile = Path.GetRandomFileName();
            } while (File.Exists(tempFile));

            using (var fs = new StreamWriter(tempFile))
            {
                fs.WriteLine(diskpartScript);
            }

            int result = RunProcess("Diskpart", "/s \"" + tempFile + "\"", createNoWindow, callback: callback);

            try
            {
                File.Delete(tempFile);
            }
            catch
            {
                // ignore
            }

            return result;
        }

        /// <summary>
        /// Looks up each relative path from the root of every ready drive of the chosen types and
        /// stores the first hit as a full path at the same index; paths never found stay null. The
        /// default types include every kind except Unknown.
        /// </summary>
        public static void SearchPathInAllDrives(string[] relativePath, out string[] fullPath, DriveType[] searchDriveType = null)
        {
            fullPath = null;

            if (relativePath == null)
            {
                throw new ArgumentNullException("relativePath", "Please specify 'relativePath'.");
            }
            if (searchDriveType == null)
            {
                searchDriveType = new DriveType[] { DriveType.CDRom, DriveType.Fixed, DriveType.Network, DriveType.NoRootDirectory, DriveType.Ram, DriveType.Removable };
            }
            var searchDriveList = new List<DriveType>(searchDriveType);


            // From here on fullPath has the same length as relativePath, so indexes line up even
            // when nothing is found.
            fullPath = new string[relativePath.Length];

            string currentDir = null;
            try
            {
                currentDir = Directory.GetCurrentDirectory();

                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (searchDriveType != null && !searchDriveList.Contains(drive.DriveType))
                        {
                            continue;
                        }
                        if (!drive.IsReady)
                        {
                            continue;
                        }

                        // Relative paths resolve against the process current directory, so it is
                        // moved to each drive root in turn; a path starting with a backslash also
                        // resolves to that root.
                        Directory.SetCurrentDirectory(drive.Name);
                        for (int i = 0; i < relativePath.Length; i++)
			            {
                            // Filled slots are skipped, so drives earlier in GetDrives order win;
                            // a file present on both D: and E: resolves to D: when D: is listed
                            // first.
                            if (fullPath[i] == null)
                            {
                                if (File.Exists(relativePath[i]) || Directory.Exists(relativePath[i]))
			                    {
                                    fullPath[i] = Path.GetFullPath(relativePath[i]);
			                    }
                            }
			            }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                // Set current directory.
                try
                {
                    // The original current directory is restored in finally, even after failures,
                    // provided it still exists.
                    if (Directory.Exists(currentDir))
                    {
                        Directory.SetCurrentDirectory(currentDir);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Marks an MBR partition active through a diskpart script; partition must be 1 to 128 and
        /// disk defaults to 0, so partition 2 writes select disk 0, select partition 2, active. A
        /// nonzero diskpart exit code throws.
        /// </summary>
        public static void SetMbrActivePartition(uint partition, uint disk = 0)
        {
            if (partition == 0 || partition > 128)
            {
                throw new ArgumentException("Invalid partition index.", "Partition");
            }

            // Create temp file name
            string tempFile;
            do
            {
                tempFile = Path.GetRandomFileName();
            } while (File.Exists(tempFile));

            // Write diskpart scripts
            using (var diskpartScripts = new StreamWriter(tempFile))
            {
                diskpartScripts.WriteLine("select disk " + disk);
                diskpartScripts.WriteLine("select partition " + partition);
                diskpartScripts.WriteLine("active");
                diskpartScripts.Close();
            }

            // Run diskpart
            int ret = RunProcess("DISKPART", "/s " + tempFile);
            if (ret != 0)
            {
                throw new Exception("Failed setting disk=" + disk + " partition=" + partition + " active.");
            }

            // Delete diskpart scripts
            try
            {
                File.Delete(tempFile);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Switch between Start Menu and desktop.
        /// </summary>
        public static bool SwitchBetweenDesktopAndStartMenu()
        {
            // Find ShellTray window
            IntPtr handle = Win32Api.FindWindow("Shell_TrayWnd", null);
            // Without the taskbar window false is returned; otherwise true is returned once the
            // message has been sent, whatever the shell did with it.
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            Win32Api.SendMessage(handle, 0x112, new IntPtr(61744), IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Switch to desktop from a Metro app.
        /// </summary>
        public static bool SwitchToDesktopFromMetroApp()
        {
            LanrizoLogger.LogTrace("SwitchToDesktopFromMetroApp()");

            // Find ShellTray window
            IntPtr handle = Win32Api.FindWindow("Shell_TrayWnd", null);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            // Two commands go to the taskbar window in this order with a 100 ms pause between
            // them; SendMessage waits until each is processed, and neither result is checked.
            Win32Api.SendMessage(handle, 0x0111, new IntPtr(0x01A3), IntPtr.Zero);
            Thread.Sleep(100);
            Win32Api.SendMessage(handle, 0x0111, new IntPtr(0x01A0), IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Checks the Start screen first, then whether this process's main window sits on a monitor
        /// showing an app. Returns false only when a check or switch throws; on the desktop it just
        /// logs and returns true.
        /// </summary>
        public static bool SwitchToDesktop()
        {
            try
            {
                if (CommUtils.IsStartMenu())
                {
                    LanrizoLogger.LogInfo("Current mode is StartMenu.");
                    return SwitchBetweenDesktopAndStartMenu();
                }

                if (CommUtils.IsMetroAppFromWindow(Process.GetCurrentProcess().MainWindowHandle))
                {
                    LanrizoLogger.LogInfo("Current mode is MetroApp.");
                    return SwitchToDesktopFromMetroApp();
                }

                LanrizoLogger.LogInfo("Current mode is Desktop.");
            }
            catch
            {
                // ignore
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces every character from Path.GetInvalidFileNameChars, which includes path
        /// separators, so "a\b?.txt" becomes "a b .txt" with the default replacement; null stays
        /// null.
        /// </summary>
        public static string ConvertInvalidFileName(string fileName, char replacement = ' ')
        {
            if (fileName == null)
            {
                return null;
            }

            var replacementCandidates = Path.GetInvalidFileNameChars();
            foreach (var item in replacementCandidates)
            {
                fileName = fileName.Replace(item, replacement);
            }
            return fileName;
        }

        /// <summary>
        /// Uses the invalid path character set instead, which leaves separators alone, so a full
        /// path keeps its folder structure.
        /// </summary>
        public static string ConvertInvalidPathName(string pathName, char replacement = ' ')
        {
            if (pathName == null)
            {
                return null;
            }

            var replacementCandidates = Path.GetInvalidPathChars();
            foreach (var item in replacementCandidates)
            {
                pathName = pathName.Replace(item, replacement);
            }
            return pathName;
        }

        /// <summary>
        /// Convert abstract path to real path.
        /// Currently supported abstract path list:
        /// %RELATIVE_PATH% = "."
        /// %APPLICATION_PATH% = path of current application
        /// <param name="path">Specifies the path to be converted.</param>
        /// </summary>
        /// <returns>Converted path.</returns>
        public static string ConvertPath(string path, Dictionary<string, string> replaceTable = null)
        {
            if (path == null)
            {
                return null;
            }

            // %APPLICATION_PATH% becomes the folder of the assembly containing this code, which
            // can differ from the folder of the launched program when the library sits elsewhere.
            path = path.Replace(@"%RELATIVE_PATH%", @".");
            path = path.Replace(@"%APPLICATION_PATH%", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Table entries are applied after the built-in tokens and in the dictionary's
            // enumeration order, so a key can also match text that an earlier replacement
            // inserted.
            if (replaceTable != null)
            {
                foreach (var item in replaceTable)
                {
                    path = path.Replace(item.Key, item.Value);
                }
            }

            return path;
        }

        /// <summary>
        /// Unlike the other members this is an instance method, so a CommUtils object is needed.
        /// Each character in the bracketed class gets a backslash in front of it through $0, the
        /// whole match.
        /// </summary>
        public string AddSlashes(string inputText)
        {
            return Regex.Replace(inputText, @"[\000\010\011\012\015\032\042\047\134\140]", @"\$0");
        }

        /// <summary>
        /// Removes one backslash before any character of the same class by keeping only the second
        /// group; a backslash before any other character is left as is.
        /// </summary>
        public string StripSlashes(string inputText)
        {
            return Regex.Replace(inputText, @"(\\)([\000\010\011\012\015\032\042\047\134\140])", @"$2");
        }
    }
}
