/*
 * Execution policy choices for running PowerShell scripts, from Default to Bypass.
 */
namespace PSMan.Core.Enums;

public enum PowerShellExecutionPolicy
{
    Default,
    AllSigned,
    RemoteSigned,
    Unrestricted,
    Bypass
}
