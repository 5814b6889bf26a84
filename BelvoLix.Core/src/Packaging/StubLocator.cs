/*
 * Picks the stub file name from the runtime mode and returns the first candidate folder that
 * actually contains it: an explicit folder first, then the BELVOLIX_STUBS environment variable,
 * then "stubs" beside the running application.
 */
using BelvoLix.Core.Model;

namespace BelvoLix.Core.Packaging;

/// <summary>Finds the right installer stub for a runtime mode.</summary>
public static class StubLocator
{
    public const string EnvVar = "BELVOLIX_STUBS";

    /// <summary>
    /// Every mode other than SelfContained uses the fdd stub.
    /// </summary>
    public static string FileName(RuntimeMode mode) => mode switch
    {
        RuntimeMode.SelfContained => "BelvoLixStub-sc.exe",
        _ => "BelvoLixStub-fdd.exe",
    };

    /// <summary>Candidate directories, in priority order.</summary>
    public static IEnumerable<string> Candidates(string? dir)
    {
        if (!string.IsNullOrWhiteSpace(dir)) yield return dir;
        var env = Environment.GetEnvironmentVariable(EnvVar);
        if (!string.IsNullOrWhiteSpace(env)) yield return env;
        yield return Path.Combine(AppContext.BaseDirectory, "stubs");
    }

    /// <summary>First existing stub for the mode, or null when none is found.</summary>
    public static string? Find(RuntimeMode mode, string? dir = null) =>
        Candidates(dir).Select(d => Path.Combine(d, FileName(mode))).FirstOrDefault(File.Exists);
}
