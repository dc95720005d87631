/*
 * Value types that a global or script variable can take.
 */
namespace PSMan.Core.Enums;

public enum VariableType
{
    String,
    Integer,
    Boolean,
    Secret
}
