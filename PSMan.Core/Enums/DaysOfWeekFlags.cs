namespace PSMan.Core.Enums;

/// <summary>
/// One bit per day of the week; All sets every day.
/// </summary>
[Flags]
public enum DaysOfWeekFlags
{
    Sunday    = 1,
    Monday    = 2,
    Tuesday   = 4,
    Wednesday = 8,
    Thursday  = 16,
    Friday    = 32,
    Saturday  = 64,
    All       = Sunday | Monday | Tuesday | Wednesday | Thursday | Friday | Saturday
}
