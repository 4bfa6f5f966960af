/*
 * Writes error lines to a PHome.log file in the application's startup folder through one shared
 * Logger instance. Each line is the local time to milliseconds, the level, the source and the
 * message, for example "2024-01-05 09:30:12.045 ERROR SchedulerJob: ...". Creating the instance
 * and appending a line both take the same static lock.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// ERROR is the only level, so every line carries that word.
    /// </summary>
    public enum LogLevel
    {
        ERROR
    }

    /// <summary>
    /// Appends one line per event (time, level, source, message) to PHome.log beside the
    /// executable. Scheduled jobs log from Quartz's threads, so writes are serialized.
    /// </summary>
    public class Logger
    {
        private static string LogFileName = "PHome.log";

        private static Logger m_Logger;
        /// <summary>
        /// One lock object guards both creating the instance and writing to the file.
        /// </summary>
        private static readonly object m_Lock = new object();
        private string m_LogFilePath;

        private Logger()
        {
            // The path is resolved once, when the instance is created.
            m_LogFilePath = Path.Combine(Application.StartupPath, LogFileName);
        }

        public static Logger GetInstance()
        {
            // Checking and assigning under the lock lets only one instance be created, even when
            // several threads call at once.
            lock (m_Lock)
            {
                if (m_Logger == null)
                {
                    m_Logger = new Logger();
                }
                return m_Logger;
            }
        }

        public void LogEvent(Type source, LogLevel level, string message)
        {
            // Only the type's short name is logged, without its namespace.
            LogEvent(source.Name, level, message);
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            // The line is built outside the lock, so only the file append is serialized.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + source + ": " + message;
            lock (m_Lock)
            {
                // AppendAllText opens and closes the file on each call, which lets the tests read
                // the log between writes.
                File.AppendAllText(m_LogFilePath, line + Environment.NewLine);
            }
        }
    }
}
