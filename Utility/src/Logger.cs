/*
 * Every public method passes its level, message and exception to one static Write, which formats a
 * single timestamped line and prints it to standard error. The Error overloads differ only in
 * which of message and exception reach Write. No state is kept between calls.
 */
using System;

namespace Utility
{
    /// <summary>
    /// Writes one line per call to standard error: time, level, message, and the exception when
    /// one is given.
    /// </summary>
    public class Logger
    {
        public void Error(string message)
        {
            Write("ERROR", message, null);
        }

        public void Error(Exception ex)
        {
            Write("ERROR", null, ex);
        }

        public void Error(Exception ex, string message)
        {
            Write("ERROR", message, ex);
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message, null);
        }

        private static void Write(string level, string message, Exception ex)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            if (ex != null)
            {
                // Only the exception's type name and message are appended; stack trace and inner
                // exceptions are not written. A null message leaves the text after the level
                // bracket empty.
                line += " " + ex.GetType().FullName + ": " + ex.Message;
            }
            Console.Error.WriteLine(line);
        }
    }
}
