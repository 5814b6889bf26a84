/*
 * Builds a setup.exe from a project file: reads it with SetupProject.Json, compiles it against the
 * project file's folder with the stub folder given (else StubLocator's own search, BELVOLIX_STUBS
 * included) and prints the result. A CompileException prints its message and exits 1.
 * Usage: dotnet run --project examples/BuildSetup -- <project.json> [stub folder]
 */
using System.Text.Json;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: BuildSetup <project.json> [stub folder]");
    return 2;
}

string projectFile = Path.GetFullPath(args[0]);
var project = JsonSerializer.Deserialize<SetupProject>(File.ReadAllBytes(projectFile), SetupProject.Json)
    ?? throw new InvalidDataException("Projeto vazio: " + projectFile);
try
{
    var result = SetupCompiler.Compile(project, Path.GetDirectoryName(projectFile)!,
        new CompileOptions { StubDirectory = args.Length > 1 ? Path.GetFullPath(args[1]) : null },
        Console.WriteLine);
    Console.WriteLine($"Output:   {result.OutputPath}");
    Console.WriteLine($"Files:    {result.FileCount} ({SetupCompiler.Fmt(result.TotalSize)})");
    Console.WriteLine($"Size:     {SetupCompiler.Fmt(result.OutputSize)} in {result.Elapsed.TotalSeconds:0.0} s");
    Console.WriteLine($"Warnings: {result.Warnings.Count}");
    foreach (var w in result.Warnings) Console.WriteLine("  " + w);
    return 0;
}
catch (CompileException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
