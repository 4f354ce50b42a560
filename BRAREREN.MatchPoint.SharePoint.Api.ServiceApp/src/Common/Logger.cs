/*
 * Formats log entries and writes each one as a single console line stamped with UTC time. The
 * static Trace, Info and Error methods and the ILogger in Current all end in the same Write, so
 * both paths give the same line format.
 */
using System;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common
{
    /// <summary>
    /// Log of the service application: writes to the farm's diagnostics output (the console of
    /// the hosting process), one line per entry with area, category and level.
    /// </summary>
    public static class Logger
    {
        public enum Category
        {
            Server,
            Unexpected
        }

        private const string Area = "MatchPoint";

        /// <summary>
        /// The same log as an ILogger, for the core parts' actions and jobs (category Server).
        /// </summary>
        public static ILogger Current { get; } = new ServiceLogger();

        public static void Trace(Category category, string format, params object[] args)
        {
            Write(category, LogLevel.Trace, format, args);
        }

        public static void Info(Category category, string format, params object[] args)
        {
            Write(category, LogLevel.Information, format, args);
        }

        public static void Error(Category category, string format, params object[] args)
        {
            Write(category, LogLevel.Error, format, args);
        }

        private static void Write(Category category, LogLevel level, string format, params object[] args)
        {
            string message;
            try
            {
                // Without arguments the format is written as it is, so braces in it are never
                // parsed.
                message = args == null || args.Length == 0 ? format : string.Format(format, args);
            }
            catch (FormatException)
            {
                // A format that does not match its arguments, e.g. "{0} {1}" with one argument,
                // still gets logged: the raw format is followed by the arguments, separated by
                // spaces.
                message = format + " " + string.Join(" ", args);
            }

            // The u specifier writes the sortable year-month-day hour:minute:second form, ending
            // in Z.
            Console.WriteLine("{0:u} {1} {2} {3}: {4}", DateTime.UtcNow, Area, category, level, message);
        }

        private class ServiceLogger : ILogger
        {
            /// <summary>
            /// Scopes are not kept. Returning null still works inside a using statement.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;

            /// <summary>
            /// Every level except None is enabled; there is no minimum level.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;

                // Without a formatter, the state's string form is used. Convert.ToString gives an
                // empty string for a null state.
                var message = formatter != null ? formatter(state, exception) : Convert.ToString(state);
                // The exception's type and message are appended unless the formatted text already
                // equals that message.
                if (exception != null && exception.Message != message)
                    message += " (" + exception.GetType().Name + ": " + exception.Message + ")";
                if (eventId.Id != 0 || !string.IsNullOrEmpty(eventId.Name))
                    message = "[" + eventId.Name + "] " + message;

                // The message is passed as an argument to "{0}", so braces inside it reach
                // string.Format as plain text.
                Write(Category.Server, logLevel, "{0}", message);
            }
        }
    }
}
