/*
 * Administrator rights: whether this process has them, and running a copy of the setup program,
 * elevated through UAC when asked, waiting for its exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace BelvoLix.Stub;

public static class Elevation
{
    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>The exit code, or null when the program could not start (UAC refused).</summary>
    public static int? RunAndWait(string exe, string args, bool elevate = true, bool showUi = true)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = elevate ? "runas" : "",
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                WindowStyle = showUi ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
            });
            if (p is null) return null;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Win32Exception) { return null; }
    }
}
