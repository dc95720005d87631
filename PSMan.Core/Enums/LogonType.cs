namespace PSMan.Core.Enums;

/// <summary>
/// Win32 logon types, named and numbered as LogonUser takes them.
/// </summary>
public enum LogonType
{
    LOGON32_LOGON_SERVICE = 5
}
