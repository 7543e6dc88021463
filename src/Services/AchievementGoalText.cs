/*
 * Strips an achievement's target count out of its objective phrase so that the number appears only
 * in the progress counter. It also formats counts for the current UI language and appends step
 * numerals to titles. WithoutCount finds every number token and drops those whose digits equal the
 * target, together with an adjacent "раз/раза/times" unit, then rebuilds and tidies the string.
 * SelfTest runs WithoutCount over every achievement description in both languages and over fixed
 * sample phrases. It throws on the first mismatch; otherwise it returns how many texts were
 * checked and how many digits remain.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AionDropTracker.Services;

/// <summary>Shows the target count only in the compact progress counter and keeps the objective phrase natural.</summary>
internal static class AchievementGoalText
{
    /// <summary>
    /// Matches a number that is not glued to letters or digits, with an optional ×, Latin x or
    /// Cyrillic х prefix. Group 1 holds the digits with any inner spaces, dots or commas, so "x300"
    /// and "1 000" are each one token.
    /// </summary>
    private static readonly Regex NumberToken = new(
        @"(?<![\p{L}\d])(?:[×xх]\s*)?(\d(?:[\d\s.,]*\d)?)(?![\p{L}\d])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Returns the objective with every occurrence of targetCount removed; match indices refer to
    /// the whitespace-collapsed copy built below, never to the raw source.
    /// </summary>
    internal static string WithoutCount(string source, int targetCount)
    {
        if (string.IsNullOrWhiteSpace(source))
            return "";

        var text = Regex.Replace(source.Trim(), @"\s+", " ");
        // Invariant formatting gives bare digits, e.g. 1000 becomes "1000", which is compared with
        // token digits after their separators are stripped.
        var normalizedTarget = targetCount.ToString(CultureInfo.InvariantCulture);
        var removals = new List<(int Start, int Length)>();
        foreach (Match match in NumberToken.Matches(text))
        {
            // Removing separators makes "1 000", "1.000" and "1,000" all equal "1000" for the
            // comparison.
            var number = Regex.Replace(match.Groups[1].Value, @"[\s.,]", "");
            // Other numbers, such as the 5 in "найти 5 ключей", are left in place.
            if (number != normalizedTarget)
                continue;

            var start = match.Index;
            var end = match.Index + match.Length;

            // Remove the phrase count as well as the number. "2 раза" and
            // "2 times" otherwise leak into the objective wording.
            var beforeCountUnit = Regex.Match(text[..start], @"\s+(?:раза?|times?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // A unit directly before the number pulls the start back over the unit and its leading
            // whitespace.
            if (beforeCountUnit.Success)
                start = beforeCountUnit.Index;

            // For "Complete the event 2 times" the token is "2", so this suffix match extends the
            // range over " times"; \b keeps it from matching the start of a longer word such as
            // "timestamp".
            var afterCountUnit = Regex.Match(text[end..], @"^\s*(?:раза?|times?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (afterCountUnit.Success)
                end += afterCountUnit.Length;

            // Ranges are only recorded here, so every Start stays valid against the unchanged text
            // until the rebuild.
            removals.Add((start, end - start));
        }

        var builder = new System.Text.StringBuilder(text.Length);
        var position = 0;
        // Ranges are applied left to right; each is replaced by one space so neighbouring words do
        // not fuse, e.g. "Убить x300 врагов" becomes "Убить   врагов" before the later whitespace
        // collapse.
        foreach (var removal in removals.OrderBy(x => x.Start))
        {
            if (removal.Start < position)
                continue; // Defensive guard against overlapping removals.

            builder.Append(text, position, removal.Start - position);
            builder.Append(' ');
            position = removal.Start + removal.Length;
        }
        // Copies the tail after the last removal, or the whole text when nothing matched.
        builder.Append(text, position, text.Length - position);

        var value = builder.ToString();
        // Normalize the е/ё spelling of «полёта».
        value = Regex.Replace(value, @"\bполета\b", "полёта", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // A count at either edge can leave dangling separators: "Collect items: 10" with target 10
        // becomes "Collect items: ", and this trim yields "Collect items".
        value = Regex.Replace(value, @"\s+", " ").Trim(' ', ',', ':', ';', '-', '—', '–', '.', '·');
        value = Regex.Replace(value, @"\s+", " ").Trim();
        // When fewer than three letters survive, the normalized original is returned instead; for
        // "300" with target 300 the result would be empty, so "300" is kept.
        return value.Count(char.IsLetter) >= 3 ? value : text;
    }

    /// <summary>
    /// Without a target this overload only trims and collapses whitespace and keeps every number.
    /// </summary>
    internal static string WithoutCount(string source)
        => string.IsNullOrWhiteSpace(source) ? "" : Regex.Replace(source.Trim(), @"\s+", " ");

    internal static string Number(uint value) => Number((long)value);
    internal static string Number(int value) => Number((long)value);
    /// <summary>
    /// Uses en-US grouping when Lang.Language is "en" and ru-RU otherwise. The Russian group
    /// separator, a non-breaking or narrow no-break space, is swapped for a plain space, so 12345
    /// shows as "12 345" in Russian and "12,345" in English.
    /// </summary>
    private static string Number(long value)
    {
        var culture = Lang.Language == "en" ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("ru-RU");
        return value.ToString("N0", culture).Replace('\u00A0', ' ').Replace('\u202F', ' ');
    }

    /// <summary>Appends the step as a roman numeral unless the title already ends with it.</summary>
    internal static string WithStep(string title, int step)
    {
        var value = title?.Trim() ?? "";
        // Steps 1–10 map to ASCII roman letters and to single Unicode roman numeral characters;
        // any other step falls back to decimal digits and has no glyph.
        var roman = step switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", 6 => "VI", 7 => "VII", 8 => "VIII", 9 => "IX", 10 => "X", _ => step.ToString() };
        var glyph = step switch { 1 => "Ⅰ", 2 => "Ⅱ", 3 => "Ⅲ", 4 => "Ⅳ", 5 => "Ⅴ", 6 => "Ⅵ", 7 => "Ⅶ", 8 => "Ⅷ", 9 => "Ⅸ", 10 => "Ⅹ", _ => "" };
        if (value.EndsWith(roman, StringComparison.OrdinalIgnoreCase) || (glyph.Length > 0 && value.EndsWith(glyph, StringComparison.Ordinal)))
            return value;
        // For example, "Hunter" with step 2 becomes "Hunter · II".
        return $"{value} · {roman}";
    }

    /// <summary>Used for bespoke achievements whose helper supplies a roman step directly.</summary>
    internal static string WithStep(string title, string roman)
    {
        var value = title?.Trim() ?? "";
        // Upper-casing lets "iv" find its glyph; a null or unknown value gives an empty glyph, so
        // only the text comparison decides.
        var glyph = roman?.ToUpperInvariant() switch { "I" => "Ⅰ", "II" => "Ⅱ", "III" => "Ⅲ", "IV" => "Ⅳ", "V" => "Ⅴ", "VI" => "Ⅵ", "VII" => "Ⅶ", "VIII" => "Ⅷ", "IX" => "Ⅸ", "X" => "Ⅹ", _ => "" };
        // A null or empty roman leaves the trimmed title unchanged; otherwise the suffix is added
        // only if the title ends with neither the text form nor its glyph.
        if (!string.IsNullOrEmpty(roman) && !value.EndsWith(roman, StringComparison.OrdinalIgnoreCase)
            && (glyph.Length == 0 || !value.EndsWith(glyph, StringComparison.Ordinal)))
            return $"{value} · {roman}";
        return value;
    }

    /// <summary>Checks every authored achievement milestone against the exact number stored in the tracker.</summary>
    internal static (int Goals, int Remaining) SelfTest(AchievementCatalog catalog)
    {
        // digitsLeft totals digits that survive in objectives, i.e. the non-target numbers such as
        // durations that stay in the wording.
        int goals = 0, digitsLeft = 0;
        foreach (var definition in catalog.ById.Values.Where(AchievementCatalog.IsAchievement))
        {
            foreach (var step in definition.Steps)
            {
                // Both languages are checked, and an empty description throws instead of being
                // skipped.
                foreach (var source in new[] { step.Desc.Ru, step.Desc.En })
                {
                    if (string.IsNullOrWhiteSpace(source))
                        throw new InvalidOperationException($"Empty achievement description: {definition.Id}/{step.Step}");
                    var objective = WithoutCount(source, step.Count);
                    if (string.IsNullOrWhiteSpace(objective))
                        throw new InvalidOperationException($"Goal text became empty: {definition.Id}/{step.Step}");
                    var expectedTarget = step.Count.ToString(CultureInfo.InvariantCulture);
                    if (NumberToken.Matches(objective).Cast<Match>().Any(m => Regex.Replace(m.Groups[1].Value, @"[\s.,]", "") == expectedTarget))
                        throw new InvalidOperationException($"Goal text retained target count: {definition.Id}/{step.Step}/{step.Count}: {objective}");
                    // The non-target numbers of the source must reappear in the objective in the
                    // same order, so removing the target cannot swallow or reorder other numbers.
                    if (!NumberToken.Matches(source).Cast<Match>().Select(m => Regex.Replace(m.Groups[1].Value, @"[\s.,]", "")).Where(n => n != expectedTarget).SequenceEqual(NumberToken.Matches(objective).Cast<Match>().Select(m => Regex.Replace(m.Groups[1].Value, @"[\s.,]", ""))))
                        throw new InvalidOperationException($"Goal text lost or changed another number: {definition.Id}/{step.Step}: {source} => {objective}");
                    // Only a dedicated count unit is stale. Durations and quantities such as
                    // "337 ч. 30 мин." or "5 ч. времени полёта" are part of the objective itself.
                    if (NumberToken.Matches(source).Cast<Match>().Any(m => Regex.Replace(m.Groups[1].Value, @"[\s.,]", "") == expectedTarget)
                        && Regex.IsMatch(objective, @"(?:раза?|times?)\s*[.!?…]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        throw new InvalidOperationException($"Goal text retained an orphaned count unit: {definition.Id}/{step.Step}: {source} => {objective}");
                    goals++;
                    digitsLeft += objective.Count(char.IsDigit);
                }
            }
        }

        // Fixed phrases pin cases that catalog data might not cover: a non-target duration and its
        // е/ё form, selective removal of an x-prefixed target, and count units in both languages.
        var durationFixture = WithoutCount("Накопить 5 ч. времени полета", 300);
        if (durationFixture != "Накопить 5 ч. времени полёта" || WithoutCount("Накопить 5 ч. времени полёта", 300) != "Накопить 5 ч. времени полёта")
            throw new InvalidOperationException("Non-target duration count or ё was removed from goal text");
        var multiCountFixture = WithoutCount("Убить x300 врагов, найти 5 ключей", 300);
        if (multiCountFixture != "Убить врагов, найти 5 ключей")
            throw new InvalidOperationException("Target number formats were not selectively stripped");
        if (WithoutCount("Успешный сбор эфира 1 раз", 1) != "Успешный сбор эфира"
            || WithoutCount("Примите участие в событии 3 раза", 3) != "Примите участие в событии"
            || WithoutCount("Complete the event 2 times", 2) != "Complete the event")
            throw new InvalidOperationException("Target count units remained after the target number was removed");

        // Goals counts descriptions checked, two per step.
        return (goals, digitsLeft);
    }
}
