/*
 * The server's start. Main runs the command-line switches (each then exits), hands a second
 * launch over to the running instance and otherwise runs the server: settings from App.config, the tag source and the Core, the COM class object, the
 * control pipe, the web admin and the activation listener, then the console dashboard on a
 * terminal or a wait for the shutdown event, and the stop in reverse order. It also holds the
 * local simulator behind the HostState source, with its flush timer, and the value conversions
 * that the tag sources share. A part whose host is missing (COM, the console API) is logged and
 * skipped, and the rest runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// Everything here is static and shared across threads. ShutdownEvent is the single stop
    /// signal: Ctrl+C and the exit command set it, it is handed to the dashboard and the activation
    /// listener, and Main waits on it before calling StopServer. StartServer fills _source,
    /// _pipeName, _web and the other part fields, which the provider methods read when the pipe and
    /// web admin call back. StopServer disposes the listener, the web admin and the pipe without
    /// null checks, so it expects StartServer to have run first. The simulator's held values, dirty
    /// flag and flush timer are read and changed only under SimulatorSync.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The activation handshake's request line; TryActivateExistingInstance sends it and counts
        /// an instance as running only when the reply line equals the ack below exactly.
        /// </summary>
        internal const string ExistingInstanceActivationRequest = "ACTIVATE";
        internal const string ExistingInstanceActivationAck = "ACTIVATED";

        /// <summary>
        /// The session id makes the name per logon session, e.g. session 1 ends in ".1", so
        /// launches in different sessions never find each other and each runs its own server.
        /// </summary>
        internal static string ExistingInstanceActivationPipeName
        {
            get { return "ZalviLor.OPC.DAServer.Activation." + Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The simulator's tags: type and whether clients may write it. Random.* give a fresh value
        /// on each read and Clock.UtcNow the clock; the others read their held value.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<VarEnum, bool>> SimulationTags = new Dictionary<string, KeyValuePair<VarEnum, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Simulation.Random.Int32", new KeyValuePair<VarEnum, bool>(VarEnum.VT_I4, false) },
            { "Simulation.Random.Double", new KeyValuePair<VarEnum, bool>(VarEnum.VT_R8, false) },
            { "Simulation.Random.Int16", new KeyValuePair<VarEnum, bool>(VarEnum.VT_I2, false) },
            { "Simulation.Random.Single", new KeyValuePair<VarEnum, bool>(VarEnum.VT_R4, false) },
            { "Simulation.Clock.UtcNow", new KeyValuePair<VarEnum, bool>(VarEnum.VT_DATE, false) },
            { "Simulation.Text.Status", new KeyValuePair<VarEnum, bool>(VarEnum.VT_BSTR, false) },
            { "Simulation.Counter", new KeyValuePair<VarEnum, bool>(VarEnum.VT_I4, true) },
        };

        /// <summary>
        /// FlushHostState writes this file beside the executable and LoadHostState reads it back at
        /// start.
        /// </summary>
        private static readonly string HostStateFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opc-da-server-state.xml");
        /// <summary>
        /// Guards SimulatorRandom, HeldReadings, _heldStateDirty and _hostStateFlushTimer;
        /// System.Random is not thread-safe, and reads and writes arrive on several threads.
        /// </summary>
        private static readonly object SimulatorSync = new object();
        private static readonly Random SimulatorRandom = new Random();
        /// <summary>
        /// Seeded with the two tags that hold a value; LoadHostState overwrites entries from the
        /// file, and every write adds or replaces one. Keys ignore case, like SimulationTags.
        /// </summary>
        private static readonly Dictionary<string, TagReading> HeldReadings = new Dictionary<string, TagReading>(StringComparer.OrdinalIgnoreCase)
        {
            { "Simulation.Text.Status", new TagReading("Running", 192, DateTime.UtcNow) },
            { "Simulation.Counter", new TagReading(0, 192, DateTime.UtcNow) },
        };
        /// <summary>
        /// Set by each write and cleared by a flush, so the five-second timer rewrites the file
        /// only after something changed.
        /// </summary>
        private static bool _heldStateDirty;
        private static Timer _hostStateFlushTimer;

        /// <summary>
        /// Manual reset: once set it stays signalled, so every waiter sees the stop, however late
        /// it waits.
        /// </summary>
        private static readonly ManualResetEvent ShutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Taken when the type initializes; InfoLines shows it as the start time and SummaryLines
        /// derives the uptime from it.
        /// </summary>
        private static readonly DateTime StartedUtc = DateTime.UtcNow;
        private static ITagValueSource _source;
        private static LocalComServerHost _comHost;
        private static ControlChannelServer _controlChannel;
        private static string _pipeName;
        private static WebAdminServer _web;
        private static ExistingInstanceActivationListener _activationListener;

        internal static WaitHandle ShutdownHandle
        {
            get { return ShutdownEvent; }
        }

        private static int Main(string[] args)
        {
            // Only the first argument is a switch, lower-cased so "/Register" also works; no
            // arguments or any other first argument falls through to running the server.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "/register":
                    return RunSwitch("COM 注册", () =>
                    {
                        ComRegistration.Register();
                        InteropRegistration.EnsureRegistered();
                        ScriptGenerator.Generate();
                    });
                case "/unregister":
                    return RunSwitch("COM 注销", ComRegistration.Unregister);
                case "/install-service":
                    return RunSwitch("安装服务 " + ServiceProbe.Name, InstallService);
                case "/service":
                    // ServiceBase.Run blocks for the life of the service, and the console server
                    // below is not started on this path.
                    ServiceBase.Run(new DaServerService());
                    return 0;
                case "/selftest":
                    // The self-test's result is the process exit code.
                    return OpcDaTestClient.Run();
            }

            if (TryActivateExistingInstance())
            {
                // A second launch attaches to the running instance instead of starting a server.
                using (var client = ControlChannelClient.TryConnect(3000))
                {
                    // Null means the pipe did not answer within 3000 ms; exit code 2 keeps this
                    // apart from a failed switch, which gives 1.
                    if (client == null)
                    {
                        Console.Error.WriteLine("已有服务器实例在运行，但未连上其控制管道 " + ControlChannel.PipeName + "。");
                        return 2;
                    }
                    // The attached console's result becomes this process's exit code.
                    return AttachedConsole.Run(client);
                }
            }

            // Null selects the session's default control pipe name.
            StartServer(null);
            // Registered after StartServer, so Ctrl+C during start-up is not turned into a stop
            // request.
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the runtime from ending the process, so Ctrl+C only sets the
                // event and the code below still runs StopServer.
                e.Cancel = true;
                ShutdownEvent.Set();
            };
            if (HasTerminal())
            {
                RunDashboard();
            }
            else
            {
                // Without a terminal (redirected streams or no window) this blocks until the exit
                // command, Ctrl+C or another holder of the event sets it.
                ShutdownEvent.WaitOne();
            }
            // Reached on both paths, after the dashboard returns or the wait ends.
            StopServer();
            return 0;
        }

        /// <summary>
        /// Runs one switch's work; any exception is logged and gives exit code 1, which the
        /// generated .cmd files test with errorlevel.
        /// </summary>
        private static int RunSwitch(string name, Action work)
        {
            try
            {
                work();
                Logger.System(name + "完成。");
                return 0;
            }
            catch (Exception exception)
            {
                Logger.Error(name + "失败: " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Registers this exe as the auto-start service (sc.exe create), routes COM activation to
        /// it and starts it.
        /// </summary>
        private static void InstallService()
        {
            string output;
            int exitCode;
            try
            {
                // The exe path sits inside escaped quotes so a path with spaces stays one token,
                // followed by /service, which Main hands to ServiceBase.Run; sc.exe expects the
                // space after each "name=".
                using (var process = Process.Start(new ProcessStartInfo("sc.exe", "create " + ServiceProbe.Name + " binPath= \"\\\"" + typeof(Program).Assembly.Location + "\\\" /service\" start= auto DisplayName= \"Selvirio OPC DA Server\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                }))
                {
                    // The output is read before WaitForExit; waiting first could hang once sc.exe
                    // filled the redirected pipe's buffer.
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // Process.Start throws Win32Exception when sc.exe cannot be started at all.
                throw new InvalidOperationException("找不到 sc.exe，本机没有 Windows 服务管理器（" + exception.Message + "）。");
            }
            // 1073 = ERROR_SERVICE_EXISTS: an earlier install is reused.
            if (exitCode != 0 && exitCode != 1073)
            {
                throw new InvalidOperationException("sc create 返回 " + exitCode.ToString(CultureInfo.InvariantCulture) + "：" + output.Trim());
            }
            // Runs after a fresh create and after reusing an existing service (1073) alike, so
            // repeating the install still routes COM and starts the service.
            ComRegistration.SetServiceRouting(true);
            if (!ServiceProbe.EnableAndStart())
            {
                throw new InvalidOperationException("服务已注册，但未能启动。");
            }
        }

        /// <summary>
        /// Asks the activation pipe whether an instance already runs; it answers with the ack line.
        /// </summary>
        private static bool TryActivateExistingInstance()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", ExistingInstanceActivationPipeName, PipeDirection.InOut))
                {
                    // Connect throws TimeoutException when no listener answers within 500 ms; the
                    // catch below turns that into "no instance".
                    pipe.Connect(500);
                    // Both reader and writer leave the stream open, so only the outer using
                    // disposes the pipe. The writer's encoding emits no BOM, so the listener's
                    // first line compares exactly with the request.
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true))
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true))
                    {
                        // AutoFlush sends the request at once; without it ReadLine would wait for
                        // a reply to a line still sitting in the writer's buffer.
                        writer.AutoFlush = true;
                        writer.WriteLine(ExistingInstanceActivationRequest);
                        // Any other reply, including end of stream (null), means no running
                        // instance took the request.
                        return reader.ReadLine() == ExistingInstanceActivationAck;
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, such as a timeout or a broken pipe, counts as "no running
                // instance", so this launch starts its own server.
                return false;
            }
        }

        /// <summary>
        /// Environment.UserInteractive is no guide (Mono always reports false), so a terminal is
        /// both streams unredirected and a window with a size.
        /// </summary>
        private static bool HasTerminal()
        {
            try
            {
                // WindowWidth throws when no console is attached, and the catch turns that into
                // false.
                return !Console.IsInputRedirected && !Console.IsOutputRedirected && Console.WindowWidth > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads commands until ReadCommand returns null and runs each through ExecuteCommand; only
        /// the returned ERR lines are printed here, because the command itself logs everything
        /// else.
        /// </summary>
        private static void RunDashboard()
        {
            try
            {
                // A font that cannot be set is only traced and the dashboard still starts.
                ConsoleFontHelper.TrySetConsoleFont();
            }
            catch (Exception exception)
            {
                Logger.Trace("设置控制台字体失败: " + exception.Message);
            }
            using (var dashboard = ConsoleDashboard.Start(ShutdownEvent, InfoLines, StatsLines))
            {
                string line;
                while ((line = dashboard.ReadCommand()) != null)
                {
                    foreach (var error in ExecuteCommand(line))
                    {
                        Logger.Prompt(error);
                    }
                }
            }
        }

        /// <summary>
        /// Brings up every part of the server; pipeName null is the session pipe.
        /// </summary>
        internal static void StartServer(string pipeName)
        {
            Logger.System("ZalviLor.OPC.DAServer 启动，pid=" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            // Runs before the source is built, so values restored from the file are already in
            // HeldReadings when the first read arrives.
            LoadHostState();
            // One TagSource value, compared ignoring case, builds the endpoint source from the
            // three endpoint settings; any other value, or none, gives HostStateTagValueSource.
            _source = string.Equals(Setting("TagSource", "HostState"), "ZalviLor", StringComparison.OrdinalIgnoreCase)
                ? new ZalviLorTagValueSource(Setting("ZalviLorEndpoint", string.Empty), IntSetting("ZalviLorTimeoutMs", 0), Setting("ZalviLorApiKey", string.Empty))
                : (ITagValueSource)new HostStateTagValueSource();
            // A local copy, so the read and write lambdas below keep using the source built here.
            var source = _source;
            // One definition per SimulationTags entry. Writable tags get access rights 3 and the
            // others 1, and the tag list command tests the OPC_WRITEABLE bit of this. Every read
            // and write goes through the source with the tag's VarEnum.
            var tags = SimulationTags.Select(tag => new OpcTagDefinition
            {
                ItemId = tag.Key,
                CanonicalDataType = (short)tag.Value.Key,
                AccessRights = tag.Value.Value ? 3 : 1,
                ReaderWithMetadata = () => source.Read(tag.Key, tag.Value.Key),
                Writer = value => source.Write(tag.Key, tag.Value.Key, value),
            }).ToList();
            // Configured before the source starts and before the COM class object is published, so
            // the first client already finds the tag list and the history settings.
            OpcDaServerCom.Configure(
                new ServerRuntimeSettings
                {
                    HistoryStore = Setting("HistoryStore", "memory"),
                    HistoryStoreEndpoint = Setting("HistoryStoreEndpoint", string.Empty),
                    HistoryStoreTimeoutMs = IntSetting("HistoryStoreTimeoutMs", 0),
                    HistoryStoreApiKey = Setting("HistoryStoreApiKey", string.Empty),
                },
                tags,
                new CoreRuntimeHooks { Log = LogFromCore });
            source.Start();
            Logger.System("位号数据源: " + source.DisplayName + "，位号 " + tags.Count.ToString(CultureInfo.InvariantCulture) + " 个。");
            InteropRegistration.LogDiagnostics();
            WebGroupStore.RestoreFromDisk();

            try
            {
                // On failure _comHost stays null; StopServer and OnActivationRequested check for
                // that and skip it.
                _comHost = new LocalComServerHost(typeof(OpcDaServerCom));
            }
            catch (Exception exception)
            {
                Logger.Warning("COM 类对象发布失败（本机无 COM 激活，OPC 客户端无法连接；其余功能照常）: " + exception.Message);
            }

            // An empty name, like null, also selects the session's default pipe.
            _pipeName = string.IsNullOrEmpty(pipeName) ? ControlChannel.PipeName : pipeName;
            _controlChannel = new ControlChannelServer(InfoLines, StatsLines, LogTail, ExecuteCommand, _pipeName, SummaryLines, DetailLines, JsonLines);
            _controlChannel.Start();
            Logger.System("控制管道: " + _pipeName);

            var sso = new SsoOidcClient(Setting("SsoIssuer", string.Empty), Setting("SsoClientId", string.Empty), Setting("SsoClientSecret", string.Empty), Setting("SsoRedirectUri", string.Empty));
            // WebSessionMinutes that is missing, not a number or not positive gives 30 minutes;
            // WebHttpsPort defaults to 0.
            _web = new WebAdminServer(
                IntSetting("WebPort", WebAdminServer.DefaultPort),
                Setting("WebAuthMode", "OS"),
                new WebUserStore(),
                new WebSessionStore(TimeSpan.FromMinutes(DoubleSetting("WebSessionMinutes", 30))),
                sso,
                ConfigView,
                SummaryLines,
                DetailLines,
                InfoLines,
                StatsLines,
                LogTail,
                ExecuteCommand,
                WebGroupStore.SaveToDisk,
                IntSetting("WebHttpsPort", 0));
            var web = _web;
            // The idle timeout disposes only the web admin; COM, the pipe and the source keep
            // serving.
            web.IdleTimeoutAction = () =>
            {
                Logger.System("WEB 管理空闲超过 " + WebAdminServer.IdleTimeoutMinutes.ToString(CultureInfo.InvariantCulture) + " 分钟，已自动停止。");
                web.Dispose();
            };
            web.Start();

            // Started last, so a second launch gets the ack only after every other part is up.
            _activationListener = new ExistingInstanceActivationListener(ShutdownEvent, OnActivationRequested);
            _activationListener.Start();
            Logger.System("服务器已就绪。");
        }

        internal static void StopServer()
        {
            Logger.System("服务器正在停止…");
            // The listener goes first, so a late second launch gets no ack from a server that is
            // stopping.
            _activationListener.Dispose();
            _web.Dispose();
            _controlChannel.Dispose();
            // Null when publishing failed in StartServer; a failure while revoking is logged and
            // the stop goes on.
            if (_comHost != null)
            {
                try
                {
                    _comHost.Dispose();
                }
                catch (Exception exception)
                {
                    Logger.Warning("撤销 COM 类对象失败: " + exception.Message);
                }
            }
            // Groups are saved after the COM host is revoked, and the source stops last.
            WebGroupStore.SaveToDisk();
            _source.Stop();
            Logger.System("服务器已停止。");
        }

        /// <summary>
        /// A second launch asked to take over: show this console window and publish the class
        /// object again, so that COM reaches this instance.
        /// </summary>
        private static void OnActivationRequested()
        {
            Logger.System("收到重复启动的接管请求，已由本实例继续服务。");
            try
            {
                // On a host without the console API this call throws; the catch below only traces
                // it, and the COM refresh is then skipped as well.
                NativeConsoleMethods.ShowWindow(NativeConsoleMethods.GetConsoleWindow(), NativeConsoleMethods.SwShow);
                if (_comHost != null)
                {
                    _comHost.RefreshRegistration();
                }
            }
            catch (Exception exception)
            {
                Logger.Trace("接管请求的窗口/COM 刷新不可用: " + exception.Message);
            }
        }

        // ================================================================
        // Commands: the console, the pipe (CMD) and the web admin share them. Only errors come
        // back, as "ERR ..." lines; everything else goes to the log.

        private static string[] ExecuteCommand(string line)
        {
            // Splits on spaces and tabs and drops empties, so "  tag \t list " gives ["tag",
            // "list"]; a null line counts as empty.
            var parts = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                // A blank line does nothing and reports no error.
                return new string[0];
            }
            // The command word ignores case, as do the sub-words tested below.
            switch (parts[0].ToLowerInvariant())
            {
                case "help":
                    Logger.Prompt("命令: help | clients | tag list | tag set <位号> <值> | exit（有客户端时需 exit yes）");
                    return new string[0];
                case "clients":
                    // Runs pending finalizers first, so clients that already released the server
                    // are not listed.
                    ReapReleasedClients();
                    var clients = OpcDaServerCom.GetClientInstancesSnapshot();
                    Logger.Prompt("客户端 " + clients.Count.ToString(CultureInfo.InvariantCulture) + " 个");
                    foreach (var client in clients)
                    {
                        Logger.Prompt(string.Format(CultureInfo.InvariantCulture, "  #{0} {1} {2} 组={3} 最近活动={4:yyyy-MM-dd HH:mm:ss}",
                            client.Handle, client.Address, string.IsNullOrWhiteSpace(client.ClientName) ? "(未自报)" : client.ClientName, client.GroupCount, client.LastActivityUtc.ToLocalTime()));
                    }
                    return new string[0];
                case "tag":
                    if (parts.Length == 2 && string.Equals(parts[1], "list", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var tag in OpcDaServerCom.GetTagSnapshots())
                        {
                            Logger.Prompt(string.Format(CultureInfo.InvariantCulture, "  {0} = {1} ({2}, 质量 0x{3:X2}, {4:yyyy-MM-dd HH:mm:ss}{5})",
                                tag.ItemId, tag.Value, tag.CanonicalDataType, tag.Quality, tag.TimestampUtc.ToLocalTime(), (tag.AccessRights & OpcDefinitions.OPC_WRITEABLE) != 0 ? ", 可写" : string.Empty));
                        }
                        return new string[0];
                    }
                    // The value is every word from the fourth on, joined by single spaces: "tag
                    // set Simulation.Text.Status hello   world" writes "hello world", because runs
                    // of spaces and tabs collapse.
                    if (parts.Length >= 4 && string.Equals(parts[1], "set", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = string.Join(" ", parts, 3, parts.Length - 3);
                        var code = OpcDaServerCom.WriteTag(parts[2], value);
                        // Negative codes are failures, returned with their message and as eight
                        // hex digits; the server keeps running.
                        if (code < 0)
                        {
                            return new[] { string.Format(CultureInfo.InvariantCulture, "ERR {0} (0x{1:X8})", OpcDaServerCom.GetErrorMessage(code), code) };
                        }
                        Logger.Prompt("已写入 " + parts[2] + " = " + value);
                        return new string[0];
                    }
                    // Any other tag form ends here, including "tag set" with an item id but no
                    // value.
                    return new[] { "ERR 用法: tag list | tag set <位号> <值>" };
                case "exit":
                    // Only "exit yes" skips the check; "exit" alone, or "exit" followed by any
                    // other word, first counts the clients still connected.
                    if (!(parts.Length > 1 && string.Equals(parts[1], "yes", StringComparison.OrdinalIgnoreCase)))
                    {
                        ReapReleasedClients();
                        var connected = OpcDaServerCom.GetClientInstancesSnapshot().Count;
                        if (connected > 0)
                        {
                            return new[] { "ERR 仍有 " + connected.ToString(CultureInfo.InvariantCulture) + " 个客户端连接，确认停止服务器请输入 exit yes" };
                        }
                    }
                    Logger.System("收到 exit 命令，服务器停止。");
                    // Setting the event wakes whatever waits on it, such as the WaitOne in Main,
                    // which then calls StopServer.
                    ShutdownEvent.Set();
                    return new string[0];
                default:
                    return new[] { "ERR 未知命令: " + parts[0] + "（help 查看命令）" };
            }
        }

        /// <summary>
        /// Released COM clients leave only when the GC finalizes them, so collect first.
        /// </summary>
        private static void ReapReleasedClients()
        {
            // WaitForPendingFinalizers blocks until the finalizers queued by this collection have
            // run, so the client snapshot taken next no longer holds released clients.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        // ================================================================
        // Control-pipe and web providers.

        private static string[] InfoLines()
        {
            // Read on each request from the pipe, the dashboard and the web admin; the web line
            // shows "未启动" only while _web is null.
            return new[]
            {
                "服务器 : ZalviLor.OPC.DAServer " + typeof(Program).Assembly.GetName().Version,
                "ProgID : " + OpcDaServerCom.CurrentIdentitySettings.ProgId,
                "PID : " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                "启动时间 : " + StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "数据源 : " + _source.DisplayName,
                "历史存储 : " + OpcDaServerCom.HdaHistoryStoreKind,
                "控制管道 : " + _pipeName,
                "WEB 管理 : " + (_web != null ? _web.Describe() : "未启动"),
                "日志文件 : " + Logger.LogFilePath,
            };
        }

        private static string[] StatsLines()
        {
            var stats = OpcDaServerCom.GetStatistics();
            return new[]
            {
                "客户端 : " + stats.ActiveClientInstances.ToString(CultureInfo.InvariantCulture),
                "组（私有/公共） : " + stats.PrivateGroups.ToString(CultureInfo.InvariantCulture) + " / " + stats.PublicGroups.ToString(CultureInfo.InvariantCulture),
                "位号项 : " + stats.Items.ToString(CultureInfo.InvariantCulture),
                "订阅 : " + stats.Subscriptions.ToString(CultureInfo.InvariantCulture),
                "数据回调 : " + stats.DataChangeCallbacks.ToString(CultureInfo.InvariantCulture),
                "读/写调用 : " + stats.ReadCalls.ToString(CultureInfo.InvariantCulture) + " / " + stats.WriteCalls.ToString(CultureInfo.InvariantCulture),
                "最近客户端 : " + (string.IsNullOrEmpty(stats.LastClientAddress) ? "-" : stats.LastClientAddress),
            };
        }

        private static string[] SummaryLines()
        {
            // Measured from StartedUtc, so the uptime counts from type initialization rather than
            // from the end of StartServer.
            var uptime = DateTime.UtcNow - StartedUtc;
            return new[]
            {
                ControlChannel.FormatLine("pid", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)),
                ControlChannel.FormatLine("session", Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture)),
                ControlChannel.FormatLine("pipe", _pipeName),
                ControlChannel.FormatLine("uptime", (uptime.Days > 0 ? uptime.Days.ToString(CultureInfo.InvariantCulture) + "天" : string.Empty) + uptime.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)),
                ControlChannel.FormatLine("uptimeSec", ((long)uptime.TotalSeconds).ToString(CultureInfo.InvariantCulture)),
                ControlChannel.FormatLine("source", _source.DisplayName),
                ControlChannel.FormatLine("clients", OpcDaServerCom.GetStatistics().ActiveClientInstances.ToString(CultureInfo.InvariantCulture)),
            };
        }

        private static string[] DetailLines()
        {
            // The detail view is InfoLines followed by StatsLines, in that order.
            return InfoLines().Concat(StatsLines()).ToArray();
        }

        private static string[] JsonLines(string what)
        {
            // BuildPipeJson returns null for a type it does not know, which becomes an ERR line.
            var json = WebAdminServer.BuildPipeJson(what);
            return new[] { json ?? "ERR 未知 JSON 类型: " + what };
        }

        private static string[] LogTail(int count)
        {
            var lines = Logger.RecentLines;
            // Keeps the last count lines: with 200 lines and count 50 it skips 150; a count larger
            // than the buffer returns everything.
            return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
        }

        private static List<KeyValuePair<string, string>> ConfigView()
        {
            // These keys are masked only when they hold a value; an empty or missing one is shown
            // as it is, so the view still tells whether it is set.
            var secrets = new[] { "SsoClientSecret", "ZalviLorApiKey", "HistoryStoreApiKey" };
            return ConfigurationManager.AppSettings.AllKeys
                .Select(key => new KeyValuePair<string, string>(key,
                    secrets.Contains(key) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings[key]) ? "******" : ConfigurationManager.AppSettings[key]))
                .ToList();
        }

        private static void LogFromCore(CoreLogLevel level, string message, Exception exception)
        {
            // Info, and any level not listed here, goes to Logger.Info.
            switch (level)
            {
                case CoreLogLevel.Trace:
                    Logger.Trace(message, exception);
                    break;
                case CoreLogLevel.Warning:
                    Logger.Warning(message, exception);
                    break;
                case CoreLogLevel.Error:
                    Logger.Error(message, exception);
                    break;
                default:
                    Logger.Info(message, exception);
                    break;
            }
        }

        private static string Setting(string name, string fallback)
        {
            var value = ConfigurationManager.AppSettings[name];
            // A value of only whitespace counts as missing; any other value is returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static int IntSetting(string name, int fallback)
        {
            int value;
            // A missing setting gives null from Setting, and TryParse of null fails, so both it
            // and text such as "80a" give the fallback.
            return int.TryParse(Setting(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static double DoubleSetting(string name, double fallback)
        {
            double value;
            // Only positive numbers are accepted: "0", "-5" or text that does not parse give the
            // fallback.
            return double.TryParse(Setting(name, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0 ? value : fallback;
        }

        // ================================================================
        // The local simulator (HostState source; the ZalviLor source's local tags and fallback).

        internal static TagReading ReadTagReading(string itemId, VarEnum varType)
        {
            // One time serves as the timestamp of every generated value and as the clock tag's
            // value.
            var now = DateTime.UtcNow;
            object value;
            // The lock also covers SimulatorRandom, which is not safe for concurrent use.
            lock (SimulatorSync)
            {
                // Lower-cased to meet the case labels, so the item id ignores case; a null id
                // falls through to default.
                switch ((itemId ?? string.Empty).ToLowerInvariant())
                {
                    case "simulation.random.int32":
                        // Next() gives a non-negative int below int.MaxValue.
                        value = SimulatorRandom.Next();
                        break;
                    case "simulation.random.double":
                        // NextDouble lies in [0, 1), so the value lies in [0, 100).
                        value = SimulatorRandom.NextDouble() * 100.0;
                        break;
                    case "simulation.random.int16":
                        // The upper bound of Next is exclusive, so the +1 lets 32767 come up as
                        // well.
                        value = (short)SimulatorRandom.Next(short.MinValue, short.MaxValue + 1);
                        break;
                    case "simulation.random.single":
                        value = (float)(SimulatorRandom.NextDouble() * 100.0);
                        break;
                    case "simulation.clock.utcnow":
                        value = now;
                        break;
                    default:
                        TagReading held;
                        // A held reading keeps its stored quality and timestamp and is converted
                        // to the requested type on each read.
                        if (HeldReadings.TryGetValue(itemId ?? string.Empty, out held))
                        {
                            return new TagReading(ConvertValueToCanonicalType(held.Value, varType), held.Quality, held.TimestampUtc);
                        }
                        // An unknown id gives the requested type's empty value, e.g. 0 for VT_I4,
                        // with quality 192 and the current time.
                        value = null;
                        break;
                }
            }
            return new TagReading(ConvertValueToCanonicalType(value, varType), 192, now);
        }

        internal static void WriteTagValue(string itemId, VarEnum varType, object value)
        {
            // Converted before the lock is taken; a value that cannot be converted throws here and
            // leaves the held state untouched.
            var converted = ConvertValueToCanonicalType(value, varType);
            lock (SimulatorSync)
            {
                // A null id is stored under the empty key.
                HeldReadings[itemId ?? string.Empty] = new TagReading(converted, 192, DateTime.UtcNow);
                _heldStateDirty = true;
            }
        }

        internal static void StartHostStateFlushTimer()
        {
            lock (SimulatorSync)
            {
                // Repeated starts keep the one timer that already runs.
                if (_hostStateFlushTimer == null)
                {
                    // Due time and period are both 5000 ms: the first flush comes 5 s after start
                    // and then every 5 s, so several writes between ticks end in one file write.
                    _hostStateFlushTimer = new Timer(state => FlushHostState(), null, 5000, 5000);
                }
            }
        }

        internal static void StopHostStateFlushTimer()
        {
            lock (SimulatorSync)
            {
                if (_hostStateFlushTimer != null)
                {
                    _hostStateFlushTimer.Dispose();
                    _hostStateFlushTimer = null;
                }
            }
            // A final flush after the timer is gone, so writes made since the last tick still
            // reach the file.
            FlushHostState();
        }

        /// <summary>
        /// Writes the held values beside the executable when they changed since the last flush.
        /// </summary>
        private static void FlushHostState()
        {
            XDocument document;
            lock (SimulatorSync)
            {
                if (!_heldStateDirty)
                {
                    return;
                }
                // Cleared while the snapshot is taken under the lock, so a write that lands during
                // the save sets it again and is saved on the next tick.
                _heldStateDirty = false;
                // Each held reading becomes a tag element with id and timestamp attributes and its
                // value as invariant text; quality is not written, and LoadHostState restores 192.
                document = new XDocument(new XElement("hostState", HeldReadings.Select(pair => new XElement("tag",
                    new XAttribute("id", pair.Key),
                    new XAttribute("timestamp", pair.Value.TimestampUtc.ToString("o", CultureInfo.InvariantCulture)),
                    ConvertCanonicalValueToString(pair.Value.Value, VarEnum.VT_BSTR)))));
            }
            try
            {
                // Saved outside the lock, so disk I/O does not hold up reads and writes.
                document.Save(HostStateFilePath);
            }
            catch (Exception exception)
            {
                Logger.Warning("模拟数据源状态落盘失败: " + exception.Message);
            }
        }

        private static void LoadHostState()
        {
            if (!File.Exists(HostStateFilePath))
            {
                return;
            }
            try
            {
                // A missing root or a bad timestamp throws and is caught below; entries loaded
                // before the failing one stay, and the rest keep their seeded values.
                foreach (var tag in XDocument.Load(HostStateFilePath).Root.Elements("tag"))
                {
                    var id = (string)tag.Attribute("id");
                    KeyValuePair<VarEnum, bool> definition;
                    // Known ids are read back in their own type, e.g. "7" for Simulation.Counter
                    // becomes int 7; unknown ids stay strings.
                    var type = SimulationTags.TryGetValue(id ?? string.Empty, out definition) ? definition.Key : VarEnum.VT_BSTR;
                    // RoundtripKind keeps the UTC kind that the "o" format written by
                    // FlushHostState records.
                    var timestamp = DateTime.Parse((string)tag.Attribute("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    lock (SimulatorSync)
                    {
                        HeldReadings[id] = new TagReading(ConvertValueToCanonicalType(tag.Value, type), 192, timestamp);
                    }
                }
                Logger.System("模拟数据源状态已从 " + Path.GetFileName(HostStateFilePath) + " 恢复。");
            }
            catch (Exception exception)
            {
                Logger.Warning("模拟数据源状态文件读取失败（忽略）: " + exception.Message);
            }
        }

        // ================================================================
        // Value conversions shared by the tag sources.

        private static Type ClrTypeOf(VarEnum varType)
        {
            switch (varType)
            {
                case VarEnum.VT_I1: return typeof(sbyte);
                case VarEnum.VT_UI1: return typeof(byte);
                case VarEnum.VT_I2: return typeof(short);
                case VarEnum.VT_UI2: return typeof(ushort);
                // VT_INT shares int with VT_I4, and VT_UINT shares uint with VT_UI4 below.
                case VarEnum.VT_I4: case VarEnum.VT_INT: return typeof(int);
                case VarEnum.VT_UI4: case VarEnum.VT_UINT: return typeof(uint);
                case VarEnum.VT_I8: return typeof(long);
                case VarEnum.VT_UI8: return typeof(ulong);
                case VarEnum.VT_R4: return typeof(float);
                case VarEnum.VT_R8: return typeof(double);
                // Currency and decimal both map to decimal.
                case VarEnum.VT_CY: case VarEnum.VT_DECIMAL: return typeof(decimal);
                case VarEnum.VT_BOOL: return typeof(bool);
                case VarEnum.VT_DATE: return typeof(DateTime);
                case VarEnum.VT_BSTR: return typeof(string);
                // Null makes ConvertValueToCanonicalType return the value unchanged.
                default: return null;
            }
        }

        /// <summary>
        /// Converts a value (a JSON value, invariant text or another number) to the tag's canonical
        /// type; null gives that type's empty value, and a type without a mapping keeps the value.
        /// </summary>
        internal static object ConvertValueToCanonicalType(object value, VarEnum varType)
        {
            var type = ClrTypeOf(varType);
            if (type == null)
            {
                return value;
            }
            if (value == null)
            {
                // A value type's default comes from Activator, e.g. VT_I4 gives 0, VT_BOOL false
                // and VT_DATE DateTime.MinValue; string has no parameterless constructor, hence
                // the empty-string case.
                return type == typeof(string) ? string.Empty : Activator.CreateInstance(type);
            }
            if (type == typeof(DateTime))
            {
                // A DateTime whose kind is Unspecified is treated as local by ToUniversalTime;
                // text without a zone is taken as UTC and returned as UTC.
                return value is DateTime
                    ? ((DateTime)value).ToUniversalTime()
                    : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            // Parsing uses the invariant culture, so "1.5" gives 1.5 for VT_R8 on any machine.
            // Double to VT_I4 rounds half to even (2.5 gives 2, 3.5 gives 4), and text that does
            // not parse throws to the caller.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant text for the RTDB and the state file; times in round-trip UTC form.
        /// </summary>
        internal static string ConvertCanonicalValueToString(object value, VarEnum varType)
        {
            if (value == null)
            {
                // Null becomes the empty string, which converts back to the type's empty value on
                // load.
                return string.Empty;
            }
            if (value is DateTime)
            {
                // Times become round-trip "o" text in UTC, the form LoadHostState parses with
                // RoundtripKind.
                return ((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            // Other values use the invariant culture, so 1.5 is always written "1.5" and never
            // "1,5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
