/*
 * Appends timestamped lines to desktop.log under the local application data folder, serializing
 * writers with a lock and swallowing any failure to write.
 */
using System;
using System.IO;

namespace BELROZA.POS.Desktop;

internal static class AppLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SOLVOLIA",
        "logs",
        "desktop.log"
    );

    internal static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Each line reads local time to the millisecond, a pipe, then the message;
                // WriteException adds the exception's text after a second pipe.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The log never fails its caller, which is often already handling an error.
        }
    }

    internal static void WriteException(string message, Exception error) => Write($"{message} | {error}");
}
