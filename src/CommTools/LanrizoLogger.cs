/*
 * A static, process-wide logger that writes formatted lines to a file and rotates it. Initialize
 * must run first: it resolves the path, lists existing files that share the base name and
 * extension, opens the first file and trims old ones. Log can then be used until UnInitialize
 * closes the writer. Each Log call filters by level and formats the line, then, under a lock, lets
 * RollingFile switch files by day or size before writing. All state is held in static fields, so
 * one configuration serves the whole process, and SetParameter's count and size limits take effect
 * at the next trim or size check.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace CommTools
{
    public static class LanrizoLogger
    {
        // Max log length of a line
        private const ulong _maxLogLength = 10240;

        /// <summary>
        /// The lowest level that is written. Log drops any call whose level compares lower, so it
        /// relies on LogLevel values being ordered by severity.
        /// </summary>
        private static LogLevel _logLevel = LogLevel.Debug;
        private static LogType _logType = LogType.LogFileSize;

        /// <summary>
        /// The number of log files RemoveLog keeps in the rolling modes, and the size in bytes at
        /// which the size modes switch files (1048576 bytes is 1 MiB).
        /// </summary>
        private static ulong _fileCount = 10;
        private static ulong _fileMaxSize = 1048576;

        /// <summary>
        /// The current file. After SetNewFilePath it usually has a timestamp suffix, so it can
        /// differ from the path given to Initialize.
        /// </summary>
        private static string _filePath = "";

        private static bool _isInitialized = false;

        private static bool _recordMethodName = true;

        private static string _logFolder = null;
        private static string _fileNameWithoutExtension = null;
        private static string _fileExtension = null;

        private static StreamWriter _fileWriterObject = null;
        private static Object _locker = new Object();

        /// <summary>
        /// Every known log file with the same base name and extension, both those found at startup
        /// and those created since; RemoveLog deletes from this list by creation time.
        /// </summary>
        private static ArrayList _logFileList = null;

        /// <summary>
        /// The time of the last write. The daily modes compare its date with today's to decide
        /// whether to open a new file.
        /// </summary>
        private static DateTime _lastLogDate = DateTime.Now;

        public static string LastErrorMessage = "";

        public static string FilePath { get { return string.IsNullOrEmpty(_filePath) ? String.Empty : _filePath; } }

        /// <summary>
        /// Calling this again first shuts down the current file, so it also serves to reconfigure
        /// the logger. The steps run in order: check and split the path, store the settings, return
        /// early for Off, create the folder and collect matching files, mark the logger
        /// initialized, open the first file, then trim. _isInitialized is set before SetNewFilePath
        /// because that method refuses to run otherwise. With appendDateTime true, "logs\app.log"
        /// opens "logs\app_yyyy_MM_dd_HH_mm_ss_fff.log" with the current time filled in.
        /// </summary>
        public static LogReturnCode Initialize(string filePath, LogLevel logLevel = LogLevel.Debug, LogType logType = LogType.LogFileSize,
            bool appendDateTime = true, bool recordMethodName = true)
        {
            LastErrorMessage = "";

            if (_isInitialized)
            {
                LogReturnCode retCode = UnInitialize();
                if (retCode != LogReturnCode.Success)
                {
                    LastErrorMessage = "";
                    return retCode;
                }
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                LastErrorMessage = "Please specify log file path.";
                return LogReturnCode.ParameterError;
            }
            _fileWriterObject = null;
            _filePath = Path.GetFullPath(filePath);

            _logLevel = logLevel;
            _logType = logType;
            _recordMethodName = recordMethodName;
            try
            {
                _logFolder = Path.GetDirectoryName(_filePath);
                _fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_filePath);
                _fileExtension = Path.GetExtension(_filePath);
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message + "\r\nFailed getting file path.";
                return LogReturnCode.ParameterError;
            }
            // Path.GetDirectoryName returns null for a root path such as "C:\", so that input ends
            // here with UnknownError.
            if (_logFolder == null || _fileNameWithoutExtension == null || _fileExtension == null)
            {
                return LogReturnCode.UnknownError;
            }

            // With logging off, no folder is created and no file is opened; Log then returns
            // NotInitialized because _isInitialized stays false.
            if (_logLevel == LogLevel.Off)
            {
                return LogReturnCode.Success;
            }

            _logFileList = new ArrayList();

            try
            {
                if (false == Directory.Exists(_logFolder))
                {
                    Directory.CreateDirectory(_logFolder);
                }
                // The pattern is base name, *, extension: for "app.log" it matches "app*.log",
                // which picks up the timestamped files of earlier runs.
                IEnumerable<string> dirList = Directory.EnumerateFiles(_logFolder,
                    _fileNameWithoutExtension + "*" + _fileExtension);

                foreach (string dir in dirList)
                {
                    _logFileList.Add(dir);
                }
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message + "\r\nFailed creating folder or enumerable files.";
                return LogReturnCode.IOError;
            }

            _isInitialized = true;

            {
                LogReturnCode tmpRet = SetNewFilePath(appendDateTime);
                if (tmpRet != LogReturnCode.Success)
                {
                    LastErrorMessage += "\r\nFailed setting new path.";
                    return tmpRet;
                }
            }

            // The trim runs once here with whatever limits SetParameter set before, and its result
            // is not checked.
            RemoveLog();

            return LogReturnCode.Success;
        }

        /// <summary>
        /// If flushing or closing throws, IOError is returned and the logger stays marked as
        /// initialized.
        /// </summary>
        public static LogReturnCode UnInitialize()
        {
            LastErrorMessage = "";

            if (_isInitialized == false)
            {
                return LogReturnCode.Success;
            }

            try
            {
                if (_fileWriterObject != null)
                {
                    _fileWriterObject.Flush();
                    _fileWriterObject.Close();
                    _fileWriterObject = null;
                }
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                return LogReturnCode.IOError;
            }

            _isInitialized = false;

            return LogReturnCode.Success;
        }

        /// <summary>
        /// The values are stored without checks and are read at the next RemoveLog or size
        /// comparison. Calling this before Initialize makes the startup trim use them.
        /// </summary>
        public static LogReturnCode SetParameter(ulong fileCount, ulong fileMaxSize)
        {
            LastErrorMessage = "";

            _fileCount = fileCount;
            _fileMaxSize = fileMaxSize;

            return LogReturnCode.Success;
        }

        public static LogReturnCode Log(LogLevel logLevel, string functionName, string message)
        {
            LastErrorMessage = "";

            if (_isInitialized == false)
            {
                return LogReturnCode.NotInitialized;
            }

            if (_fileWriterObject == null)
            {
                return LogReturnCode.FileNotExist;
            }

            if (_logLevel == LogLevel.Off || logLevel < _logLevel)
            {
                return LogReturnCode.Success;
            }

            // Check message
            if (message == null)
            {
                message = string.Empty;
            }

            // The line holds the time, the thread id as four hex digits, the level and an optional
            // method name, separated by tabs. Thread 10 at Info gives
            // "...\t[000A]\t<Info>\t[Type.Method()]\tmessage".
            string logMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff\t[") +
                Thread.CurrentThread.ManagedThreadId.ToString("X4") + "]\t<" +
                logLevel.ToString() + ">\t";

            if (!string.IsNullOrEmpty(functionName))
            {
                logMessage += "[" + functionName + "]\t" + message;
            }
            else
            {
                logMessage += message;
            }

            // The limit counts the whole formatted line, prefix included, so the message itself
            // gets fewer than 10240 characters.
            if (logMessage.Length > (int)_maxLogLength)
            {
                logMessage = logMessage.Substring(0, (int)_maxLogLength);
            }

            // Rotation, the write and the date update are locked together, so no thread writes to a
            // writer that another thread is closing.
            lock (_locker)
            {
                LogReturnCode retCode = RollingFile();
                if (retCode != LogReturnCode.Success)
                {
                    return retCode;
                }

                _fileWriterObject.WriteLine(logMessage);
                _lastLogDate = DateTime.Now;
            }
            return LogReturnCode.Success;
        }

        /// <summary>
        /// Finds the caller by walking the stack from the top and taking the first frame whose
        /// declaring type's short name is not LanrizoLogger, which skips LogInfo and this overload.
        /// A call from DirectoryMD5.Check is tagged "DirectoryMD5.Check()". If every frame belongs
        /// to the logger, "UnknownMethod" is kept, and with method names off no tag is written.
        /// </summary>
        public static LogReturnCode Log(LogLevel logLevel, string message)
        {
            if (_isInitialized == false)
            {
                return LogReturnCode.NotInitialized;
            }

            string functionName = null;

            if (_recordMethodName == true)
            {
                functionName = "UnknownMethod";

                // Check method name
                StackTrace sTrace = new StackTrace(false);
                StackFrame sFrame = null;

                for (int i = 0; i < sTrace.FrameCount; i++)
                {
                    sFrame = sTrace.GetFrame(i);
                    if (0 != sFrame.GetMethod().DeclaringType.Name.CompareTo(typeof(LanrizoLogger).Name))
                    {
                        break;
                    }
                    sFrame = null;
                }

                if (sFrame != null)
                {
                    functionName = sFrame.GetMethod().DeclaringType.Name + "." +
                        sFrame.GetMethod().Name + "()";
                }
            }
            return Log(logLevel, functionName, message);
        }

        public static LogReturnCode LogTrace(string message)
        {
            return Log(LogLevel.Trace, message);
        }

        public static LogReturnCode LogInfo(string message)
        {
            return Log(LogLevel.Info, message);
        }

        public static LogReturnCode LogWarn(string message)
        {
            return Log(LogLevel.Warn, message);
        }

        public static LogReturnCode LogError(string message)
        {
            return Log(LogLevel.Error, message);
        }

        public static LogReturnCode LogFatal(string message)
        {
            return Log(LogLevel.Fatal, message);
        }

        public static LogLevel GetLogLevel()
        {
            return _logLevel;
        }

        /// <summary>
        /// Each pass scans the whole list for the entry with the oldest UTC creation time, deletes
        /// it and drops it from the list, until no more than _fileCount remain. With 12 files and a
        /// limit of 10, the two oldest are removed. The first file that can't be read or deleted
        /// stops the trim with IOError.
        /// </summary>
        private static LogReturnCode RemoveLog()
        {
            LastErrorMessage = "";

            if (!_isInitialized)
            {
                return LogReturnCode.NotInitialized;
            }

            while (_logFileList.Count > (int)_fileCount)
            {
                string firstLog = null;

                foreach (string logName in _logFileList)
                {
                    try
                    {
                        if (firstLog == null || File.GetCreationTimeUtc(logName) < File.GetCreationTimeUtc(firstLog))
                        {
                            firstLog = logName;
                        }
                    }
                    catch (Exception e)
                    {
                        LastErrorMessage = e.Message;
                        return LogReturnCode.IOError;
                    }
                }
                if (firstLog != null)
                {
                    try
                    {
                        File.Delete(firstLog);
                    }
                    catch (Exception e)
                    {
                        LastErrorMessage = e.Message;
                        return LogReturnCode.IOError;
                    }
                    _logFileList.Remove(firstLog);
                }
            }

            return LogReturnCode.Success;
        }

        /// <summary>
        /// The plain modes keep a single file: on a new day, or once the file reaches _fileMaxSize
        /// bytes, they open a new timestamped file and delete the previous one. The rolling modes
        /// open a new file under the same condition but keep the old one, then call RemoveLog to
        /// hold the file count at _fileCount. With the default limit, a file of 1048576 bytes or
        /// more is switched before the next line is written.
        /// </summary>
        private static LogReturnCode RollingFile()
        {
            LastErrorMessage = "";

            if (!_isInitialized)
            {
                return LogReturnCode.NotInitialized;
            }
            if (_fileWriterObject == null)
            {
                return LogReturnCode.FileNotExist;
            }

            try
            {
                // Read inside the try, so a missing current file returns IOError.
                long length = new FileInfo(_filePath).Length;

                switch (_logType)
                {
                    case LogType.LogDaily:
                        if (_lastLogDate.Date != DateTime.Now.Date)
                        {
                            string fileToDelete = _filePath;

                            // SetNewFilePath is called with its default, so files created after a
                            // switch are always timestamped, even when Initialize did not append a
                            // date.
                            LogReturnCode resetRet = SetNewFilePath();
                            if (resetRet != LogReturnCode.Success)
                            {
                                return resetRet;
                            }

                            _logFileList.Remove(fileToDelete);

                            try
                            {
                                File.Delete(fileToDelete);
                            }
                            catch (Exception e)
                            {
                                LastErrorMessage = e.Message;
                                return LogReturnCode.IOError;
                            }
                        }
                        break;
                    case LogType.LogFileSize:
                        if (length >= (long)_fileMaxSize)
                        {
                            string fileToDelete = _filePath;

                            LogReturnCode resetRet = SetNewFilePath();
                            if (resetRet != LogReturnCode.Success)
                            {
                                return resetRet;
                            }

                            _logFileList.Remove(fileToDelete);

                            try
                            {
                                File.Delete(fileToDelete);
                            }
                            catch (Exception e)
                            {
                                LastErrorMessage = e.Message;
                                return LogReturnCode.IOError;
                            }
                        }
                        break;
                    case LogType.LogDailyRolling:
                        if (_lastLogDate.Date != DateTime.Now.Date)
                        {
                            LogReturnCode tmpRet = SetNewFilePath();
                            if (tmpRet != LogReturnCode.Success)
                            {
                                return tmpRet;
                            }
                            tmpRet = RemoveLog();
                            if (tmpRet != LogReturnCode.Success)
                            {
                                return tmpRet;
                            }
                        }
                        break;
                    case LogType.LogFileSizeRolling:
                        if (length >= (long)_fileMaxSize)
                        {
                            LogReturnCode tmpRet = SetNewFilePath();
                            if (tmpRet != LogReturnCode.Success)
                            {
                                return tmpRet;
                            }
                            tmpRet = RemoveLog();
                            if (tmpRet != LogReturnCode.Success)
                            {
                                return tmpRet;
                            }
                        }
                        break;
                    default: return LogReturnCode.UnknownError;
                }
            }
            catch
            {
                return LogReturnCode.IOError;
            }

            return LogReturnCode.Success;
        }

        /// <summary>
        /// Closes the current writer, ignoring errors, then opens the new path for appending with
        /// AutoFlush on. Each line therefore reaches the file as soon as Log writes it, and
        /// FileInfo.Length in RollingFile sees it. A path is added to _logFileList only if it is
        /// not already there, so reopening an existing file does not list it twice.
        /// </summary>
        private static LogReturnCode SetNewFilePath(bool appendDateTime = true)
        {
            LastErrorMessage = "";

            if (!_isInitialized)
            {
                return LogReturnCode.NotInitialized;
            }
            if (_fileWriterObject != null)
            {
                try
                {
                    _fileWriterObject.Close();
                }
                catch
                {
                }
            }

            try
            {
                if (appendDateTime)
                {
                    _filePath = Path.Combine(_logFolder, _fileNameWithoutExtension + "_"
                        + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + _fileExtension);
                }
                else
                {
                    _filePath = Path.Combine(_logFolder, _fileNameWithoutExtension + _fileExtension);
                }
                _fileWriterObject = new StreamWriter(_filePath, true);
                _fileWriterObject.AutoFlush = true;
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                return LogReturnCode.IOError;
            }

            if (!_logFileList.Contains(_filePath))
            {
                _logFileList.Add(_filePath);
            }
            return LogReturnCode.Success;
        }
    }
}
