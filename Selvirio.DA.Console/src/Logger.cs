/*
 * Formats each message by level, keeps the latest 2000 lines in memory, appends them to a per-day
 * UTF-8 file under the common application-data folder, and echoes them to the console or to a
 * replacement sink. The static constructor prepares console encoding and the log directory, and
 * prunes old files, before any logging method runs. Three locks guard three kinds of shared state:
 * the recent-line queue, the file, and console colours. Once a file error sets _fileWriteFailed,
 * nothing in this class clears it, so file output stays off for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// 用户可见提示。
        /// </summary>
        Prompt,

        /// <summary>
        /// 重要的运行状态信息，正常用户应该看到。
        /// </summary>
        Info,

        /// <summary>
        /// 详细的调试信息，用于深入排查问题。
        /// </summary>
        Trace,

        /// <summary>
        /// 警告信息，表示可能存在的问题，但系统仍可继续运行。
        /// </summary>
        Warning,

        /// <summary>
        /// 错误信息，表示发生了需要关注的问题。
        /// </summary>
        Error,

        /// <summary>
        /// 系统级信息，如启动、关闭、关键配置变更等。
        /// </summary>
        System
    }

    /// <summary>
    /// 简化的静态日志管理器
    /// 提供快捷的静态方法进行日志记录
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Serializes the colour changes and partial writes of one line, so segments from
        /// concurrent calls do not interleave.
        /// </summary>
        private static readonly object _consoleLock = new object();
        private const int RecentLineCapacity = 2000;
        /// <summary>
        /// Bounded by RecentLineCapacity in Write; the queue itself also serves as the lock for
        /// every access.
        /// </summary>
        private static readonly Queue<string> RecentLineBuffer = new Queue<string>();
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Stays null when directory setup fails, in which case LogFilePath returns an empty
        /// string.
        /// </summary>
        private static string _logDirectory;
        private static bool _fileWriteFailed;

        /// <summary>
        /// 详细 Trace 默认关闭，避免用户窗口被调试细节淹没。
        /// </summary>
        public static bool VerboseTrace = false;

        /// <summary>
        /// Returns zero when the process has no console window, which the constructor uses to skip
        /// the encoding change.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// When set, every line goes to this delegate without colouring, and the Console is not
        /// touched.
        /// </summary>
        internal static Action<string> ConsoleSink { get; set; }

        internal static string[] RecentLines
        {
            get
            {
                lock (RecentLineBuffer)
                {
                    // Returns a copy, oldest line first, taken under the same lock Write uses, so
                    // callers never see a half-trimmed queue.
                    return RecentLineBuffer.ToArray();
                }
            }
        }

        internal static string LogFilePath
        {
            get
            {
                // Read once into a local, so the null test and the Combine use the same value.
                var directory = _logDirectory;
                return string.IsNullOrEmpty(directory)
                    ? string.Empty
                    : Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            }
        }

        /// <summary>
        /// 静态构造函数，确保 Logger 在使用前被初始化
        /// </summary>
        static Logger()
        {
            try
            {
                // Non-interactive processes such as services skip the console encoding step.
                if (Environment.UserInteractive)
                {
                    try
                    {
                        if (GetConsoleWindow() != IntPtr.Zero)
                            Console.OutputEncoding = Encoding.UTF8;
                    }
                    catch
                    {
                    }
                }

                // Runs even when the encoding step failed, because that failure is swallowed by
                // the inner catch.
                InitializeLogDirectory();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Logger初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 初始化文件日志目录（%ProgramData%\SelvirioOPC\Logs）。
        /// </summary>
        private static void InitializeLogDirectory()
        {
            try
            {
                _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvirioOPC", "Logs");
                Directory.CreateDirectory(_logDirectory);
                // Pruning happens only once per process, at static initialization.
                CleanOldLogs(30);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("日志目录初始化失败: " + ex.Message);
                // Disables file output for the whole process; Write then goes straight from the
                // buffer to the console.
                _fileWriteFailed = true;
            }
        }

        /// <summary>
        /// 清理过期日志文件
        /// </summary>
        private static void CleanOldLogs(int daysToKeep)
        {
            try
            {
                if (!Directory.Exists(_logDirectory)) return;

                // For example, with 30 days kept, a file created 31 days ago is deleted.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                // Only the top directory is searched, and rotated files with a time suffix also
                // match this pattern.
                var logFiles = Directory.GetFiles(_logDirectory, "*.log");

                foreach (var file in logFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // The test uses the creation time, not the last write time.
                        if (fileInfo.CreationTime < cutoffDate)
                            File.Delete(file);
                    }
                    catch
                    {
                        // 忽略删除失败的文件
                    }
                }
            }
            catch
            {
                // 忽略清理过程中的错误
            }
        }

        /// <summary>
        /// 记录用户提示。
        /// </summary>
        public static void Prompt(string message, Exception exception = null)
        {
            Write(LogLevel.Prompt, message, exception);
        }

        /// <summary>
        /// 记录信息级别的日志
        /// </summary>
        public static void Info(string message, Exception exception = null)
        {
            Write(LogLevel.Info, message, exception);
        }

        /// <summary>
        /// 记录跟踪级别的日志（调试用）
        /// </summary>
        public static void Trace(string message, Exception exception = null)
        {
            // Returns before formatting, so disabled traces reach neither the buffer, the file nor
            // the console.
            if (!VerboseTrace) return;
            Write(LogLevel.Trace, message, exception);
        }

        /// <summary>
        /// 记录警告级别的日志
        /// </summary>
        public static void Warning(string message, Exception exception = null)
        {
            Write(LogLevel.Warning, message, exception);
        }

        /// <summary>
        /// 记录错误级别的日志
        /// </summary>
        public static void Error(string message, Exception exception = null)
        {
            Write(LogLevel.Error, message, exception);
        }

        /// <summary>
        /// 记录系统级别的日志
        /// </summary>
        public static void System(string message, Exception exception = null)
        {
            Write(LogLevel.System, message, exception);
        }

        /// <summary>
        /// 内部统一写日志方法
        /// </summary>
        private static void Write(LogLevel level, string message, Exception exception)
        {
            // 基础格式
            var now = DateTime.Now;
            var timestamp = $"<{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}>";
            // Produces lines such as "<timestamp> [WARNING] disk low"; the level name is
            // upper-cased invariantly.
            var formatted = string.Format(CultureInfo.InvariantCulture,
                "{0} [{1}] {2}", timestamp, level.ToString().ToUpperInvariant(), message ?? String.Empty);

            // Prompt lines carry only the message, so any bracketed text in the message is
            // coloured by the default branch of GetLevelColor.
            if (level == LogLevel.Prompt)
                formatted = message ?? String.Empty;

            // Exception.ToString includes the stack trace, appended after " | ".
            if (exception != null)
                formatted += $" | {exception}";

            lock (RecentLineBuffer)
            {
                RecentLineBuffer.Enqueue(formatted);
                // Drops the oldest entries until at most 2000 remain.
                while (RecentLineBuffer.Count > RecentLineCapacity)
                    RecentLineBuffer.Dequeue();
            }

            // 总是写入文件（所有级别）
            if (!_fileWriteFailed && level >= LogLevel.Prompt)
            {
                WriteToFile(formatted);
            }

            // Console output happens after the file write, so a slow or failing file write delays
            // the echo.
            WriteToConsole(level, formatted);
        }

        /// <summary>
        /// 写入文件（线程安全）
        /// </summary>
        private static void WriteToFile(string line)
        {
            // Holding the lock keeps the size check, the rename and the append together relative
            // to other threads in this process.
            lock (_fileLock)
            {
                try
                {
                    // The date is taken on each write, so the first line after midnight starts a
                    // new file.
                    var dateStr = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var filePath = Path.Combine(_logDirectory, dateStr + ".log");

                    // 检查文件大小，超过100MB则创建新文件
                    if (File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);
                        // The limit is 104,857,600 bytes. The full file is renamed with an HHmmss
                        // suffix, and the append below then creates a fresh file under the base
                        // name.
                        if (fileInfo.Length > 100 * 1024 * 1024) // 100MB
                        {
                            var newPath = Path.Combine(_logDirectory,
                                $"{dateStr}_{DateTime.Now:HHmmss}.log");
                            // An exception from the rename goes to the catch below, like any
                            // append error.
                            File.Move(filePath, newPath);
                        }
                    }

                    // Opens, appends to and closes the file for each line.
                    File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // 文件写入失败时，记录到控制台并停止尝试（避免一直失败）
                    _fileWriteFailed = true;
                    // Reports only the first failure, because _fileWriteFailed prevents later
                    // attempts.
                    Console.Error.WriteLine($"文件日志写入失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 写入控制台（带颜色标记）
        /// </summary>
        private static void WriteToConsole(LogLevel level, string line)
        {
            // Copied once, so a sink cleared by another thread between the test and the call is
            // not invoked as null.
            var sink = ConsoleSink;
            if (sink != null)
            {
                sink(line);
                return;
            }

            lock (_consoleLock)
            {
                // Restored in the finally, so an exception mid-line leaves the console colour as
                // it was.
                var previousColor = Console.ForegroundColor;
                try
                {
                    // Uses the first '[' and the next ']'. For example, "<ts> [INFO] started"
                    // prints "<ts> " in gray, "[INFO]" in green and " started" in gray.
                    var bracketStart = line.IndexOf('[');
                    var bracketEnd = bracketStart >= 0 ? line.IndexOf(']', bracketStart + 1) : -1;
                    if (bracketStart >= 0 && bracketEnd > bracketStart)
                    {
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.Write(line.Substring(0, bracketStart));

                        Console.ForegroundColor = GetLevelColor(level);
                        Console.Write(line.Substring(bracketStart, bracketEnd - bracketStart + 1));

                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine(line.Substring(bracketEnd + 1));
                        return;
                    }

                    // Lines without a bracket pair, such as most Prompt lines, print entirely in
                    // gray.
                    Console.ForegroundColor = ConsoleColor.Gray;
                    Console.WriteLine(line);
                }
                finally
                {
                    Console.ForegroundColor = previousColor;
                }
            }
        }

        /// <summary>
        /// 根据日志级别获取颜色
        /// </summary>
        private static ConsoleColor GetLevelColor(LogLevel level)
        {
            // Prompt and Trace fall through to the default gray.
            switch (level)
            {
                case LogLevel.Info: return ConsoleColor.Green;
                case LogLevel.Warning: return ConsoleColor.Yellow;
                case LogLevel.Error: return ConsoleColor.Red;
                case LogLevel.System: return ConsoleColor.Blue;
                default: return ConsoleColor.Gray;
            }
        }
    }
}
