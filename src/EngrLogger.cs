using System;
using System.Text;
using Microsoft.SPOT;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The engineering log: one row of tab-separated columns per entry, printed and, while
    /// SciLogger's .log file is open, written to it.
    /// </summary>
    public static class EngrLogger
    {
        /// <summary>
        /// The path, without extension, of the profile's .msg and .log files.
        /// </summary>
        public static string fileNameBase;

        public enum ColumnNums { dateTime, state, comment, pressure, TOpt }

        private static readonly StringBuilder row = new StringBuilder(256);
        private static readonly string[] columns = new string[5];

        public static void Comment(object text)
        {
            writeToColumns(ColumnNums.comment, text);
        }

        public static void writeToColumns(object text)
        {
            writeToColumns(ColumnNums.comment, text);
        }

        /// <summary>
        /// Takes pairs of a column and its value. The date-time and state columns get the time now
        /// and SV.CurrentState when not given; other columns not given stay empty.
        /// </summary>
        public static void writeToColumns(params object[] columnsAndValues)
        {
            lock (row)
            {
                Array.Clear(columns, 0, columns.Length);
                for (int i = 0; i + 1 < columnsAndValues.Length; i += 2)
                    columns[(int) columnsAndValues[i]] = toText(columnsAndValues[i + 1]);
                if (columns[(int) ColumnNums.dateTime] == null) columns[(int) ColumnNums.dateTime] = toText(DateTime.Now);
                if (columns[(int) ColumnNums.state] == null) columns[(int) ColumnNums.state] = SV.CurrentState.ToString();

                row.Clear();
                row.Append(string.Join("\t", columns));
                Debug.Print(row.ToString());
                if (SciLogger.logFileOpen) SciLogger.writeToLog(row);
            }
        }

        /// <summary>
        /// A byte array is taken as UTF-8 text; any text ends at its first NUL, CR or LF.
        /// </summary>
        private static string toText(object value)
        {
            string text;
            if (value is byte[]) text = Encoding.UTF8.GetString((byte[]) value);
            else if (value is DateTime) text = ((DateTime) value).ToString("yyyy-MM-ddTHH:mm:ss.fff");
            else text = value.ToString();
            int end = text.IndexOfAny(new[] { '\0', '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
