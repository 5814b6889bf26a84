/*
 * The install and uninstall jobs on a package compiled from the sample project, and the engine's
 * error paths: OnError's Retry, Ignore and Abort, and cancellation.
 */
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;
using BelvoLix.Core.Runtime;

namespace BelvoLix.Tests;

public class RuntimeTests
{
    /// <summary>
    /// Builds a package from the sample project with extra rules. The single file is never
    /// uninstalled, config.ini is only written when it is absent, one run entry executes during the
    /// install and one is handed back as a post-install action. Only the CORE component is chosen,
    /// in upper case against the project's "core", and the registry is not touched.
    /// </summary>
    private static InstallRequest Request(TempDir d, Action<SetupProject>? edit = null)
    {
        var p = Sample.Project(d);
        p.Files[2].NeverUninstall = true;
        d.Put("config.ini", "new");
        p.Files.Add(new FileEntry { Source = "config.ini", OnlyIfNotExists = true });
        p.Run =
        [
            new() { File = "/bin/sh", Arguments = "-c \"echo {language} > '{app}/ran.txt'\"", Wait = true },
            new() { When = RunWhen.PostInstall, File = "{app}\\main.txt", Arguments = "--lang={language}", Description = "[pt] Abrir [en] Open" },
        ];
        edit?.Invoke(p);
        var exe = Sample.Compile(d, p).OutputPath;
        var info = Payload.TryRead(exe)!;
        return new InstallRequest
        {
            SetupExePath = exe,
            Payload = info,
            Manifest = Payload.ReadManifest(exe, info),
            InstallDir = Path.Combine(d.Root, "inst"),
            Components = new HashSet<string> { "CORE" },
            Language = "pt",
            WriteRegistry = false,
        };
    }

    private static string At(InstallRequest r, string rel) => Path.Combine(r.InstallDir, rel);

    [Fact]
    public void InstallWritesSelectedFilesUninstallerRunsAndLog()
    {
        using var d = new TempDir();
        var req = Request(d);
        d.Put("inst/config.ini", "old");

        // req already has the English-less language "pt", so every localized value below is the
        // Portuguese one.
        var result = new InstallEngine().Run(req);

        Assert.Equal("main", File.ReadAllText(At(req, "main.txt")));
        Assert.Equal([9, 8, 7], File.ReadAllBytes(At(req, "sub/data.bin")));
        Assert.Equal("single", File.ReadAllText(At(req, "extra/single.txt")));
        // docs is a component that is not in Components, so none of its files are installed.
        Assert.False(Directory.Exists(At(req, "docs")));
        // The config.ini already in place keeps its "old" text because of OnlyIfNotExists.
        Assert.Equal("old", File.ReadAllText(At(req, "config.ini")));
        Assert.Equal(Sample.Stub, File.ReadAllBytes(At(req, "unins000.exe")));
        // 13 bytes come from main.txt (4), data.bin (3) and single.txt (6). The kept config.ini,
        // the excluded .pdb and the uninstaller are not counted.
        Assert.Equal((3, 13L), (result.FilesWritten, result.BytesWritten));
        Assert.Equal("pt\n", File.ReadAllText(At(req, "ran.txt")));

        var run = Assert.Single(result.PostInstall);
        // The backslash path and {language} are resolved, and the description is picked for pt.
        Assert.Equal((At(req, "main.txt"), "--lang=pt", "Abrir"), (run.File, run.Arguments, run.Description));

        var log = InstallLog.TryLoad(req.InstallDir);
        Assert.NotNull(log);
        Assert.Equal(("DemoApp", "Demo", "pt"), (log.AppId, log.AppName, log.Language));
        // The log lists only main.txt and data.bin: single.txt is NeverUninstall and config.ini
        // was skipped.
        Assert.Equal([At(req, "main.txt"), At(req, "sub/data.bin")], log.Files);
    }

    [Fact]
    public void UninstallRemovesWhatTheInstallWrote()
    {
        using var d = new TempDir();
        var req = Request(d);
        new InstallEngine().Run(req);

        // selfDelete: true is what lets the uninstaller file itself be removed, as the
        // unins000.exe check below requires.
        var result = new UninstallEngine().Run(InstallLog.TryLoad(req.InstallDir)!, req.InstallDir, selfDelete: true);

        Assert.Empty(result.Leftovers);
        Assert.False(File.Exists(At(req, "main.txt")));
        Assert.False(Directory.Exists(At(req, "sub")));
        Assert.False(File.Exists(At(req, "unins000.exe")));
        Assert.False(File.Exists(InstallLog.PathIn(req.InstallDir)));
        // NeverUninstall keeps single.txt, yet Leftovers stays empty.
        Assert.True(File.Exists(At(req, "extra/single.txt")));
        Assert.Null(InstallLog.TryLoad(req.InstallDir));
    }

    [Fact]
    public void OnErrorRetriesIgnoresAndAborts()
    {
        using var d = new TempDir();
        var req = Request(d);
        Directory.CreateDirectory(At(req, "main.txt"));   // a folder where the file goes: the write fails
        // The first failure gets Retry, which fails again, and the second gets Ignore, so the
        // callback sees main.txt twice.
        var answers = new Queue<ErrorAction>([ErrorAction.Retry, ErrorAction.Ignore]);
        var failed = new List<string>();

        var result = new InstallEngine { OnError = (path, _) => { failed.Add(path); return answers.Dequeue(); } }.Run(req);

        Assert.Equal([At(req, "main.txt"), At(req, "main.txt")], failed);
        // Three files are still written: data.bin, single.txt and config.ini, which is absent in
        // this run.
        Assert.Equal(3, result.FilesWritten);
        Assert.DoesNotContain(At(req, "main.txt"), InstallLog.TryLoad(req.InstallDir)!.Files);

        // The blocking folder is still there, so Abort turns the failure into
        // InstallAbortedException.
        Assert.Throws<InstallAbortedException>(() => new InstallEngine { OnError = (_, _) => ErrorAction.Abort }.Run(req));
        // Without an OnError handler, the file system's own exception reaches the caller.
        Assert.Throws<UnauthorizedAccessException>(() => new InstallEngine().Run(req));
    }

    [Fact]
    public void CancelledTokenStopsTheInstall()
    {
        using var d = new TempDir();
        var req = Request(d);
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is cancelled before Run starts, and the Ignore handler does not swallow the
        // cancellation. ThrowsAny also accepts subclasses of OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => new InstallEngine { OnError = (_, _) => ErrorAction.Ignore }.Run(req, cts.Token));
        Assert.False(File.Exists(At(req, "main.txt")));
    }
}
