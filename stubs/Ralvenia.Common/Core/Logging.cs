// Stand-in for the maker's logging framework (Ralvenia.Common.Core.Logging), written for this program.
using System;

namespace Ralvenia.Common.Core.Logging
{
    /// <summary>
    /// Logging here only raises events: nothing is stored or written, so a message logged with no
    /// subscriber is lost. Exceptions are reported at Error level as "message: exception", and
    /// details follow the message after one space.
    /// </summary>
    public enum LogLevel { Debug = 0, Information = 1, Info = Information, Warning = 2, Error = 3 }

    public interface ILogService
    {
        ILogSource GetLogSource(string name);
    }

    public interface ILogSource
    {
        void Log(Exception ex, string message = "");

        void Log(LogLevel level, string message, string details = "");

        void DebugLog(string message);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogLevel level, string category, string message)
        {
            Level = level;
            Category = category;
            Message = message;
        }

        public LogLevel Level { get; }

        public string Category { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Hands out named log sources; every message logged through one of them raises MessageLogged,
    /// or DebugMessageLogged for debug messages, with the source's name as the category.
    /// </summary>
    public class LogService : ILogService
    {
        public event EventHandler<LogEventArgs> MessageLogged;

        public event EventHandler<LogEventArgs> DebugMessageLogged;

        public ILogSource GetLogSource(string name) => new LogSource(this, name);

        internal void Raise(LogLevel level, string category, string message)
        {
            var handler = level == LogLevel.Debug ? DebugMessageLogged : MessageLogged;
            handler?.Invoke(this, new LogEventArgs(level, category, message));
        }

        private sealed class LogSource : ILogSource
        {
            private readonly LogService service;
            private readonly string name;

            public LogSource(LogService service, string name)
            {
                this.service = service;
                this.name = name;
            }

            public void Log(Exception ex, string message = "")
            {
                var text = string.IsNullOrEmpty(message) ? ex?.ToString() : message + ": " + ex;
                service.Raise(LogLevel.Error, name, text);
            }

            public void Log(LogLevel level, string message, string details = "")
            {
                service.Raise(level, name, string.IsNullOrEmpty(details) ? message : message + " " + details);
            }

            public void DebugLog(string message) => service.Raise(LogLevel.Debug, name, message);
        }
    }
}
