/*
 * A static logger that formats each message into one timestamped line and keeps the last 2000
 * lines in memory. It appends lines to a daily file under the common application data folder and
 * prints them to the console or to a substituted sink. The static constructor sets the console
 * encoding and prepares the log folder once. Any failure there, or in a later file write, sets a
 * flag that turns file output off for the rest of the process, while memory and console output
 * continue. Every level goes through Write, which guards the buffer, the file and the console with
 * separate locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalviLor.OPC.DAServer
{
    public static class Logger
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        private static readonly object _consoleLock = new object();
        private const int RecentLineCapacity = 2000;
        private static readonly Queue<string> RecentLineBuffer = new Queue<string>();
        private static readonly object _fileLock = new object();
        private static string _logDirectory;
        private static bool _fileWriteFailed = false;
        /// <summary>
        /// A public mutable flag that Trace checks before calling Write, so trace messages are
        /// neither formatted nor stored while it is false.
        /// </summary>
        public static bool VerboseTrace = false;

        static Logger()
        {
            try
            {
                if (Environment.UserInteractive)
                {
                    try
                    {
                        // Switches to UTF-8 only when an interactive process has a console window.
                        // Any error here is ignored so that logging still starts.
                        if (GetConsoleWindow() != IntPtr.Zero)
                        {
                            Console.OutputEncoding = Encoding.UTF8;
                        }
                    }
                    catch
                    {
                    }
                }

                InitializeLogDirectory();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Logger初始化失败: " + ex.Message);
            }
        }

        private static void InitializeLogDirectory()
        {
            try
            {
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SelvirioOPC",
                    "Logs");
                Directory.CreateDirectory(_logDirectory);

                // The cleanup runs once, at startup, so files that pass the 30-day age remain
                // until the next start.
                CleanOldLogs(30);
            }
            catch (Exception ex)
            {
                // 日志目录无法创建不应拖垮进程；回落为仅控制台输出（内存诊断缓冲照常工作）
                Console.Error.WriteLine("日志目录初始化失败: " + ex.Message);
                _fileWriteFailed = true;
            }
        }

        private static void CleanOldLogs(int daysToKeep)
        {
            try
            {
                if (!Directory.Exists(_logDirectory))
                {
                    return;
                }

                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                var logFiles = Directory.GetFiles(_logDirectory, "*.log");

                foreach (string logFile in logFiles)
                {
                    try
                    {
                        // Age is judged by creation time, not by last write. A file that cannot be
                        // checked or deleted is skipped without stopping the sweep.
                        if (File.GetCreationTime(logFile) < cutoffDate)
                        {
                            File.Delete(logFile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public static void Prompt(string message, Exception exception = null)
        {
            Write(LogLevel.Prompt, message, exception);
        }

        public static void Info(string message, Exception exception = null)
        {
            Write(LogLevel.Info, message, exception);
        }

        public static void Trace(string message, Exception exception = null)
        {
            if (VerboseTrace)
                Write(LogLevel.Trace, message, exception);
        }

        public static void Warning(string message, Exception exception = null)
        {
            Write(LogLevel.Warning, message, exception);
        }

        public static void Error(string message, Exception exception = null)
        {
            Write(LogLevel.Error, message, exception);
        }

        public static void System(string message, Exception exception = null)
        {
            Write(LogLevel.System, message, exception);
        }

        private static void Write(LogLevel level, string message, Exception exception)
        {
            // Lines take the form <timestamp> [LEVEL] message, with an invariant-culture,
            // millisecond-precision timestamp and an upper-cased level name.
            var timestampStr = "<" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + ">";
            var line = string.Format(CultureInfo.InvariantCulture, "{0} [{1}] {2}", timestampStr, level.ToString().ToUpperInvariant(), message ?? string.Empty);

            if (level == LogLevel.Prompt)
            {
                // Prompt lines drop the timestamp and the level, so they carry only the message
                // text.
                line = message ?? string.Empty;
            }

            if (exception != null)
            {
                // The exception's ToString, which includes its type, message and stack trace, is
                // appended after a pipe separator.
                line = line + " | " + exception;
            }

            lock (RecentLineBuffer)
            {
                RecentLineBuffer.Enqueue(line);
                // Caps the buffer at 2000 lines by dropping the oldest; for example, the 2001st
                // line pushes out the first.
                while (RecentLineBuffer.Count > RecentLineCapacity)
                {
                    RecentLineBuffer.Dequeue();
                }
            }

            // Only levels ordered at or after Info in LogLevel reach the file; the others go to
            // the buffer and the console only.
            if (!_fileWriteFailed && level >= LogLevel.Info)
            {
                WriteToFile(line);
            }

            WriteToConsole(level, line);
        }

        // 最近日志行的快照。
        internal static string[] RecentLines
        {
            get
            {
                lock (RecentLineBuffer)
                {
                    return RecentLineBuffer.ToArray();
                }
            }
        }

        // 当前日志文件完整路径。
        internal static string LogFilePath
        {
            get
            {
                var directory = _logDirectory;
                // Returns empty when the folder was never set up; otherwise the file name is
                // today's date, so the path changes at midnight.
                return string.IsNullOrEmpty(directory) ? string.Empty : Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            }
        }

        private static void WriteToFile(string line)
        {
            lock (_fileLock)
            {
                try
                {
                    var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var logFilePath = Path.Combine(_logDirectory, today + ".log");
                    // When today's file is larger than 104857600 bytes, it is renamed with an
                    // HHmmss suffix, and the append below starts a fresh file under the plain
                    // name.
                    if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > 104857600)
                    {
                        string backupPath = Path.Combine(_logDirectory, string.Format("{0}_{1:HHmmss}.log", today, DateTime.Now));
                        File.Move(logFilePath, backupPath);
                    }

                    File.AppendAllText(logFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // Any exception sets the flag, so Write stops calling this method and later
                    // lines reach only the buffer and the console.
                    _fileWriteFailed = true;
                    Console.Error.WriteLine("文件日志写入失败: " + ex.Message);
                }
            }
        }

        // 控制台订阅者；设置后 WriteToConsole 把每行日志转交给它，不再触碰 Console。
        internal static Action<string> ConsoleSink { get; set; }

        private static void WriteToConsole(LogLevel level, string line)
        {
            // The sink is read into a local once, so a sink cleared by another thread between the
            // check and the call is not invoked as null.
            var sink = ConsoleSink;
            if (sink != null)
            {
                sink(line);
                return;
            }

            lock (_consoleLock)
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    // Splits the line at the first '[' and the next ']'. For example, "<t> [INFO]
                    // ready" prints "<t> " in gray, "[INFO]" in green and " ready" in gray.
                    int timeEnd = line.IndexOf('[');
                    int levelEnd = timeEnd >= 0 ? line.IndexOf(']', timeEnd + 1) : -1;

                    if (timeEnd >= 0 && levelEnd > timeEnd)
                    {
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.Write(line.Substring(0, timeEnd));

                        Console.ForegroundColor = GetLevelColor(level);
                        Console.Write(line.Substring(timeEnd, levelEnd - timeEnd + 1));

                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine(line.Substring(levelEnd + 1));
                    }
                    else
                    {
                        // Lines without a bracket pair, such as most Prompt lines, print whole in
                        // gray.
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine(line);
                    }
                }
                finally
                {
                    // The previous color is restored even if a write throws.
                    Console.ForegroundColor = originalColor;
                }
            }
        }

        private static ConsoleColor GetLevelColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Info:
                    return ConsoleColor.Green;
                case LogLevel.Warning:
                    return ConsoleColor.Yellow;
                case LogLevel.Error:
                    return ConsoleColor.Red;
                case LogLevel.System:
                    return ConsoleColor.Blue;
                // Prompt, Trace and any other unlisted level fall back to gray.
                default:
                    return ConsoleColor.Gray;
            }
        }
    }
}
