using System;

namespace OneDrivePathChecker
{
    /// <summary>Journal : une ligne sur la console par message, avec son niveau ("INFO", "WARN", "SUCCESS").</summary>
    internal static class Log
    {
        public static void Write(string message, string level) => Console.WriteLine("[" + level + "] " + message);
    }
}
