using System.Text.Json.Serialization;
namespace PSMan.Core.Models;

/// <summary>
/// A log file that a script writes outside PSMan, read back under its label.
/// </summary>
public class WatchedLogFile
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    [JsonIgnore]
    public Script Script { get; set; } = null!;
    public string Label { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
