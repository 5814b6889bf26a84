/*
 * Test helpers: a temporary folder that removes itself, and the sample project the compile and
 * runtime tests build (a recursive folder, a wildcard, a single file, two components, a license).
 */
using System.Text;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;

namespace BelvoLix.Tests;

/// <summary>
/// Each instance owns a fresh uniquely named folder under the temp path, and Dispose deletes it
/// with everything inside.
/// </summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("belvolix-").FullName;

    public string Put(string rel, string text) => Put(rel, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Missing parent folders are created first, and the full path is returned so it can be passed
    /// straight to the code under test.
    /// </summary>
    public string Put(string rel, byte[] data)
    {
        var path = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}

internal static class Sample
{
    /// <summary>
    /// Starts with "MZ" and ends in raw bytes, so tests can check byte for byte that the
    /// uninstaller is a copy of this stub.
    /// </summary>
    public static readonly byte[] Stub = [.. "MZ fake stub "u8, 0, 1, 2, 3, 255];

    public static SetupProject Project(TempDir d)
    {
        // Only the framework-dependent stub name is written, and Compile finds it through
        // StubDirectory.
        d.Put("stubs/" + StubLocator.FileName(RuntimeMode.FrameworkDependent), Stub);
        d.Put("app/main.txt", "main");
        d.Put("app/sub/data.bin", [9, 8, 7]);
        d.Put("app/debug.pdb", "symbols");
        d.Put("docs/a.md", "# a");
        d.Put("docs/b.md", "# b");
        d.Put("docs/c.txt", "not matched");
        d.Put("single.txt", "single");
        d.Put("license.txt", "Licença");
        return new SetupProject
        {
            AppName = "Demo", AppVersion = "1.2.3", AppId = "DemoApp", LicenseFile = "license.txt",
            Components = [new() { Name = "core", Fixed = true }, new() { Name = "docs", Checked = true }],
            Files =
            [
                new() { Source = "app", Recursive = true, Excludes = "*.pdb", Component = "core" },
                new() { Source = "docs/*.md", DestDir = "{app}\\docs", Component = "docs" },
                new() { Source = "single.txt", DestDir = "{app}\\extra" },
            ],
        };
    }

    /// <summary>
    /// Relative sources resolve against d.Root, and the package is written under out.
    /// </summary>
    public static CompileResult Compile(TempDir d, SetupProject p) =>
        SetupCompiler.Compile(p, d.Root, new CompileOptions
        {
            StubDirectory = Path.Combine(d.Root, "stubs"),
            OutputDir = Path.Combine(d.Root, "out"),
        });
}
