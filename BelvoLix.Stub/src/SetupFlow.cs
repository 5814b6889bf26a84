/*
 * Runs the whole setup: it reads the install data appended to the running executable, falls back
 * to uninstall or an error when there is none, then settles the language and the install scope.
 * For a per-machine install without admin rights it re-runs itself elevated and waits for that
 * copy to finish. Otherwise it builds a SetupState with the initial directory, components and
 * desktop choices, and hands it to the wizard window or to the silent path. Exit codes are 0 for
 * success, 1 for missing or corrupt data, a bad directory or refused elevation, 2 when the
 * language chooser is cancelled, and 3 for a failed silent install.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Text.Json;

using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;
using BelvoLix.Core.Runtime;
namespace BelvoLix.Stub;

public static class SetupFlow
{
    public static int Run(CommandLine cmd)
    {
        //--- Carga do payload

        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Caminho do executável desconhecido.");
        Payload.Info? info = null;
        // When reading fails with an IOException, info stays null and the run goes down the
        // no-payload branch below.
        try { info = Payload.TryRead(exe); } catch (IOException) { } // EXE travado (modo elevado re-executa)

        if (info is null)
        {
            // Sem payload: desinstalador (opção de desinstalação ou EXE "unins*");
            // do contrário, um binário sem dados de instalação.
            if (cmd.Uninstall || Path.GetFileName(exe).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
            {
                return UninstallFlow.Run(cmd, exe);
            }
            // Strings must be set up before any message is shown, because there is no manifest
            // language to use yet.
            Strings.Use(cmd.Lang ?? "auto");
            Ui.Caption = "BelvoLix";
            Ui.Error(Strings.T("NoPayload"));
            return 1;
        }

        SetupManifest manifest;
        try { manifest = Payload.ReadManifest(exe, info); }
        catch (Exception ex) { Strings.Use(cmd.Lang ?? "auto"); Ui.Error(Strings.T("Corrupt", ex.Message)); return 1; }

        //--- Idioma

        var lang = cmd.Lang;
        // The chooser only appears on an interactive first run with no /LANG option and a manifest
        // language of "auto". The elevated copy never asks, because the parent passes its choice
        // on.
        if (lang is null && !cmd.AnySilent && !cmd.Elevated && string.Equals((manifest.Language ?? "auto").Trim(), "auto", StringComparison.OrdinalIgnoreCase))
        {
            lang = LanguageChooser.Ask(Strings.Resolve("auto"), LoadIconFrom(exe, info, manifest));
            if (lang is null) return 2;   // cancelled
        }
        // An explicit or chosen language comes first, then the manifest value, then automatic
        // detection.
        Strings.Use(lang ?? manifest.Language ?? "auto");
        Ui.Caption = Strings.T("Title", manifest.AppName);
        StubLog.Write($"Instalador {manifest.AppName} {manifest.AppVersion} (compilado {manifest.CompiledAtUtc:u}), idioma {Strings.Lang}");

        //--- Elevação / escopo

        bool perMachine = manifest.Privileges == PrivilegesMode.Yes;
        // O modo por máquina. Usuário sem ser admin deveria pedir elevação antes mesmo de validar
        // o diretório padrão de instalação em pasta protegida (ex.: ConstantResolver("",Files) joga
        // o padrão de PF somente quando esse resolver é por máquina).
        if (perMachine && !Elevation.IsElevated)
        {
            // If this copy was already started with /ELEVATED and still lacks admin rights, it
            // stops here rather than trying to elevate again.
            if (cmd.Elevated) { Ui.Error(Strings.T("NeedAdmin")); return 1; }
            // The elevated child writes its post-install programs to this temp JSON file through
            // /RESULT. The parent then starts them, so they run without elevation.
            var tmp = Path.Combine(Path.GetTempPath(), "jss-" + Guid.NewGuid().ToString("N")[..10] + ".json");
            // /LANG is forwarded only when the user didn't give one, so the child keeps the
            // language picked here.
            var forward = cmd.Lang is null ? new[] { "/LANG=" + Strings.Lang, "/ELEVATED", "/RESULT=" + tmp } : new[] { "/ELEVATED", "/RESULT=" + tmp };
            var code = Elevation.RunAndWait(exe, cmd.Build(forward), showUi: true);
            if (code is null) { Ui.Error(Strings.T("NeedAdmin")); return 1; }   // UAC cancelado
            try
            {
                if (File.Exists(tmp))
                {
                    var ran = JsonSerializer.Deserialize<List<ResolvedRun>>(File.ReadAllText(tmp), SetupProject.Json) ?? [];
                    // Each program is started without waiting, the same way LaunchPostInstall does
                    // in a non-elevated run.
                    foreach (var r in ran) { r.Wait = false; InstallEngine.Execute(r); }
                }
            }
            finally { try { File.Delete(tmp); } catch { } }
            // The child's exit code becomes this process's result, and the rest of the flow runs
            // only in the child.
            return code.Value;
        }

        var existing = UninstallRegistry.Find(manifest.AppId, perMachine);
        // uma instalação na outra chave é outro produto (as chaves são independentes)
        if (existing is not null && existing.PerMachine != perMachine) existing = null;
        // An existing install's directory takes priority, and a /DIR option overrides both that
        // and the manifest default.
        var defaultDir = existing?.InstallDir ?? new ConstantResolver("", perMachine, manifest.GroupName, Path.GetDirectoryName(exe)!).Expand(manifest.DefaultDir);
        if (!string.IsNullOrWhiteSpace(cmd.Dir)) defaultDir = cmd.Dir!;

        //--- Estado

        var state = new SetupState
        {
            ExePath = exe,
            Info = info,
            Manifest = manifest,
            Cmd = cmd,
            PerMachine = perMachine,
            Existing = existing,
            InstallDir = defaultDir
        };

        // componentes iniciais
        if (cmd.Components is not null)
        {
            // Names can be split by commas or semicolons. Empty entries are dropped, so "a,,b;"
            // yields a and b.
            foreach (var name in cmd.Components.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                state.Components.Add(name);
            // Fixed components are always added, even when the command line leaves them out.
            foreach (var c in manifest.Components.Where(c => c.Fixed)) state.Components.Add(c.Name);
        }
        else
        {
            // With no component list, the manifest defaults apply: every checked or fixed
            // component.
            foreach (var c in manifest.Components.Where(c => c.Checked || c.Fixed)) state.Components.Add(c.Name);
        }

        // Desktop shortcuts marked IfSelected start out selected unless the command line disables
        // desktop icons.
        if (!cmd.NoDesktop)
            foreach (var (i, d) in state.OptionalDesktop())
                if (d.Desktop == DesktopMode.IfSelected) state.Desktop.Add(i);

        state.Icon = LoadIcon(state);

        //--- Silencioso?

        if (cmd.AnySilent) return InstallSilently(state);

        var win = new WizardWindow(state);
        win.ShowDialog();
        return win.ExitCode;
    }

    //--- Instalação ---------------------------------------------------------------------------

    private static int InstallSilently(SetupState s)
    {
        var dir = s.InstallDir;
        // A silent run can't ask for another folder, so an empty or relative path ends the run
        // with exit code 1.
        if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathRooted(dir))
        {
            Ui.Error(Strings.T("DirInvalid", dir ?? ""));
            return 1;
        }
        s.InstallDir = Path.GetFullPath(dir);

        // Running programs are closed without a prompt here, since there is no one to answer it.
        if (s.Manifest.CloseRunningApps) CloseApps(s.InstallDir, ask: false);

        var engine = new InstallEngine { OnError = SilentRetry() };
        InstallResult? result = null;
        Exception? error = null;

        // A very silent run shows no window at all and runs the engine on this thread. A plain
        // silent run still shows a progress bar and does the work inside the window's Work
        // callback.
        if (s.Cmd.VerySilent)
        {
            // Sem nenhuma tela: progresso em log.
            engine.Progress = new LogProgress();
            try { result = engine.Run(s.ToRequest()); }
            catch (Exception ex) { error = ex; }
        }
        else
        {
            // Silencioso barra, não invisível.
            var pw = new ProgressWindow(Strings.T("Title", s.Manifest.AppName), Strings.T("InstSub", s.Manifest.AppName), s.Icon)
            {
                Work = progress =>
                {
                    engine.Progress = progress;
                    result = engine.Run(s.ToRequest());
                }
            };
            pw.ShowDialog();
            // The window records any exception thrown by Work, and that error is handled here the
            // same way as in the very silent branch.
            error = pw.Error;
        }

        if (error is not null)
        {
            StubLog.Write("falhou: " + error);
            Ui.Error(Strings.T("Failed", error.Message));
            return 3;
        }
        // Post-install programs start only when the command line asks for a launch.
        if (s.Cmd.Launch && result is not null) LaunchPostInstall(result.PostInstall, s.Cmd);
        return 0;
    }

    private static Func<string, Exception, ErrorAction> SilentRetry()
    {
        // The counter is kept per path and ignores case, and the returned lambda keeps it for the
        // whole engine run.
        var tries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return (path, ex) =>
        {
            StubLog.Write($"erro em {path}: {ex.Message}");
            tries[path] = tries.GetValueOrDefault(path) + 1;
            // A path that fails up to 10 times is retried after a one-second pause each time. The
            // 11th failure on the same path returns Ignore and the install moves on.
            if (tries[path] <= 10) { Thread.Sleep(1000); return ErrorAction.Retry; }
            return ErrorAction.Ignore;
        };
    }

    private const uint MB_YESNOCANCEL = 0x3;
    private const uint MB_ICONWARNING = 0x30;
    private const int IDCANCEL = 2;
    private const int IDYES = 6;
    private const int IDNO = 7;

    /// <summary>Fecha os programas do diretório (pergunta). true = pode seguir.</summary>
    public static bool CloseApps(string dir, bool ask)
    {
        var running = ProcessTools.FindInDir(dir);
        // With nothing running, no prompt is shown and the install can proceed.
        if (running.Count == 0) return true;
        StubLog.Write("em execução: " + string.Join(", ", running.Select(r => r.Path)));
        if (ask)
        {
            // The list shows each program's file name once, even when several processes share the
            // same name.
            var names = string.Join("\n", running.Select(r => "• " + Path.GetFileName(r.Path)).Distinct());
            var r = Ui.Box(Strings.T("AppsRunning", names), MB_YESNOCANCEL | MB_ICONWARNING, IDYES);
            if (r == IDCANCEL) return false;
            // Yes falls through to closing the programs, No continues without closing them, and
            // Cancel tells the caller to stop.
            if (r == IDNO) return true;      // sem fechar: os arquivos podem ficar travados
        }
        // A failure to close everything only shows a notice, and the install still goes ahead.
        if (!ProcessTools.CloseAll(running, 6000)) Ui.Info(Strings.T("AppsStill"));
        return true;
    }

    public static void LaunchPostInstall(IEnumerable<ResolvedRun> runs, CommandLine cmd)
    {
        var list = runs.ToList();
        if (list.Count == 0) return;
        // In an elevated child, the list is written to the result file instead, for the
        // non-elevated parent to run.
        if (cmd.ResultFile is not null)
        {
            File.WriteAllText(cmd.ResultFile, JsonSerializer.Serialize(list, SetupProject.Json));   // vai ser executado pelo processo pai, não elevado
            return;
        }
        // Wait is cleared so each program is started without blocking setup.
        foreach (var r in list) { r.Wait = false; InstallEngine.Execute(r); }
    }

    //--- Ícone --------------------------------------------------------------------------------

    private static BitmapSource? LoadIcon(SetupState s) => LoadIconFrom(s.ExePath, s.Info, s.Manifest);

    private static BitmapSource? LoadIconFrom(string exePath, Payload.Info info, SetupManifest manifest)
    {
        try
        {
            // Any failure while reading the packaged icon is swallowed, and the embedded default
            // icon is used instead.
            if (manifest.HasIcon)
            {
                using var zip = Payload.OpenZip(exePath, info);
                var entry = zip.GetEntry("icon.ico");
                if (entry is not null)
                {
                    using var src = entry.Open();
                    var ms = new MemoryStream();
                    src.CopyTo(ms);
                    // The stream is rewound after copying so the decoder reads from the start.
                    // OnLoad decodes everything at once, so the stream can be dropped afterwards.
                    ms.Position = 0;
                    var decoder = new IconBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    // Of the icon's frames, the widest one is used.
                    return decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
                }
            }
        }
        catch { }

        // ícone padrão embutido
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri("pack://application:,,,/Assets/belvolix.png");
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            // Freezing the image makes it read-only, so WPF can use it across threads.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private sealed class LogProgress : IProgress<InstallProgress>
    {
        private string _last = "";
        public void Report(InstallProgress p)
        {
            // Repeated consecutive "status.files" reports are skipped so the log doesn't get one
            // line per file. Other statuses are logged every time.
            if (p.Status == _last && p.Status == "status.files") return;
            _last = p.Status;
            StubLog.Write(Strings.T(p.Status, p.Detail!) + (p.Detail != null ? "  " + p.Detail : ""));
        }
    }
}
