/*
 * A setup project as the author writes it: the application's identity, where it installs, and
 * the lists of files, components, shortcuts and programs to run. A project file is this object as
 * JSON, read and written with the shared Json options, which the manifest uses too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoLix.Core.Model;

public sealed class SetupProject
{
    /// <summary>Options for project files, the manifest and the list of post-install runs.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppPublisher { get; set; } = "";
    public string AppUrl { get; set; } = "";
    public string AppId { get; set; } = "";
    public string MainExe { get; set; } = "";
    public string DefaultDir { get; set; } = "";
    public string GroupName { get; set; } = "";
    public string Language { get; set; } = "";
    public string IconFile { get; set; } = "";
    public string LicenseFile { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string OutputBaseFilename { get; set; } = "";
    public bool AllowChangeDir { get; set; }
    public bool UninstallShortcut { get; set; }
    public bool CloseRunningApps { get; set; }
    public PrivilegesMode Privileges { get; set; }
    public PackCompression Compression { get; set; }
    public RuntimeMode Runtime { get; set; }
    public List<FileEntry> Files { get; set; } = [];
    public List<ComponentEntry> Components { get; set; } = [];
    public List<ShortcutEntry> Shortcuts { get; set; } = [];
    public List<RunEntry> Run { get; set; } = [];
}

/// <summary>A source (file, folder or wildcard) and the folder it installs into.</summary>
public sealed class FileEntry
{
    public string Source { get; set; } = "";
    public string DestDir { get; set; } = "";
    public string? Excludes { get; set; }
    public bool Recursive { get; set; }
    public bool OnlyIfNotExists { get; set; }
    public bool NeverUninstall { get; set; }
    public string? Component { get; set; }
}

public sealed class ComponentEntry
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Checked { get; set; }
    public bool Fixed { get; set; }
}

public sealed class ShortcutEntry
{
    public string Name { get; set; } = "";
    public string Target { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string IconFile { get; set; } = "";
    public bool StartMenu { get; set; }
    public DesktopMode Desktop { get; set; }
    public string? Component { get; set; }
}

public sealed class RunEntry
{
    public RunWhen When { get; set; }
    public string File { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Hidden { get; set; }
    public bool Wait { get; set; }
    public string? Component { get; set; }
}
