using System;
using System.IO;

namespace Melsania {
    public class Logger {

        public static readonly Logger Instance = new Logger();

        /// <summary>
        /// Raised after each line is written, with its level, its message and the line as written
        /// to the log file.
        /// </summary>
        public event EventHandler<LogEventArgs> LogAvailable;

        private readonly object _writeLock = new object();

        private static string GetLogFilePath() {
            return Path.Combine(Path.GetTempPath(), "melsania-installer.log");
        }

        public static void Info(string message) {
            Instance.Log("INFO", message);
        }

        public static void Error(string message) {
            Instance.Log("ERROR", message);
        }

        public static void DeleteLogFile() {
            lock (Instance._writeLock) {
                File.Delete(GetLogFilePath());
            }
        }

        private void Log(string level, string message) {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message;
            lock (_writeLock) {
                File.AppendAllText(GetLogFilePath(), line + Environment.NewLine);
                Console.WriteLine(line);
            }
            var handlers = LogAvailable;
            if (handlers == null) {
                return;
            }
            // A listener that fails, such as one whose log writer is already closed, must not
            // turn a log call into a new error for its caller.
            foreach (EventHandler<LogEventArgs> handler in handlers.GetInvocationList()) {
                try {
                    handler(this, new LogEventArgs(level, message, line));
                } catch (Exception) {
                }
            }
        }
    }

    public class LogEventArgs : EventArgs {
        public string Level { get; private set; }
        public string Message { get; private set; }
        public string LogLine { get; private set; }

        public LogEventArgs(string level, string message, string logLine) {
            Level = level;
            Message = message;
            LogLine = logLine;
        }
    }
}
