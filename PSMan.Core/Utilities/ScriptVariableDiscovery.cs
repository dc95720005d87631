using System.Text.RegularExpressions;
using PSMan.Core.Enums;

namespace PSMan.Core.Utilities;

/// <summary>A variable declared in a script via <c># PSMan-Variable: name [type] [default]</c>.</summary>
public class DiscoveredVariable
{
    public string Name { get; }
    public VariableType Type { get; }
    public string DefaultValue { get; }
    public DiscoveredVariable(string name, VariableType type, string defaultValue)
    {
        Name = name;
        Type = type;
        DefaultValue = defaultValue;
    }
}

/// <summary>
/// A watched log declared via <c># PSMan-WatchedLog: Label C:\full\path\Output.log</c>.
/// </summary>
public class DiscoveredWatchedLog
{
    public string Label { get; }
    public string FilePath { get; }
    public DiscoveredWatchedLog(string label, string filePath)
    {
        Label = label;
        FilePath = filePath;
    }
}

/// <summary>
/// Reads the comment-header contract out of a PSMan-managed PowerShell script.
/// </summary>
public static class ScriptVariableDiscovery
{
    private static readonly Regex _variableLine = new(
        @"^\s*#\s*PSMan-Variable\s*:\s*(.+)$",
        RegexOptions.IgnoreCase);

    private static readonly Regex _watchedLogLine = new(
        @"^\s*#\s*PSMan-WatchedLog\s*:\s*(.+)$",
        RegexOptions.IgnoreCase);

    public static List<DiscoveredVariable> Discover(string filePath)
    {
        var result = new List<DiscoveredVariable>();
        // A missing or blank path yields an empty list rather than an exception, so callers can
        // scan scripts that were moved or deleted.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return result;

        // Names are deduplicated case-insensitively; the first declaration of a name wins and
        // later ones are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadLines(filePath))
        {
            var match = _variableLine.Match(raw);
            if (!match.Success) continue;

            // Name [type] [default] — default is empty when omitted; default may contain spaces.
            var parts = match.Groups[1].Value.Trim().Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
            // Split with a limit of 3 keeps everything after the second token intact, so "Path
            // String C:\My Files" gives default "C:\My Files".
            if (parts.Length == 0) continue;

            var name = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;

            var type = VariableType.String;
            var defaultValue = string.Empty;

            if (parts.Length >= 2 && Enum.TryParse<VariableType>(parts[1], true, out var declaredType))
            {
                type = declaredType;
                // Secret variables never take a default from the header, so a declared secret
                // value is ignored.
                if (type != VariableType.Secret && parts.Length >= 3)
                {
                    defaultValue = parts[2].Trim();
                }
            }
            else if (parts.Length >= 2)
            {
                // Second token isn't a recognized VariableType — treat the
                // whole remainder as the default value instead, since the
                // "[type]" is optional.
                defaultValue = parts.Length >= 3 ? $"{parts[1]} {parts[2]}" : parts[1];
            }

            result.Add(new DiscoveredVariable(name, type, defaultValue));
        }
        return result;
    }

    /// <summary>
    /// Scans for <c># PSMan-WatchedLog: Label C:\full\path\Output.log</c>
    /// comment lines. The label is the first token, the file path the remainder;
    /// a file path that was already seen is skipped.
    /// </summary>
    public static List<DiscoveredWatchedLog> DiscoverWatchedLogs(string filePath)
    {
        var result = new List<DiscoveredWatchedLog>();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return result;

        // Deduplication is by path, not label: two labels on one path keep only the first, while
        // one label on two paths keeps both.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadLines(filePath))
        {
            var match = _watchedLogLine.Match(raw);
            if (!match.Success) continue;

            var payload = match.Groups[1].Value.Trim();

            var separator = payload.IndexOfAny([' ', '\t']);
            // A payload with no whitespace has no path part and is skipped.
            if (separator < 0) continue;

            var label = payload[..separator].Trim();
            var filePathValue = payload[(separator + 1)..].Trim();

            if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(filePathValue)) continue;
            if (!seenPaths.Add(filePathValue)) continue;

            result.Add(new DiscoveredWatchedLog(label, filePathValue));
        }
        return result;
    }
}
