/*
 * The compile job end to end (project in, setup.exe out, read back through Payload) and the rules
 * it rests on: validation, duplicate destinations, exclusion masks and license decoding.
 */
using BelvoLix.Core.Packaging;

namespace BelvoLix.Tests;

public class CompileTests
{
    [Fact]
    public void CompiledSetupReadsBackManifestFilesAndStub()
    {
        using var d = new TempDir();
        var result = Sample.Compile(d, Sample.Project(d));

        Assert.Equal(Path.Combine(d.Root, "out", "setup.exe"), result.OutputPath);
        var info = Payload.TryRead(result.OutputPath);
        Assert.NotNull(info);
        var m = Payload.ReadManifest(result.OutputPath, info);
        Assert.Equal(("Demo", "1.2.3", "DemoApp"), (m.AppName, m.AppVersion, m.AppId));
        Assert.Equal(("{autopf}\\Demo", "Demo", "auto"), (m.DefaultDir, m.GroupName, m.Language));
        Assert.Equal("Licença", m.LicenseText);
        Assert.Equal(["core", "docs"], m.Components.Select(c => c.Name));

        var expected = new Dictionary<string, (string Source, string Component)>
        {
            ["{app}\\main.txt"] = ("app/main.txt", "core"),
            ["{app}\\sub\\data.bin"] = ("app/sub/data.bin", "core"),
            ["{app}\\docs\\a.md"] = ("docs/a.md", "docs"),
            ["{app}\\docs\\b.md"] = ("docs/b.md", "docs"),
            ["{app}\\extra\\single.txt"] = ("single.txt", ""),
        };
        Assert.Equal(expected.Keys.Order(), m.Files.Select(f => f.Dest).Order());
        using (var zip = Payload.OpenZip(result.OutputPath, info))
            foreach (var f in m.Files)
            {
                using var ms = new MemoryStream();
                using (var s = zip.GetEntry(f.Entry)!.Open()) s.CopyTo(ms);
                Assert.Equal(File.ReadAllBytes(Path.Combine(d.Root, expected[f.Dest].Source)), ms.ToArray());
                Assert.Equal(expected[f.Dest].Component, f.Component);
            }

        var stub = Path.Combine(d.Root, "stub.exe");
        Payload.ExtractStub(result.OutputPath, info, stub);
        Assert.Equal(Sample.Stub, File.ReadAllBytes(stub));
    }

    [Theory]
    [InlineData("name", "nome")]
    [InlineData("version", "versão")]
    [InlineData("id", "AppId")]
    [InlineData("files", "Nenhum arquivo")]
    [InlineData("component", "\"nope\"")]
    public void InvalidProjectsFailWithCompileException(string fault, string message)
    {
        using var d = new TempDir();
        var p = Sample.Project(d);
        switch (fault)
        {
            case "name": p.AppName = " "; break;
            case "version": p.AppVersion = ""; break;
            case "id": p.AppId = ""; break;
            case "files": p.Files.Clear(); break;
            case "component": p.Files[2].Component = "core;nope"; break;
        }
        var ex = Assert.Throws<CompileException>(() => Sample.Compile(d, p));
        Assert.Contains(message, ex.Message);
        Assert.False(Directory.Exists(Path.Combine(d.Root, "out")));
    }

    [Fact]
    public void DuplicateDestinationMergesComponents()
    {
        using var d = new TempDir();
        var p = Sample.Project(d);
        p.Files =
        [
            new() { Source = "single.txt", Component = "core" },
            new() { Source = "single.txt", Component = "docs, core" },
            new() { Source = "docs/a.md", Component = "docs" },
            new() { Source = "docs/a.md" },
        ];
        var files = SetupCompiler.ExpandFiles(p, d.Root);
        Assert.Equal(["{app}\\single.txt", "{app}\\a.md"], files.Select(f => f.Dest));
        Assert.Equal(["core,docs", ""], files.Select(f => f.Component));
    }

    [Theory]
    [InlineData("bin\\app.pdb", "*.pdb", true)]
    [InlineData("obj\\Debug\\a.dll", "obj", true)]
    [InlineData("lib\\debug.log", "debug.log", true)]
    [InlineData("obj\\Debug\\a.dll", "\\obj\\Debug\\*.dll", true)]
    [InlineData("src\\obj.cs", "obj", false)]
    [InlineData("src\\a.dll", "obj\\*.dll", false)]
    [InlineData("a.txt", "", false)]
    public void ExclusionMasksMatchByNamePathAndFolder(string rel, string masks, bool excluded) =>
        Assert.Equal(excluded, SetupCompiler.IsExcluded(rel, masks.Split(';', StringSplitOptions.RemoveEmptyEntries)));

    [Theory]
    [InlineData("license.txt", new byte[] { 0xEF, 0xBB, 0xBF, 0x4F, 0x6C, 0xC3, 0xA1 }, "Olá", false)]
    [InlineData("license.txt", new byte[] { 0x4F, 0x6C, 0xE1 }, "Olá", false)]
    [InlineData("license.rtf", new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66, 0xE1, 0x7D }, "{\\rtfá}", true)]
    public void LicenseIsDecodedByBomEncodingAndExtension(string name, byte[] bytes, string text, bool rtf)
    {
        using var d = new TempDir();
        var p = Sample.Project(d);
        d.Put(name, bytes);
        p.LicenseFile = name;
        var exe = Sample.Compile(d, p).OutputPath;
        var m = Payload.ReadManifest(exe, Payload.TryRead(exe)!);
        Assert.Equal((text, rtf), (m.LicenseText, m.LicenseIsRtf));
    }
}
