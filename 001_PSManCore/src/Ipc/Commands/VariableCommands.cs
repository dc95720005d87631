using System;
using System.Collections.Generic;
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
