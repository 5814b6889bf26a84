/*
 * What a setup.exe carries about itself: the compiled project with resolved names, the license
 * text and one ManifestFile per ZIP entry. Every member is settable so that it round-trips through
 * Payload as JSON.
 */
namespace BelvoLix.Core.Model;

public sealed class SetupManifest
{
    public string CompilerVersion { get; set; } = "";
    public DateTime CompiledAtUtc { get; set; }
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppPublisher { get; set; } = "";
    public string AppUrl { get; set; } = "";
    public string AppId { get; set; } = "";
    public string MainExe { get; set; } = "";
    public string DefaultDir { get; set; } = "";
    public string GroupName { get; set; } = "";
    public bool AllowChangeDir { get; set; }
    public bool UninstallShortcut { get; set; }
    public bool CloseRunningApps { get; set; }
    public PrivilegesMode Privileges { get; set; }
    public string Language { get; set; } = "";
    public long TotalSize { get; set; }
    public string LicenseText { get; set; } = "";
    public bool LicenseIsRtf { get; set; }
    public bool HasIcon { get; set; }
    public List<ComponentEntry> Components { get; set; } = [];
    public List<ManifestFile> Files { get; set; } = [];
    public List<ShortcutEntry> Shortcuts { get; set; } = [];
    public List<RunEntry> Run { get; set; } = [];
}

/// <summary>One payload file: its ZIP entry name and where it goes ({app}\...).</summary>
public sealed class ManifestFile
{
    public string Entry { get; set; } = "";
    public string Dest { get; set; } = "";
    public long Size { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public bool OnlyIfNotExists { get; set; }
    public bool NeverUninstall { get; set; }
    public string Component { get; set; } = "";
}
