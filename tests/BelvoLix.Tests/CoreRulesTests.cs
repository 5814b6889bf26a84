/*
 * The smaller rules of the core: Payload's trailer check, OffsetStream's window, StubLocator's
 * search order, ConstantResolver and LocalText.
 */
using System.Text;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;
using BelvoLix.Core.Runtime;

namespace BelvoLix.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// A file of 100 zero bytes and a two-byte file that holds only "MZ" must both make TryRead
    /// return null rather than throw.
    /// </summary>
    [Fact]
    public void TryReadGivesNullForFilesWithoutPayload()
    {
        using var d = new TempDir();
        Assert.Null(Payload.TryRead(d.Put("plain.exe", new byte[100])));
        Assert.Null(Payload.TryRead(d.Put("short.exe", "MZ")));
    }

    [Fact]
    public void OffsetStreamReadsAndSeeksInsideItsWindow()
    {
        var bytes = Encoding.ASCII.GetBytes("0123456789");
        // The window starts at base offset 2 and is 5 bytes long, so it covers "23456" of the ten
        // digits.
        using var s = new OffsetStream(new MemoryStream(bytes), 2, 5, ownsBase: true);
        var buf = new byte[10];
        // Asking for 10 bytes returns 5 because reads are cut off at the window's end, not at the
        // end of the base stream.
        Assert.Equal(5, s.Read(buf, 0, 10));
        Assert.Equal("23456", Encoding.ASCII.GetString(buf, 0, 5));
        // SeekOrigin.End means the window's end, so -2 lands on window position 3, and the read
        // gets "56".
        s.Seek(-2, SeekOrigin.End);
        Assert.Equal(2, s.Read(buf, 0, 10));
        Assert.Equal("56", Encoding.ASCII.GetString(buf, 0, 2));
        // Begin then Current add up to window position 2, which is base offset 4, so the byte read
        // is '4'.
        s.Seek(1, SeekOrigin.Begin);
        s.Seek(1, SeekOrigin.Current);
        Assert.Equal(1, s.Read(buf, 0, 1));
        Assert.Equal((byte)'4', buf[0]);
        // A position past the window is accepted, and reads from there return 0 bytes instead of
        // failing.
        s.Position = 50;
        Assert.Equal(0, s.Read(buf, 0, 10));
        Assert.False(s.CanWrite);
        Assert.Throws<NotSupportedException>(() => s.Write(buf, 0, 1));
        Assert.Throws<IOException>(() => s.Position = -1);
    }

    [Fact]
    public void StubLocatorPrefersTheExplicitFolderOverTheEnvironment()
    {
        using var d = new TempDir();
        var name = StubLocator.FileName(RuntimeMode.SelfContained);
        Assert.Equal("BelvoLixStub-sc.exe", name);
        var given = Path.GetDirectoryName(d.Put("given/" + name, "a"))!;
        var env = Path.GetDirectoryName(d.Put("env/" + name, "b"))!;
        // The environment variable is process-wide, so its old value is saved here and restored in
        // finally.
        var before = Environment.GetEnvironmentVariable(StubLocator.EnvVar);
        Environment.SetEnvironmentVariable(StubLocator.EnvVar, env);
        try
        {
            // Both folders hold the stub, and the explicit folder still wins.
            Assert.Equal(Path.Combine(given, name), StubLocator.Find(RuntimeMode.SelfContained, given));
            // With no folder given, the lookup falls back to the folder in the environment
            // variable.
            Assert.Equal(Path.Combine(env, name), StubLocator.Find(RuntimeMode.SelfContained));
            // Neither folder has the framework-dependent stub, so the search gives null instead of
            // another mode's file.
            Assert.Null(StubLocator.Find(RuntimeMode.FrameworkDependent, given));
        }
        finally { Environment.SetEnvironmentVariable(StubLocator.EnvVar, before); }
    }

    [Fact]
    public void ConstantResolverExpandsConstantsPathsAndProjectVars()
    {
        var app = Path.Combine(Path.GetTempPath(), "App");
        // The app path is passed with a trailing backslash, and {app} must expand without it, as
        // the expected string shows.
        var r = new ConstantResolver(app + "\\", false, "Group", "/src");
        // {a} expands to "{b}-{c}", and {b} is expanded in turn even though it was set later,
        // giving "B-{c}". The unknown {c} and {nope} stay literal, and {SRC} shows that names
        // ignore case.
        r.Set("a", "{b}-{c}");
        r.Set("b", "B");
        Assert.Equal(app + "|/src|B-{c}|{nope}", r.Expand("{app}|{SRC}|{a}|{nope}"));
        Assert.Equal(Path.Combine(app, "unins000.exe"), r["uninstallexe"]);
        // The input is trimmed, and a relative path is joined onto the app folder; a rooted path
        // passes through, and null gives "".
        Assert.Equal(Path.Combine(app, "bin"), r.ExpandPath(" bin "));
        Assert.Equal("/abs/x", r.ExpandPath("/abs/x"));
        Assert.Equal("", r.ExpandPath(null));
        // Spaces are trimmed, the slash becomes an underscore and trailing dots are dropped.
        Assert.Equal("a_b", ConstantResolver.SanitizeName(" a/b.. "));

        var p = new SetupProject { AppName = "Demo", AppVersion = "2.0", AppPublisher = "Pub", AppId = "Id" };
        // Project variables match in any case, and {app} is left for the resolver to expand later.
        Assert.Equal("Demo-2.0-Pub-Id-{app}", ConstantResolver.ExpandProjectVars("{appname}-{AppVersion}-{AppPublisher}-{APPID}-{app}", p));
    }

    /// <summary>
    /// Text is split on [xx] tags, and "pt-BR" matches the pt segment. A missing language falls
    /// back to en, and a blank segment never wins. If every segment is blank, or the text does not
    /// start with a tag, the whole text comes back, and null gives "".
    /// </summary>
    [Theory]
    [InlineData("[pt] Olá [en] Hi", "es", "Hi")]
    [InlineData("[pt] Olá [en] Hi", "pt-BR", "Olá")]
    [InlineData("[pt] Olá [es]  ", "auto", "Olá")]
    [InlineData("[en] [es]", "en", "[en] [es]")]
    [InlineData("Plain [en] text", "en", "Plain [en] text")]
    [InlineData(null, "en", "")]
    public void LocalTextPicksTheLanguageWithFallbacks(string? text, string lang, string expected) =>
        Assert.Equal(expected, LocalText.Pick(text, lang));
}
