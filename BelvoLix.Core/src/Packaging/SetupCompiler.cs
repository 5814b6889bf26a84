/*
 * Compile checks a setup project, finds its stub through StubLocator and its files through
 * ExpandFiles, then builds a manifest whose Files list has the same order and indexes as the
 * resolved file list. Output goes to a temporary file in a fixed order: the stub bytes, a ZIP
 * payload whose entries are named by manifest index plus an optional icon, the serialized
 * manifest, and a trailer holding the payload and manifest lengths. The temporary file is moved
 * over the final name only after the stream has closed, and any failure deletes it. ExpandFiles
 * and IsExcluded are public so the same file resolution can run without a full compile.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Enumeration;
using BelvoLix.Core.Model;
using BelvoLix.Core.Runtime;

namespace BelvoLix.Core.Packaging;

/// <summary>One source file resolved for the payload.</summary>
public sealed record SourceFile(string Source, string Dest, long Size, DateTime ModifiedUtc, FileEntry Entry, string Component);

/// <summary>
/// Builds a self-contained setup.exe from a SetupProject: expands the file entries,
/// compresses them into a ZIP payload, serializes the manifest, and
/// writes stub + payload + manifest + trailer.
/// </summary>
public static class SetupCompiler
{
    /// <summary>Generator version recorded in the image (Manifest.CompilerVersion).</summary>
    public static string Version => typeof(SetupCompiler).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Returns the output path, file count, uncompressed total, output size, elapsed time and
    /// collected warnings. Missing or invalid inputs throw CompileException. Cancellation through
    /// ct surfaces as OperationCanceledException.
    /// </summary>
    public static CompileResult Compile(SetupProject p, string projectDir, CompileOptions? o = null,
        Action<string>? log = null, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        o ??= new CompileOptions();
        log ??= _ => { };
        var sw = Stopwatch.StartNew();
        var warnings = new List<string>();

        // a version given in the options overrides the project's
        if (!string.IsNullOrWhiteSpace(o.AppVersion)) p.AppVersion = o.AppVersion.Trim();

        // An absolute base makes the sources, icon, license and output directory all resolve
        // against the same folder, whatever the process's current directory is.
        projectDir = Path.GetFullPath(projectDir);
        log($"BelvoLix {Version} — compilando \"{p.AppName}\" {p.AppVersion}");

        // These checks run after the options override, so a version given only in the options
        // satisfies the version check.
        if (string.IsNullOrWhiteSpace(p.AppName)) throw new CompileException("Informe o nome do aplicativo.");
        if (string.IsNullOrWhiteSpace(p.AppVersion)) throw new CompileException("Informe a versão do aplicativo.");
        if (string.IsNullOrWhiteSpace(p.AppId)) throw new CompileException("Informe o AppId (identificador único).");
        if (p.Files.Count == 0) throw new CompileException("Nenhum arquivo para instalar.");

        // ---- stub
        var stub = StubLocator.Find(p.Runtime, o.StubDirectory)
            ?? throw new CompileException($"Stub não encontrado ({StubLocator.FileName(p.Runtime)}). Ele deve ficar na pasta \"stubs\" ao lado do BelvoLix (rode build.ps1).");
        log($"Stub: {stub} ({Fmt(new FileInfo(stub).Length)})");

        // ---- files
        var files = ExpandFiles(p, projectDir, warn: w => { warnings.Add(w); log("AVISO: " + w); });
        // A single entry that matches nothing only produces a warning, but a build where every
        // entry resolved to nothing fails here.
        if (files.Count == 0) throw new CompileException("Nenhum arquivo encontrado nas origens informadas.");

        long total = files.Sum(f => f.Size);
        log($"{files.Count} arquivo(s), {Fmt(total)} no total.");

        // The manifest is built before the payload so its entry names can be reused as ZIP entry
        // names at the same index.
        var man = BuildManifest(p, files, total);

        // ---- license text (stored as display text so the image is self-contained)
        LoadLicense(p, projectDir, man);

        // ---- icon
        string? iconPath = null;
        if (!string.IsNullOrWhiteSpace(p.IconFile))
        {
            iconPath = Path.GetFullPath(Path.Combine(projectDir, p.IconFile));
            if (!File.Exists(iconPath)) throw new CompileException("Ícone não encontrado: " + iconPath);
            man.HasIcon = true;
        }

        // ---- output
        string outDir = o.OutputDir ?? Path.Combine(projectDir, ConstantResolver.ExpandProjectVars(p.OutputDir, p));
        // Backslashes become underscores before SanitizeName runs, so "v1\setup" becomes
        // "v1_setup" and cannot point into a subfolder. An empty result falls back to "setup".
        string fileName = ConstantResolver.SanitizeName(ConstantResolver.ExpandProjectVars(o.OutputName ?? p.OutputBaseFilename, p).Replace('\\', '_'));
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "setup";
        Directory.CreateDirectory(outDir);
        string outPath = Path.Combine(outDir, fileName + ".exe");
        string tmpPath = outPath + ".tmp";

        // Any compression value not listed, including the default, maps to Optimal.
        var level = p.Compression switch
        {
            PackCompression.Maximum => CompressionLevel.SmallestSize,
            PackCompression.Fast => CompressionLevel.Fastest,
            PackCompression.None => CompressionLevel.NoCompression,
            _ => CompressionLevel.Optimal,
        };

        try
        {
            using (var output = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024))
            {
                using (var stubFs = File.OpenRead(stub)) stubFs.CopyTo(output);
                // The ZIP payload begins right after the stub bytes, and this offset is used later
                // to measure the payload length.
                long payloadStart = output.Position;

                log("Comprimindo...");
                // The archive is written through an OffsetStream anchored at payloadStart instead
                // of directly into output.
                using (var payload = new OffsetStream(output, payloadStart, null, ownsBase: false))
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Create, leaveOpen: true))
                {
                    long done = 0;
                    var buf = new byte[128 * 1024];
                    for (int i = 0; i < files.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var f = files[i];
                        // man.Files[i] and files[i] describe the same file because BuildManifest
                        // numbered the manifest from this same list.
                        var entry = zip.CreateEntry(man.Files[i].Entry, level);
                        // ZIP timestamps use the DOS date format in local time, so dates are
                        // converted and clamped to its 1980–2107 range.
                        entry.LastWriteTime = ClampZipDate(f.ModifiedUtc.ToLocalTime());
                        using (var dst = entry.Open())
                        using (var fs = new FileStream(f.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
                        {
                            int n;
                            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                dst.Write(buf, 0, n);
                                done += n;
                                // Progress is the fraction of uncompressed bytes read: 30 MB of
                                // 120 MB reports 0.25. A total of zero, meaning only empty files,
                                // reports 1 to avoid dividing by zero.
                                progress?.Report(total == 0 ? 1 : (double)done / total);
                            }
                        }
                    }

                    // The icon goes in under the fixed name "icon.ico", matching the HasIcon flag
                    // set in the manifest earlier.
                    if (iconPath != null)
                    {
                        using var dst = zip.CreateEntry("icon.ico", level).Open();
                        using var fs = File.OpenRead(iconPath);
                        fs.CopyTo(dst);
                    }
                }

                // The length is measured after the archive is disposed, so the ZIP central
                // directory written on disposal is counted.
                long payloadLength = output.Length - payloadStart;

                output.Seek(0, SeekOrigin.End);
                byte[] manifestBytes = Payload.SerializeManifest(man);
                output.Write(manifestBytes);
                // The trailer comes last and records both lengths, so the file end together with
                // these two numbers locates the manifest and the payload.
                Payload.WriteTrailer(output, payloadLength, manifestBytes.Length);
            }

            // Move into place only on success; keeps a previously good setup.exe if this attempt fails.
            try { File.Move(tmpPath, outPath, overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new CompileException("Não foi possível gravar " + outPath + " (o instalador está aberto?): " + ex.Message);
            }
        }
        catch
        {
            // Errors from the cleanup are swallowed so that the original exception is the one
            // rethrown.
            try { File.Delete(tmpPath); } catch { }
            throw;
        }

        long size = new FileInfo(outPath).Length;
        sw.Stop();
        log($"Gerado: {outPath} ({Fmt(size)}) em {sw.Elapsed.TotalSeconds:0.0} s.");
        progress?.Report(1);
        return new CompileResult(outPath, files.Count, total, size, sw.Elapsed, warnings);
    }

    /// <summary>Resolves the file entries into concrete source→dest pairs. Public so the IDE can preview.</summary>
    public static List<SourceFile> ExpandFiles(SetupProject p, string projectDir, Action<string>? warn = null)
    {
        warn ??= _ => { };
        // Maps each destination path, compared case-insensitively, to its index in list. A later
        // entry with the same destination replaces the file in place and keeps the first one's
        // position and entry number.
        var byDest = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var list = new List<SourceFile>();

        void Add(string src, string dest, FileEntry e)
        {
            var fi = new FileInfo(src);
            var sf = new SourceFile(fi.FullName, dest, fi.Length, fi.LastWriteTimeUtc, e, e.Component?.Trim() ?? "");
            if (byDest.TryGetValue(dest, out int existing))
            {
                // components: a file duplicated across entries belongs to whichever wires it in
                var prev = list[existing];
                // An empty component on either side means the file is always installed, so the
                // merged file stays unconditional. Otherwise the two lists are united, so "docs"
                // and "docs,extra" give "docs,extra".
                string cp = prev.Component.Length == 0 || sf.Component.Length == 0
                    ? ""
                    : string.Join(",", (prev.Component + "," + sf.Component).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase));
                // A warning is raised only when a different source overwrites the destination
                // under the same component. Differing components count as intended wiring.
                if (!string.Equals(prev.Source, sf.Source, StringComparison.OrdinalIgnoreCase) && prev.Component == sf.Component)
                    warn(dest + " aparece mais de uma vez; vale a última origem (" + src + ").");
                list[existing] = sf with { Component = cp };
            }
            else { byDest[dest] = list.Count; list.Add(sf); }
        }

        foreach (var f in p.Files)
        {
            // Quotes are stripped so that paths pasted with quotes around them still resolve.
            string srcSpec = ConstantResolver.ExpandProjectVars(f.Source, p).Trim().Trim('"');
            if (srcSpec.Length == 0) { warn("Entrada de arquivo sem origem ignorada."); continue; }
            // The trailing backslash is removed so that joining with "\" + name never produces a
            // double separator. An empty destination defaults to "{app}".
            string dest = ConstantResolver.ExpandProjectVars(f.DestDir, p).Trim().TrimEnd('\\');
            if (dest.Length == 0) dest = "{app}";
            string full = Path.GetFullPath(Path.Combine(projectDir, srcSpec));
            var masks = (f.Excludes ?? "").Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            string baseDir; string filter;
            // A source is one of three shapes: an existing folder (all its files), a wildcard in
            // the last segment (matching files in its folder), or a single file.
            if (Directory.Exists(full)) { baseDir = full; filter = "*"; }
            else if (Path.GetFileName(full).IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                baseDir = Path.GetDirectoryName(full)!; filter = Path.GetFileName(full);
                if (!Directory.Exists(baseDir)) throw new CompileException("Pasta de origem não encontrada: " + baseDir);
            }
            else
            {
                // A single file goes directly under dest with its own name, and the exclusion
                // masks are not applied to it.
                if (File.Exists(full)) { Add(full, dest + "\\" + Path.GetFileName(full), f); continue; }
                throw new CompileException("Arquivo ou pasta de origem não encontrado: " + full);
            }

            int matched = 0;
            // Files with the System attribute are skipped. Because IgnoreInaccessible is false, an
            // unreadable folder throws instead of being silently left out.
            var opt = new EnumerationOptions { RecurseSubdirectories = f.Recursive, MatchType = MatchType.Win32, AttributesToSkip = FileAttributes.System, IgnoreInaccessible = false };
            // Sorting makes the file order, and therefore the f/NNNNN numbering, the same from one
            // build to the next.
            foreach (var file in Directory.EnumerateFiles(baseDir, filter, opt).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Keeping the relative path preserves the folder tree under dest: baseDir C:\b and
                // file C:\b\x\y.dll become "{app}\x\y.dll".
                string rel = Path.GetRelativePath(baseDir, file).Replace(Path.DirectorySeparatorChar, '\\');
                if (IsExcluded(rel, masks)) continue;
                Add(file, dest + "\\" + rel, f);
                matched++;
            }
            if (matched == 0) warn("Nenhum arquivo em \"" + srcSpec + "\".");
        }
        return list;
    }

    /// <summary>True when the file (relative path) matches one of the masks by name, path or folder.</summary>
    public static bool IsExcluded(string rel, string[] masks)
    {
        if (masks.Length == 0) return false;
        var comps = rel.Split('\\');
        string name = comps[^1];
        foreach (var raw in masks)
        {
            // Backslashes at the edges are trimmed, so "\obj\" behaves like "obj".
            string m = raw.Trim('\\');
            if (m.Length == 0) continue;
            // A mask like "*.pdb" is matched against the file name alone.
            if (FileSystemName.MatchesSimpleExpression(m.AsSpan(), name.AsSpan(), ignoreCase: true)) return true;
            // Only masks containing a backslash are compared with the whole relative path, with
            // both sides switched to forward slashes.
            if (m.Contains('\\') && FileSystemName.MatchesSimpleExpression(m.Replace('\\', '/').AsSpan(), rel.Replace('\\', '/').AsSpan(), true)) return true;
            // The last component is skipped because it is the file name, so the mask "obj"
            // excludes "obj\Debug\a.dll" through its first folder.
            for (int i = 0; i < comps.Length - 1; i++)
                if (FileSystemName.MatchesSimpleExpression(m.AsSpan(), comps[i].AsSpan(), ignoreCase: true)) return true;
        }
        return false;
    }

    private static SetupManifest BuildManifest(SetupProject p, List<SourceFile> files, long total)
    {
        // Xp expands project variables. Name, version, publisher, URL and AppId are only trimmed,
        // not expanded.
        string Xp(string s) => ConstantResolver.ExpandProjectVars(s, p);
        var m = new SetupManifest
        {
            CompilerVersion = Version,
            CompiledAtUtc = DateTime.UtcNow,
            AppName = p.AppName.Trim(),
            AppVersion = p.AppVersion.Trim(),
            AppPublisher = p.AppPublisher.Trim(),
            AppUrl = p.AppUrl.Trim(),
            AppId = p.AppId.Trim(),
            MainExe = Xp(p.MainExe).Trim(),
            DefaultDir = Xp(p.DefaultDir).Trim(),
            GroupName = Xp(p.GroupName).Trim(),
            AllowChangeDir = p.AllowChangeDir,
            UninstallShortcut = p.UninstallShortcut,
            CloseRunningApps = p.CloseRunningApps,
            Privileges = p.Privileges,
            Language = string.IsNullOrWhiteSpace(p.Language) ? "auto" : p.Language.Trim().ToLowerInvariant(),
            TotalSize = total,
        };
        // With no default directory given, "{autopf}\" is followed by the app name, and the group
        // name falls back to the app name as well.
        if (m.DefaultDir.Length == 0) m.DefaultDir = "{autopf}\\" + m.AppName;
        if (m.GroupName.Length == 0) m.GroupName = m.AppName;
        foreach (var c in p.Components)
            m.Components.Add(new ComponentEntry { Name = c.Name.Trim(), Description = Xp(c.Description), Checked = c.Checked || c.Fixed, Fixed = c.Fixed });

        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            m.Files.Add(new ManifestFile
            {
                Entry = "f/" + i.ToString("D5"),
                Dest = f.Dest,
                Size = f.Size,
                ModifiedUtc = f.ModifiedUtc,
                OnlyIfNotExists = f.Entry.OnlyIfNotExists,
                NeverUninstall = f.Entry.NeverUninstall,
                Component = f.Component,
            });
        }
        foreach (var s in p.Shortcuts)
            m.Shortcuts.Add(new ShortcutEntry
            {
                Name = Xp(s.Name).Trim(),
                Target = Xp(s.Target).Trim(),
                Arguments = Xp(s.Arguments),
                IconFile = Xp(s.IconFile).Trim(),
                StartMenu = s.StartMenu,
                Desktop = s.Desktop,
                Component = s.Component?.Trim() ?? "",
            });
        foreach (var r in p.Run)
            m.Run.Add(new RunEntry { When = r.When, File = Xp(r.File).Trim(), Arguments = Xp(r.Arguments), Description = Xp(r.Description), Hidden = r.Hidden, Wait = r.Wait, Component = r.Component?.Trim() ?? "" });

        // a file/entry wired to an undefined component would silently never install — fail the build instead
        var defined = m.Components.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Component lists on files, shortcuts and run steps may be separated by ',' or ';'. Every
        // name must match a defined component, ignoring case.
        foreach (var cn in m.Files.Select(f => f.Component).Concat(m.Shortcuts.Select(s => s.Component)).Concat(m.Run.Select(r => r.Component))
                                  .SelectMany(c => c.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!defined.Contains(cn)) throw new CompileException($"Componente \"{cn}\" usado mas não definido na aba Componentes.");
        return m;
    }

    private static void LoadLicense(SetupProject p, string projectDir, SetupManifest m)
    {
        if (string.IsNullOrWhiteSpace(p.LicenseFile)) return;
        string path = Path.GetFullPath(Path.Combine(projectDir, p.LicenseFile));
        if (!File.Exists(path)) throw new CompileException("Arquivo de licença não encontrado: " + path);
        // Read as raw bytes: RTF as Latin-1, plain text as strict UTF-8 with a Latin-1 fallback.
        byte[] bytes = File.ReadAllBytes(path);
        // Whether the license is RTF is decided only by the ".rtf" extension. RTF is kept as
        // Latin-1 text.
        m.LicenseIsRtf = path.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase);
        if (m.LicenseIsRtf)
        {
            m.LicenseText = System.Text.Encoding.Latin1.GetString(bytes);
            return;
        }
        // Strict UTF-8 throws on invalid bytes, which sends non-UTF-8 text to the Latin-1
        // fallback. A leading BOM is removed from the decoded string.
        try { m.LicenseText = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (System.Text.DecoderFallbackException) { m.LicenseText = System.Text.Encoding.Latin1.GetString(bytes); }
    }

    private static DateTimeOffset ClampZipDate(DateTime d)
    {
        // The clamp works on the year alone, so for example 1975-06-01 becomes 1980-01-01.
        if (d.Year < 1980) d = new DateTime(1980, 1, 1);
        if (d.Year > 2107) d = new DateTime(2107, 12, 31);
        return new DateTimeOffset(d);
    }

    /// <summary>
    /// Sizes use binary units: 1536 gives "1.5 KB" and 5 &lt;&lt; 20 gives "5.0 MB".
    /// </summary>
    public static string Fmt(long bytes) =>
        bytes >= 1 << 30 ? $"{bytes / (double)(1 << 30):0.00} GB"
        : bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):0.0} MB"
        : bytes >= 1 << 10 ? $"{bytes / 1024.0:0.0} KB"
        : $"{bytes} B";
}
