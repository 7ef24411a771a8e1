// Stand-in for the maker's logging library (SELVEREN.Common.Logging, JS.Common.Logging): its logger is handed on
// to Microsoft.Extensions.Logging.ILogger (the projects alias ILogger to it); these are the calls its users make.
using Microsoft.Extensions.Logging;

namespace SELVEREN.Common.Logging
{
    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message) => logger.Log(LogLevel.Debug, "{Message}", message);
        public static void Debug(this ILogger logger, Exception exception) => logger.Log(LogLevel.Debug, exception, "{Message}", exception.Message);
        public static void DebugFormatted(this ILogger logger, string format, params object[] args) => logger.Debug(string.Format(format, args));
        public static void Info(this ILogger logger, string message) => logger.Log(LogLevel.Information, "{Message}", message);
        public static void InfoFormatted(this ILogger logger, string format, params object[] args) => logger.Info(string.Format(format, args));
        public static void Warn(this ILogger logger, string message) => logger.Log(LogLevel.Warning, "{Message}", message);
        public static void Warn(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Warning, exception, "{Message}", message);
        public static void WarnFormatted(this ILogger logger, string format, params object[] args) => logger.Warn(string.Format(format, args));
        public static void Error(this ILogger logger, string message) => logger.Log(LogLevel.Error, "{Message}", message);
        public static void Error(this ILogger logger, string message, Exception exception) => logger.Log(LogLevel.Error, exception, "{Message}", message);
        public static void ErrorFormatted(this ILogger logger, string format, params object[] args) => logger.Error(string.Format(format, args));
        public static void LogError(this ILogger logger, Exception exception) => logger.Log(LogLevel.Error, exception, "{Message}", exception.Message);

        public static void LogWarning(this ILogger logger, Exception exception) => logger.Log(LogLevel.Warning, exception, "{Message}", exception.Message);
        public static void Fatal(this ILogger logger, string message) => logger.Log(LogLevel.Critical, "{Message}", message);
    }
}
