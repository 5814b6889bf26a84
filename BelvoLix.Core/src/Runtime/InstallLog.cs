/*
 * The record an install leaves in its folder: which app it was, in which language and scope, and
 * every file and folder it created, so that the uninstaller knows what to remove. Stored as JSON
 * beside the uninstaller; a missing or unreadable log loads as null.
 */
using System.Text.Json;
using BelvoLix.Core.Model;

namespace BelvoLix.Core.Runtime;

public sealed class InstallLog
{
    public string AppId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Language { get; set; } = "";
    public bool PerMachine { get; set; }
    /// <summary>Full paths of the files written (shortcuts included).</summary>
    public List<string> Files { get; set; } = [];
    /// <summary>Full paths of the folders the install created.</summary>
    public List<string> Dirs { get; set; } = [];

    /// <summary>The log file inside the install folder.</summary>
    public static string PathIn(string installDir) => Path.Combine(installDir, "unins000.dat");

    public static InstallLog? TryLoad(string installDir)
    {
        try { return JsonSerializer.Deserialize<InstallLog>(File.ReadAllBytes(PathIn(installDir)), SetupProject.Json); }
        catch { return null; }
    }

    public void Save(string installDir) =>
        File.WriteAllBytes(PathIn(installDir), JsonSerializer.SerializeToUtf8Bytes(this, SetupProject.Json));

    public void AddFile(string path) => AddOnce(Files, path);
    public void AddDir(string path) => AddOnce(Dirs, path);

    private static void AddOnce(List<string> list, string path)
    {
        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
    }
}
