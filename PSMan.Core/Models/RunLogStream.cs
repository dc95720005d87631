using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class RunLogStream
{
    public Guid Id { get; set; }
    public Guid ScriptRunId { get; set; }
    [JsonIgnore]
    public ScriptRun ScriptRun { get; set; } = null!;

    public LogStreamType StreamType { get; set; }
    /// <summary>
    /// Mirrors the DTO rule: the label is what distinguishes multiple Named streams in one run.
    /// </summary>
    public string? NamedStreamLabel { get; set; }   // non-null only when StreamType == Named

    /// <summary>
    /// Relative to the run's LogFolder, which is itself relative to the service log root.
    /// </summary>
    public string RelativeFilePath { get; set; } = string.Empty;

    /// <summary>Byte length of the stream file.</summary>
    public long FileSizeBytes { get; set; }

    /// <summary>Number of log lines written to this stream file.</summary>
    public int LineCount { get; set; }

    /// <summary>Highest log level seen.</summary>
    public AppLogLevel HighestSeverity { get; set; }
}
