/*
 * Log severity levels, with ordinals rising from Trace (0) to Critical (5).
 */
namespace PSMan.Core.Enums;

public enum AppLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}
