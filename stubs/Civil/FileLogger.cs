// Stand-in for Civil 3D's FileLogger, which can't be had here: it appends a line for each message to a log file.
using System;
using System.IO;

namespace Autodesk.Civil.Logging
{
    /// <summary>
    /// Writes messages to a log file
    /// </summary>
    public class FileLogger
    {
        public enum LogType
        {
            eError
        }

        private readonly string _path;

        public FileLogger(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The path of zalvotix.log in the system's temp folder
        /// </summary>
        public static string GetLogFile()
        {
            return Path.Combine(Path.GetTempPath(), "zalvotix.log");
        }

        /// <summary>
        /// Appends a line with the time, the type and the message
        /// </summary>
        public void Log(LogType type, string message)
        {
            File.AppendAllText(_path, string.Format("{0:O} {1} {2}{3}", DateTime.Now, type, message, Environment.NewLine));
        }
    }
}
