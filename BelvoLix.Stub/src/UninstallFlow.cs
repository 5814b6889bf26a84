/*
 * Runs an uninstall in two passes of the same executable. The first pass, started from the
 * installed copy, loads the install log, copies the executable into a new temporary folder and
 * runs that copy with /UNINSTALL /FROMTEMP /INSTDIR. It elevates the copy when the log records a
 * per-machine install and the process is not already elevated, then returns the copy's exit code.
 * The second pass asks for confirmation, closes programs that use the install, runs
 * UninstallEngine with or without a progress window and reports the result. On every exit it
 * queues a delayed cmd.exe job that deletes the temporary folder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using BelvoLix.Core.Runtime;

namespace BelvoLix.Stub;

/// <summary>
/// Rotina de desinstalação. O instalador, quando aberto a partir do Painel de Controle, é
/// copiado para a pasta temporária e reaberto de lá /FROMTEMP. Toda escrita na instalação e
/// a apagação da própria pasta de origem acontecem a partir desse endereço, nunca a partir do
/// original que está sendo removido.
/// </summary>
public static class UninstallFlow
{
    /// <summary>
    /// Exit codes: 0 on success, 1 when the log is missing or elevation is refused, 2 when the user
    /// cancels, and 3 when the engine throws. The first pass returns whatever code the second pass
    /// returned.
    /// </summary>
    public static int Run(CommandLine cmd, string exe)
    {
        // An explicit /INSTDIR wins over the executable's own folder. Trailing backslashes are
        // trimmed so the path reaches the second pass in one form; for example, C:\App\ becomes
        // C:\App.
        var instDir = Path.GetFullPath(cmd.InstDir ?? Path.GetDirectoryName(exe)!).TrimEnd('\\');
        var log = InstallLog.TryLoad(instDir);
        // Language comes from the command line first, then from the log, then from the system. Use
        // runs before the caption is built, so the error below is already translated.
        Strings.Use(cmd.Lang ?? log?.Language ?? "auto");
        Ui.Caption = Strings.T("UninstTitle", log?.AppName ?? "");

        if (log is null)
        {
            Ui.Error(Strings.T("UninstNoLog", instDir));
            return 1;
        }

        if (!cmd.FromTemp)
        {
            // Duplica o desinstalador para fora da própria instalação e o reabre dali.
            var temp = Path.Combine(Path.GetTempPath(), "jss-" + Guid.NewGuid().ToString("N")[..10]);
            Directory.CreateDirectory(temp);
            var copy = Path.Combine(temp, "unins-" + Path.GetFileName(exe));
            File.Copy(exe, copy, overwrite: true);

            // A null code is treated as refused elevation. The temporary folder is deleted right
            // here because no second pass will run to clean it up.
            int? code = Elevation.RunAndWait(copy,
                cmd.Build(["/UNINSTALL", "/FROMTEMP", "/INSTDIR=" + instDir]),
                elevate: log.PerMachine && !Elevation.IsElevated);

            if (code is null)
            {
                try { Directory.Delete(temp, true); } catch { }
                Ui.Error(Strings.T("NeedAdmin"));
                return 1;
            }
            return code.Value;
        }

        // --- dentro da cópia em TEMP ---
        var tempDir = Path.GetDirectoryName(exe)!;
        // The finally block runs after every return below, including the cancel returns, so the
        // temporary copy is always queued for removal.
        try
        {
            if (!cmd.AnySilent && !Ui.YesNo(Strings.T("UninstAsk", log.AppName), defaultYes: true))
                return 2; // Cancelado: nada foi tocado.

            // The bool argument controls whether the user is asked; silent runs close programs
            // without asking.
            if (!SetupFlow.CloseApps(instDir, !cmd.AnySilent))
                return 2;

            UninstallResult? uresult = null;
            Exception? error = null;
            var engine = new UninstallEngine();

            if (cmd.VerySilent)
            {
                try { uresult = engine.Run(log, instDir, selfDelete: true); }
                catch (Exception ex) { error = ex; }
            }
            else
            {
                var win = new ProgressWindow(Strings.T("UninstTitle", log.AppName),
                    Strings.T("UninstRunning", log.AppName), LoadIcon(instDir))
                {
                    Work = progress =>
                    {
                        engine.Progress = progress;
                        // uresult is captured by the closure and read after ShowDialog returns. An
                        // exception thrown here reaches the caller through win.Error instead.
                        uresult = engine.Run(log, instDir, selfDelete: true);
                    },
                };
                win.ShowDialog();
                error = win.Error;
            }

            if (error is not null)
            {
                Ui.Error(Strings.T("UninstFailed", error.Message));
                return 3;
            }

            var res = uresult!;
            // Leftover items are reported even in silent mode, and at most 15 paths are listed.
            if (res.Leftovers.Count > 0)
                Ui.Info(Strings.T("UninstLeft", log.AppName, string.Join("\n", res.Leftovers.Take(15))));
            else if (!cmd.AnySilent)
                Ui.Info(Strings.T("UninstDone", log.AppName));

            if (res.NeedsRestart) Ui.Info(Strings.T("UninstReboot"));
            return 0;
        }
        finally
        {
            ScheduleCleanup(instDir, tempDir);
        }
    }

    /// <summary>Maior variante do ícone do instalador: copiado assim sobrevive à apagação.</summary>
    private static BitmapSource? LoadIcon(string instDir)
    {
        try
        {
            // O .ico que acompanha o instalador carrega variantes de vários tamanhos; usa a maior.
            var ico = Path.Combine(instDir, "unins000.ico");
            if (!File.Exists(ico)) return null;
            using var s = File.OpenRead(ico);
            var dec = new IconBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // The widest frame is returned. An icon file with no frames makes First throw, and the
            // catch turns that into null.
            return dec.Frames.OrderByDescending(f => f.PixelWidth).First();
        }
        catch { return null; }
    }

    /// <summary>
    /// A cópia não pode se apagar enquanto está em execução. Um comando adiado espera alguns
    /// segundos, remove a pasta dela e, se a instalação inteira foi embora, também o
    /// desinstalador e a pasta da instalação.
    /// </summary>
    private static void ScheduleCleanup(string instDir, string tempDir)
    {
        var selfExe = Path.Combine(instDir, "unins000.exe");
        // If the engine left the log file in place, the install still counts as present, and only
        // the temporary folder is removed.
        bool installGone = !File.Exists(InstallLog.PathIn(instDir));

        // Pinging the loopback address four times waits about three seconds, which gives this
        // process time to exit before its folder is deleted.
        var steps = new List<string> { "ping 127.0.0.1 -n 4 >nul" };
        if (installGone)
        {
            steps.Add("del /f /q \"%JSS_SELFEXE%\"");
            // Without /s, rmdir removes the install folder only if it is empty.
            steps.Add("rmdir \"%JSS_INSTDIR%\"");
        }
        steps.Add("rmdir /s /q \"%JSS_TEMPDIR%\"");

        try
        {
            // The & separator runs every step even when an earlier one fails. The /d switch stops
            // cmd from running AutoRun commands.
            var psi = new ProcessStartInfo("cmd.exe", "/d /c \"" + string.Join(" & ", steps) + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath(),
            };
            // The paths reach the command through these variables, which cmd expands when it runs
            // the line.
            psi.Environment["JSS_SELFEXE"] = selfExe;
            psi.Environment["JSS_INSTDIR"] = instDir;
            psi.Environment["JSS_TEMPDIR"] = tempDir;
            Process.Start(psi);
        }
        catch { /* a pasta de TEMP é limpa pelo próprio Windows com o tempo */ }
    }
}
