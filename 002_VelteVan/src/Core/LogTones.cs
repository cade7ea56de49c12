/*
 * Sorts each line of the process log into one of six tones and turns each tone into a key string.
 * Of trims the line, settles the run banners that open with five equals signs by their prefix,
 * then tries the patterns from Bad down to Muted and takes the first that matches, so a line that
 * fits two patterns gets the earlier tone.
 */
using System.Text.RegularExpressions;

namespace VelteVan.Core;

public enum LogTone { Plain, Muted, Head, Good, Warn, Bad }

// Which colour a line of the process log is. The patterns match the process's
// own codes, which do not change with the language.
public static class LogTones
{
    /// <summary>
    /// Every alternative is anchored at the line start, so a code that appears later in a line does
    /// not count.
    /// </summary>
    private static readonly Regex Bad = new(
        @"^\[ERROR\]|^\[ERR\] |^\[GUI ERROR\]|^\[[A-Z0-9 ]+ ERROR\]|^FAILED\b|^STOPPED: |^ERROR[: ]|^\[[^\]]+\] missing selector|^Log audit: issue candidates|^GitHub API report failed|^GPU\s+: NO NVIDIA CARD|^\[LOG CLEAN\] Partial",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Warn = new(
        @"^\[WARN|^WARNING\b|^\[SKIP|^\[API WAIT\]|^PARTIAL FAILURE|^GitHub: anonymous|^\[DRY|^Build finished with log issue|^\[GUI\] Process killed",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Good = new(
        @"^\[OK\]|^OK\b|^\[API GREEN\]|^Log audit: no error|^GitHub: authenticated|^\[DONE\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Head = new(
        @"^={10,}$|^-{10,}$|^\[\d+/\d+\] |^BRITEREL [A-Z0-9 -]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Muted = new(
        @"^\[GUI\]|^\[API (START|COUNT)\]|^(Map|Projects|Root|On error|API mode|Logs|API report|GPU|Scan root|Steps|API plan|GitHub API report)\s*:|^""[^""]+\\BriterelPs\.exe"" |^Press Enter",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static LogTone Of(string line)
    {
        var text = line.TrimEnd();
        // A blank or whitespace-only line is Plain before any pattern runs.
        if (text.Trim().Length == 0) return LogTone.Plain;
        // The banners that say how a run went are checked first.
        if (text.StartsWith("===== ", System.StringComparison.Ordinal))
        {
            // The banners are settled here because the Bad and Good patterns anchor at the start
            // and would miss "===== FAILED:"; any other banner counts as a heading.
            if (text.StartsWith("===== OK:", System.StringComparison.Ordinal)) return LogTone.Good;
            if (text.StartsWith("===== FAILED:", System.StringComparison.Ordinal)) return LogTone.Bad;
            if (text.StartsWith("===== PARTIAL FAILURE:", System.StringComparison.Ordinal)
                || text.StartsWith("===== STOPPED:", System.StringComparison.Ordinal)) return LogTone.Warn;
            return LogTone.Head;
        }
        // Order decides ties: "[GUI] Process killed" fits both Warn and Muted and comes out Warn.
        if (Bad.IsMatch(text)) return LogTone.Bad;
        if (Warn.IsMatch(text)) return LogTone.Warn;
        if (Good.IsMatch(text)) return LogTone.Good;
        if (Head.IsMatch(text)) return LogTone.Head;
        if (Muted.IsMatch(text)) return LogTone.Muted;
        return LogTone.Plain;
    }

    /// <summary>
    /// Plain and any value outside the five listed give "LogPlain".
    /// </summary>
    public static string Key(LogTone tone) => tone switch
    {
        LogTone.Muted => "LogMuted",
        LogTone.Head => "LogHead",
        LogTone.Good => "LogGood",
        LogTone.Warn => "LogWarn",
        LogTone.Bad => "LogBad",
        _ => "LogPlain",
    };
}
