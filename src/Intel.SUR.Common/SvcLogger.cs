using System;

namespace Intel.SUR.Common
{
    public class SvcLogger
    {
        public enum LogLevel
        {
            Warning,
            Fatal
        }

        public enum AtlErrorCodes
        {
            EXECUTION,
            DataNotFound
        }

        /// <summary>
        /// Writes to standard error as "Fatal: message", the form the tests match.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }
}
