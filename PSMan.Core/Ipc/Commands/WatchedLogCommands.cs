/*
 * DTOs for managing log files tied to a script. Files are listed by ScriptId, and a single entry
 * is added or updated, deleted or read back by its own Id.
 */
using System;

namespace PSMan.Core.Ipc.Commands;

public class WatchedLogFileDto
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    public string Label { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}

public class GetWatchedLogFilesRequest
{
    public Guid ScriptId { get; set; }
}

public class GetWatchedLogFilesResponse
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public WatchedLogFileDto[] Files { get; set; } = [];
}

/// <summary>
/// Guid.Empty as Id adds a new entry; any other Id updates that entry.
/// </summary>
public class SetWatchedLogFileRequest
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    public string Label { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}

public class SetWatchedLogFileResponse
{
    /// <summary>
    /// Holds the entry as it stands after being added or updated.
    /// </summary>
    public WatchedLogFileDto? File { get; set; }
}

public class DeleteWatchedLogFileRequest
{
    public Guid Id { get; set; }
}

public class DeleteWatchedLogFileResponse
{
    public bool Deleted { get; set; }
}

public class ReadWatchedLogFileRequest
{
    public Guid Id { get; set; }
    /// <summary>
    /// Number of trailing lines to return, which is 200 when unset.
    /// </summary>
    public int Lines { get; set; } = 200;
}

public class ReadWatchedLogFileResponse
{
    /// <summary>The last lines of the file, oldest first.</summary>
    public string[] Lines { get; set; } = [];
}
