using PSMan.Core.Enums;

namespace PSMan.Core.Models;

/// <summary>
/// A variable given to every script; a script variable of the same name overrides it.
/// </summary>
public class GlobalVariable
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public VariableType Type { get; set; } = VariableType.String;
    public string Value { get; set; } = string.Empty; // encrypted if Type == Secret
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
