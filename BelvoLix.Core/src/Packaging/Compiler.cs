/*
 * Types around a package compile: the exception raised with a message on failure, the result
 * summarizing output path, file count, sizes, elapsed time and warnings, and the options naming
 * where output goes.
 */

namespace BelvoLix.Core.Packaging;

public sealed class CompileException : Exception
{
    public CompileException(string message) : base(message) { }
}

public sealed record CompileResult(string OutputPath, int FileCount, long TotalSize,
    long OutputSize, TimeSpan Elapsed, IReadOnlyList<string> Warnings);

public sealed class CompileOptions
{
    /// <summary>Pasta do setup.exe gerado.</summary>
    public string? OutputDir { get; init; }
    public string? OutputName { get; init; }
    /// <summary>
    /// Optional; null leaves the search to StubLocator (BELVOLIX_STUBS, then "stubs").
    /// </summary>
    public string? StubDirectory { get; init; }        // pasta dos stubs
    public string? AppVersion { get; init; }
}
