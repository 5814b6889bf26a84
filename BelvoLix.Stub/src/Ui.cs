/*
 * Message boxes of the setup program: the Win32 MessageBoxW with the current caption, owned by the
 * wizard window while it is open. When no box can be shown, the caller's fallback answer comes
 * back instead.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BelvoLix.Stub;

public static class Ui
{
    private const uint MB_OK = 0x0, MB_YESNO = 0x4, MB_ICONERROR = 0x10, MB_ICONQUESTION = 0x20,
        MB_ICONINFORMATION = 0x40, MB_DEFBUTTON2 = 0x100;
    private const int IDOK = 1, IDYES = 6, IDNO = 7;

    private static Window? _owner;
    private static IntPtr _ownerHandle;

    public static string Caption { get; set; } = "BelvoLix";

    /// <summary>
    /// The handle is taken here, on the window's own thread, so that the engine's worker thread
    /// can show boxes owned by it too.
    /// </summary>
    public static Window? Owner
    {
        get => _owner;
        set
        {
            _owner = value;
            _ownerHandle = value is null ? IntPtr.Zero : new WindowInteropHelper(value).Handle;
        }
    }

    /// <summary>Shows a box with MB_* flags and returns its ID* answer, or fallback.</summary>
    public static int Box(string text, uint flags, int fallback)
    {
        try
        {
            int r = MessageBoxW(IsWindow(_ownerHandle) ? _ownerHandle : IntPtr.Zero, text, Caption, flags);
            return r == 0 ? fallback : r;
        }
        catch { return fallback; }
    }

    public static void Error(string text) => Box(text, MB_OK | MB_ICONERROR, IDOK);

    public static void Info(string text) => Box(text, MB_OK | MB_ICONINFORMATION, IDOK);

    public static bool YesNo(string text, bool defaultYes) =>
        Box(text, MB_YESNO | MB_ICONQUESTION | (defaultYes ? 0 : MB_DEFBUTTON2), defaultYes ? IDYES : IDNO) == IDYES;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
}
