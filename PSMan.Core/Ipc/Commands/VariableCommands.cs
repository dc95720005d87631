using System;
using System.Collections.Generic;
using PSMan.Core.Enums;
using PSMan.Core.Models;

namespace PSMan.Core.Ipc.Commands;

// --- Global Variables ---

public class GetGlobalVariablesResponse
{
    /// <summary>
    /// Initialised to an empty list so a response never carries a null collection.
    /// </summary>
    public List<GlobalVariable> Variables { get; set; } = new();
}

/// <summary>
/// Id is null for a new variable. An empty Value for a Secret keeps the stored one.
/// </summary>
public class SetGlobalVariableRequest
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public VariableType Type { get; set; } = VariableType.String;
    public string Value { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
}

public class SetGlobalVariableResponse
{
    public GlobalVariable? Variable { get; set; }
}

public class DeleteGlobalVariableRequest
{
    /// <summary>
    /// Deletes by the variable's own id, not by the script id.
    /// </summary>
    public Guid VariableId { get; set; }
}

public class DeleteGlobalVariableResponse
{
    public bool Deleted { get; set; }
}

// --- Script Variables ---

public class GetScriptVariablesRequest
{
    public Guid ScriptId { get; set; }
}

public class GetScriptVariablesResponse
{
    public List<ScriptVariable> Variables { get; set; } = new();
}

/// <summary>
/// Same rules as <see cref="SetGlobalVariableRequest"/>, for one script's variable.
/// </summary>
public class SetScriptVariableRequest : SetGlobalVariableRequest
{
    public Guid ScriptId { get; set; }
}

public class SetScriptVariableResponse
{
    public ScriptVariable? Variable { get; set; }
}

public class DeleteScriptVariableRequest
{
    /// <summary>
    /// Deletes by the variable's own id, not by the script id.
    /// </summary>
    public Guid VariableId { get; set; }
}

public class DeleteScriptVariableResponse
{
    public bool Deleted { get; set; }
}
