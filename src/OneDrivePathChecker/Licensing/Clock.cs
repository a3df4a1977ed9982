/*
 * Gives the current UTC time as whole seconds since the Unix epoch.
 */
using System;

namespace OneDrivePathChecker.Licensing
{
    /// <summary>Horloge (secondes Unix UTC).</summary>
    internal static class Clock
    {
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
