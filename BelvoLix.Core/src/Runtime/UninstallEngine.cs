/*
 * Removes what an InstallLog records: its files, then its folders deepest first when empty, and
 * the Add/Remove Programs entry. With selfDelete it also removes the uninstaller, its icon, the log
 * and the install folder when empty. A file that cannot be deleted is scheduled for removal at
 * restart on Windows, or else reported as left over.
 */
using System.Runtime.InteropServices;

namespace BelvoLix.Core.Runtime;

public sealed class UninstallResult
{
    public List<string> Leftovers { get; } = [];
    public bool NeedsRestart { get; set; }
}

public sealed class UninstallEngine
{
    public IProgress<InstallProgress>? Progress { get; set; }

    public UninstallResult Run(InstallLog log, string installDir, bool selfDelete)
    {
        var result = new UninstallResult();
        for (int i = 0; i < log.Files.Count; i++)
        {
            Progress?.Report(new InstallProgress("status.removing", log.Files[i], (double)i / log.Files.Count));
            Delete(log.Files[i], result);
        }
        foreach (var dir in log.Dirs.OrderByDescending(d => d.Length))
            DeleteDirIfEmpty(dir);
        UninstallRegistry.Delete(log.AppId, log.PerMachine);

        if (selfDelete)
        {
            Delete(Path.Combine(installDir, "unins000.exe"), result);
            Delete(Path.Combine(installDir, "unins000.ico"), result);
            Delete(InstallLog.PathIn(installDir), result);
            DeleteDirIfEmpty(installDir);
        }
        Progress?.Report(new InstallProgress("status.done", null, 1));
        return result;
    }

    private static void Delete(string path, UninstallResult result)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (OperatingSystem.IsWindows() && MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                result.NeedsRestart = true;
            else
                result.Leftovers.Add(path);
        }
    }

    private static void DeleteDirIfEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);
}
