/*
 * Builds a searchable list of key-binding commands and answers palette queries against it. The
 * constructor drops the escape command. For each remaining definition it precomputes normalized
 * names and one combined search text, and keeps the definition's position as a tie-breaking order.
 * Search normalizes the query the same way, keeps the commands that contain every query word, and
 * sorts them by Score, lowest first.
 */
using System.Globalization;
using System.Text;

namespace GlassVideoPlayer;

internal sealed class CommandPaletteIndex
{
    private readonly IReadOnlyList<IndexedCommand> _commands;

    public CommandPaletteIndex(IEnumerable<KeyBindingDefinition> definitions)
    {
        // Order is the index after the escape entry has been filtered out, so it follows the
        // enumeration order of the definitions; the search text joins the category, both names,
        // the keywords and the id.
        _commands = definitions
            .Where(definition => !string.Equals(
                definition.Id,
                "interface.escape",
                StringComparison.OrdinalIgnoreCase))
            .Select((definition, order) => new IndexedCommand(
                definition,
                order,
                Normalize(definition.DisplayName),
                Normalize(definition.EnglishName),
                Normalize(string.Join(' ',
                    definition.Category,
                    definition.DisplayName,
                    definition.EnglishName,
                    definition.SearchKeywords,
                    definition.Id))))
            .ToList();
    }

    public IReadOnlyList<KeyBindingDefinition> Search(string query, int maximumResults = 80)
    {
        // Non-positive limits are raised to 1. An empty or punctuation-only query lists the
        // commands in their original order.
        maximumResults = Math.Max(1, maximumResults);
        var normalizedQuery = Normalize(query);
        if (normalizedQuery.Length == 0)
        {
            return _commands.OrderBy(command => command.Order).Take(maximumResults)
                .Select(command => command.Definition).ToList();
        }

        // Each token is matched as a substring, in any order: "screen full" still finds a command
        // whose text holds both "full" and "screen".
        var tokens = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _commands
            .Where(command => tokens.All(token => command.SearchText.Contains(token, StringComparison.Ordinal)))
            .Select(command => new { Command = command, Score = Score(command, normalizedQuery, tokens) })
            .OrderBy(result => result.Score)
            .ThenBy(result => result.Command.Order)
            .Take(maximumResults)
            .Select(result => result.Command.Definition)
            .ToList();
    }

    /// <summary>
    /// Lowercases the text, folds ё to е, strips diacritics through canonical decomposition, and
    /// collapses each run of non-letter, non-digit characters into one space, so "  Play/Pause!! "
    /// becomes "play pause". Null or whitespace input gives an empty string.
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var decomposed = value.Trim().ToLowerInvariant()
            .Replace('ё', 'е')
            .Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var previousWasSeparator = false;

        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousWasSeparator = false;
                continue;
            }

            // The length check skips separators that come before the first letter, and the final
            // Trim drops a trailing one.
            if (!previousWasSeparator && builder.Length > 0)
            {
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Lower is better. An exact match of the display or English name scores 0, and a name that
    /// starts with the whole query scores 10. Otherwise the score is 40 plus the first-occurrence
    /// index of each token in the search text, so tokens found at indexes 9 and 0 score 49.
    /// </summary>
    private static int Score(
        IndexedCommand command,
        string query,
        IReadOnlyList<string> tokens)
    {
        if (command.RussianName == query || command.EnglishName == query)
        {
            return 0;
        }

        if (command.RussianName.StartsWith(query, StringComparison.Ordinal)
            || command.EnglishName.StartsWith(query, StringComparison.Ordinal))
        {
            return 10;
        }

        var score = 40;
        foreach (var token in tokens)
        {
            var index = command.SearchText.IndexOf(token, StringComparison.Ordinal);
            score += Math.Max(0, index);
        }

        return score;
    }

    private sealed record IndexedCommand(
        KeyBindingDefinition Definition,
        int Order,
        string RussianName,
        string EnglishName,
        string SearchText);
}
