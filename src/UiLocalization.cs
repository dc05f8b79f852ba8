/*
 * Loads language packs embedded as JSON resources into a static table keyed by lowercase language
 * code, and uses it to pick, format and translate UI strings. Text and templates are keyed by
 * canonical English strings, English aliases redirect alternate keys, and a missing translation
 * falls back to the English entry and then to the key itself. Translate also accepts strings
 * already rendered in any pack's language: it maps them back to canonical keys through a reverse
 * lookup and through regexes built from every template. ValidateLanguagePacks compares every pack
 * with English and returns the problems as messages.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GlassVideoPlayer;

/// <summary>
/// Code is the lowercase pack key that Normalize accepts, and NativeName is the name as read from
/// that pack.
/// </summary>
internal sealed record UiLanguageOption(string Code, string NativeName);

internal static class UiLocalization
{
    public const string English = "en";
    public const string Russian = "ru";

    /// <summary>
    /// Immutable form of one pack, with every dictionary keyed ordinally; aliases and
    /// TranslateArguments are read only from the English pack.
    /// </summary>
    private sealed record LanguagePack(
        string Code,
        string NativeName,
        IReadOnlyDictionary<string, string> Text,
        IReadOnlyDictionary<string, string> Templates,
        IReadOnlyDictionary<string, string> TextAliases,
        IReadOnlyDictionary<string, string> TemplateAliases,
        IReadOnlyDictionary<string, int[]> TranslateArguments
    );

    /// <summary>
    /// JSON shape of one resource; LoadPacks matches property names case-insensitively and turns
    /// null sections into empty dictionaries.
    /// </summary>
    private sealed class LanguagePackDocument
    {
        public string Code { get; set; } = string.Empty;
        public string NativeName { get; set; } = string.Empty;
        public Dictionary<string, string>? Text { get; set; }
        public Dictionary<string, string>? Templates { get; set; }
        public Dictionary<string, string>? TextAliases { get; set; }
        public Dictionary<string, string>? TemplateAliases { get; set; }
        public Dictionary<string, int[]>? TranslateArguments { get; set; }
    }

    /// <summary>
    /// CanonicalTemplate is the key used to format in the target pack, PlaceholderCount is the
    /// highest index plus one, and LiteralLength orders the matchers.
    /// </summary>
    private sealed record TemplateMatcher(
        string CanonicalTemplate,
        Regex Pattern,
        int PlaceholderCount,
        int LiteralLength
    );

    /// <summary>
    /// Static initializers run top to bottom and the following fields all read Packs, so Packs must
    /// stay declared first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LanguagePack> Packs = LoadPacks();
    private static readonly IReadOnlyDictionary<string, string> CanonicalByTranslation =
        BuildCanonicalLookup();
    private static readonly IReadOnlyList<TemplateMatcher> TemplateMatchers =
        BuildTemplateMatchers();

    /// <summary>
    /// English comes first, Russian second, and the rest follow by native name in the culture
    /// current when the type initializes.
    /// </summary>
    public static IReadOnlyList<UiLanguageOption> SupportedLanguages { get; } =
        Packs.Values
            .OrderBy(pack => pack.Code == English ? 0 : pack.Code == Russian ? 1 : 2)
            .ThenBy(pack => pack.NativeName, StringComparer.CurrentCultureIgnoreCase)
            .Select(pack => new UiLanguageOption(pack.Code, pack.NativeName))
            .ToArray();

    /// <summary>
    /// Matches case-insensitively and returns the stored key, so "RU" gives "ru", while blank,
    /// unknown or untrimmed input such as " ru" gives "en".
    /// </summary>
    public static string Normalize(string? language)
        => string.IsNullOrWhiteSpace(language)
            ? English
            : Packs.Keys.FirstOrDefault(code => string.Equals(
                code,
                language,
                StringComparison.OrdinalIgnoreCase)) ?? English;

    public static bool IsRussian(string? language)
        => Normalize(language) == Russian;

    public static string GetNativeName(string? language)
    {
        string code = Normalize(language);
        return Packs.TryGetValue(code, out LanguagePack? pack)
            ? pack.NativeName
            : code;
    }

    /// <summary>
    /// English and Russian return the caller's literals without touching the packs; other languages
    /// translate the English literal through Translate.
    /// </summary>
    public static string Choose(string? language, string english, string russian)
    {
        string code = Normalize(language);
        return code == Russian
            ? russian
            : code == English
                ? english
                : Translate(english, code);
    }

    /// <summary>
    /// The key goes through English aliases, then the target text, the English text and finally the
    /// key itself, so an unknown key is shown as-is instead of throwing.
    /// </summary>
    public static string Get(string? language, string englishKey)
        => GetText(Packs[Normalize(language)], ResolveTextKey(englishKey));

    /// <summary>
    /// Formats with the culture named by the pack code, so that code must be a culture name .NET
    /// recognizes, and the template must not reference more arguments than are passed.
    /// </summary>
    public static string Format(
        string? language,
        string canonicalTemplate,
        params object[] arguments)
    {
        LanguagePack pack = Packs[Normalize(language)];
        string template = ResolveTemplate(
            pack.Templates,
            ResolveTemplateKey(canonicalTemplate));
        return string.Format(
            CultureInfo.GetCultureInfo(pack.Code),
            template,
            arguments);
    }

    /// <summary>
    /// Uses binary units, dividing by 1024 per step; for example, 3000 bytes gives 2.9296875, shown
    /// as "2.9 KB", with a comma in cultures that use one.
    /// </summary>
    public static string FormatBytes(long bytes, string? language)
    {
        // Negative sizes are clamped and shown as "0 B".
        long safe = Math.Max(0, bytes);
        CultureInfo culture = CultureInfo.GetCultureInfo(Normalize(language));
        // Gigabytes keep up to two decimals, so 1_610_612_736 bytes is "1.5 GB", while smaller
        // units keep one.
        if (safe >= 1024L * 1024L * 1024L)
        {
            return Format(
                language,
                "{0} GB",
                (safe / 1_073_741_824.0).ToString("0.##", culture));
        }
        if (safe >= 1024L * 1024L)
        {
            return Format(
                language,
                "{0} MB",
                (safe / 1_048_576.0).ToString("0.#", culture));
        }
        if (safe >= 1024L)
        {
            return Format(
                language,
                "{0} KB",
                (safe / 1024.0).ToString("0.#", culture));
        }
        return Format(language, "{0} B", safe);
    }

    /// <summary>
    /// Outside Russian, only a count of exactly 1 is singular, so 0 uses the plural template.
    /// </summary>
    public static string FormatMarkerCount(int count, string? language)
    {
        if (!IsRussian(language))
        {
            return Format(
                language,
                count == 1 ? "{0} marker" : "{0} markers",
                count);
        }

        // Russian rule: 11 to 14 take the many form, a last digit of 1 takes the singular, and 2
        // to 4 take the few form; so 21 is singular, 12 many, 23 few and 25 many. Negative counts
        // give negative remainders and always end up with "{0} markers".
        int mod100 = count % 100;
        int mod10 = count % 10;
        string template =
            mod100 is >= 11 and <= 14 ? "{0} markers" :
            mod10 == 1 ? "{0} marker" :
            mod10 is >= 2 and <= 4 ? "Marker.Count.Few" :
            "{0} markers";
        return Format(language, template, count);
    }

    /// <summary>
    /// Tries exact matches first, then templates, and splits multi-line input last, so a whole
    /// known string wins over a line-by-line translation.
    /// </summary>
    public static string Translate(string? value, string? language)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null input comes back as an empty string.
            return value ?? string.Empty;
        }

        LanguagePack target = Packs[Normalize(language)];
        if (Packs[English].Text.ContainsKey(value))
        {
            return GetText(target, value);
        }
        if (Packs[English].TextAliases.TryGetValue(value, out string? alias))
        {
            return GetText(target, alias);
        }
        // The value is already in some pack's language, so it is mapped back to its key and then
        // into the target.
        if (CanonicalByTranslation.TryGetValue(value, out string? canonical))
        {
            return GetText(target, canonical);
        }

        // Matchers run from the most fixed text to the least, and the first full match decides the
        // template.
        foreach (TemplateMatcher matcher in TemplateMatchers)
        {
            Match match = matcher.Pattern.Match(value);
            if (!match.Success)
            {
                continue;
            }

            string template = ResolveTemplate(target.Templates, matcher.CanonicalTemplate);
            // Indexes the template skips still get a slot; their capture group does not exist, so
            // they receive an empty string.
            var translatedArguments = new object[matcher.PlaceholderCount];
            for (int index = 0; index < translatedArguments.Length; index++)
            {
                string argument = match.Groups[$"p{index}"].Value;
                // Only indexes listed in the English TranslateArguments for this template are
                // translated recursively, while others such as numbers are copied as captured.
                translatedArguments[index] = Packs[English].TranslateArguments.TryGetValue(
                        matcher.CanonicalTemplate,
                        out int[]? translatableIndexes)
                    && translatableIndexes.Contains(index)
                    ? Translate(argument, target.Code)
                    : argument;
            }
            // Every argument is already a string, so the invariant culture changes nothing in the
            // output.
            return string.Format(
                CultureInfo.InvariantCulture,
                template,
                translatedArguments);
        }

        // Each run of characters between line breaks is translated on its own and the breaks are
        // kept; a single line that matched nothing comes back unchanged.
        return value.Contains('\n')
            ? Regex.Replace(
                value,
                @"[^\r\n]+",
                line => Translate(line.Value, target.Code))
            : value;
    }

    /// <summary>
    /// True only when every pack defines the key after alias resolution; the English fallback does
    /// not count.
    /// </summary>
    internal static bool HasText(string canonical)
        => Packs.Values.All(
            pack => pack.Text.ContainsKey(ResolveTextKey(canonical)));

    internal static bool HasTemplate(string canonicalTemplate)
        => Packs.Values.All(
            pack => pack.Templates.ContainsKey(
                ResolveTemplateKey(canonicalTemplate)));

    /// <summary>
    /// Reads every embedded resource whose name contains ".Localization." and ends in ".json".
    /// </summary>
    private static IReadOnlyDictionary<string, LanguagePack> LoadPacks()
    {
        Assembly assembly = typeof(UiLocalization).Assembly;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var result = new Dictionary<string, LanguagePack>(StringComparer.OrdinalIgnoreCase);
        foreach (string resourceName in assembly.GetManifestResourceNames()
            .Where(name =>
                name.Contains(".Localization.", StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                continue;
            }

            LanguagePackDocument? document = JsonSerializer.Deserialize<LanguagePackDocument>(
                stream,
                options);
            // Documents without a code or native name are skipped silently.
            if (document == null
                || string.IsNullOrWhiteSpace(document.Code)
                || string.IsNullOrWhiteSpace(document.NativeName))
            {
                continue;
            }

            // The table is case-insensitive, so a later resource with the same code in any casing
            // replaces the earlier one.
            string normalizedCode = document.Code.Trim().ToLowerInvariant();
            result[normalizedCode] = new LanguagePack(
                normalizedCode,
                document.NativeName.Trim(),
                new Dictionary<string, string>(
                    document.Text ?? new Dictionary<string, string>(),
                    StringComparer.Ordinal),
                new Dictionary<string, string>(
                    document.Templates ?? new Dictionary<string, string>(),
                    StringComparer.Ordinal),
                new Dictionary<string, string>(
                    document.TextAliases ?? new Dictionary<string, string>(),
                    StringComparer.Ordinal),
                new Dictionary<string, string>(
                    document.TemplateAliases ?? new Dictionary<string, string>(),
                    StringComparer.Ordinal),
                new Dictionary<string, int[]>(
                    document.TranslateArguments ?? new Dictionary<string, int[]>(),
                    StringComparer.Ordinal));
        }

        // Every fallback reads Packs[English], so without it the type initializer throws and no
        // member of this class can be used.
        if (!result.ContainsKey(English))
        {
            throw new InvalidOperationException("The embedded English language pack is required.");
        }
        return result;
    }

    /// <summary>
    /// Resolves a single level: an alias that points to another alias is not followed further.
    /// </summary>
    private static string ResolveTextKey(string key)
        => Packs[English].TextAliases.TryGetValue(key, out string? alias) ? alias : key;

    private static string ResolveTemplateKey(string key)
        => Packs[English].TemplateAliases.TryGetValue(key, out string? alias)
            ? alias : key;

    private static string GetText(LanguagePack target, string canonical)
        => ResolveText(target.Text, canonical);

    /// <summary>
    /// Target pack first, then English, then the canonical string itself, so the result is never
    /// null.
    /// </summary>
    internal static string ResolveText(
        IReadOnlyDictionary<string, string> translations,
        string canonical)
    {
        if (translations.TryGetValue(canonical, out string? exact))
        {
            return exact;
        }
        return Packs[English].Text.TryGetValue(canonical, out string? english)
            ? english
            : canonical;
    }

    /// <summary>
    /// After both template tables it falls back to English text and then to the canonical string,
    /// so a literal such as "{0} B" still works as its own format string.
    /// </summary>
    internal static string ResolveTemplate(
        IReadOnlyDictionary<string, string> translations,
        string canonical)
    {
        if (translations.TryGetValue(canonical, out string? exact))
        {
            return exact;
        }
        return Packs[English].Templates.TryGetValue(canonical, out string? english)
            ? english
            : ResolveText(translations, canonical);
    }

    /// <summary>
    /// English is checked against itself as well, which catches blank English values and Cyrillic
    /// keys; an empty list means every check passed.
    /// </summary>
    internal static IReadOnlyList<string> ValidateLanguagePacks()
    {
        var errors = new List<string>();
        LanguagePack english = Packs[English];
        foreach (LanguagePack pack in Packs.Values)
        {
            ValidateEntries(pack.Code, "text", english.Text, pack.Text, errors);
            ValidateEntries(
                pack.Code,
                "templates",
                english.Templates,
                pack.Templates,
                errors);
        }
        foreach ((string alias, string target) in english.TextAliases)
        {
            if (!english.Text.ContainsKey(target))
            {
                errors.Add($"Text alias '{alias}' references unknown key '{target}'.");
            }
        }
        foreach ((string alias, string target) in english.TemplateAliases)
        {
            if (!english.Templates.ContainsKey(target))
            {
                errors.Add($"Template alias '{alias}' references unknown key '{target}'.");
            }
        }
        // Each listed index must exist in the English template, so [1] on a template that has only
        // {0} is reported.
        foreach ((string template, int[] indexes) in english.TranslateArguments)
        {
            if (!english.Templates.TryGetValue(template, out string? englishTemplate)
                || indexes.Any(index =>
                    !GetPlaceholderIndexes(englishTemplate).Contains(index)))
            {
                errors.Add(
                    $"Invalid translatable argument metadata for '{template}'.");
            }
        }
        return errors;
    }

    internal static void ValidateEntries(
        string language,
        string section,
        IReadOnlyDictionary<string, string> english,
        IReadOnlyDictionary<string, string> translations,
        ICollection<string> errors)
    {
        foreach ((string key, string englishValue) in english)
        {
            // Tests the Cyrillic block U+0400 to U+04FF; since this runs once per pack, one bad
            // key is reported once for each pack.
            if (key.Any(character => character is >= '\u0400' and <= '\u04FF'))
            {
                errors.Add($"The English {section} key '{key}' contains Cyrillic.");
            }
            // A missing or blank value skips the remaining checks for that key.
            if (!translations.TryGetValue(key, out string? translated)
                || string.IsNullOrWhiteSpace(translated))
            {
                errors.Add($"{language}/{section} is missing '{key}'.");
                continue;
            }
            // Compares sorted, distinct index sets, so order, repeats, alignment and format
            // specifiers may differ: "{1}, {0:N0}" matches "{0} {1}".
            if (!GetPlaceholderIndexes(englishValue).SequenceEqual(
                GetPlaceholderIndexes(translated)))
            {
                errors.Add($"{language}/{section} has incompatible placeholders for '{key}'.");
            }
            if (section == "templates")
            {
                try
                {
                    // Catches syntax errors, such as unbalanced braces, that the placeholder check
                    // does not catch.
                    CompositeFormat.Parse(translated);
                }
                catch (FormatException)
                {
                    errors.Add($"{language}/{section} has an invalid format string for '{key}'.");
                }
            }
        }
        // Keys that English lacks are reported as unknown.
        foreach (string key in translations.Keys.Except(english.Keys, StringComparer.Ordinal))
        {
            errors.Add($"{language}/{section} has unknown key '{key}'.");
        }
    }

    /// <summary>
    /// Skips escaped "{{0}}" and accepts alignment and format parts, so "{1} / {0:N0} {1}" yields
    /// [0, 1].
    /// </summary>
    private static int[] GetPlaceholderIndexes(string template)
        => Regex.Matches(
                template,
                @"(?<!\{)\{(?<index>\d+)(?:,[^}:]+)?(?::[^}]+)?\}(?!\})")
            .Select(match => int.Parse(
                match.Groups["index"].Value,
                CultureInfo.InvariantCulture))
            .Distinct()
            .OrderBy(index => index)
            .ToArray();

    /// <summary>
    /// Maps every translated value back to its key; TryAdd keeps the first key enumerated when
    /// values repeat, and English aliases are then written over it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCanonicalLookup()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (LanguagePack pack in Packs.Values)
        {
            foreach ((string key, string value) in pack.Text)
            {
                result.TryAdd(value, key);
            }
        }
        foreach ((string alias, string target) in Packs[English].TextAliases)
        {
            result[alias] = target;
        }
        return result;
    }

    /// <summary>
    /// Covers every pack's templates plus the English template aliases reversed, so an alias string
    /// also matches and maps to its target key.
    /// </summary>
    private static IReadOnlyList<TemplateMatcher> BuildTemplateMatchers()
    {
        var matchers = new List<TemplateMatcher>();
        foreach ((string template, string translation) in
            Packs.Values.SelectMany(pack => pack.Templates)
                .Concat(Packs[English].TemplateAliases.Select(
                    pair => new KeyValuePair<string, string>(pair.Value, pair.Key))))
        {
            // Only bare {n} placeholders become capture groups; a template with none is skipped
            // and is never matched by Translate.
            int[] indexes = Regex.Matches(translation, @"\{(?<index>\d+)\}")
                .Select(match => int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture))
                .Distinct()
                .OrderBy(index => index)
                .ToArray();
            if (indexes.Length == 0)
            {
                continue;
            }

            // For example, "{0} and {2}" gives 3 arguments.
            int argumentCount = indexes[^1] + 1;
            // The whole template is escaped so literal text matches exactly; each escaped
            // placeholder then becomes a lazy named group pN, and Singleline lets a capture span
            // line breaks.
            string pattern = Regex.Escape(translation);
            foreach (int index in indexes)
            {
                pattern = pattern.Replace(
                    Regex.Escape($"{{{index}}}"),
                    $"(?<p{index}>.*?)",
                    StringComparison.Ordinal);
            }
            matchers.Add(new TemplateMatcher(
                template,
                new Regex("^" + pattern + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant),
                argumentCount,
                translation.Length - indexes.Length * 3));
        }
        // The longest fixed text comes first so a specific template beats a looser one that could
        // also match; ties keep their enumeration order.
        return matchers.OrderByDescending(matcher => matcher.LiteralLength).ToArray();
    }
}
