using System;
using System.Diagnostics;

namespace GaltaVan.Diagnostics
{
    /// <summary>
    /// A named logger. Messages go to System.Diagnostics.Trace.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message, Exception ex = null);
        void Error(string message, Exception ex = null);
        IDisposable LogScope(string scopeName);
    }

    public static class LoggerManager
    {
        public static ILogger GetLogger(string name)
        {
            return new TraceLogger(name);
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly string name;

            internal TraceLogger(string name)
            {
                this.name = name;
            }

            public void Info(string message)
            {
                Write("Info", message, null);
            }

            public void Warn(string message, Exception ex = null)
            {
                Write("Warn", message, ex);
            }

            public void Error(string message, Exception ex = null)
            {
                Write("Error", message, ex);
            }

            public IDisposable LogScope(string scopeName)
            {
                return Logger.LogScope(this, scopeName);
            }

            private void Write(string level, string message, Exception ex)
            {
                Trace.WriteLine(ex == null ? message : message + Environment.NewLine + ex, level + " " + name);
            }
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Logs the entry now and the exit when the returned scope is disposed.
        /// </summary>
        public static IDisposable LogScope(ILogger logger, string scopeName)
        {
            logger.Info("Enter " + scopeName);
            return new Scope(() => logger.Info("Leave " + scopeName));
        }

        private sealed class Scope : IDisposable
        {
            private Action onDispose;

            internal Scope(Action onDispose)
            {
                this.onDispose = onDispose;
            }

            public void Dispose()
            {
                Action action = onDispose;
                onDispose = null;
                if (action != null)
                    action();
            }
        }
    }

    public static class ExceptionManager
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.Diagnostics.ExceptionManager");

        /// <summary>
        /// Exceptions after which the process cannot safely go on; these are never swallowed.
        /// </summary>
        public static bool IsFatalException(Exception ex)
        {
            return ex is OutOfMemoryException || ex is StackOverflowException
                || ex is AccessViolationException || ex is System.Threading.ThreadAbortException;
        }

        /// <summary>
        /// Reports an exception that no caller can observe.
        /// </summary>
        public static void UnexpectedException(Exception ex)
        {
            dbgLogger.Error("Unexpected exception", ex);
        }
    }
}
