/*
 * The install side of the runtime: the request the wizard fills, the progress it shows, the result
 * it gets back, and InstallEngine, which writes a package's files, uninstaller, shortcuts, registry
 * entry and runs, asking OnError what to do with each write that fails.
 */
using System.Diagnostics;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;

namespace BelvoLix.Core.Runtime;

/// <summary>Progresso reportado durante a instalação.</summary>
public sealed record InstallProgress(string Status, string? Detail, double Fraction);

/// <summary>Instalação abortada pelo usuário (interrupção do download ou cancelamento).</summary>
public sealed class InstallAbortedException : Exception
{
    public InstallAbortedException(string message) : base(message) { }
}

/// <summary>Entradas da instalação (definidas pelo assistente).</summary>
public sealed class InstallRequest
{
    public required string SetupExePath { get; init; }
    public required Packaging.Payload.Info Payload { get; init; }
    public required SetupManifest Manifest { get; init; }
    public required string InstallDir { get; init; }
    public bool PerMachine { get; init; }
    /// <summary>Null = todos os componentes; caso contrário, ids escolhidos.</summary>
    public ISet<string>? Components { get; init; }
    /// <summary>Índices de [Icons] escolhidos na área de trabalho.</summary>
    public ISet<int> DesktopShortcuts { get; init; } = new HashSet<int>();
    /// <summary>Se verdadeiro, grava o desinstalador na pasta de instalação e o registra.</summary>
    public bool WriteUninstaller { get; init; } = true;
    /// <summary>Se verdadeiro, grava as entradas da instalação no Registro.</summary>
    public bool WriteRegistry { get; init; } = true;
    public string Language { get; init; } = "en";
    public string UninstallShortcutName { get; init; } = "";
}

public sealed class InstallResult
{
    public string InstallDir { get; init; } = "";
    public List<ResolvedRun> PostInstall { get; } = [];
    public long BytesWritten { get; set; }
    public int FilesWritten { get; set; }
}

/// <summary>Resposta a um erro de gravação: repetir, pular o item ou anular a instalação.</summary>
public enum ErrorAction { Retry, Ignore, Abort }

/// <summary>Programa a executar, com caminho e argumentos já expandidos.</summary>
public sealed class ResolvedRun
{
    public string File { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Hidden { get; set; }
    public bool Wait { get; set; }
}

/// <summary>
/// Installs a package: files of the selected components, the uninstaller, shortcuts, the
/// Add/Remove Programs entry and the Install runs, recording what it wrote in the InstallLog.
/// </summary>
public sealed class InstallEngine
{
    public IProgress<InstallProgress>? Progress { get; set; }
    /// <summary>Null = a failed write throws.</summary>
    public Func<string, Exception, ErrorAction>? OnError { get; set; }

    /// <summary>
    /// True when the component list (',' or ';' separated) is empty or names a selected one, any
    /// case. Null selected = all components.
    /// </summary>
    public static bool IsSelected(string? component, IEnumerable<string>? selected) =>
        selected is null || string.IsNullOrWhiteSpace(component)
        || component.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(c => selected.Contains(c, StringComparer.OrdinalIgnoreCase));

