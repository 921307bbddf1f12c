/*
 * Appends one line per message to FPDKLib.log beside the FPDKLib assembly, stamped with local time
 * to the millisecond, the level and the module name. Every public method goes through Write, and
 * the Exception overload writes ex.ToString(), stack trace included.
 */
using System;
using System.IO;

namespace FPDKLib
{
    /// <summary>
    /// 日志：每行带时间、级别和模块名，追加到库旁边的 FPDKLib.log。
    /// </summary>
    public static class Logger
    {
        private static readonly string logFile = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "FPDKLib.log");

        private static readonly object locker = new object();

        public static void Info(string message, string moduleName)
        {
            Write("INFO", message, moduleName);
        }

        public static void Warning(string message, string moduleName)
        {
            Write("WARN", message, moduleName);
        }

        public static void Error(Exception ex, string moduleName)
        {
            Write("ERROR", ex.ToString(), moduleName);
        }

        public static void Error(string message, string moduleName)
        {
            Write("ERROR", message, moduleName);
        }

        private static void Write(string level, string message, string moduleName)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, moduleName, message, Environment.NewLine);
            // The lock keeps lines from this process's threads whole, but does not cover other
            // processes. An IOException, such as the file being held elsewhere, drops that line
            // silently.
            lock (locker)
            {
                try
                {
                    File.AppendAllText(logFile, line);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
