using System;
using System.Diagnostics;

namespace CommTools
{
    /// <summary>
    /// The Windows versions GetWindowsOS tells apart; any other gives Unknown.
    /// </summary>
    public enum WindowsOS
    {
        Unknown,
        Windows95,
        Windows98,
        Windows98SE,
        WindowsME,
        WindowsNT3,
        WindowsNT4,
        Windows2000,
        WindowsXP,
        WindowsVista,
        Windows7,
        Windows8,
        Windows81,
    }

    /// <summary>
    /// Called with the process right after it has started.
    /// </summary>
    public delegate void ProcessCallback(Process process);
}
