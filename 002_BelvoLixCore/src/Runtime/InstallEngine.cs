using Microsoft.Win32;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;

namespace BelvoLix.Core.Runtime;

/// <summary>Progresso reportado durante a instalação.</summary>
public sealed record InstallProgress(string Status, string? Detail, double Fraction);

/// <summary>Instalação abortada pelo usuário (interrupção do download ou cancelamento).</summary>
public sealed class InstallAbortedException : Exception
{
    public InstallAbortedException(string message) : base(message) { }
}

/// <summary>Entradas da instalação (definidas pelo assistente).</summary>
public sealed class InstallRequest
{
    public required string SetupExePath { get; init; }
    public required Packaging.Payload.Info Payload { get; init; }
    public required SetupManifest Manifest { get; init; }
    public required string InstallDir { get; init; }
    public bool PerMachine { get; init; }
    /// <summary>Null = todos os componentes; caso contrário, ids escolhidos.</summary>
    public ISet<string>? Components { get; init; }
    /// <summary>Índices de [Icons] escolhidos na área de trabalho.</summary>
    public ISet<int> DesktopShortcuts { get; init; } = new HashSet<int>();
    /// <summary>Se verdadeiro, grava o desinstalador na pasta de instalação e o registra.</summary>
    public bool WriteUninstaller { get; init; } = true;
    /// <summary>Se verdadeiro, grava as entradas da instalação no Registro.</summary>
    public bool WriteRegistry { get; init; } = true;
    public string Language { get; init; } = "en";
    public string UninstallShortcutName { get; init; } = "";
}

public sealed class InstallResult
{
    public string InstallDir { get; init; } = "";
    public List<ResolvedRun> PostInstall { get; } = [];
    public long BytesWritten { get; set; }
    public int FilesWritten { get; set; }
}
