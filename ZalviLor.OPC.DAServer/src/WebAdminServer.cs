/*
 * Runs the admin web console on one HttpListener. Start registers the HTTP prefixes, plus HTTPS
 * when configured, and then a single background thread in Loop takes requests one at a time and
 * hands each to Handle. Handle serves the root page, the SSO endpoints and static files, and
 * otherwise routes /api/ calls behind a session cookie and an admin-role check. Payloads come from
 * host-supplied delegates and from static OpcDaServerCom snapshots, and one JavaScriptSerializer
 * turns them into JSON. Requests aimed at another server process go through control-pipe clients
 * cached per pid. An optional idle timer compares the time since the last request with the
 * configured minutes and fires IdleTimeoutAction once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// WEB 管理监听（HttpListener，无第三方依赖）：只读状态/客户端/组/位号/日志 + 受控写操作 +
    /// 命令通道转发。默认监听 0.0.0.0:18081（局域网内可直接访问 http://服务器IP:18081/，
    /// 首次会自动添加一条防火墙放行规则）；无权限或端口不可用时退回只监听 localhost。
    /// </summary>
    internal sealed class WebAdminServer : IDisposable
    {
        /// <summary>
        /// Used whenever the constructor receives a port of zero or less.
        /// </summary>
        public const int DefaultPort = 18081;
        /// <summary>空闲自动停止默认关闭（0）：管理页是常驻服务器，应持续可用；仅在显式配置
        /// SELVIRIO_WEB_IDLE_MINUTES 为正整数时才按无操作时长自动停止。</summary>
        public const int DefaultIdleTimeoutMinutes = 0;

        /// <summary>启动时解析的空闲自动停止分钟数（环境变量 SELVIRIO_WEB_IDLE_MINUTES，
        /// 缺省/非法时使用 <see cref="DefaultIdleTimeoutMinutes"/> 即不自动停止；
        /// 设为 0 也表示关闭自动停止）。</summary>
        public static int IdleTimeoutMinutes { get { return IdleTimeoutMinutesValue; } }

        /// <summary>
        /// Runs once, from the static initializer of IdleTimeoutMinutesValue. The variable text is
        /// trimmed and accepted only as a non-negative integer in invariant culture. For example, "
        /// 15 " gives 15 and "0" gives 0, which disables the stop. Both "-3" and "abc" fall back to
        /// DefaultIdleTimeoutMinutes.
        /// </summary>
        private static int ResolveIdleTimeoutMinutes()
        {
            string raw = Environment.GetEnvironmentVariable("SELVIRIO_WEB_IDLE_MINUTES");
            int minutes;
            if (!String.IsNullOrEmpty(raw) && Int32.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) && minutes >= 0)
            {
                return minutes;
            }
            return DefaultIdleTimeoutMinutes;
        }

        /// <summary>空闲超时触发时的回调（本回调在线程池线程中执行）。</summary>
        public Action IdleTimeoutAction { get; set; }

        /// <summary>
        /// Static and read-only, so every instance shares the value taken when the type was first
        /// used. Changing the environment variable later has no effect inside the running process.
        /// </summary>
        private static readonly int IdleTimeoutMinutesValue = ResolveIdleTimeoutMinutes();

        private readonly int _port;
        /// <summary>
        /// Always exactly "SSO" or "OS", so other code compares it with plain string equality.
        /// </summary>
        private readonly string _authMode;
        private readonly WebUserStore _userStore;
        private readonly WebSessionStore _sessions;
        /// <summary>
        /// Null unless the supplied client reported Configured. Every SSO path tests this field
        /// before using it.
        /// </summary>
        private readonly SsoOidcClient _sso;
        /// <summary>
        /// The host's data sources. _configView, _summaryProvider and _detailProvider are checked
        /// for null before use. _infoProvider, _statsProvider, _logTail and _commandExecutor are
        /// called directly, so the host must supply them.
        /// </summary>
        private readonly Func<List<KeyValuePair<string, string>>> _configView;
        private readonly Func<string[]> _summaryProvider;
        private readonly Func<string[]> _detailProvider;
        private readonly Func<string[]> _infoProvider;
        private readonly Func<string[]> _statsProvider;
        private readonly Func<int, string[]> _logTail;
        private readonly Func<string, string[]> _commandExecutor;
        private readonly Action _groupsChanged;
        /// <summary>
        /// One serializer instance is used for parsing and writing on the worker thread. All
        /// requests are handled on that one thread, so it never sees concurrent use from here.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// A single listener carries both the HTTP prefix and the HTTPS prefix, and both are served
        /// by the same Loop and Handle.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Maps a target pid to its cached pipe holder. The dictionary itself is guarded by
        /// _remotePipesSync, and each holder has its own lock for the request exchange.
        /// </summary>
        private readonly Dictionary<int, RemotePipe> _remotePipes = new Dictionary<int, RemotePipe>();
        private readonly object _remotePipesSync = new object();
        /// <summary>
        /// Set to true only after the worker thread has started, and set back to false first in
        /// Dispose. The timer thread reads it, so the field is volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>空闲自动停止：最近一次处理 HTTP 请求的时间（Ticks，互锁读写）。</summary>
        private long _lastActivityTicks = DateTime.UtcNow.Ticks;
        /// <summary>空闲定时器：监听启动后创建，超时回调运行在线程池线程；
        /// 不设超时（IdleTimeoutMinutes=0）则不创建。释放服务时先取消定时器。</summary>
        private System.Threading.Timer _idleTimer;
        private Thread _worker;
        /// <summary>
        /// Holds "off" until TryBind succeeds, then "lan" or "local". Start, Describe and
        /// StatusPayload use it to choose between the machine name and localhost.
        /// </summary>
        private string _prefixMode = "off";
        /// <summary>
        /// Reset to zero whenever HTTPS could not be bound, so HttpsPort and Describe then report
        /// HTTP only.
        /// </summary>
        private int _httpsPort;
        private string _httpsMode = "off";
        /// <summary>
        /// Name of the short-lived cookie that carries the random state from /sso/start to
        /// /sso/callback.
        /// </summary>
        private const string SsoStateCookie = "selvirio_sso_state";
        /// <summary>
        /// Static files are served only from the web folder beside the executable.
        /// </summary>
        private static readonly string WebRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");

        /// <summary>解析静态文件名到 <b>web\</b> 下的真实路径；防止 .. 跳出目录。</summary>
        private static string ResolveStaticAsset(string path)
        {
            // The path arrives already lowercased, with its trailing slash removed by Handle. Only
            // a bare file name, or a name under fonts/, passes this check. For example, "/app.js"
            // becomes "app.js" and is kept, "/fonts/a.woff2" is kept, and "/img/a.png" returns
            // null.
            string name = path.TrimStart('/');
            if (name.Length == 0 || (name.IndexOf('/') >= 0 && !name.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase))
                || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0)
            {
                return null;
            }
            // Only these extensions are served. Any other extension yields null, and Handle then
            // answers with a 404.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension != ".js" && extension != ".css" && extension != ".html"
                && extension != ".svg" && extension != ".ico" && extension != ".woff2" && extension != ".png")
            {
                return null;
            }
            // GetFullPath collapses ".." segments. A name such as "fonts/../../x.js" therefore
            // resolves outside WebRoot, fails the prefix test and yields null. Appending the
            // separator keeps a sibling folder whose name starts with "web" from matching.
            string full = Path.GetFullPath(Path.Combine(WebRoot, name));
            if (!full.StartsWith(Path.GetFullPath(WebRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                return null;
            }
            return full;
        }

        public int Port { get { return _port; } }
        public int HttpsPort { get { return _httpsPort; } }

        /// <summary>
        /// Only stores the settings. Nothing is bound or started until Start is called.
        /// </summary>
        internal WebAdminServer(int port, string authMode, WebUserStore userStore, WebSessionStore sessions, SsoOidcClient sso,
            Func<List<KeyValuePair<string, string>>> configView, Func<string[]> summaryProvider, Func<string[]> detailProvider,
            Func<string[]> infoProvider, Func<string[]> statsProvider, Func<int, string[]> logTail,
            Func<string, string[]> commandExecutor, Action groupsChanged, int httpsPort)
        {
            // The HTTPS port is dropped when it is zero or less, or when it equals the requested
            // port argument. For example, port 18081 with httpsPort 18081 gives _httpsPort 0.
            _port = port > 0 ? port : DefaultPort;
            _httpsPort = httpsPort > 0 && httpsPort != port ? httpsPort : 0;
            // The mode match ignores case: "sso" becomes "SSO", and null or any other text becomes
            // "OS".
            _authMode = String.Equals(authMode, "SSO", StringComparison.OrdinalIgnoreCase) ? "SSO" : "OS";
            _userStore = userStore;
            _sessions = sessions;
            // A client that is not configured is treated as absent. /sso/start then answers 400,
            // and authinfo reports ssoConfigured as false.
            _sso = (sso != null && sso.Configured) ? sso : null;
            _configView = configView;
            _summaryProvider = summaryProvider;
            _detailProvider = detailProvider;
            _infoProvider = infoProvider;
            _statsProvider = statsProvider;
            _logTail = logTail;
            _commandExecutor = commandExecutor;
            _groupsChanged = groupsChanged;
        }

        /// <summary>
        /// Tries the LAN wildcard prefix first and falls back to localhost. If neither binds, it
        /// returns with _running still false and no worker thread, so the console stays off. HTTPS
        /// is added to the same listener only after HTTP works, and a failed HTTPS bind leaves HTTP
        /// running.
        /// </summary>
        public void Start()
        {
            // The "+" host matches requests sent to any host name on this port.
            string lanPrefix = "http://+:" + _port.ToString() + "/";
            bool bound = TryBind(lanPrefix, true);
            if (!bound)
            {
                bound = TryBind("http://localhost:" + _port.ToString() + "/", false);
            }
            if (!bound)
            {
                // Zeroing _httpsPort here makes HttpsPort report no HTTPS when the HTTP bind
                // itself failed.
                Logger.Warning("WEB 管理未能监听端口 " + _port.ToString() + "（多为端口被占用），本次不启用 WEB 管理。");
                _httpsPort = 0;
                return;
            }
            if (_httpsPort > 0)
            {
                string lanHttps = "https://+:" + _httpsPort.ToString() + "/";
                bool httpsBound = TryBindHttps(lanHttps, true);
                if (!httpsBound)
                {
                    httpsBound = TryBindHttps("https://localhost:" + _httpsPort.ToString() + "/", false);
                }
                if (!httpsBound)
                {
                    Logger.Warning("WEB 管理未能监听 HTTPS 端口 " + _httpsPort.ToString() + "（证书未绑定或端口被占用），本次仅提供 HTTP。");
                    _httpsPort = 0;
                }
            }
            // Background thread, so it does not keep the process alive. Dispose joins it after
            // stopping the listener.
            _worker = new Thread(Loop) { IsBackground = true, Name = "SelvirioOpcDaWebAdmin" };
            _worker.Start();
            Logger.System(String.Format(
                CultureInfo.InvariantCulture,
                "WEB 管理: http://{0}:{1}/{2} （{3}{4}）",
                _prefixMode == "lan" ? Environment.MachineName : "localhost",
                _port,
                _httpsPort > 0 ? "  https://" + (_httpsMode == "lan" ? Environment.MachineName : "localhost") + ":" + _httpsPort.ToString(CultureInfo.InvariantCulture) + "/" : string.Empty,
                _prefixMode == "lan" ? "局域网监听" : "仅本机监听",
                _authMode == "SSO" ? "，SSO 登录" : "，操作系统账号登录"));
            _running = true;

            // 空闲自动停止：仅显式配置正分钟数时启用；环境变量为空或非法时维持默认行为（永不自动停止）。
            // 任何处理中的请求（含静态资源/轮询）都会刷新最近活动时间（Handle 入口）。
            if (IdleTimeoutMinutesValue > 0)
            {
                // Resets the activity mark to now, so the idle countdown starts at Start rather
                // than at construction, when the field was first set.
                Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
                // First tick after 15 s, then every 15 s, so the stop comes up to about 15 s after
                // the limit. For example, with 10 minutes the action fires between 10:00 and 10:15
                // after the last request.
                _idleTimer = new System.Threading.Timer(OnIdleTick, null, 15000, 15000);
            }
        }

        /// <summary>空闲自动停止定时器：监听已停止则什么也不做；无活动超过
        /// <see cref="IdleTimeoutMinutesValue"/> 时触发 <see cref="IdleTimeoutAction"/>。</summary>
        private void OnIdleTick(object state)
        {
            // Ticks can arrive after Dispose has cleared _running. They then do nothing.
            if (!_running)
            {
                return;
            }
            // Integer division truncates to whole minutes. With a 10-minute limit, 9 min 59 s idle
            // gives 9 and returns, while 10 min 00 s gives 10 and proceeds.
            if ((DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastActivityTicks)) / TimeSpan.TicksPerMinute < IdleTimeoutMinutesValue)
            {
                return;
            }
            // 先取消定时器，保证超时动作只触发一次
            System.Threading.Timer timer = _idleTimer;
            if (timer != null)
            {
                // Change(Infinite) only parks the timer. The timer object stays in _idleTimer so
                // Dispose can still dispose it.
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            // The property is copied to a local once, so a concurrent reassignment cannot change
            // it between the null check and the call. The action runs on this thread-pool thread.
            Action action = IdleTimeoutAction;
            if (action != null)
            {
                action();
            }
        }

        public bool IsRunning { get { return _running; } }

        /// <summary>
        /// Builds a one-line description of the console. When not running it reports the last
        /// configured port. When running it lists the HTTP URL, the HTTPS URL when one is bound,
        /// the listen scope, the login mode and the idle setting.
        /// </summary>
        public string Describe()
        {
            if (!_running)
            {
                return "未运行（上次端口 " + _port.ToString(CultureInfo.InvariantCulture) + "）";
            }
            string host = _prefixMode == "lan" ? Environment.MachineName : "localhost";
            return String.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/{2}（{3}{4}{5}）", host, _port, _httpsPort > 0 ? "  https://" + (_httpsMode == "lan" ? host : "localhost") + ":" + _httpsPort.ToString(CultureInfo.InvariantCulture) + "/" : string.Empty, _prefixMode == "lan" ? "局域网监听" : "仅本机监听", _authMode == "SSO" ? "，SSO 登录" : "，操作系统账号登录", IdleTimeoutMinutesValue > 0 ? String.Format(CultureInfo.InvariantCulture, "，空闲 {0} 分钟自动停止", IdleTimeoutMinutesValue) : "，已禁用空闲自动停止");
        }

        /// <summary>
        /// The order matters. _running is cleared first so a tick in progress exits early. The
        /// timer is disposed so it cannot fire again. Stopping and closing the listener makes the
        /// blocked GetContext in Loop throw and leave the loop, and the worker then gets up to 2 s
        /// to finish.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            // 先取消空闲定时器，避免已停止服务后仍触发“自动停止”回调
            System.Threading.Timer timer = _idleTimer;
            if (timer != null)
            {
                // Clearing the field before disposing means a later Dispose call finds no timer
                // and skips this step.
                _idleTimer = null;
                timer.Dispose();
            }
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch
            {
            }
            if (_worker != null && _worker.IsAlive)
            {
                _worker.Join(2000);
            }
        }

        /// <summary>
        /// The prefix is added before Start and removed again on failure, so a failed LAN prefix
        /// does not linger into the localhost attempt. Only an access-denied error on the LAN
        /// prefix leads to the URL ACL being added and one retry. Every other failure just returns
        /// false.
        /// </summary>
        private bool TryBind(string prefix, bool lan)
        {
            _listener.Prefixes.Add(prefix);
            try
            {
                _listener.Start();
                _prefixMode = lan ? "lan" : "local";
                if (lan)
                {
                    // The firewall rule is added only for LAN binds. A localhost listener never
                    // changes firewall settings.
                    EnsureFirewallRule();
                }
                return true;
            }
            catch (HttpListenerException ex)
            {
                // Removing the prefix here keeps the prefix collection holding only prefixes that
                // actually started.
                _listener.Prefixes.Remove(prefix);
                if (lan && ex.ErrorCode == 5)
                {
                    // 拒绝访问：补 URL ACL（需管理员）后重试一次
                    RunNetsh("http add urlacl url=" + prefix + " user=Everyone");
                    _listener.Prefixes.Add(prefix);
                    try
                    {
                        _listener.Start();
                        _prefixMode = "lan";
                        EnsureFirewallRule();
                        return true;
                    }
                    catch (HttpListenerException)
                    {
                        _listener.Prefixes.Remove(prefix);
                    }
                    // This warning is logged only after the ACL retry has also failed, just before
                    // the caller falls back to localhost.
                    Logger.Warning("WEB 管理局域网监听需要 URL ACL（管理员执行：netsh http add urlacl url=" + prefix + " user=Everyone），本次退回本机监听。");
                }
                return false;
            }
            catch (SocketException)
            {
                // Mono's listener reports a port held by another process this way.
                _listener.Prefixes.Remove(prefix);
                return false;
            }
        }

        /// <summary>注册 HTTPS 前缀（证书需预先绑定到端口），与 HTTP 共用同一监听器和处理器。
        /// The listener already runs, so adding the prefix registers it at once; a refused or
        /// occupied prefix throws there, inside the try, and HTTP stays up.</summary>
        private bool TryBindHttps(string prefix, bool lan)
        {
            try
            {
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                _httpsMode = lan ? "lan" : "local";
                return true;
            }
            catch (HttpListenerException ex)
            {
                _listener.Prefixes.Remove(prefix);
                if (lan && ex.ErrorCode == 5)
                {
                    // 拒绝访问：同时补 URL ACL 后重试一次
                    RunNetsh("http add urlacl url=" + prefix + " user=Everyone");
                    _listener.Prefixes.Add(prefix);
                    try
                    {
                        _listener.Start();
                        _httpsMode = "lan";
                        return true;
                    }
                    catch (HttpListenerException)
                    {
                        _listener.Prefixes.Remove(prefix);
                    }
                }
                return false;
            }
            catch (SocketException)
            {
                // Mono's listener reports a port held by another process this way. On the running
                // listener its Remove tries the port once more and throws again, after the prefix
                // has already left the collection.
                try
                {
                    _listener.Prefixes.Remove(prefix);
                }
                catch (SocketException)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Requests are handled strictly one after another on this thread. A slow request, such as
        /// a remote pipe connect or netsh, delays all the others. Only error code 995 or
        /// ObjectDisposedException ends the loop, and that is what the Stop and Close in Dispose
        /// produce.
        /// </summary>
        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context = null;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex)
                {
                    HttpListenerException lex = ex as HttpListenerException;
                    if (lex != null && lex.ErrorCode == 995)
                    {
                        break;
                    }
                    if (ex is ObjectDisposedException)
                    {
                        break;
                    }
                    Logger.Warning("WEB 管理监听异常（继续运行）: " + ex.Message);
                    // Any other accept failure is logged and followed by a 200 ms pause before
                    // retrying. This keeps a persistent error from spinning the thread at full
                    // speed.
                    Thread.Sleep(200);
                    continue;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A best-effort JSON 500. If output has already been written, this write
                        // can itself throw, and that exception is dropped.
                        WriteJson(context, 500, Error("内部错误: " + ex.Message));
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    try
                    {
                        // Every response is closed here, including redirects from the SSO handlers
                        // and the 401 written by ResolveSession. The handlers therefore never
                        // close responses themselves.
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        // ================================================================
        // 路由

        private void Handle(HttpListenerContext context)
        {
            // 任何请求（含静态资源/轮询/登录/操作）都刷新最近活动时间，
            // 保证只有真正无操作的服务才会被空闲定时器判定为超时
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
            // The path is normalized before routing. For example, "/API/Status/" becomes
            // "/api/status", and "/" trims to an empty string that becomes "/" again. All route
            // and asset matching is therefore case-insensitive.
            string path = (context.Request.Url.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            if (path.Length == 0)
            {
                path = "/";
            }
            // Computed once. It decides both the 405 replies and whether a call counts as a write
            // operation.
            bool post = String.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);

            if (path == "/")
            {
                string indexPath = Path.Combine(WebRoot, "index.html");
                // web\index.html is read and re-encoded on every request. When the file is
                // missing, an embedded single-page console is served instead. That page uses the
                // same endpoints: /api/authinfo to decide on login, /api/login or /sso/start, a
                // periodic /api/status refresh, and POSTs for writes.
                byte[] fallback = File.Exists(indexPath)
                    ? Encoding.UTF8.GetBytes(File.ReadAllText(indexPath))
                    : Encoding.UTF8.GetBytes(
                    "<!DOCTYPE html>\r\n<html><head><meta charset='utf-8'><title>Selvirio OPC DA 管理</title>\r\n"
                    + "<style>\r\nbody{font-family:Consolas,'Microsoft YaHei',sans-serif;font-size:14px;margin:0;background:#18202a;color:#dfe7ef}\r\n"
                    + "header{padding:10px 16px;background:#10161d;display:flex;gap:16px;align-items:center;flex-wrap:wrap}\r\nh1{font-size:18px;margin:0;color:#7fd0ff}\r\n"
                    + ".meta{color:#8fa3b8;font-size:12px}\r\nnav{padding:6px 16px 0;background:#10161d}\r\nnav button{background:#233140;color:#dfe7ef;border:0;padding:8px 16px;"
                    + "margin-right:4px;cursor:pointer;border-radius:5px 5px 0 0}\r\nnav button.sel{background:#2f7ea8;color:#fff}\r\nmain{padding:12px 16px}\r\n"
                    + "table{border-collapse:collapse;width:100%;background:#1d2733;margin-bottom:10px}\r\nth,td{border:1px solid #2c3a49;padding:4px 8px;text-align:left;vertical-align:top}\r\n"
                    + "th{background:#22303f;color:#9fd3f0;white-space:nowrap}\r\n"
                    + ".dim{color:#8fa3b8}.ok{color:#7ce38b}.bad{color:#ff8f8f}.warn{color:#ffd166}\r\n"
                    + "input,select{background:#10161d;color:#dfe7ef;border:1px solid #2c3a49;padding:4px;border-radius:3px}\r\n"
                    + "button.act{background:#2f7ea8;color:#fff;border:0;padding:5px 12px;border-radius:3px;cursor:pointer}\r\nbutton.mini{background:#39506b;color:#fff;border:0;padding:2px 8px;border-radius:3px;cursor:pointer}\r\n"
                    + "pre{background:#10161d;padding:10px;white-space:pre-wrap;word-break:break-all;max-height:60vh;overflow:auto}\r\nfieldset{border:1px solid #2c3a49;margin:10px 0;padding:8px}\r\n"
                    + "tr.itemrow td{color:#bcd0e0;font-size:13px}\r\n.hidden{display:none}\r\n</style></head>\r\n"
                    + "<body>\r\n<div style=\"background:#613400;color:#ffd166;padding:6px 16px;font-size:13px\">提示：把 web\\\\ 前端目录（Ant Design）部署到 exe 同目录后刷新，可启用完整管理界面；当前为回退简易页。</div>\r\n"
                    + "<header><h1>Selvirio OPC DA</h1><span id='meta' class='meta'>连接中…</span>\r\n"
                    + "<span style='flex:1'></span>\r\n<span class='meta'>刷新</span><select id='ival'><option value='1000'>1s</option><option value='2000' selected>2s</option><option value='5000'>5s</option><option value='0'>关闭</option></select>\r\n"
                    + "<span id='who' class='meta'></span><button class='mini' id='logoutBtn' style='display:none' onclick='doLogout()'>退出</button>\r\n"
                    + "<button class='act' onclick='refresh()'>刷新</button></header>\r\n"
                    + "<div id='loginBox' class='hidden' style='max-width:380px;margin:6vh auto;padding:16px;background:#1d2733;border:1px solid #2c3a49;border-radius:6px'>\r\n"
                    + "<p class='dim'>使用服务器操作系统账号登录；部署后<b>首个登录的账号=系统管理员</b>，其余为普通用户（只读）。</p>\r\n"
                    + "<p><input id='loginUser' placeholder='账号' size='20'> <input id='loginPass' type='password' placeholder='口令' size='20'></p>\r\n"
                    + "<p><button class='act' onclick='doLogin()'>登 录</button> <span id='loginErr' class='bad'></span></p>\r\n</div>\r\n"
                    + "<nav id='tabs'>\r\n"
                    + "<button data-t='status' class='sel'>状态</button>\r\n<button data-t='clients'>客户端</button>\r\n<button data-t='groups'>组</button>\r\n"
                    + "<button data-t='tags'>位号</button>\r\n<button data-t='log'>日志</button>\r\n<button data-t='cmd'>命令</button>\r\n"
                    + "</nav>\r\n<main>\r\n"
                    + "<section id='t-status'><table id='statusTable'></table></section>\r\n"
                    + "<section id='t-clients' class='hidden'><table id='clientsTable'></table></section>\r\n"
                    + "<section id='t-groups' class='hidden'>\r\n<table id='groupsTable'></table>\r\n"
                    + "<fieldset>建组：<input id='gName' placeholder='组名' size='14'> 速率(ms) <input id='gRate' value='1000' size='6'>\r\n"
                    + "归属 <select id='gOwner'><option value=0>WEB(公共组)</option></select>\r\n"
                    + "<label><input type='checkbox' id='gActive' checked>激活</label>\r\n"
                    + "<button class='act' onclick='createGroup()'>创建</button>\r\n"
                    + "<label style='margin-left:16px'>删除组强制 <input type='checkbox' id='gForce' checked></label></fieldset>\r\n"
                    + "<fieldset>批量添加位号：组 <select id='giGroup'></select>\r\n"
                    + "<input id='giItems' size='44' placeholder='位号1,位号2（逗号分隔，需已存在于地址空间）'>\r\n"
                    + "<button class='act' onclick='addItems()'>添加</button></fieldset>\r\n"
                    + "<div id='grpMsg' class='meta'></div></section>\r\n"
                    + "<section id='t-tags' class='hidden'>\r\n"
                    + "<p>过滤 <input id='tagFilter' size='24' oninput='renderTags()'> <span id='tagCount' class='meta'></span> <span class='dim'>（改值后点“保存”，写入走地址空间并触发订阅回调）</span></p>\r\n"
                    + "<table id='tagsTable'></table><div id='tagMsg' class='meta'></div></section>\r\n"
                    + "<section id='t-log' class='hidden'>\r\n<p>过滤 <input id='logFilter' size='24' oninput='renderLog()'> <span id='logPath' class='meta'></span></p>\r\n"
                    + "<pre id='logBox'>加载中…</pre></section>\r\n"
                    + "<section id='t-cmd' class='hidden'>\r\n"
                    + "<p><input id='cmdInput' size='46' placeholder='help / clients / tag list ...'>\r\n"
                    + "<button class='act' onclick='runCmd()'>发送</button>\r\n"
                    + "<button class='mini' onclick='runCmd(\"clients\")'>clients</button>\r\n"
                    + "<button class='mini' onclick='runCmd(\"exit\")'>exit</button>\r\n"
                    + "<button class='mini' onclick='runCmd(\"exit yes\")'>exit yes</button></p>\r\n"
                    + "<pre id='cmdOut'>命令在服务器进程内执行；停止服务器后本页失联。</pre></section>\r\n"
                    + "</main>\r\n<script>\r\n"
                    + "var AUTH = { loaded: false, authMode: 'OS', ssoConfigured: false, authenticated: false, user: null, role: null };\r\n"
                    + "var cur = 'status', timer = null, tagsCache = [], tagsVisible = [], logCache = [], writing = false;\r\n"
                    + "function $(id){ return document.getElementById(id); }\r\n"
                    + "function esc(s){ return String(s == null ? '' : s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;').replace(/'/g,'&#39;'); }\r\n"
                    + "function url(p){ return p; }\r\n"
                    + "function showLogin(msg){ $('loginBox').classList.remove('hidden'); $('tabs').classList.add('hidden'); document.querySelector('main').classList.add('hidden'); $('loginErr').textContent = msg || ''; }\r\n"
                    + "function hideLogin(){ $('loginBox').classList.add('hidden'); $('tabs').classList.remove('hidden'); document.querySelector('main').classList.remove('hidden'); $('who').textContent = AUTH.user + '（' + (AUTH.role === 'admin' ? '管理员' : '普通用户') + '）'; $('logoutBtn').style.display = ''; }\r\n"
                    + "async function loadAuth(){ try { var d = await (await fetch('/api/authinfo')).json(); AUTH.loaded = true; AUTH.authMode = d.authMode; AUTH.ssoConfigured = d.ssoConfigured; AUTH.authenticated = d.authenticated; AUTH.user = d.user; AUTH.role = d.role; } catch (e) {} }\r\n"
                    + "async function doLogin(){\r\n"
                    + "  if (AUTH.authMode === 'SSO') { location.href = '/sso/start'; return; }\r\n"
                    + "  try {\r\n"
                    + "    var r = await fetch('/api/login', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ user: $('loginUser').value, pass: $('loginPass').value }) });\r\n"
                    + "    var d = await r.json();\r\n"
                    + "    if (d.ok) { AUTH.authenticated = true; AUTH.user = d.user; AUTH.role = d.role; hideLogin(); refresh(); }\r\n"
                    + "    else { showLogin(d.error || ('登录失败 HTTP ' + r.status)); }\r\n"
                    + "  } catch (e) { showLogin(e.message); }\r\n}\r\n"
                    + "function doLogout(){ fetch('/api/logout', { method: 'POST' }); AUTH.authenticated = false; $('logoutBtn').style.display = 'none'; showLogin('已退出。'); }\r\n"
                    + "async function api(p, body){\r\n  var opt = undefined;\r\n  if (body) { opt = { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) }; }\r\n  var r = await fetch(url(p), opt);\r\n"
                    + "  if (r.status === 401) { AUTH.authenticated = false; showLogin('请先登录。'); throw new Error('未登录'); }\r\n"
                    + "  if (!r.ok) { var e; try { e = (await r.json()).error; } catch (x) { e = 'HTTP ' + r.status; } throw new Error(e || ('HTTP ' + r.status)); }\r\n  return await r.json();\r\n}\r\n"
                    + "function qtext(q){ q = q & 0xFFFF; var t = ((q & 0xC0) === 0xC0) ? '<span class=ok>Good</span>' : (((q & 0xC0) === 0x40) ? '<span class=warn>不确定</span>' : '<span class=bad>Bad</span>'); return t + ' <span class=dim>0x' + q.toString(16).toUpperCase() + '</span>'; }\r\n"
                    + "function hr(code){ if (code >= 0) return '<span class=ok>OK</span>' + (code !== 0 ? ' (0x' + code.toString(16) + ')' : ''); return '<span class=bad>0x' + (code >>> 0).toString(16).toUpperCase() + '</span>'; }\r\n"
                    + "function rowsTable(rows){ return rows.map(function(l){ var i = l.indexOf(' : '); return i < 0 ? '<tr><td colspan=2 class=dim>' + esc(l) + '</td></tr>' : '<tr><th>' + esc(l.slice(0, i)) + '</th><td>' + esc(l.slice(i + 3)) + '</td></tr>'; }).join(''); }\r\n"
                    + "function metaLine(s){ $('meta').innerHTML = (s.mode === 'lan' ? '局域网' : '仅本机') + ':' + s.port + ' │ ' + esc(s.machine) + ' pid ' + s.pid + ' │ 运行 ' + esc(s.uptime) + ' │ 服务器时间 ' + esc(s.serverTime); }\r\n"
                    + "async function refresh(){\r\n  if (!AUTH.loaded) { await loadAuth(); }\r\n  if (!AUTH.authenticated) { showLogin(AUTH.authMode === 'SSO' ? '' : ''); if (AUTH.authMode === 'SSO' && AUTH.ssoConfigured) { location.href = '/sso/start'; } return; }\r\n  hideLogin();\r\n  try {\r\n    var s = await api('/api/status');\r\n    metaLine(s);\r\n    $('statusTable').innerHTML = rowsTable(s.info) + rowsTable(s.stats);\r\n"
                    + "    if (cur === 'clients') { loadClients(); }\r\n    else if (cur === 'groups') { loadGroups(); }\r\n    else if (cur === 'tags') { loadTags(); }\r\n    else if (cur === 'log') { loadLog(); }\r\n"
                    + "  } catch (e) { $('meta').textContent = '未连接：' + e.message + '（服务器可能已停止）'; }\r\n}\r\n"
                    + "async function loadClients(){\r\n  try {\r\n    var d = await api('/api/clients');\r\n    $('clientsTable').innerHTML = '<tr><th>句柄</th><th>来源 IP</th><th>自报名</th><th>RPC 标识</th><th>组数</th><th>首次活动</th><th>最近活动</th></tr>' +\r\n      (d.clients.length ? d.clients.map(function(c){ return '<tr><td>#' + c.handle + '</td><td>' + esc(c.address) + '</td><td>' + esc(c.clientName) + '</td><td class=dim>' + esc(c.identity) + '</td><td>' + c.groupCount + '</td><td class=dim>' + esc(c.firstSeen) + '</td><td>' + esc(c.lastActivity) + '</td></tr>'; }).join('')\r\n        : '<tr><td colspan=7 class=dim>当前没有已连接的客户端</td></tr>');\r\n  } catch (e) { $('meta').textContent = '客户端读取失败：' + e.message; }\r\n}\r\n"
                    + "async function loadGroups(){\r\n  try {\r\n    var d = await api('/api/groups');\r\n    var dc = await api('/api/clients');\r\n"
                    + "    var ownerSel = '<option value=0>WEB(公共组)</option>' + dc.clients.map(function(c){ return '<option value=' + c.handle + '>客户端 #' + c.handle + ' ' + esc(c.clientName === '(未自报)' ? c.address : c.clientName) + '</option>'; }).join('');\r\n"
                    + "    var keepOwner = $('gOwner').value;\r\n    $('gOwner').innerHTML = ownerSel;\r\n    if (keepOwner) { $('gOwner').value = keepOwner; }\r\n"
                    + "    var html = '<tr><th>组句柄</th><th>名称</th><th>公共</th><th>激活</th><th>速率ms</th><th>客户端句柄</th><th>归属</th><th>订阅</th><th>位号数</th><th>操作</th></tr>';\r\n    var sel = '';\r\n"
                    + "    d.groups.forEach(function(g){\r\n      html += '<tr><td>#' + g.handle + '</td><td>' + esc(g.name) + '</td><td>' + (g.isPublic ? '是' : '否') + '</td><td>' + (g.active ? '运行' : '<span class=bad>停止</span>') + '</td><td>' + g.updateRate + '</td><td>' + g.clientHandle + '</td><td>' + esc(g.owner) + '</td><td>' + g.subscribers + '</td><td>' + g.items.length + '</td><td><button class=mini onclick=\"delGroup(' + g.handle + ')\">删除组</button></td></tr>';\r\n"
                    + "      g.items.forEach(function(it){\r\n        html += '<tr class=itemrow><td>└ #' + it.handle + '</td><td colspan=4>' + esc(it.itemId) + ' <span class=dim>' + esc(it.dataType) + '</span></td><td colspan=2>' + esc(it.value) + '</td><td>' + qtext(it.quality) + '</td><td class=dim>' + esc(it.timestamp) + '</td><td><button class=mini onclick=\"delItem(' + g.handle + ',' + it.handle + ')\">×</button></td></tr>';\r\n      });\r\n"
                    + "      sel += '<option value=' + g.handle + '>#' + g.handle + ' ' + esc(g.name) + '</option>';\r\n    });\r\n"
                    + "    $('groupsTable').innerHTML = d.groups.length ? html : '<tr><td colspan=10 class=dim>当前没有组（客户端连接后自动出现，也可下方创建）</td></tr>';\r\n"
                    + "    var keep = $('giGroup').value;\r\n    $('giGroup').innerHTML = sel;\r\n    if (keep) { $('giGroup').value = keep; }\r\n  } catch (e) { $('grpMsg').textContent = e.message; }\r\n}\r\n"
                    + "async function createGroup(){\r\n  try {\r\n"
                    + "    var r = await api('/api/group/create', { name: $('gName').value, updateRate: parseInt($('gRate').value || '1000', 10), active: $('gActive').checked, owner: parseInt($('gOwner').value || '0', 10) });\r\n"
                    + "    $('grpMsg').innerHTML = r.ok ? ('已创建 #' + r.handle + ' ' + hr(r.code)) : ('创建失败：' + esc(r.error || hr(r.code)));\r\n    if (r.ok) { $('gName').value = ''; }\r\n    loadGroups();\r\n  } catch (e) { $('grpMsg').textContent = e.message; }\r\n}\r\n"
                    + "async function delGroup(h){\r\n  if (!confirm('删除组 #' + h + '？')) { return; }\r\n  try { var r = await api('/api/group/delete', { handle: h, force: $('gForce').checked }); $('grpMsg').innerHTML = '删除 #' + h + ' : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code))); loadGroups(); } catch (e) { $('grpMsg').textContent = e.message; }\r\n}\r\n"
                    + "async function delItem(gh, ih){\r\n  try { var r = await api('/api/group/removeitem', { handle: gh, item: ih }); $('grpMsg').innerHTML = '移除位号 : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code))); loadGroups(); } catch (e) { $('grpMsg').textContent = e.message; }\r\n}\r\n"
                    + "async function addItems(){\r\n  try {\r\n"
                    + "    var r = await api('/api/group/additems', { handle: parseInt($('giGroup').value || '0', 10), items: $('giItems').value });\r\n"
                    + "    if (!r.ok) { $('grpMsg').innerHTML = '添加失败：' + esc(r.error || hr(r.code)); return; }\r\n"
                    + "    var bad = (r.details || []).filter(function(x){ return x.error !== 0; });\r\n"
                    + "    $('grpMsg').innerHTML = '添加 ' + (r.details || []).length + ' 项，失败 ' + bad.length + '（' + bad.map(function(x){ return esc(x.itemId) + ' 0x' + (x.error >>> 0).toString(16).toUpperCase(); }).join('，') + '）';\r\n    if (!bad.length) { $('giItems').value = ''; }\r\n    loadGroups();\r\n  } catch (e) { $('grpMsg').textContent = e.message; }\r\n}\r\n"
                    + "async function loadTags(force){ var d = await api('/api/tags'); tagsCache = d.tags; renderTags(force); }\r\n"
                    + "function renderTags(force){\r\n  if (!force && document.activeElement && $('tagsTable').contains(document.activeElement)) { return; }\r\n"
                    + "  var f = ($('tagFilter').value || '').toLowerCase();\r\n  tagsVisible = f ? tagsCache.filter(function(t){ return t.itemId.toLowerCase().indexOf(f) >= 0; }) : tagsCache;\r\n"
                    + "  $('tagCount').textContent = tagsVisible.length + ' / ' + tagsCache.length + ' 项';\r\n"
                    + "  $('tagsTable').innerHTML = '<tr><th>位号</th><th>类型</th><th>当前值</th><th>质量</th><th>时间戳</th><th>写操作</th></tr>' +\r\n    tagsVisible.map(function(t, i){\r\n"
                    + "      var op = '<span class=dim>只读</span>';\r\n      if (t.writable) { op = \"<input id='tv\" + i + \"' value='\" + esc(t.value) + \"' size='12'> <button class='mini' onclick='writeTag(\" + i + \")'>保存</button>\"; }\r\n"
                    + "      return '<tr><td>' + esc(t.itemId) + '</td><td class=dim>' + esc(t.dataType) + '</td><td>' + esc(t.value) + '</td><td>' + qtext(t.quality) + '</td><td class=dim>' + esc(t.timestamp) + '</td><td>' + op + '</td></tr>';\r\n    }).join('');\r\n}\r\n"
                    + "async function writeTag(i){\r\n  if (writing) { return; }\r\n  writing = true;\r\n  var t = tagsVisible[i];\r\n  var v = $('tv' + i).value;\r\n  try {\r\n"
                    + "    var r = await api('/api/tagwrite', { itemId: t.itemId, value: v });\r\n"
                    + "    $('tagMsg').innerHTML = '写入 ' + esc(t.itemId) + ' = ' + esc(v) + ' : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code)));\r\n    document.activeElement && document.activeElement.blur();\r\n    await loadTags(true);\r\n  } catch (e) { $('tagMsg').textContent = e.message; }\r\n  writing = false;\r\n}\r\n"
                    + "async function loadLog(){ var d = await api('/api/log?n=200'); logCache = d.lines; renderLog(); $('logPath').textContent = '最近 ' + d.lines.length + ' 行（内存环形缓冲；文件路径见状态页）'; }\r\n"
                    + "function renderLog(){\r\n  var f = ($('logFilter').value || '').toLowerCase();\r\n  var list = f ? logCache.filter(function(l){ return l.toLowerCase().indexOf(f) >= 0; }) : logCache;\r\n  $('logBox').textContent = list.join('\\n') || '(无)';\r\n}\r\n"
                    + "async function runCmd(cmd){\r\n  var line = (cmd && cmd.length) ? cmd : $('cmdInput').value;\r\n  if (!line) { return; }\r\n  try {\r\n    var r = await api('/api/command', { line: line });\r\n"
                    + "    var out = '>> ' + line + '\\n';\r\n    if (r.err && r.err.length) { out += r.err.join('\\n') + '\\n'; }\r\n    out += '──── 最近日志 ────\\n' + (r.log || []).join('\\n');\r\n"
                    + "    if (/^exit/i.test(line)) { out += '\\n（有客户端时 exit 需二次确认；exit yes 直接停止服务器）'; }\r\n    $('cmdOut').textContent = out;\r\n  } catch (e) { $('cmdOut').textContent = '发送失败：' + e.message; }\r\n}\r\n"
                    + "document.querySelectorAll('#tabs button').forEach(function(b){\r\n  b.onclick = function(){\r\n    document.querySelectorAll('#tabs button').forEach(function(x){ x.classList.remove('sel'); });\r\n    b.classList.add('sel');\r\n"
                    + "    cur = b.getAttribute('data-t');\r\n    ['status','clients','groups','tags','log','cmd'].forEach(function(t){ $('t-' + t).classList.toggle('hidden', t !== cur); });\r\n    refresh();\r\n  };\r\n});\r\n"
                    + "$('ival').onchange = schedule;\r\n"
                    + "function schedule(){ if (timer) { clearInterval(timer); } var ms = parseInt($('ival').value, 10); if (ms > 0) { timer = setInterval(refresh, ms); } }\r\nschedule();\r\nrefresh();\r\n</script>\r\n</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers["Cache-Control"] = "no-cache";
                context.Response.ContentLength64 = fallback.Length;
                context.Response.OutputStream.Write(fallback, 0, fallback.Length);
                return;
            }
            // Non-API paths are never session-checked. The SSO endpoints are matched first, then
            // files from web\, and anything else gets a JSON 404.
            if (!path.StartsWith("/api/", StringComparison.Ordinal))
            {
                if (path == "/sso/start")
                {
                    HandleSsoStart(context);
                    return;
                }
                if (path == "/sso/callback")
                {
                    HandleSsoCallback(context);
                    return;
                }
                string asset = ResolveStaticAsset(path);
                if (asset != null)
                {
                    byte[] payload = File.ReadAllBytes(asset);
                    // Maps the extension to a content type. Names are already filtered by
                    // ResolveStaticAsset, so only those extensions reach this point.
                    string contentType = asset.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? "text/css"
                        : asset.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ? "application/javascript"
                        : asset.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml"
                        : asset.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? "image/x-icon"
                        : asset.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase) ? "font/woff2"
                        : asset.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                        : "text/plain";
                    // The UTF-8 charset is appended only to text types. For example, ".css" gives
                    // "text/css; charset=utf-8" and ".png" gives plain "image/png".
                    context.Response.ContentType = contentType.StartsWith("image/") || contentType.StartsWith("font/")
                        ? contentType : contentType + "; charset=utf-8";
                    context.Response.Headers["Cache-Control"] = "no-cache";
                    context.Response.ContentLength64 = payload.Length;
                    context.Response.OutputStream.Write(payload, 0, payload.Length);
                    return;
                }
                WriteJson(context, 404, Error("未知路径"));
                return;
            }

            // authinfo / login / logout 无需登录；其余 API 统一要求登录，写操作（POST 及代理命令通道）需 admin（系统管理员）角色。
            if (path != "/api/authinfo" && path != "/api/login" && path != "/api/logout")
            {
                // ResolveSession has already written the 401 body when it returns null, so
                // returning here is enough.
                WebSessionStore.SessionInfo session = ResolveSession(context);
                if (session == null)
                {
                    return;
                }
                // A write operation is any POST, or the proxy command path even over GET. For
                // example, GET /api/proxy?pid=42&path=status is allowed for role "user", while
                // path=command or any POST needs role "admin". The three login endpoints skip this
                // check entirely.
                bool writeOperation = post
                    || (path == "/api/proxy" && String.Equals((context.Request.QueryString["path"] ?? string.Empty).Trim(), "command", StringComparison.OrdinalIgnoreCase));
                if (writeOperation && session.Role != "admin")
                {
                    WriteJson(context, 403, Error("普通用户为只读权限，写操作需系统管理员"));
                    return;
                }
            }

            switch (path)
            {
                // Resolves the cookie directly instead of through ResolveSession, so an anonymous
                // caller gets 200 with authenticated false rather than 401.
                case "/api/authinfo":
                {
                    // 登录前页面探测是否需要先登录（OS 账号或 SSO 登录）
                    WebSessionStore.SessionInfo session = _sessions.Resolve(WebSessionStore.ReadCookie(context.Request));
                    WriteJson(context, 200, new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "authMode", _authMode },
                        { "ssoConfigured", _sso != null },
                        { "authenticated", session != null },
                        { "user", session != null ? session.User : null },
                        { "role", session != null ? session.Role : null },
                    });
                    break;
                }
                case "/api/login":
                {
                    // Login must be a POST. LoginPayload reports failure inside the body, so this
                    // path returns HTTP 200 even for wrong credentials.
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, LoginPayload(context));
                    break;
                }
                case "/api/logout":
                {
                    // Revokes the session and clears the cookie whether or not the session
                    // existed, so logging out twice is harmless. It also accepts GET.
                    _sessions.Revoke(WebSessionStore.ReadCookie(context.Request));
                    WebSessionStore.ClearCookie(context.Response);
                    WriteJson(context, 200, new Dictionary<string, object> { { "ok", true } });
                    break;
                }
                // Returns the host's key–value pairs. A missing view delegate, or a delegate that
                // returns null, yields an empty list.
                case "/api/config":
                {
                    // 只读的配置快照（key → value）
                    WriteJson(context, 200, new Dictionary<string, object> { { "ok", true }, { "items", _configView != null ? (_configView() ?? new List<KeyValuePair<string, string>>()) : new List<KeyValuePair<string, string>>() } });
                    break;
                }
                // Lists this process and every process with the same process name, with peers
                // checked through their control pipes in InstancesPayload.
                case "/api/instances":
                {
                    // 实例列表：以控制管道是否可达判断“运行中”（含其他会话/系统服务，跨会话管理）
                    WriteJson(context, 200, InstancesPayload());
                    break;
                }
                case "/api/instances/detail":
                {
                    WriteJson(context, 200, InstanceDetailPayload(context));
                    break;
                }
                case "/api/proxy":
                {
                    WriteJson(context, 200, ProxyPayload(context));
                    break;
                }
                case "/api/status":
                {
                    WriteJson(context, 200, StatusPayload());
                    break;
                }
                case "/api/clients":
                {
                    WriteJson(context, 200, BuildClientsPayload());
                    break;
                }
                case "/api/groups":
                {
                    WriteJson(context, 200, BuildGroupsPayload());
                    break;
                }
                case "/api/tags":
                {
                    WriteJson(context, 200, BuildTagsPayload());
                    break;
                }
                case "/api/log":
                {
                    int count;
                    // n falls back to 200 when it is absent, not numeric, or zero or less. For
                    // example, ?n=abc gives 200. The "tz" label tells the page how to read the
                    // local timestamps in the lines.
                    if (!int.TryParse(context.Request.QueryString["n"], out count) || count <= 0)
                    {
                        count = 200;
                    }
                    WriteJson(context, 200, new Dictionary<string, object> { { "ok", true }, { "lines", (_logTail(count) ?? new string[0]) }, { "tz", LocalTimeZoneLabel() } });
                    break;
                }
                // This endpoint and the five below it only accept POST. The admin role was already
                // enforced above. Each one replies with HTTP 200 and reports success through "ok"
                // and "code" in the body.
                case "/api/command":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, CommandPayload(ReadBody(context)));
                    break;
                }
                case "/api/tagwrite":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, TagWritePayload(ReadBody(context)));
                    break;
                }
                case "/api/group/create":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, GroupCreatePayload(ReadBody(context)));
                    break;
                }
                case "/api/group/delete":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, GroupDeletePayload(ReadBody(context)));
                    break;
                }
                case "/api/group/additems":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, GroupAddItemsPayload(ReadBody(context)));
                    break;
                }
                case "/api/group/removeitem":
                {
                    if (!post)
                    {
                        WriteJson(context, 405, Error("需要 POST"));
                        break;
                    }
                    WriteJson(context, 200, GroupRemoveItemPayload(ReadBody(context)));
                    break;
                }
                default:
                {
                    WriteJson(context, 404, Error("未知接口"));
                    break;
                }
            }
        }

        /// <summary>解析请求中的会话 Cookie；无效/过期返回 null。</summary>
        private WebSessionStore.SessionInfo ResolveSession(HttpListenerContext context)
        {
            WebSessionStore.SessionInfo session = _sessions.Resolve(WebSessionStore.ReadCookie(context.Request));
            if (session == null)
            {
                // Writes the 401 here so every caller only has to stop when it gets null.
                WriteJson(context, 401, Error("未登录或会话已过期"));
            }
            return session;
        }

        /// <summary>服务器操作系统凭据校验：首次登录注册为 admin（系统管理员），其余为 user（普通用户）。</summary>
        private Dictionary<string, object> LoginPayload(HttpListenerContext context)
        {
            // A missing or unparsable body gives null from ParseJsonBody and leads to the "enter
            // account" error. Required fields are checked before the SSO-mode test, so in SSO mode
            // an empty body still gets that first message.
            Dictionary<string, object> body = ParseJsonBody(ReadBody(context));
            string user = body != null && body.ContainsKey("user") ? Convert.ToString(body["user"], CultureInfo.InvariantCulture) : null;
            string pass = body != null && body.ContainsKey("pass") ? Convert.ToString(body["pass"], CultureInfo.InvariantCulture) : null;
            if (String.IsNullOrWhiteSpace(user) || pass == null)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "请输入账号与口令" } };
            }
            if (_authMode == "SSO")
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "当前为 SSO 认证模式，请经 SSO 登录" } };
            }
            string error;
            // Checks the credentials against the server's operating-system accounts and returns
            // false with an error message on failure. That message goes back to the page
            // unchanged.
            if (!OsCredentialAuthenticator.Validate(user.Trim(), pass, out error))
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", error } };
            }
            // The trimmed name is used for the role lookup, the session and the reply alike. "
            // alice " and "alice" therefore map to the same account.
            string role = _userStore.RegisterOrGet(user.Trim());
            string sessionId = _sessions.Create(user.Trim(), role);
            // The cookie lifetime follows the session timeout in seconds. For example, a 30-minute
            // timeout gives 1800.
            WebSessionStore.SetCookie(context.Response, sessionId, (int)_sessions.Timeout.TotalSeconds);
            return new Dictionary<string, object> { { "ok", true }, { "user", user.Trim() }, { "role", role } };
        }

        /// <summary>SSO 登录入口：跳转授权页；随机 state 经 Cookie 回带，供回调校验。</summary>
        private void HandleSsoStart(HttpListenerContext context)
        {
            string state = null;
            // BuildAuthorizeUrl hands back the random state through its out parameter. A null URL,
            // or no SSO client at all, stops here with 400.
            string url = _sso != null ? _sso.BuildAuthorizeUrl(out state) : null;
            if (url == null)
            {
                WriteJson(context, 400, Error("SSO 未配置或 discovery 失败（检查 SsoIssuer/SsoClientId/SsoClientSecret/SsoRedirectUri）"));
                return;
            }
            // The state cookie lasts 300 seconds, so a callback that arrives after five minutes
            // fails the state check. SameSite=Lax lets the browser send it on the top-level
            // redirect back from the identity provider.
            context.Response.Headers.Set("Set-Cookie", SsoStateCookie + "=" + state + "; Path=/; HttpOnly; SameSite=Lax; Max-Age=300");
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = url;
        }

        /// <summary>SSO 回调：校验 state → 换取用户名 → 角色注册 → 建会话。</summary>
        private void HandleSsoCallback(HttpListenerContext context)
        {
            string query = context.Request.Url.Query ?? string.Empty;
            string code = null; string retrievedState = null;
            // Parses the query by hand. Keys must match exactly, and values are percent-decoded.
            // For example, "?code=abc&state=x%2By" gives code "abc" and state "x+y". Parts with no
            // "=", or with "=" first, are ignored.
            foreach (string part in query.TrimStart('?').Split('&'))
            {
                int e = part.IndexOf('=');
                if (e > 0)
                {
                    string key = part.Substring(0, e);
                    string value = Uri.UnescapeDataString(part.Substring(e + 1));
                    if (key == "code") { code = value; }
                    else if (key == "state") { retrievedState = value; }
                }
            }
            string expectedState = ReadStateCookie(context.Request);
            // All three values must be present, and the returned state must equal the cookie value
            // exactly (ordinal comparison). Any mismatch ends the flow with 400 before the code is
            // redeemed.
            if (String.IsNullOrEmpty(code) || String.IsNullOrEmpty(retrievedState) || String.IsNullOrEmpty(expectedState) || retrievedState != expectedState)
            {
                WriteJson(context, 400, Error("SSO 回调 state 校验失败，请重新登录"));
                return;
            }
            // ExchangeCode yields a user name, or null or empty when the exchange fails. An empty
            // result ends the flow with 401.
            string username = _sso != null ? _sso.ExchangeCode(code) : null;
            if (String.IsNullOrEmpty(username))
            {
                WriteJson(context, 401, Error("SSO 登录失败（详见服务器日志）"));
                return;
            }
            // Roles come from the same user store as OS login, so a name keeps one role whichever
            // way it signs in.
            string role = _userStore.RegisterOrGet(username);
            string sessionId = _sessions.Create(username, role);
            WebSessionStore.SetCookie(context.Response, sessionId, (int)_sessions.Timeout.TotalSeconds);
            // Besides SetCookie, two more Set-Cookie headers are added: a session cookie with
            // SameSite=Strict, and an empty state cookie with Max-Age=0 that deletes it. The
            // browser is then sent back to "/".
            context.Response.Headers.Add("Set-Cookie", "selvirio_web_session=" + sessionId + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=" + ((int)_sessions.Timeout.TotalSeconds).ToString());
            context.Response.Headers.Add("Set-Cookie", SsoStateCookie + "=; Path=/; Max-Age=0");
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = "/";
        }

        private static string ReadStateCookie(HttpListenerRequest request)
        {
            // Reads the raw Cookie header and returns the value of the first state cookie found.
            // For example, "a=1; selvirio_sso_state=xyz" gives "xyz". The value is returned without
            // decoding, and a header with no such cookie gives null.
            string header = request.Headers["Cookie"];
            if (String.IsNullOrEmpty(header))
            {
                return null;
            }
            foreach (string part in header.Split(';'))
            {
                string cookie = part.Trim();
                if (cookie.StartsWith(SsoStateCookie + "=", StringComparison.Ordinal))
                {
                    return cookie.Substring(SsoStateCookie.Length + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a blank body or invalid JSON. Deserialize returns an empty dictionary
        /// in those cases instead. Login and the proxy command rely on this null to report a
        /// missing field.
        /// </summary>
        private Dictionary<string, object> ParseJsonBody(string body)
        {
            if (String.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                return _serializer.Deserialize<Dictionary<string, object>>(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The first row describes this process, built from the summary provider. Every other
        /// process with the same name gets a row whose "online" flag depends on whether a SUMMARY
        /// request over its pipe gets an answer. A process whose session id cannot be read, or
        /// whose probing throws, is left out of the list.
        /// </summary>
        private Dictionary<string, object> InstancesPayload()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            int selfPid = Process.GetCurrentProcess().Id;
            Dictionary<string, object> selfRow = ParseSummaryLines(_summaryProvider != null ? _summaryProvider() : null);
            selfRow["self"] = true;
            selfRow["online"] = true;
            rows.Add(selfRow);
            foreach (Process p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                try
                {
                    if (p.Id == selfPid)
                    {
                        continue;
                    }
                    int sessionId;
                    try { sessionId = p.SessionId; }
                    catch (Exception) { continue; }
                    Dictionary<string, object> row = new Dictionary<string, object>
                    {
                        { "pid", p.Id },
                        { "session", sessionId },
                        { "self", false },
                    };
                    // This pipe name is only used in the note text. The actual connection is made
                    // by ConnectPipeToPid, which may also try a second name for session 0.
                    string pipeName = sessionId == 0
                        ? ControlChannel.ServicePipeName
                        : "ZalviLor.OPC.DAServer.Control." + sessionId.ToString(CultureInfo.InvariantCulture);
                    string[][] resp = RemoteRequests(p.Id, "SUMMARY");
                    if (resp == null)
                    {
                        row["online"] = false;
                        row["note"] = "进程存在但控制管道无应答（" + pipeName + "）";
                    }
                    else
                    {
                        row["online"] = true;
                        string[] lines = resp[0];
                        // A single line starting with "ERR" is taken to mean the peer does not
                        // support SUMMARY. The row is still marked online.
                        if (lines.Length == 1 && lines[0].StartsWith("ERR", StringComparison.Ordinal))
                        {
                            row["note"] = "旧版本实例（无 SUMMARY）";
                        }
                        else
                        {
                            Dictionary<string, object> sum = ParseSummaryLines(lines);
                            // Summary keys are copied over the row and overwrite entries with the
                            // same name, such as pid or session, when the peer reports them.
                            foreach (KeyValuePair<string, object> kv in sum)
                            {
                                row[kv.Key] = kv.Value;
                            }
                        }
                    }
                    rows.Add(row);
                }
                catch (Exception)
                {
                }
            }
            return new Dictionary<string, object> { { "ok", true }, { "instances", rows } };
        }

        /// <summary>单个实例的明细行：本进程直接取，其他实例经控制管道 DETAIL 请求。</summary>
        private Dictionary<string, object> InstanceDetailPayload(HttpListenerContext context)
        {
            // pid must be a positive integer. When it is this process's own id, the detail
            // provider is called directly, with no pipe involved.
            int pid;
            if (!int.TryParse(context.Request.QueryString["pid"], out pid) || pid <= 0)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "缺少 pid 参数" } };
            }
            if (pid == Process.GetCurrentProcess().Id)
            {
                return new Dictionary<string, object> { { "ok", true }, { "lines", _detailProvider != null ? (_detailProvider() ?? new string[0]) : new string[0] } };
            }
            try
            {
                // Only checks that the process exists. GetProcessById throws for an unknown pid,
                // and the catch below turns that into a "process unreachable" reply.
                using (Process.GetProcessById(pid)) { }
                string[][] sub = RemoteRequests(pid, "DETAIL");
                if (sub == null)
                {
                    return new Dictionary<string, object> { { "ok", false }, { "error", "控制管道无应答" } };
                }
                string[] detailLines = sub[0];
                if (detailLines.Length == 1 && detailLines[0].StartsWith("ERR", StringComparison.Ordinal))
                {
                    detailLines = new string[] { detailLines[0] + "（旧版本实例不支持明细）" };
                }
                return new Dictionary<string, object> { { "ok", true }, { "lines", detailLines } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "进程不可达：" + ex.Message } };
            }
        }

        /// <summary>
        /// Splits each line at its first "=". For example, "a=b=c" gives key "a" with value "b=c".
        /// Lines with no "=", or starting with "=", are skipped, and a repeated key keeps the later
        /// value. Values stay strings.
        /// </summary>
        private static Dictionary<string, object> ParseSummaryLines(string[] lines)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        map[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Picks pipe names from the target's session, not its pid. Session 0 tries the service
        /// pipe name and then the ".Control.0" name, while session 2, for example, tries only
        /// ".Control.2". Each candidate is given to TryConnect with 1500, and the first client
        /// returned wins.
        /// </summary>
        private static ControlChannelClient ConnectPipeToPid(int pid)
        {
            int sessionId;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    sessionId = p.SessionId;
                }
            }
            catch (Exception)
            {
                return null;
            }
            foreach (string name in sessionId == 0
                ? new string[] { ControlChannel.ServicePipeName, "ZalviLor.OPC.DAServer.Control.0" }
                : new string[] { "ZalviLor.OPC.DAServer.Control." + sessionId.ToString(CultureInfo.InvariantCulture) })
            {
                ControlChannelClient client = ControlChannelClient.TryConnect(name, 1500);
                if (client != null)
                {
                    return client;
                }
            }
            return null;
        }

        /// <summary>
        /// 向目标实例连续发送请求，复用已建好的控制管道会话；
        /// 管道断开时重连一次，仍不可达返回 null。返回的行数组与请求顺序一一对应。
        /// </summary>
        private string[][] RemoteRequests(int pid, params string[] requests)
        {
            // The holder is found or created under the dictionary lock. The whole exchange then
            // runs under the holder's own lock, so two callers never interleave on one pipe.
            RemotePipe holder;
            lock (_remotePipesSync)
            {
                if (!_remotePipes.TryGetValue(pid, out holder))
                {
                    holder = new RemotePipe();
                    _remotePipes[pid] = holder;
                }
            }
            lock (holder.Sync)
            {
                // At most two rounds. If connecting fails, the entry is dropped and null returned
                // at once. If a request gets a null reply, the client is disposed and the whole
                // batch is sent again on a new connection. If the second round also fails, the
                // entry is dropped and null returned.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (holder.Client == null)
                    {
                        holder.Client = ConnectPipeToPid(pid);
                        if (holder.Client == null)
                        {
                            lock (_remotePipesSync)
                            {
                                _remotePipes.Remove(pid);
                            }
                            return null;
                        }
                    }
                    // Replies stay aligned with the request order. For example, ("INFO", "STATS",
                    // "SUMMARY") puts the summary lines in result[2].
                    string[][] result = new string[requests.Length][];
                    bool ok = true;
                    for (int i = 0; i < requests.Length; i++)
                    {
                        result[i] = holder.Client.Request(requests[i]);
                        if (result[i] == null)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok)
                    {
                        return result;
                    }
                    try
                    {
                        holder.Client.Dispose();
                    }
                    catch
                    {
                    }
                    holder.Client = null;
                }
                lock (_remotePipesSync)
                {
                    _remotePipes.Remove(pid);
                }
                return null;
            }
        }

        /// <summary>
        /// Client is null while not connected. Sync is the lock that RemoteRequests holds for the
        /// whole request batch.
        /// </summary>
        private sealed class RemotePipe
        {
            public ControlChannelClient Client;
            public readonly object Sync = new object();
        }

        private Dictionary<string, object> ProxyPayload(HttpListenerContext context)
        {
            // The path parameter is trimmed and lowercased, and pid must be a positive integer.
            // When pid is this process, the same local builders as the direct endpoints answer, so
            // the page can use one code path for every instance.
            string path = (context.Request.QueryString["path"] ?? string.Empty).Trim().ToLowerInvariant();
            int pid;
            if (!int.TryParse(context.Request.QueryString["pid"], out pid) || pid <= 0)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "缺少 pid 参数" } };
            }
            if (pid == Process.GetCurrentProcess().Id)
            {
                switch (path)
                {
                    case "status":
                        return StatusPayload();
                    case "clients":
                        return BuildClientsPayload();
                    case "groups":
                        return BuildGroupsPayload();
                    case "tags":
                        return BuildTagsPayload();
                    case "log":
                    {
                        int linesCount;
                        if (!int.TryParse(context.Request.QueryString["n"], out linesCount) || linesCount <= 0)
                        {
                            linesCount = 200;
                        }
                        return new Dictionary<string, object> { { "ok", true }, { "lines", _logTail(linesCount) ?? new string[0] } };
                    }
                    case "command":
                        return CommandPayload(ReadBody(context));
                    default:
                        return new Dictionary<string, object> { { "ok", false }, { "error", "未知代理路径: " + path } };
                }
            }
            switch (path)
            {
                case "status":
                {
                    // All three requests go in one batch over one connection. The reply is shaped
                    // like StatusPayload, with mode "remote" and port 0, and uptime taken from the
                    // summary or set to "-" and -1 when absent.
                    string[][] resp = RemoteRequests(pid, "INFO", "STATS", "SUMMARY");
                    if (resp == null)
                    {
                        Logger.Warning("Web 代理：连接 PID " + pid.ToString() + " 的控制管道失败。");
                        return new Dictionary<string, object> { { "ok", false }, { "error", "控制管道无应答（实例可能已退出）" } };
                    }
                    Dictionary<string, object> summary = ParseSummaryLines(resp[2]);
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "mode", "remote" },
                        { "port", 0 },
                        { "authMode", string.Empty },
                        { "machine", Environment.MachineName },
                        { "pid", pid },
                        { "uptime", summary.ContainsKey("uptime") ? summary["uptime"] : "-" },
                        { "uptimeSec", summary.ContainsKey("uptimeSec") ? summary["uptimeSec"] : -1 },
                        { "serverTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                        { "serverTimeMs", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds },
                        { "info", resp[0] },
                        { "stats", resp[1] },
                    };
                }
                case "clients":
                case "groups":
                case "tags":
                {
                    // Sends "JSON clients", "JSON groups" or "JSON tags". The peer is expected to
                    // answer with the text from its BuildPipeJson in the first line. Empty
                    // replies, a single "ERR" line, or JSON without an "ok" key are all turned
                    // into errors.
                    string[][] resp = RemoteRequests(pid, "JSON " + path);
                    if (resp == null)
                    {
                        Logger.Warning("Web 代理：连接 PID " + pid.ToString() + " 的控制管道失败。");
                        return new Dictionary<string, object> { { "ok", false }, { "error", "控制管道无应答（实例可能已退出）" } };
                    }
                    string[] rows = resp[0];
                    if (rows.Length == 0)
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "error", "管道无响应" } };
                    }
                    if (rows.Length == 1 && rows[0].StartsWith("ERR", StringComparison.Ordinal))
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "error", rows[0] + "（旧版本实例不支持）" } };
                    }
                    try
                    {
                        Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(rows[0]);
                        return json != null && json.ContainsKey("ok") ? json : new Dictionary<string, object> { { "ok", false }, { "error", "JSON 解析失败" } };
                    }
                    catch (Exception ex)
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "error", "JSON 解析失败：" + ex.Message } };
                    }
                }
                case "log":
                {
                    int linesCount;
                    if (!int.TryParse(context.Request.QueryString["n"], out linesCount) || linesCount <= 0)
                    {
                        linesCount = 200;
                    }
                    // The line count falls back to 200 in the same way as /api/log. The peer's
                    // lines are returned as they are, without a "tz" label.
                    string[][] resp = RemoteRequests(pid, "LOG " + linesCount.ToString(CultureInfo.InvariantCulture));
                    return resp != null
                        ? new Dictionary<string, object> { { "ok", true }, { "lines", resp[0] } }
                        : new Dictionary<string, object> { { "ok", false }, { "error", "控制管道无应答（实例可能已退出）" } };
                }
                case "command":
                {
                    Dictionary<string, object> request = ParseJsonBody(ReadBody(context));
                    string cmdLine = request != null && request.ContainsKey("line") ? Convert.ToString(request["line"], CultureInfo.InvariantCulture) : null;
                    if (String.IsNullOrWhiteSpace(cmdLine))
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "error", "缺少命令" } };
                    }
                    // Sends the command and then asks for the last 40 log lines, so the caller
                    // sees the effect. The result is ok only when the command returned no error
                    // lines.
                    string[][] resp = RemoteRequests(pid, "CMD " + cmdLine, "LOG 40");
                    if (resp == null)
                    {
                        return new Dictionary<string, object> { { "ok", false }, { "error", "控制管道无应答（实例可能已退出）" } };
                    }
                    string[] err = resp[0];
                    return new Dictionary<string, object> { { "ok", err.Length == 0 }, { "err", err }, { "log", resp[1] } };
                }
                default:
                    return new Dictionary<string, object> { { "ok", false }, { "error", "未知代理路径: " + path } };
            }
        }

        /// <summary>控制管道 JSON 请求（clients/groups/tags）的应答文本；未知类型返回 null。</summary>
        internal static string BuildPipeJson(string what)
        {
            // Answers the pipe's JSON requests with the same payloads as the local endpoints. It
            // is static, so it needs no running console. ProxyPayload in the calling process
            // parses this text and requires its "ok" key. Unknown kinds give null.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            switch ((what ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "clients":
                    return serializer.Serialize(BuildClientsPayload());
                case "groups":
                    return serializer.Serialize(BuildGroupsPayload());
                case "tags":
                    return serializer.Serialize(BuildTagsPayload());
                default:
                    return null;
            }
        }

        private Dictionary<string, object> StatusPayload()
        {
            OpcServerStatistics stats = OpcDaServerCom.GetStatistics();
            TimeSpan uptime = DateTime.UtcNow - stats.StartedUtc;
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("ok", true);
            payload.Add("mode", _prefixMode);
            payload.Add("port", _port);
            payload.Add("authMode", _authMode);
            payload.Add("machine", Environment.MachineName);
            payload.Add("pid", Process.GetCurrentProcess().Id);
            // Formats the uptime with days shown only when nonzero. For example, 1 day 2 h 3 min 4
            // s gives "1天02:03:04", and 2 h 3 min 4 s gives "02:03:04".
            payload.Add("uptime", (uptime.Days > 0 ? uptime.Days.ToString() + "天" : string.Empty) + uptime.Hours.ToString("00", CultureInfo.InvariantCulture) + ":" + uptime.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + uptime.Seconds.ToString("00", CultureInfo.InvariantCulture));
            payload.Add("uptimeSec", (long)uptime.TotalSeconds);
            payload.Add("serverTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // Milliseconds since the Unix epoch in UTC. It lets the page compare server time with
            // its own clock, whatever the time zone.
            payload.Add("serverTimeMs", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
            payload.Add("info", _infoProvider() ?? new string[] { });
            payload.Add("stats", _statsProvider() ?? new string[] { });
            return payload;
        }

        private static Dictionary<string, object> BuildClientsPayload()
        {
            // A blank client name becomes the "(未自报)" placeholder. The fallback page compares
            // against that exact text to show the address instead.
            List<Dictionary<string, object>> clients = OpcDaServerCom.GetClientInstancesSnapshot().Select(client => new Dictionary<string, object>
            {
                { "handle", client.Handle },
                { "address", client.Address ?? string.Empty },
                { "identity", client.Identity ?? string.Empty },
                { "clientName", String.IsNullOrWhiteSpace(client.ClientName) ? "(未自报)" : client.ClientName },
                { "groupCount", client.GroupCount },
                { "hdaReads", client.HdaReads },
                { "hdaSubs", client.HdaSubscriptions },
                { "firstSeen", FormatTime(client.FirstSeenUtc) },
                { "lastActivity", FormatTime(client.LastActivityUtc) },
            }).ToList();
            return new Dictionary<string, object> { { "ok", true }, { "clients", clients } };
        }

        private static Dictionary<string, object> BuildGroupsPayload()
        {
            List<Dictionary<string, object>> groups = OpcDaServerCom.GetAdminGroupsSnapshot().Select(group => new Dictionary<string, object>
            {
                { "handle", group.ServerHandle },
                { "name", group.Name },
                { "isPublic", group.IsPublic },
                { "active", group.Active },
                { "updateRate", group.UpdateRate },
                { "clientHandle", group.ClientHandle },
                { "owner", group.OwnerClientInstanceHandle == 0 ? "WEB" : "#" + group.OwnerClientInstanceHandle.ToString(CultureInfo.InvariantCulture) },
                { "subscribers", group.Subscribers },
                { "items", group.Items.Select(item => new Dictionary<string, object>
                {
                    { "handle", item.ServerHandle },
                    { "itemId", item.ItemId },
                    { "active", item.Active },
                    { "value", item.Value ?? string.Empty },
                    { "dataType", item.DataType ?? string.Empty },
                    { "quality", item.Quality },
                    { "timestamp", FormatTime(item.TimestampUtc) },
                    { "writable", (item.AccessRights & OpcDefinitions.OPC_WRITEABLE) != 0 },
                }).ToList() },
            }).ToList();
            return new Dictionary<string, object> { { "ok", true }, { "groups", groups } };
        }

        private static Dictionary<string, object> BuildTagsPayload()
        {
            List<Dictionary<string, object>> tags = OpcDaServerCom.GetTagSnapshots().Select(tag => new Dictionary<string, object>
            {
                { "itemId", tag.ItemId },
                { "value", tag.Value ?? string.Empty },
                { "dataType", tag.CanonicalDataType ?? string.Empty },
                { "quality", tag.Quality },
                { "timestamp", FormatTime(tag.TimestampUtc) },
                { "writable", (tag.AccessRights & OpcDefinitions.OPC_WRITEABLE) != 0 },
            }).ToList();
            return new Dictionary<string, object> { { "ok", true }, { "tags", tags } };
        }

        private Dictionary<string, object> CommandPayload(string body)
        {
            // Deserialize never returns null, but "line" can still be null when the body lacks it,
            // and it is passed on as null. The reply is ok when the executor returned no error
            // lines, and it always includes the last 15 log lines.
            string line = GetStr(Deserialize(body), "line");
            string[] err = _commandExecutor(line) ?? new string[] { };
            return new Dictionary<string, object> { { "ok", err.Length == 0 }, { "err", err }, { "log", _logTail(15) ?? new string[] { } } };
        }

        private Dictionary<string, object> TagWritePayload(string body)
        {
            Dictionary<string, object> request = Deserialize(body);
            string itemId = GetStr(request, "itemId");
            string rawValue = GetStr(request, "value");
            // WriteTag's status code decides "ok" through Result. The item id is echoed back, or
            // an empty string when it is missing.
            Dictionary<string, object> result = Result(OpcDaServerCom.WriteTag(itemId, rawValue));
            result["itemId"] = itemId ?? string.Empty;
            return result;
        }

        private Dictionary<string, object> GroupCreatePayload(string body)
        {
            Dictionary<string, object> request = Deserialize(body);
            string name = GetStr(request, "name");
            // updateRate defaults to 1000 and owner to 0. active is true only for a real JSON
            // boolean true, so the string "true" yields false. The handle is returned even when
            // creation fails.
            int updateRate = GetInt(request, "updateRate", 1000);
            object activeValue;
            bool active = request != null && request.TryGetValue("active", out activeValue) && activeValue is bool && (bool)activeValue;
            int preferredHandle = GetInt(request, "owner", 0);
            int serverHandle;
            int code = OpcDaServerCom.CreateAdminGroup(name, updateRate, active, preferredHandle, out serverHandle);
            Dictionary<string, object> response = Result(code);
            response["handle"] = serverHandle;
            // The host's change callback runs only when the code signals success (zero or above).
            // The delete and item endpoints below follow the same rule.
            if (code >= 0 && _groupsChanged != null)
            {
                _groupsChanged();
            }
            return response;
        }

        private Dictionary<string, object> GroupDeletePayload(string body)
        {
            Dictionary<string, object> request = Deserialize(body);
            int serverHandle = GetInt(request, "handle", 0);
            object forceValue;
            // Like active on create, force counts only as a JSON boolean true. A missing handle
            // becomes 0.
            bool force = request != null && request.TryGetValue("force", out forceValue) && forceValue is bool && (bool)forceValue;
            int code = OpcDaServerCom.RemoveAdminGroup(serverHandle, force);
            if (code >= 0 && _groupsChanged != null)
            {
                _groupsChanged();
            }
            return Result(code);
        }

        private Dictionary<string, object> GroupAddItemsPayload(string body)
        {
            Dictionary<string, object> request = Deserialize(body);
            int serverHandle = GetInt(request, "handle", 0);
            // Item ids may be separated by commas, semicolons, spaces or line breaks. For example,
            // "A, B;C\nD" gives A, B, C and D. An empty result is refused with code -1 before the
            // server is called.
            string[] itemIds = (GetStr(request, "items") ?? string.Empty).Split(new[] { ',', ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
            if (itemIds.Length == 0)
            {
                return ErrorResult("未指定位号");
            }
            int[] serverHandles;
            int[] errors;
            int code = OpcDaServerCom.AddAdminGroupItems(serverHandle, itemIds, out serverHandles, out errors);
            Dictionary<string, object> response = Result(code);
            // Per-item errors are paired with ids by index. Any id beyond the end of the errors
            // array is reported as 0.
            response["details"] = itemIds.Select((itemId, index) => new Dictionary<string, object> { { "itemId", itemId }, { "error", index < errors.Length ? errors[index] : 0 } }).ToList();
            if (code >= 0 && _groupsChanged != null)
            {
                _groupsChanged();
            }
            return response;
        }

        private Dictionary<string, object> GroupRemoveItemPayload(string body)
        {
            Dictionary<string, object> request = Deserialize(body);
            int groupHandle = GetInt(request, "handle", 0);
            int itemHandle = GetInt(request, "item", 0);
            int code = OpcDaServerCom.RemoveAdminGroupItem(groupHandle, itemHandle);
            if (code >= 0 && _groupsChanged != null)
            {
                _groupsChanged();
            }
            return Result(code);
        }

        /// <summary>
        /// ok means the code is zero or above. For a negative code, the message text is followed by
        /// the code in eight-digit hex; for example, -1 gives "(0xFFFFFFFF)".
        /// </summary>
        private static Dictionary<string, object> Result(int code)
        {
            Dictionary<string, object> response = new Dictionary<string, object> { { "ok", code >= 0 }, { "code", code } };
            if (code < 0)
            {
                response["error"] = OpcDaServerCom.GetErrorMessage(code) + " (0x" + code.ToString("X8", CultureInfo.InvariantCulture) + ")";
            }
            return response;
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "error", message } };
        }

        /// <summary>
        /// Adds code -1 to the plain error, so pages that read "code" always find a negative value.
        /// </summary>
        private static Dictionary<string, object> ErrorResult(string message)
        {
            Dictionary<string, object> response = Error(message);
            response["code"] = -1;
            return response;
        }

        /// <summary>
        /// Sets status, content type, no-cache and length before writing the body. It must be the
        /// only write to the response, and Loop closes the response afterwards.
        /// </summary>
        private void WriteJson(HttpListenerContext context, int statusCode, Dictionary<string, object> payload)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(_serializer.Serialize(payload));
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads the whole request body as UTF-8. Disposing the reader also closes the request
        /// stream, so each handler reads the body at most once. I/O errors give an empty string.
        /// </summary>
        private static string ReadBody(HttpListenerContext context)
        {
            try
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Always returns a dictionary, empty for a blank or invalid body, so the Get helpers never
        /// see a failed parse. Contrast ParseJsonBody, which returns null.
        /// </summary>
        private Dictionary<string, object> Deserialize(string body)
        {
            if (String.IsNullOrWhiteSpace(body))
            {
                return new Dictionary<string, object>();
            }
            try
            {
                return _serializer.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }

        private static string GetStr(IDictionary<string, object> request, string name)
        {
            object value;
            if (request == null || !request.TryGetValue(name, out value))
            {
                return null;
            }
            // Numbers and booleans become invariant text. For example, 3.5 gives "3.5" and true
            // gives "True". A missing key gives null.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int GetInt(IDictionary<string, object> request, string name, int fallback)
        {
            object value;
            if (request != null && request.TryGetValue(name, out value))
            {
                try
                {
                    // Numeric strings and JSON numbers both convert; for example, "12" gives 12.
                    // Text that cannot convert throws and falls back. An explicit JSON null
                    // converts to 0 rather than the fallback.
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            return fallback;
        }

        private static string FormatTime(DateTime timestampUtc)
        {
            // default(DateTime) means "no timestamp" and shows as "-". Other values are shown in
            // the server's local time.
            return timestampUtc != default(DateTime) ? timestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "-";
        }

        private void EnsureFirewallRule()
        {
            string ruleName = "SelvirioOPC-WebAdmin-" + _port.ToString();
            // The rule is deleted and then re-added, so repeated LAN starts do not pile up copies
            // of the same rule name. Only the HTTP port is opened. netsh failures are ignored.
            RunNetsh("advfirewall firewall delete rule name=\"" + ruleName + "\"");
            RunNetsh("advfirewall firewall add rule name=\"" + ruleName + "\" dir=in action=allow protocol=TCP localport=" + _port.ToString());
        }

        private static void RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("netsh.exe", arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    // Waits at most 8 s for netsh. The exit code and any redirected output are not
                    // read, and all errors are swallowed.
                    p.WaitForExit(8000);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 本机时区标签（如“UTC+8”、“UTC+5:30”），按基础偏移计算，不含夏令时。
        /// </summary>
        internal static string LocalTimeZoneLabel()
        {
            TimeSpan offset = TimeZoneInfo.Local.BaseUtcOffset;
            // Uses the base offset, so daylight saving is ignored. The sign comes from the whole
            // offset and the parts from their absolute values. For example, -3:30 gives
            // "UTC-3:30", and +8:00 gives "UTC+8" with no minutes.
            return "UTC" + (offset < TimeSpan.Zero ? "-" : "+") + Math.Abs(offset.Hours) + (offset.Minutes != 0 ? ":" + Math.Abs(offset.Minutes).ToString("00", CultureInfo.InvariantCulture) : string.Empty);
        }

        /// <summary>
        /// Runs netsh like RunNetsh but returns its exit code. It returns -1 when netsh cannot be
        /// started or does not finish within 8 s.
        /// </summary>
        internal static int RunNetshResult(string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("netsh.exe", arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    if (!p.WaitForExit(8000))
                    {
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
