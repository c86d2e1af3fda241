/*
 * The LANSALIN search result types that PendingSearch reads and sets, and the language aliases
 * under which LocalSubtitleGuard looks for sidecar subtitles.
 */
using System.Globalization;

namespace Emby.Plugin.WelvaLix;

public static class LansalinLanguageMapper
{
    /// <summary>
    /// Returns the given code with its language's two- and three-letter ISO 639 codes from the
    /// culture data, without repeats; a code the culture data does not know gives only itself.
    /// </summary>
    public static string[] SidecarAliases(string iso)
    {
        CultureInfo? culture = null;
        try { culture = CultureInfo.GetCultureInfo(iso); }
        catch (CultureNotFoundException) { }
        // ICU makes up a culture for any well-formed tag: one with no three-letter code, like the
        // invariant culture, is not a known language.
        if (culture == null || culture.Name.Length == 0 || culture.ThreeLetterISOLanguageName.Length == 0) return new[] { iso };
        return new[] { iso, culture.TwoLetterISOLanguageName, culture.ThreeLetterISOLanguageName }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

// Kind is "ok" on success.
public sealed record LansalinHttpResult<T>(string Kind, T? Body);

public sealed record LansalinSearchResponse(bool Ok, LansalinSearchData? Data);

public sealed record LansalinSearchData(string? State);

public sealed class LansalinSearchRequest
{
    public bool StatusOnly { get; set; }
    public bool Automated { get; set; }
}
