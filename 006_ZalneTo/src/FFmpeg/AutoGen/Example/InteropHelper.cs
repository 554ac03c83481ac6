/*
 * Makes a directory visible to native library loading for this process: on Windows it calls
 * kernel32's SetDllDirectory, on Unix and macOS it extends the LD_LIBRARY_PATH environment
 * variable, and on any other platform it does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen.Example
{
    public class InteropHelper
    {
        public const string LD_LIBRARY_PATH = "LD_LIBRARY_PATH";

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static void RegisterLibrariesSearchPath(string path)
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                    SetDllDirectory(path);
                    break;
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    string currentValue = Environment.GetEnvironmentVariable(LD_LIBRARY_PATH);
                    // An unset or blank variable is set to the path; otherwise the path is
                    // appended, unless it is already contained as a substring.
                    if (string.IsNullOrWhiteSpace(currentValue) || currentValue.Contains(path) == false)
                    {
                        // Entries are joined with Path.PathSeparator, which is ':' on Unix, so an
                        // existing "/usr/lib" plus a new "/opt/ff" becomes "/usr/lib:/opt/ff".
                        string newValue = string.IsNullOrWhiteSpace(currentValue) ? path : currentValue + System.IO.Path.PathSeparator + path;
                        // SetEnvironmentVariable changes only this process's environment.
                        Environment.SetEnvironmentVariable(LD_LIBRARY_PATH, newValue);
                    }
                    break;
            }
        }
    }
}
