using System;
using System.Diagnostics;

namespace Alnotor
{
    /// <summary>
    /// Журнал приложения. Each record (time, type, text, exception) goes through
    /// System.Diagnostics.Trace; the forms without a type write an error.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Тип записи журнала
        /// </summary>
        public enum LogType
        {
            Error
        }

        public static void Write(Exception ex)
        {
            Write(null, ex, LogType.Error);
        }

        public static void Write(string additionText, Exception ex)
        {
            Write(additionText, ex, LogType.Error);
        }

        public static void Write(Exception ex, LogType logType)
        {
            Write(null, ex, logType);
        }

        public static void Write(string additionText, Exception ex, LogType logType)
        {
            Trace.WriteLine(string.Format("{0:o} [{1}] {2} {3}", DateTime.Now, logType, additionText, ex).TrimEnd());
        }
    }
}
