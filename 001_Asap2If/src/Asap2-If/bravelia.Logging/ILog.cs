using System;

namespace bravelia.Logging
{
    /// <summary>
    /// Provides a mechanism to basic logging and tracing.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Log a Debug message with the associated exception information.
        /// </summary>
        /// <param name="message"></param>
        void Debug(object message);
        /// <summary>
        /// Overloads taking an Exception record it together with the message.
        /// </summary>
        void Debug(object message, Exception exception);
        /// <summary>
        /// Format variants take a composite format string and its arguments.
        /// </summary>
        void DebugFormat(string format, params object[] args);

        /// <summary>
        /// Log a Information message with the associated exception information.
        /// </summary>
        /// <param name="message"></param>
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);

        /// <summary>
        /// Log a Warning message with the associated exception information.
        /// </summary>
        /// <param name="message"></param>
        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);

        /// <summary>
        /// Log a Error message with the associated exception information.
        /// </summary>
        /// <param name="message"></param>
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);

        /// <summary>
        /// Log a Fatal message with the associated exception information.
        /// </summary>
        /// <param name="message"></param>
        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormat(string format, params object[] args);

        /// <summary>
        /// These level checks let callers skip building costly messages when the level is off.
        /// </summary>
        bool IsFatalEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsDebugEnabled { get; }

        bool IsErrorEnabled { get; }

    }
}
