/*
 * Log levels numbered 0 to 5. The numbers are not in severity order: Debug follows Info, and
 * AdvancedDebug is last.
 */
namespace GARRINIX.Ntrip
{
    public enum LogLevel
    {
        Info = 0,
        Debug = 1,
        Warn = 2,
        Error = 3,
        Fatal = 4,
        AdvancedDebug = 5
    }
}
