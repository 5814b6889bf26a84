/*
 * The setup program's plain classes: the command line it parses and rebuilds for a re-run, and
 * the Strings table in its three languages.
 */
using System.Globalization;
using BelvoLix.Stub;

namespace BelvoLix.Tests;

public class StubTests
{
    [Fact]
    public void ParseReadsEverySwitchInAnyCase()
    {
        // Switches are matched in any case. /Result keeps everything after its first '=',
        // including "r=1.json", and the unknown /other is ignored.
        var c = CommandLine.Parse(["/silent", "/VerySilent", "/LANG=es", "/Dir=C:\\Program Files\\X",
            "/components=a,b", "/NoDesktop", "/launch", "/UNINSTALL", "/fromtemp", "/InstDir=C:\\X",
            "/elevated", "/Result=C:\\r=1.json", "/other"]);
        Assert.True(c.Silent && c.VerySilent && c.AnySilent && c.NoDesktop && c.Launch && c.Uninstall && c.FromTemp && c.Elevated);
        Assert.Equal(("es", "C:\\Program Files\\X", "a,b", "C:\\X", "C:\\r=1.json"), (c.Lang, c.Dir, c.Components, c.InstDir, c.ResultFile));

        var none = CommandLine.Parse([]);
        Assert.False(none.AnySilent || none.Uninstall || none.Elevated);
        Assert.Null(none.Lang ?? none.Dir ?? none.Components ?? none.InstDir ?? none.ResultFile);
        // VerySilent alone is enough to set AnySilent.
        Assert.True(CommandLine.Parse(["/VERYSILENT"]).AnySilent);
    }

    [Fact]
    public void BuildQuotesForAWindowsCommandLine()
    {
        var c = CommandLine.Parse(["/DIR=C:\\Program Files\\App\\", "/SILENT"]);
        // The parsed arguments come first, then the extras. Values with spaces are quoted, a
        // trailing backslash before the closing quote is doubled, inner quotes get a backslash, an
        // empty value becomes "" and other backslashes stay single.
        Assert.Equal("\"/DIR=C:\\Program Files\\App\\\\\" /SILENT /LANG=pt \"say \\\"hi\\\"\" \"\" a\\b",
            c.Build(["/LANG=pt", "say \"hi\"", "", "a\\b"]));
    }

    [Fact]
    public void StringsSpeakThreeLanguagesWithFallbacks()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // The code is matched in any case and with surrounding spaces trimmed.
            Strings.Use(" PT ");
            Assert.Equal("Instalação - X", Strings.T("Title", "X"));
            Strings.Use("en");
            Assert.Equal("Setup - X", Strings.T("Title", "X"));
            Strings.Use("es");
            Assert.Equal("Instalación - X", Strings.T("Title", "X"));
            // An unknown key is returned as it stands.
            Assert.Equal("no.such.key", Strings.T("no.such.key", "X"));

            // An unsupported code falls back to the UI culture's language (es here), then to en. A
            // regional tag such as pt-BR is not cut down to pt.
            CultureInfo.CurrentUICulture = new CultureInfo("es-MX");
            Assert.Equal("es", Strings.Resolve("fr"));
            Assert.Equal("pt", Strings.Resolve("pt"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("en", Strings.Resolve(null));
            Assert.Equal("en", Strings.Resolve("pt-BR"));
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }
}
