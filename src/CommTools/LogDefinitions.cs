namespace CommTools
{
    /// <summary>
    /// Log levels in rising order. LanrizoLogger drops a message whose level is below the one set
    /// by Initialize; Off writes nothing.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off,
    }

    /// <summary>
    /// When LanrizoLogger starts a new file: each day or at the size limit. The Rolling types keep
    /// the old files up to the file count; the others delete the old file.
    /// </summary>
    public enum LogType
    {
        LogDaily,
        LogFileSize,
        LogDailyRolling,
        LogFileSizeRolling,
    }

    public enum LogReturnCode
    {
        Success,
        NotInitialized,
        FileNotExist,
        ParameterError,
        IOError,
        UnknownError,
    }
}
