/*
 * Implements a line-based request/reply protocol over named pipes between a running DAServer
 * instance and its UI, plus a helper that queries and starts the Windows service through sc.exe. A
 * client writes one request line such as "LOG 50". ControlChannelServer.Dispatch picks a provider
 * delegate by the first word and writes its lines followed by the Terminator line, which
 * ControlChannel.ReadBlock uses to know a reply is complete. The server accepts connections on one
 * background thread and serves each on the thread pool, answering any number of requests per
 * connection until the client closes. Both sides use UTF-8 without a BOM and auto-flushing
 * writers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// DAServer 实例与 UI 之间的会话内控制通道。
    /// 嵌入式由 UI 进程托管一个服务端；系统服务由服务进程托管另一个服务端；
    /// UI 先探测服务通道，不存在时才连接嵌入式通道。
    /// </summary>
    internal static class ControlChannel
    {
        /// <summary>
        /// Every reply block ends with a line equal to this text. ReadBlock stops at the first such
        /// line, so reply content must never contain a line with exactly this value.
        /// </summary>
        internal const string Terminator = "@@END@@";
        private const int DefaultTimeoutMs = 1500;

        /// <summary>
        /// 当前会话专属管道名：UI 与其托管的嵌入式实例同会话，互不抢占。
        /// </summary>
        internal static string PipeName
        {
            // Appending the current process's session id gives each login session its own pipe,
            // for example "ZalviLor.OPC.DAServer.Control.1" in session 1.
            get { return "ZalviLor.OPC.DAServer.Control." + Process.GetCurrentProcess().SessionId; }
        }

        /// <summary>
        /// 系统服务的控制管道名，Session 0 全局唯一。
        /// </summary>
        internal static string ServicePipeName
        {
            get { return "ZalviLor.OPC.DAServer.Control.Service"; }
        }

        /// <summary>
        /// A null name or value becomes empty text, so FormatLine("Port", null) yields "Port=".
        /// </summary>
        internal static string FormatLine(string name, string value)
        {
            return (name ?? string.Empty) + "=" + (value ?? string.Empty);
        }

        /// <summary>
        /// Collects lines up to the terminator and leaves the terminator out, so a terminator on
        /// the first line gives an empty array, not null.
        /// </summary>
        internal static string[] ReadBlock(StreamReader reader)
        {
            var lines = new System.Collections.Generic.List<string>();

            while (true)
            {
                var line = reader.ReadLine();
                // The pipe ended before the terminator: no complete reply.
                if (line == null)
                    return null;
                if (line == Terminator)
                    break;

                lines.Add(line);
            }

            return lines.ToArray();
        }
    }

    /// <summary>
    /// 嵌入式进程侧：同会话的 UI/浏览器请求运行状态与日志快照。
    /// </summary>
    internal sealed class ControlChannelServer : IDisposable
    {
        // 自建安全描述符：DAServer 同时以 LocalSystem 与访客上下文（试用）运行，
        // 各进程对该命名管道都需要 FILE_READ_DATA + FILE_WRITE_DATA；显式授权 Authenticated Users
        // 与 SYSTEM，避免依赖管道新建时对父目录 ACL 的继承。失败则退回 .NET 默认安全描述符。
        private static PipeSecurity SharedPipeSecurity = BuildPipeSecurity();

        /// <summary>
        /// Grants read/write access to authenticated users and to LocalSystem. Any error while
        /// building the rules yields null, which the server constructor takes as "use the default
        /// descriptor".
        /// </summary>
        private static PipeSecurity BuildPipeSecurity()
        {
            try
            {
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite,
                    System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.ReadWrite,
                    System.Security.AccessControl.AccessControlType.Allow));
                return security;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Provider delegates that Dispatch calls for each request keyword. When summary, detail or
        /// json is null, the matching keyword is answered as an unknown request.
        /// </summary>
        private readonly Func<string[]> _infoProvider;
        private readonly Func<string[]> _statsProvider;
        private readonly Func<string[]> _summaryProvider;
        private readonly Func<string[]> _detailProvider;
        private readonly Func<string, string[]> _jsonProvider;
        private readonly Func<int, string[]> _logProvider;
        private readonly Func<string, string[]> _commandExecutor;
        private readonly string _pipeName;
        /// <summary>
        /// Cancelled by Dispose and checked by AcceptLoop before each new pipe instance.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Thread _acceptThread;
        private bool _disposed;

        internal ControlChannelServer(Func<string[]> infoProvider,
            Func<string[]> statsProvider,
            Func<int, string[]> logProvider,
            Func<string, string[]> commandExecutor,
            string pipeName = null,
            Func<string[]> summaryProvider = null,
            Func<string[]> detailProvider = null,
            Func<string, string[]> jsonProvider = null)
        {
            _infoProvider = infoProvider;
            _statsProvider = statsProvider;
            _summaryProvider = summaryProvider;
            _detailProvider = detailProvider;
            _jsonProvider = jsonProvider;
            _logProvider = logProvider;
            _commandExecutor = commandExecutor;
            // A null or empty name falls back to the session-specific pipe name.
            _pipeName = string.IsNullOrEmpty(pipeName) ? ControlChannel.PipeName : pipeName;
        }

        internal void Start()
        {
            // Start runs only once. Later calls return without starting a second accept thread.
            if (_acceptThread != null)
                return;

            // A background thread does not keep the process alive on exit.
            _acceptThread = new Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = "SelvirioOpcDaControlChannel",
            };
            _acceptThread.Start();
        }

        private void AcceptLoop()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // A new server instance is created on each pass. With
                    // MaxAllowedServerInstances, one connected instance can be served on the pool
                    // while the loop waits on the next, so several clients can be served at once.
                    server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None,
                        4096,
                        4096,
                        SharedPipeSecurity);

                    server.WaitForConnection();

                    // Ownership passes to HandleConnection. Clearing server keeps the finally
                    // block from disposing a stream that is still in use.
                    var connection = server;
                    server = null;
                    ThreadPool.QueueUserWorkItem(_ => HandleConnection(connection));
                }
                catch (Exception) when (_cancellation.IsCancellationRequested)
                {
                    // Failures during shutdown, including the wake-up connection made by Dispose,
                    // end the loop.
                    break;
                }
                catch (PlatformNotSupportedException) when (SharedPipeSecurity != null)
                {
                    // 平台不支持管道访问规则（如 Mono）：同样退回默认安全描述符
                    SharedPipeSecurity = null;
                }
                catch (Exception)
                {
                    // Other failures, such as a busy pipe name, back off 500 ms so the loop does
                    // not spin.
                    Thread.Sleep(500);
                }
                finally
                {
                    if (server != null)
                    {
                        try { server.Dispose(); } catch { }
                    }
                }
            }
        }

        private void HandleConnection(NamedPipeServerStream connection)
        {
            try
            {
                // Reader and writer are opened with leaveOpen true, so the outer using alone
                // closes the pipe. AutoFlush pushes each block to the client without an explicit
                // Flush.
                using (connection)
                using (var reader = new StreamReader(connection, new UTF8Encoding(false), false, 1024, true))
                using (var writer = new StreamWriter(connection, new UTF8Encoding(false), 1024, true))
                {
                    writer.AutoFlush = true;
                    string request;
                    // One connection can send many requests in sequence. The loop ends when the
                    // client closes its end and ReadLine returns null.
                    while ((request = reader.ReadLine()) != null)
                    {
                        WriteBlock(writer, Dispatch(request));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Splits at the first space into a case-insensitive keyword and an argument. For example,
        /// "log 100" becomes LOG with count 100, while "LOG", "LOG 0" or "LOG abc" fall back to 40.
        /// A leading space makes space 0, so the whole line is treated as the keyword.
        /// </summary>
        private string[] Dispatch(string request)
        {
            var text = request ?? string.Empty;
            var argument = string.Empty;
            var space = text.IndexOf(' ');
            if (space > 0)
            {
                argument = text.Substring(space + 1);
                text = text.Substring(0, space);
            }

            switch (text.ToUpperInvariant())
            {
                case "INFO":
                    return SafeInvoke(_infoProvider, new string[0]);
                case "STATS":
                    return SafeInvoke(_statsProvider, new string[0]);
                case "SUMMARY":
                    return _summaryProvider == null
                        ? new[] { "ERR 未知请求: SUMMARY" }
                        : SafeInvoke(_summaryProvider, new string[0]);
                case "DETAIL":
                    return _detailProvider == null
                        ? new[] { "ERR 未知请求: DETAIL" }
                        : SafeInvoke(_detailProvider, new string[0]);
                case "JSON":
                    return _jsonProvider == null
                        ? new[] { "ERR 未知请求: JSON" }
                        : SafeInvoke(() => _jsonProvider(argument), new[] { "ERR JSON 失败" });
                case "LOG":
                    int count;
                    if (!int.TryParse(argument, out count) || count <= 0)
                        count = 40;
                    return SafeInvoke(() => _logProvider(count), new string[0]);
                case "CMD":
                    return SafeInvoke(() => _commandExecutor(argument), new[] { "ERR 命令执行失败" });
                case "PING":
                    return new[] { "PONG" };
                default:
                    return new[] { "ERR 未知请求: " + text };
            }
        }

        /// <summary>
        /// Any exception from a provider becomes one "ERR Type: message" line, so the connection
        /// stays usable. A null action returns the fallback.
        /// </summary>
        private static string[] SafeInvoke(Func<string[]> action, string[] fallback)
        {
            try
            {
                return action != null ? action() : fallback;
            }
            catch (Exception ex)
            {
                return new[] { "ERR " + ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// A null line array still produces the terminator, giving an empty reply block. Null
        /// entries are written as empty lines.
        /// </summary>
        private static void WriteBlock(StreamWriter writer, string[] lines)
        {
            if (lines != null)
            {
                foreach (var line in lines)
                    writer.WriteLine(line ?? string.Empty);
            }

            writer.WriteLine(ControlChannel.Terminator);
        }

        /// <summary>
        /// Dispose runs only once. TryConnect may return null, which the using statement accepts,
        /// and a successful client is closed right away.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _cancellation.Cancel();
            // WaitForConnection does not watch the token: one connection wakes the accept thread,
            // which then sees the cancellation and opens no further instance.
            using (ControlChannelClient.TryConnect(_pipeName, 300))
            {
            }
        }
    }

    /// <summary>
    /// UI 侧：连接同会话的控制管道。连接失败返回 null。
    /// </summary>
    internal sealed class ControlChannelClient : IDisposable
    {
        private readonly NamedPipeClientStream _stream;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private bool _disposed;

        /// <summary>
        /// 探测嵌入式控制通道（UI 托管）。
        /// </summary>
        internal static ControlChannelClient TryConnect(int timeoutMs)
        {
            return TryConnect(ControlChannel.PipeName, timeoutMs);
        }

        /// <summary>
        /// A timeout of zero or less becomes 300 ms. Any failure, such as no server or a timeout,
        /// returns null instead of throwing.
        /// </summary>
        internal static ControlChannelClient TryConnect(string pipeName, int timeoutMs)
        {
            try
            {
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
                stream.Connect(timeoutMs > 0 ? timeoutMs : 300);

                return new ControlChannelClient(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private ControlChannelClient(NamedPipeClientStream stream)
        {
            _stream = stream;
            // Both wrappers use leaveOpen true, so Dispose closes the stream as a separate step.
            _reader = new StreamReader(stream, new UTF8Encoding(false), false, 1024, true);
            _writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true);
            _writer.AutoFlush = true;
        }

        /// <summary>
        /// Sends one request line and reads one terminated block. It returns null when disposed or
        /// disconnected, when an I/O error occurs, or when the pipe ends before the terminator.
        /// </summary>
        internal string[] Request(string request)
        {
            if (_disposed || _stream == null || !_stream.IsConnected)
                return null;

            try
            {
                _writer.WriteLine(request);
                return ControlChannel.ReadBlock(_reader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // Each dispose is guarded on its own, so a failure in one still lets the others run.
            try { _writer.Dispose(); } catch { }
            try { _reader.Dispose(); } catch { }
            try { _stream.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// 服务进程形态探测与自动恢复（用 sc.exe，避免引入 ServiceProcess 程序集）。
    /// </summary>
    internal static class ServiceProbe
    {
        public const string Name = "ZalviLor.DAServer";

        public enum State
        {
            NotInstalled,
            Running,
            Stopped,
            Disabled,
            Pending,
            Unknown,
        }

        /// <summary>
        /// Runs sc.exe "qc" first: a nonzero exit means NotInstalled, and START_TYPE 4 reports
        /// Disabled without checking whether the service runs. Otherwise "query" maps STATE 1 to
        /// Stopped, 2 or 3 to Pending and 4 to Running. Any other value, including -1 when nothing
        /// is found, gives Unknown.
        /// </summary>
        public static State Query()
        {
            string output;
            var exitCode = RunSc("qc " + Name, out output);
            if (exitCode != 0)
                return State.NotInstalled;

            if (ParseTokenAfter(output, "START_TYPE") == 4)
                return State.Disabled;

            string queryOutput;
            if (RunSc("query " + Name, out queryOutput) != 0)
                return State.NotInstalled;

            switch (ParseTokenAfter(queryOutput, "STATE"))
            {
                case 1: return State.Stopped;
                case 2: return State.Pending;
                case 3: return State.Pending;
                case 4: return State.Running;
                default: return State.Unknown;
            }
        }

        /// <summary>
        /// Exit code 5 adds an administrator-rights hint to the error message. After a start
        /// request, the method polls every 300 ms until Running or timeoutMs passes, then checks
        /// once more. Each poll starts two sc.exe processes through Query.
        /// </summary>
        public static bool StartAndWait(int timeoutMs = 15000)
        {
            string output;
            var exitCode = RunSc("start " + Name, out output);
            if (exitCode != 0 && exitCode != 1056) // 1056 = ERROR_SERVICE_ALREADY_RUNNING
            {
                Console.Error.WriteLine("sc start " + Name + " 返回 " + exitCode +
                    (exitCode == 5 ? "（需要管理员权限）" : "") + "：" + (output ?? string.Empty).Trim());
                return false;
            }

            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Query() == State.Running)
                    return true;

                Thread.Sleep(300);
            }

            return Query() == State.Running;
        }

        /// <summary>
        /// Sets the service to automatic start first. If that fails, no start is attempted.
        /// </summary>
        public static bool EnableAndStart()
        {
            string output;
            var exitCode = RunSc("config " + Name + " start= auto", out output);
            if (exitCode != 0)
            {
                Console.Error.WriteLine("sc config " + Name + " start= auto 返回 " + exitCode +
                    (exitCode == 5 ? "（需要管理员权限）" : "") + "：" + (output ?? string.Empty).Trim());
                return false;
            }

            return StartAndWait();
        }

        /// <summary>
        /// Scans each line containing the keyword, matched case-insensitively, and returns the
        /// first whitespace-separated token of at most three characters that parses as an integer.
        /// For example, "STATE : 4 RUNNING" yields 4. If no line matches, it returns -1.
        /// </summary>
        private static int ParseTokenAfter(string text, string keyword)
        {
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                if (line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                foreach (var token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int value;
                    if (token.Length <= 3 && int.TryParse(token, out value))
                        return value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Standard output is read to the end before standard error, and both are joined into
        /// output. If the process cannot be started or read, the exception message is returned as
        /// output with exit code -1.
        /// </summary>
        private static int RunSc(string arguments, out string output)
        {
            try
            {
                var startInfo = new ProcessStartInfo("sc.exe", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    var stdout = process.StandardOutput.ReadToEnd();
                    var stderr = process.StandardError.ReadToEnd();
                    process.WaitForExit(30000);
                    output = stdout + stderr;
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return -1;
            }
        }
    }
}
