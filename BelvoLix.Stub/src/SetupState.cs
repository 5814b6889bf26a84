/*
 * The choices of one setup run, shared by SetupFlow, the wizard and the silent install: the
 * package, the install folder, the selected components and desktop shortcuts. ToRequest turns them
 * into InstallEngine's request.
 */
using System.Windows.Media.Imaging;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;
using BelvoLix.Core.Runtime;

namespace BelvoLix.Stub;

public sealed class SetupState
{
    public required string ExePath { get; init; }
    public required Payload.Info Info { get; init; }
    public required SetupManifest Manifest { get; init; }
    public required CommandLine Cmd { get; init; }
    public bool PerMachine { get; init; }
    public UninstallRegistry.Existing? Existing { get; init; }
    public string InstallDir { get; set; } = "";
    /// <summary>Selected component names, any case.</summary>
    public HashSet<string> Components { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Indexes of the manifest shortcuts ticked for the desktop.</summary>
    public HashSet<int> Desktop { get; } = [];
    public BitmapSource? Icon { get; set; }

    /// <summary>The optional desktop shortcuts whose component is selected.</summary>
    public IEnumerable<(int index, ShortcutEntry d)> OptionalDesktop() =>
        Manifest.Shortcuts.Select((d, i) => (i, d))
            .Where(x => x.d.Desktop == DesktopMode.IfSelected && InstallEngine.IsSelected(x.d.Component, Components));

    /// <summary>Bytes of the files the selected components install.</summary>
    public long RequiredBytes =>
        Manifest.Files.Where(f => InstallEngine.IsSelected(f.Component, Components)).Sum(f => f.Size);

    public InstallRequest ToRequest() => new()
    {
        SetupExePath = ExePath,
        Payload = Info,
        Manifest = Manifest,
        InstallDir = InstallDir,
        PerMachine = PerMachine,
        Components = Components,
        DesktopShortcuts = Desktop,
        Language = Strings.Lang,
        UninstallShortcutName = Strings.T("UninstShortcut", Manifest.AppName),
    };
}
