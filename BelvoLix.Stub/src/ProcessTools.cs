/*
 * Finds the running programs whose executable lies inside a folder, and closes them: first by
 * asking their main window to close, then by killing those still running at the timeout.
 */
using System.Diagnostics;
using System.IO;

namespace BelvoLix.Stub;

public static class ProcessTools
{
    public sealed record Running(Process Process, string Path);

    /// <summary>Processes (not this one) whose exe lies inside dir.</summary>
    public static List<Running> FindInDir(string dir)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        var found = new List<Running>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.Id != Environment.ProcessId && p.MainModule?.FileName is { } exe
                    && exe.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(new Running(p, exe));
                    continue;
                }
            }
            catch { /* processes of other users or elevated ones cannot be read */ }
            p.Dispose();
        }
        return found;
    }

    /// <summary>True when every process has ended by the timeout (killing the rest).</summary>
    public static bool CloseAll(List<Running> running, int timeoutMs)
    {
        foreach (var r in running)
            try { r.Process.CloseMainWindow(); } catch { }
        long deadline = Environment.TickCount64 + timeoutMs;
        bool all = true;
        foreach (var r in running)
        {
            try
            {
                if (r.Process.WaitForExit((int)Math.Max(0, deadline - Environment.TickCount64))) continue;
                r.Process.Kill();
                all &= r.Process.WaitForExit(2000);
            }
            catch { all = false; }
        }
        return all;
    }
}