    public InstallResult Run(InstallRequest request, CancellationToken ct = default)
    {
        var m = request.Manifest;
        Report("status.preparing", null, 0);
        var r = new ConstantResolver(request.InstallDir, request.PerMachine, m.GroupName,
            Path.GetDirectoryName(request.SetupExePath));
        r.Set("language", request.Language);
        // The manifest's paths use '\'; elsewhere than Windows they become real separators.
        string Full(string s) => r.ExpandPath(s).Replace('\\', Path.DirectorySeparatorChar);
        string app = Full("{app}");
        Directory.CreateDirectory(app);

        // Written before any file, so an interrupted attempt leaves the folder marked as ours; a
        // reinstall keeps the earlier files listed.
        var log = InstallLog.TryLoad(app) ?? new InstallLog();
        log.AppId = m.AppId;
        log.AppName = m.AppName;
        log.Language = request.Language;
        log.PerMachine = request.PerMachine;
        log.Save(app);

        var result = new InstallResult { InstallDir = request.InstallDir };
        try
        {
            using var zip = Payload.OpenZip(request.SetupExePath, request.Payload);
            Stream Open(string entry) =>
                zip.GetEntry(entry)?.Open() ?? throw new InvalidDataException("Entrada ausente no pacote: " + entry);

            var files = m.Files.Where(f => IsSelected(f.Component, request.Components)).ToList();
            long total = files.Sum(f => f.Size), done = 0;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                string dest = Full(f.Dest);
                Report("status.files", dest, total == 0 ? 1 : (double)done / total);
                if (!(f.OnlyIfNotExists && File.Exists(dest)) && Attempt(dest, () =>
                    {
                        CreateDir(Path.GetDirectoryName(dest)!, log);
                        using (var src = Open(f.Entry))
                        using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                            Copy(src, dst, ct);
                        File.SetLastWriteTimeUtc(dest, f.ModifiedUtc);
                    }))
                {
                    result.BytesWritten += f.Size;
                    result.FilesWritten++;
                    if (!f.NeverUninstall) log.AddFile(dest);
                }
                done += f.Size;
            }

            string uninstaller = Path.Combine(app, "unins000.exe");
            string? icon = null;
            if (request.WriteUninstaller)
            {
                Report("status.uninstaller", uninstaller, 1);
                Attempt(uninstaller, () => Payload.ExtractStub(request.SetupExePath, request.Payload, uninstaller));
                var ico = Path.Combine(app, "unins000.ico");
                if (m.HasIcon && Attempt(ico, () =>
                    {
                        using var src = Open("icon.ico");
                        using var dst = File.Create(ico);
                        src.CopyTo(dst);
                    }))
                    icon = ico;
            }

            Report("status.shortcuts", null, 1);
            string group = Full("{group}");
            void Shortcut(string folder, string name, string target, string args, string iconFile)
            {
                string lnk = Path.Combine(folder, ConstantResolver.SanitizeName(name) + ".lnk");
                if (Attempt(lnk, () => { CreateDir(folder, log); WriteShortcut(lnk, target, args, iconFile); }))
                    log.AddFile(lnk);
            }
            for (int i = 0; i < m.Shortcuts.Count; i++)
            {
                var s = m.Shortcuts[i];
                if (!IsSelected(s.Component, request.Components)) continue;
                string name = LocalText.Pick(s.Name, request.Language);
                string target = Full(s.Target), args = r.Expand(s.Arguments);
                string iconFile = s.IconFile.Length > 0 ? Full(s.IconFile) : "";
                if (s.StartMenu) Shortcut(group, name, target, args, iconFile);
                if (s.Desktop == DesktopMode.Always || (s.Desktop == DesktopMode.IfSelected && request.DesktopShortcuts.Contains(i)))
                    Shortcut(Full("{autodesktop}"), name, target, args, iconFile);
            }
            if (m.UninstallShortcut && request.WriteUninstaller)
                Shortcut(group, request.UninstallShortcutName, uninstaller, "/UNINSTALL", icon ?? "");

            if (request.WriteRegistry)
            {
                Report("status.registry", null, 1);
                Attempt(UninstallRegistry.KeyName(m.AppId), () =>
                    UninstallRegistry.Write(m, request.InstallDir, request.PerMachine, result.BytesWritten, icon ?? uninstaller));
            }

            foreach (var e in m.Run.Where(e => IsSelected(e.Component, request.Components)))
            {
                var run = new ResolvedRun
                {
                    File = Full(e.File),
                    Arguments = r.Expand(e.Arguments),
                    Description = LocalText.Pick(e.Description, request.Language),
                    Hidden = e.Hidden,
                    Wait = e.Wait,
                };
                if (e.When == RunWhen.PostInstall) { result.PostInstall.Add(run); continue; }
                Report("status.running", run.File, 1);
                Attempt(run.File, () => Execute(run));
            }
        }
        finally
        {
            log.Save(app);
        }
        Report("status.done", null, 1);
        return result;
    }

    /// <summary>Starts the program through the shell, in its own folder; waits when Wait.</summary>
    public static void Execute(ResolvedRun run)
    {
        var psi = new ProcessStartInfo(run.File, run.Arguments)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(run.File) ?? "",
            WindowStyle = run.Hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
        };
        using var p = Process.Start(psi);
        if (run.Wait) p?.WaitForExit();
    }

    private void Report(string status, string? detail, double fraction) =>
        Progress?.Report(new InstallProgress(status, detail, fraction));

    /// <summary>Runs a write through OnError: true when done, false when ignored.</summary>
    private bool Attempt(string path, Action write)
    {
        while (true)
        {
            try { write(); return true; }
            catch (Exception ex) when (OnError is not null && ex is not OperationCanceledException)
            {
                switch (OnError(path, ex))
                {
                    case ErrorAction.Retry: continue;
                    case ErrorAction.Ignore: return false;
                    default: throw new InstallAbortedException("Instalação anulada: " + path + " (" + ex.Message + ")");
                }
            }
        }
    }

    private static void Copy(Stream src, Stream dst, CancellationToken ct)
    {
        var buf = new byte[81920];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            dst.Write(buf, 0, n);
        }
    }

    /// <summary>Creates the folder and its missing parents, recording each one created.</summary>
    private static void CreateDir(string dir, InstallLog log)
    {
        if (Directory.Exists(dir)) return;
        if (Path.GetDirectoryName(dir) is { } parent) CreateDir(parent, log);
        Directory.CreateDirectory(dir);
        log.AddDir(dir);
    }

    /// <summary>A .lnk written through the Windows shell (WScript.Shell).</summary>
    private static void WriteShortcut(string lnk, string target, string args, string icon)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("WScript.Shell indisponível.");
        dynamic shell = Activator.CreateInstance(type)!;
        var sc = shell.CreateShortcut(lnk);
        sc.TargetPath = target;
        sc.Arguments = args;
        sc.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
        if (icon.Length > 0) sc.IconLocation = icon;
        sc.Save();
    }
}
