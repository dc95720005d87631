/*
 * Checks ScriptVariableDiscovery against header lines written to temporary files: which
 * PSMan-Variable and PSMan-WatchedLog declarations it keeps, in what order, and with what type,
 * default value, label and path.
 */
using PSMan.Core.Enums;
using PSMan.Core.Utilities;
using Xunit;

namespace PSMan.Tests;

public class DiscoveryTests
{
    private static string WriteHeader(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void Variables_FollowTheHeaderRules()
    {
        // In order, the lines cover a value with a space, mixed case and spacing, a missing type,
        // a Secret with a value, a repeated name in another case, a bare name, a plain comment and
        // a script line.
        var path = WriteHeader(
            "# PSMan-Variable: Folder String C:\\My Files",
            "  #psman-variable :  Count Integer 5",
            "# PSMan-Variable: Note just some words",
            "# PSMan-Variable: Token Secret do-not-keep",
            "# PSMan-Variable: folder String duplicate",
            "# PSMan-Variable: Bare",
            "# not a declaration",
            "Write-Output 'body'");

        var found = ScriptVariableDiscovery.Discover(path);

        // The lower-case "folder" is dropped as a duplicate of Folder, so names are compared
        // without regard to case.
        Assert.Equal(["Folder", "Count", "Note", "Token", "Bare"], found.Select(v => v.Name));
        Assert.Equal((VariableType.String, "C:\\My Files"), (found[0].Type, found[0].DefaultValue));
        Assert.Equal((VariableType.Integer, "5"), (found[1].Type, found[1].DefaultValue));
        Assert.Equal((VariableType.String, "just some words"), (found[2].Type, found[2].DefaultValue));
        // The text given for a Secret is not kept as its default.
        Assert.Equal((VariableType.Secret, ""), (found[3].Type, found[3].DefaultValue));
        Assert.Equal("", found[4].DefaultValue);
        // A file that does not exist gives an empty list rather than an exception.
        Assert.Empty(ScriptVariableDiscovery.Discover(path + ".missing"));
    }

    [Fact]
    public void WatchedLogs_FollowTheHeaderRules()
    {
        var path = WriteHeader(
            "# PSMan-WatchedLog: App /var/log/my app/out.log",
            "# PSMan-WatchedLog: NoPath",
            "# PSMan-WatchedLog: Again /var/log/my app/out.log",
            "# PSMan-WatchedLog: App /var/log/other.log");

        var found = ScriptVariableDiscovery.DiscoverWatchedLogs(path);

        // A line with no path is dropped, and a path that repeats is kept once under its first
        // label, while the same label with another path is kept.
        Assert.Equal([("App", "/var/log/my app/out.log"), ("App", "/var/log/other.log")],
            found.Select(w => (w.Label, w.FilePath)));
    }
}
