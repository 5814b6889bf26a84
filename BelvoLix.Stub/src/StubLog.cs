/*
 * The setup program's log: timestamped lines appended to a file in the temp folder. Logging never
 * throws; a line that cannot be written is dropped.
 */
using System.IO;

namespace BelvoLix.Stub;

public static class StubLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "BelvoLix-setup.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {line}{Environment.NewLine}");
        }
        catch { }
    }
}
