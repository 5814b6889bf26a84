/*
 * Creates, looks up and removes the entry that lists an installed app in the Windows Uninstall
 * key, either machine-wide or per user. Write fills the entry from the manifest and the install
 * folder. Find reads back the install folder and version. Delete removes the whole subkey. All
 * three build the key path from KeyName and open the hive through Root, so they always address the
 * same key.
 */
using Microsoft.Win32;
using BelvoLix.Core.Model;

namespace BelvoLix.Core.Runtime;

/// <summary>
/// Cadastro em Programas e Recursos: a entrada que lista o aplicativo em
/// "Adicionar ou Remover Programas" e guarda onde ele foi instalado.
///
/// A chave é APP_ID + "_jss" (ex.: MeuApp_jss), sob
/// HKLM ou HKCU …\Uninstall, conforme o escopo da instalação.
/// </summary>
public static class UninstallRegistry
{
    private const string UninstallPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Every path in this class goes through here, so " MyApp " and "MyApp" reach the same key;
    /// changing the suffix would leave existing entries unreachable.
    /// </summary>
    public static string KeyName(string appId) => appId.Trim() + "_jss";

    // View.Registry64 lê/escreve na visão de 64 bits em qualquer caso:
    // num processo de 32 bits em Windows de 64, sem isto o acesso ao HKLM
    // seria redirecionado para WOW6432Node.
    private static RegistryKey Root(bool perMachine) => RegistryKey.OpenBaseKey(
        perMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
        RegistryView.Registry64);

    public sealed record Existing(string InstallDir, bool PerMachine, string Version);

    /// <summary>Tenta o escopo preferido e, por segurança, o outro.</summary>
    public static Existing? Find(string appId, bool preferPerMachine)
    {
        // The preferred scope is checked first and the other second; the first scope with a
        // non-blank InstallLocation wins, so a per-user entry is still found when per-machine was
        // preferred.
        foreach (var permachine in new[] { preferPerMachine, !preferPerMachine })
        {
            try
            {
                using var root = Root(permachine);
                using var key = root.OpenSubKey(UninstallPath + @"\" + KeyName(appId));
                var loc = key?.GetValue("InstallLocation") as string;
                // An entry without InstallLocation counts as absent even if the key exists.
                if (!string.IsNullOrWhiteSpace(loc))
                    return new Existing(loc.TrimEnd('\\'), permachine,
                        key!.GetValue("DisplayVersion") as string ?? "");
            }
            catch { }
        }
        return null;
    }

    public static void Write(SetupManifest m, string installDir, bool perMachine,
        long sizeBytes, string displayIcon)
    {
        using var root = Root(perMachine);
        // CreateSubKey also opens an existing key, so a reinstall overwrites values in place and
        // leaves alone any value not set below (for example an older Publisher when AppPublisher
        // is now empty).
        using var key = root.CreateSubKey(UninstallPath + @"\" + KeyName(m.AppId), true)!;
        // The uninstaller is only referenced here, not created.
        var uninstaller = Path.Combine(installDir, "unins000.exe");
        key.SetValue("DisplayName", m.AppName);
        key.SetValue("DisplayVersion", m.AppVersion);
        if (!string.IsNullOrEmpty(m.AppPublisher)) key.SetValue("Publisher", m.AppPublisher);
        if (!string.IsNullOrEmpty(m.AppUrl))
        {
            key.SetValue("URLInfoAbout", m.AppUrl);
            key.SetValue("HelpLink", m.AppUrl);
        }
        key.SetValue("DisplayIcon", displayIcon);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", $"\"{uninstaller}\" /UNINSTALL");
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /UNINSTALL /VERYSILENT");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // Stored in KB as a DWORD: 5,000,000 bytes gives 4882, and very large sizes are capped at
        // int.MaxValue.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024),
            RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Marca a entrada como criada por este instalador.
        key.SetValue("BelvoLix", "1");
    }

    public static void Delete(string appId, bool perMachine)
    {
        try
        {
            using var root = Root(perMachine);
            // With throwOnMissingSubKey false and the catch, removing an absent or inaccessible
            // entry does nothing.
            root.DeleteSubKeyTree(UninstallPath + @"\" + KeyName(appId), throwOnMissingSubKey: false);
        }
        catch { }
    }
}
