namespace PSMan.Core.Ipc;

/// <summary>
/// One request line on the command pipe; the push pipe carries pushes in the same envelope.
/// </summary>
public class IpcRequest
{
    public string Command { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    /// <summary>Serialized request body; null when the command takes none.</summary>
    public string? PayloadJson { get; set; }
}
