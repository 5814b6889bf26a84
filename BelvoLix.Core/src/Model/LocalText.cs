/*
 * Splits a text on [pt], [en] and [es] tags and returns the section for the requested language,
 * falling back to English, then to the first non-empty section.
 */
using System.Text.RegularExpressions;

namespace BelvoLix.Core.Model;

/// <summary>
/// Markup-based localization for LICENSE texts: "[pt] ... [en] ... [es] ..." picks
/// the install language (manifest Language), falling back to en then the first
/// available section. Unmarked texts are plain and pass through unchanged.
/// </summary>
public static class LocalText
{
    private static readonly Regex Part = new(@"\[(pt|en|es)\]", RegexOptions.CultureInvariant);

    /// <summary>
    /// The text must begin with '[' to count as localized, so a tag appearing only mid-text leaves
    /// it plain.
    /// </summary>
    public static bool IsLocalized(string? s)
        => s is not null && s.StartsWith('[') && Part.IsMatch(s);

    /// <summary>Resolves the text for a language ("auto"/null/unknown, or other codes, fall back).</summary>
    public static string Pick(string? s, string? lang)
    {
        if (string.IsNullOrEmpty(s) || !IsLocalized(s)) return s ?? "";
        var sections = new Dictionary<string, string>();
        var ms = Part.Matches(s);
        for (int i = 0; i < ms.Count; i++)
        {
            int from = ms[i].Index + ms[i].Length;
            int to = i + 1 < ms.Count ? ms[i + 1].Index : s.Length;
            // Each section runs from the end of its tag to the next tag, trimmed. A repeated tag
            // keeps its last section.
            sections[ms[i].Groups[1].Value] = s[from..to].Trim();
        }
        string l = (lang ?? "en").ToLowerInvariant();
        // Only the first two letters are compared, so "pt-BR" selects "pt", while "auto" becomes
        // "au" and falls back.
        if (l.Length > 2) l = l[..2];
        if (sections.TryGetValue(l, out string? v) && v.Length > 0) return v;
        if (sections.TryGetValue("en", out v) && v.Length > 0) return v;
        // For example, "[pt] Olá [en] Hi" asked for "es" returns "Hi". If every section is empty,
        // the whole original string is returned.
        return sections.Values.FirstOrDefault(x => x.Length > 0) ?? s;
    }
}
