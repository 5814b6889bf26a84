/*
 * Parses the setup program's switches ("/NAME" or "/NAME=value", any case) and rebuilds the
 * command line, followed by extra switches, for the elevated or temporary re-run.
 */
using System.Text;

namespace BelvoLix.Stub;

public sealed class CommandLine
{
    private string[] _args = [];

    public bool Silent { get; private set; }
    public bool VerySilent { get; private set; }
    public bool AnySilent => Silent || VerySilent;
    public string? Lang { get; private set; }
    public string? Dir { get; private set; }
    public string? Components { get; private set; }
    public bool NoDesktop { get; private set; }
    public bool Launch { get; private set; }
    public bool Uninstall { get; private set; }
    public bool FromTemp { get; private set; }
    public string? InstDir { get; private set; }
    public bool Elevated { get; private set; }
    public string? ResultFile { get; private set; }

    public static CommandLine Parse(string[] args)
    {
        var c = new CommandLine { _args = args };
        foreach (var a in args)
        {
            int eq = a.IndexOf('=');
            string? value = eq < 0 ? null : a[(eq + 1)..];
            switch ((eq < 0 ? a : a[..eq]).ToUpperInvariant())
            {
                case "/SILENT": c.Silent = true; break;
                case "/VERYSILENT": c.VerySilent = true; break;
                case "/LANG": c.Lang = value; break;
                case "/DIR": c.Dir = value; break;
                case "/COMPONENTS": c.Components = value; break;
                case "/NODESKTOP": c.NoDesktop = true; break;
                case "/LAUNCH": c.Launch = true; break;
                case "/UNINSTALL": c.Uninstall = true; break;
                case "/FROMTEMP": c.FromTemp = true; break;
                case "/INSTDIR": c.InstDir = value; break;
                case "/ELEVATED": c.Elevated = true; break;
                case "/RESULT": c.ResultFile = value; break;
            }
        }
        return c;
    }

    /// <summary>The original arguments followed by extra, quoted for a Windows command line.</summary>
    public string Build(IEnumerable<string> extra) => string.Join(" ", _args.Concat(extra).Select(Quote));

    /// <summary>
    /// Quotes by the rules Windows splits a command line with: backslashes before a quote, and
    /// before the closing quote, are doubled; a quote inside is escaped.
    /// </summary>
    private static string Quote(string a)
    {
        if (a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0) return a;
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in a)
        {
            if (ch == '\\') { slashes++; continue; }
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
}
