/*
 * Stored per-script variable: name, type, default value, description and enabled flag, linked by
 * ScriptId.
 */
using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class ScriptVariable
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    [JsonIgnore]
    public Script Script { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// String is also the type ScriptVariableDiscovery assigns when a declaration names no
    /// recognized type.
    /// </summary>
    public VariableType Type { get; set; } = VariableType.String;
    public string DefaultValue { get; set; } = string.Empty; // encrypted if Type == Secret
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
