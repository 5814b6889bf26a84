/*
 * Builds a case-insensitive table from Inno Setup-style constant names to folder paths on this
 * machine, then replaces {name} tokens in strings. The constructor fills the table from system
 * folders and uses perMachine to choose between the all-users and current-user folders. It calls
 * SetApp before deriving {group}, because Expand reads whatever entries already exist. ExpandPath
 * builds on Expand to return absolute paths anchored at {app}. ExpandProjectVars replaces project
 * fields without using the table.
 */
using System.Text.RegularExpressions;
using BelvoLix.Core.Model;

namespace BelvoLix.Core.Runtime;

/// <summary>Resolve as constantes {app}, {pf}, {group}, {win}, {tmp} ... (dialeto Inno Setup).</summary>
public sealed partial class ConstantResolver
{
    /// <summary>
    /// Ignoring case lets {App} and {app} find the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _map =
        new(StringComparer.OrdinalIgnoreCase);

    public ConstantResolver(string appDir, bool perMachine,
                            string groupName, string? srcDir = null)
    {
        // DoNotVerify returns the folder path even when that folder does not exist yet.
        static string F(Environment.SpecialFolder f) =>
            Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify);

        string localApp = F(Environment.SpecialFolder.LocalApplicationData);
        string pf       = F(Environment.SpecialFolder.ProgramFiles);
        _map["pf"] = pf; _map["pf64"] = pf;
        _map["pf32"]       = F(Environment.SpecialFolder.ProgramFilesX86);
        // A per-user install goes under the local application data folder plus "Programs".
        _map["autopf"]     = perMachine ? pf : Path.Combine(localApp, "Programs");
        _map["localappdata"] = localApp;
        _map["userappdata"]  = F(Environment.SpecialFolder.ApplicationData);
        _map["commonappdata"] = F(Environment.SpecialFolder.CommonApplicationData);
        // The auto* entries copy values assigned just above, so the order of these assignments
        // matters.
        _map["autoappdata"]  = perMachine ? _map["commonappdata"] : _map["userappdata"];
        _map["userdesktop"]  = F(Environment.SpecialFolder.DesktopDirectory);
        _map["commondesktop"] = F(Environment.SpecialFolder.CommonDesktopDirectory);
        _map["autodesktop"]  = perMachine ? _map["commondesktop"] : _map["userdesktop"];
        _map["userprograms"] = F(Environment.SpecialFolder.Programs);
        _map["commonprograms"] = F(Environment.SpecialFolder.CommonPrograms);
        _map["autoprograms"] = perMachine ? _map["commonprograms"] : _map["userprograms"];
        _map["userdocs"]     = F(Environment.SpecialFolder.MyDocuments);
        _map["commondocs"]   = F(Environment.SpecialFolder.CommonDocuments);
        _map["win"]          = F(Environment.SpecialFolder.Windows);
        _map["sys"]          = F(Environment.SpecialFolder.System);
        // The trailing separator is trimmed so "{tmp}\x" does not expand to a doubled backslash.
        _map["tmp"]          = Path.GetTempPath().TrimEnd('\\');
        // Without a srcDir, {src} falls back to the running program's base folder.
        _map["src"]          = srcDir ?? AppContext.BaseDirectory.TrimEnd('\\');
        // This must run before {group} is built, since the group name may itself contain {app}.
        SetApp(appDir);
        // The name is expanded first and sanitized afterwards, so "Tools: {app}" gets the ':' in
        // the expanded text replaced by '_'.
        _map["group"] = Path.Combine(_map["autoprograms"], SanitizeName(Expand(groupName)));
    }

    /// <summary>Aponta {app} (e {uninstallexe}) para o diretório de instalação.</summary>
    public void SetApp(string appDir)
    {
        // Calling SetApp again later also updates {uninstallexe}, but {group} keeps the value it
        // was given in the constructor.
        _map["app"] = appDir.TrimEnd('\\');
        _map["uninstallexe"] = Path.Combine(_map["app"], "unins000.exe");
    }

    /// <summary>
    /// The indexer throws for an unknown name, while TryGet returns null.
    /// </summary>
    public string this[string name] => _map[name];
    public string? TryGet(string name) => _map.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// Set can add a constant or overwrite one, but setting "app" here leaves {uninstallexe}
    /// unchanged.
    /// </summary>
    public void Set(string name, string value) => _map[name] = value;

    /// <summary>Expande {consts} de várias passagens (no máx. 4 para evitar loops).</summary>
    public string Expand(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Passes continue only while a '{' remains. A value like "{app}\bin" stored under another
        // name resolves on the second pass.
        for (int pass = 0; pass < 4 && s.Contains('{'); pass++)
        {
            // Unknown names stay in the text as written.
            var next = ConstRx().Replace(s, m =>
                _map.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
            // An unchanged pass, for example one with only unknown tokens, ends the loop early.
            if (next == s) break;
            s = next;
        }
        return s;
    }

    /// <summary>Caminho de arquivo: expande e torna relativos à pasta do programa.</summary>
    public string ExpandPath(string? s)
    {
        string p = Expand(s?.Trim());
        if (p.Length == 0) return p;
        // A relative result such as "bin\a.dll" is placed under {app}; GetFullPath then resolves
        // any ".." segments.
        if (!Path.IsPathRooted(p)) p = Path.Combine(_map["app"], p);
        return Path.GetFullPath(p);
    }

    public static string SanitizeName(string name)
    {
        // '\' is excluded from the invalid set so a name can contain subfolders.
        var bad = Path.GetInvalidFileNameChars().Where(c => c != '\\').ToHashSet();
        // Trailing dots are removed after the trim, so "Tools. " becomes "Tools".
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim()
            .TrimEnd('.');
    }

    /// <summary>
    /// Only letters, digits and underscores count as a name, so "{my-const}" is never replaced.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z0-9_]+)\}")]
    private static partial Regex ConstRx();

    /// <summary>Variáveis do projeto ({AppName}, {AppVersion}, ...) nos textos
    /// (mensagens de Code etc.). Fora dessa lista, deixa o texto como está.</summary>
    public static string ExpandProjectVars(string? s, SetupProject p)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        return ProjVarRx().Replace(s, m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "appname"      => p.AppName,
            "appversion"   => p.AppVersion,
            "apppublisher" => p.AppPublisher,
            "appid"        => p.AppId,
            _ => m.Value
        });
    }

    /// <summary>
    /// IgnoreCase means "{appname}" is replaced as well, which is why the switch lowercases the
    /// captured name.
    /// </summary>
    [GeneratedRegex(@"\{(AppName|AppVersion|AppPublisher|AppId)\}",
                    RegexOptions.IgnoreCase)]
    private static partial Regex ProjVarRx();

    /// <summary>Lista para referência (usada também na interface do editor/help).</summary>
    public static readonly (string Const, string Desc)[] Known =
    [
        ("{app}", "Pasta escolhida para a instalação"),
        ("{autopf}", "Program Files (administrador) ou %LOCALAPPDATA%\\Programs (usuário)"),
        ("{pf}", "Program Files"), ("{pf32}", "Program Files (x86)"),
        ("{group}", "Pasta do aplicativo no Menu Iniciar"),
        ("{autoprograms}", "Menu Iniciar\\Programas (todos ou usuário, conforme o modo)"),
        ("{autodesktop}", "Área de trabalho (pública ou do usuário, conforme o modo)"),
        ("{userdesktop}", "Área de trabalho do usuário"), ("{commondesktop}", "Área de trabalho pública"),
        ("{autoappdata}", "ProgramData (administrador) ou AppData\\Roaming (usuário)"),
        ("{commonappdata}", "C:\\ProgramData"), ("{userappdata}", "AppData\\Roaming do usuário"),
        ("{localappdata}", "AppData\\Local do usuário"),
        ("{userdocs}", "Documentos do usuário"), ("{commondocs}", "Documentos públicos"),
        ("{win}", "Pasta do Windows"), ("{sys}", "Windows\\System32"),
        ("{tmp}", "Pasta temporária"), ("{src}", "Pasta onde está o instalador"),
        ("{uninstallexe}", "Desinstalador ({app}\\unins000.exe)"),
        ("{language}", "Idioma escolhido no assistente: pt, en ou es (ex.: Executar com --lang={language})"),
        ("{AppName} {AppVersion} {AppPublisher}", "Substituídos na compilação"),
    ];
}
