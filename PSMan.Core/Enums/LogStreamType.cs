/*
 * Kinds of log stream: Output through Debug, plus Named.
 */
namespace PSMan.Core.Enums;

public enum LogStreamType
{
    Output,
    Error,
    Warning,
    Information,
    Verbose,
    Debug,
    Named
}
