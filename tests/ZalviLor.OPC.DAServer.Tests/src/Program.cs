/*
 * Runs a console test suite for the server program that checks itself, in the style of the Core's
 * test program: Main calls each Run*Tests method in order, each reports its expectations through
 * Check, and the summary line and exit code come from the shared counters. The server is started
 * as its own process under Mono from a copy of its files in a temporary folder, with the settings
 * each section needs, and is driven through its control pipe, its web port and its command line.
 * Only the client-count rule of exit runs the server inside this process, since an OPC client can
 * only be counted where the Core lives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer.Tests
{
    /// <summary>
    /// Holds the pass and fail counters and the test sections. Only Check changes the counters, so
    /// they alone decide the summary line and the exit code.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Incremented only by Check and read by Main for the summary line and the exit code.
        /// </summary>
        private static int _passed;
        private static int _failed;

        /// <summary>
        /// Runs the sections in a fixed order. The in-process exit section comes last; it replaces
        /// Logger.ConsoleSink and runs the server's entry point in this process for the rest of the
        /// run.
        /// </summary>
        private static int Main()
        {
            Console.WriteLine("ZalviLor.OPC.DAServer 测试");
            Console.WriteLine();

            RunServerTests();
            RunConsoleClientTests();
            RunWebAdminTests();
            RunSwitchTests();
            RunRtdbSourceTests();
            RunExitWithClientTests();

            Console.WriteLine();
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "TESTS {0}: passed={1}, failed={2}",
                _failed == 0 ? "PASS" : "FAIL",
                _passed,
                _failed));
            // Zero failures gives exit code 0 and any failure gives 1. For example, passed=40 and
            // failed=1 print "TESTS FAIL: passed=40, failed=1" and return 1.
            return _failed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------
        // 服务器进程：控制管道的请求与命令
        // ------------------------------------------------------------------
        private static void RunServerTests()
        {
            Section("服务器进程：控制管道 INFO/STATS/SUMMARY/LOG/PING 与命令");
            // Start(null) writes only the default WebPort setting. The checks below expect the
            // server's data source to be reported as HostState.
            using (var server = ServerProcess.Start(null))
            {
                // Ready is true only when the control pipe answered PING during Start. On failure,
                // the captured process output becomes the detail text.
                Check("服务器启动并应答 PING", server.Ready, server.Output);
                var info = server.Request("INFO");
                // Every INFO line must contain " : ", so a single line in any other shape fails
                // the whole check.
                Check("INFO 为“名称 : 值”行，含数据源", info != null && info.All(line => line.Contains(" : ")) && info.Any(line => line == "数据源 : HostState"), Join(info));
                var stats = server.Request("STATS");
                Check("STATS 报告客户端数 0", stats != null && stats.Contains("客户端 : 0"), Join(stats));
                var summary = server.Request("SUMMARY");
                // The pid in SUMMARY is compared with the id of the process this runner started.
                // This shows the pipe is served by that process and not by some other running
                // server.
                Check("SUMMARY 为 key=value，含 pid 与 uptimeSec", summary != null && summary.Contains("pid=" + server.Pid) && summary.Any(line => line.StartsWith("uptimeSec=", StringComparison.Ordinal)), Join(summary));
                var log = server.Request("LOG 50");
                Check("LOG 返回启动日志", log != null && log.Any(line => line.Contains("服务器已就绪")), Join(log));
                Check("PING 回 PONG", Join(server.Request("PING")) == "PONG");

                // A successful CMD returns zero reply lines and writes its output into the server
                // log. The listing is therefore read back from the last ten log lines, which must
                // hold exactly seven lines starting with "Simulation.".
                var list = server.Request("CMD tag list");
                var tail = server.Request("LOG 10");
                Check("tag list 成功且把七个位号列进日志", list != null && list.Length == 0 && tail.Count(line => line.TrimStart().StartsWith("Simulation.", StringComparison.Ordinal)) == 7, Join(tail));

                // The counter is set to 42 here. That value is looked for again in the state file
                // once the server stops.
                var set = server.Request("CMD tag set Simulation.Counter 42");
                Check("tag set 可写位号成功", set != null && set.Length == 0, Join(set));
                Check("写入值可读回", TagValue(server, "Simulation.Counter") == "42", TagValue(server, "Simulation.Counter"));
                // A read-only tag must give exactly one reply line that starts with ERR and
                // carries 0xC0040006.
                var readOnly = server.Request("CMD tag set Simulation.Random.Int32 5");
                Check("tag set 只读位号回 ERR（0xC0040006）", readOnly != null && readOnly.Length == 1 && readOnly[0].StartsWith("ERR", StringComparison.Ordinal) && readOnly[0].Contains("0xC0040006"), Join(readOnly));
                var unknown = server.Request("CMD frobnicate");
                Check("未知命令回 ERR", unknown != null && unknown.Length == 1 && unknown[0].StartsWith("ERR 未知命令", StringComparison.Ordinal), Join(unknown));
                var unknownRequest = server.Request("HELLO");
                Check("未知请求回 ERR", Join(unknownRequest).StartsWith("ERR", StringComparison.Ordinal), Join(unknownRequest));

                // With no OPC client connected, a plain exit gives an empty reply, and the process
                // must end within 15 s. Only after that is the state file read.
                Check("无客户端时 exit 直接停止服务器", Join(server.Request("CMD exit")) == string.Empty && server.WaitForExit(15000), server.Output);
                // The state file is written into the server's own working folder. The text ">42<"
                // matches the counter value set above.
                Check("停止时模拟量状态落盘", File.Exists(Path.Combine(server.Directory, "opc-da-server-state.xml")) && File.ReadAllText(Path.Combine(server.Directory, "opc-da-server-state.xml")).Contains(">42<"));
            }
        }

        // ------------------------------------------------------------------
        // 命令行控制台 Selvirio.DA.Console：-c、附接面板的行模式、无服务器
        // ------------------------------------------------------------------
        private static void RunConsoleClientTests()
        {
            Section("命令行控制台：-c 的退出码、管道输入的附接模式、无服务器");
            // The console needs a running server to find. The last console check runs after this
            // block has disposed it.
            using (var server = ServerProcess.Start(null))
            {
                // With -c the console sends one command and prints the log tail. Success must give
                // exit code 0 and the write confirmation line.
                var ok = RunProgram("Selvirio.DA.Console.exe", "-c tag set Simulation.Counter 9", null);
                Check("-c 成功命令退出码 0，并附打日志尾部", ok.Key == 0 && ok.Value.Contains("已写入 Simulation.Counter = 9"), ok.Value);
                var err = RunProgram("Selvirio.DA.Console.exe", "-c tag set No.Such.Tag 1", null);
                Check("-c 命令回 ERR 时退出码 1", err.Key == 1 && err.Value.StartsWith("ERR", StringComparison.Ordinal), err.Value);
                // Empty arguments plus piped input make the console send each line as a command.
                // "bogus" must produce an unknown-command ERR while the exit code stays 0, and the
                // first line must have set the counter to 11.
                var piped = RunProgram("Selvirio.DA.Console.exe", string.Empty, "tag set Simulation.Counter 11\nbogus\n");
                Check("管道输入逐行发送命令并打印应答", piped.Key == 0 && piped.Value.Contains("ERR 未知命令: bogus") && TagValue(server, "Simulation.Counter") == "11", piped.Value);
            }
            // Runs after Dispose has stopped the server, so no pipe exists and exit code 2 is
            // expected.
            var none = RunProgram("Selvirio.DA.Console.exe", "-c PING", null);
            Check("无服务器时退出码 2，并说明服务未注册", none.Key == 2 && none.Value.Contains("服务未注册"), none.Value);
        }

        // ------------------------------------------------------------------
        // WEB 管理：SSO 登录（OIDC 替身）、各页签接口、角色、会话与组持久化
        // ------------------------------------------------------------------
        private static void RunWebAdminTests()
        {
            Section("WEB 管理：登录、各页签、角色与会话、组定义重启后恢复");
            // Matches the WebPort value that CreateServerDirectory writes by default, so every
            // server in this section listens on this port.
            const int port = 18181;
            // The issuer points at the OidcProvider.exe process started below on port 18190, and
            // the redirect URI points at this server's callback. The same dictionary is reused,
            // with one more key, for the restart.
            var sso = new Dictionary<string, string>
            {
                { "WebAuthMode", "SSO" },
                { "SsoIssuer", "http://localhost:18190" },
                { "SsoClientId", "selvirio-opc" },
                { "SsoClientSecret", "stand-in-secret" },
                { "SsoRedirectUri", "http://localhost:" + port + "/sso/callback" },
            };
            // The OIDC provider runs as a separate Mono process and is killed in the finally block
            // whatever the checks do.
            var provider = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OidcProvider.exe") + " --Port 18190")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Kept outside the using block so the restart can run on the first server's folder and
            // the files it saved there.
            string directory;
            try
            {
                // The server is started only after the provider answers its discovery URL, so the
                // provider is listening first.
                WaitForHttp("http://localhost:18190/.well-known/openid-configuration");
                using (var server = ServerProcess.Start(sso))
                {
                    directory = server.Directory;
                    // The first account to sign in must become admin. Sign-in order therefore
                    // matters: the second user, signed in later, must be a plain user.
                    var alice = SsoSignIn(port, "alice");
                    var auth = WebGet(alice, port, "/api/authinfo");
                    Check("SSO 登录经替身完成，首个账号为管理员", auth != null && (bool)auth["authenticated"] && (string)auth["user"] == "alice" && (string)auth["role"] == "admin", Json(auth));
                    var status = WebGet(alice, port, "/api/status");
                    // JavaScriptSerializer turns JSON arrays into ArrayList, which is why the
                    // casts are needed. The pid is compared as text with the child's process id.
                    Check("状态页：info/stats 与 pid", status != null && ((System.Collections.ArrayList)status["info"]).Contains("数据源 : HostState") && status["pid"].ToString() == server.Pid, Json(status));
                    var clients = WebGet(alice, port, "/api/clients");
                    Check("客户端页：列表为空", clients != null && ((System.Collections.ArrayList)clients["clients"]).Count == 0, Json(clients));

                    // The returned handle drives the item calls below. After the restart, this
                    // group is expected back with exactly one item.
                    var created = WebPost(alice, port, "/api/group/create", "{\"name\":\"Line1\",\"updateRate\":500,\"active\":true,\"owner\":0}");
                    var handle = created != null ? Convert.ToInt32(created["handle"]) : 0;
                    // Three item ids go in one call, and the third is unknown. The call must still
                    // succeed, with only the third detail entry carrying 0xC0040007.
                    var added = WebPost(alice, port, "/api/group/additems", "{\"handle\":" + handle + ",\"items\":\"Simulation.Counter,Simulation.Random.Int32,No.Such.Tag\"}");
                    // If the call failed, an empty list stops the check below from throwing and
                    // lets it fail instead.
                    var details = added != null ? (System.Collections.ArrayList)added["details"] : new System.Collections.ArrayList();
                    Check("组页：建组并加位号，未知位号单独报错", created != null && (bool)created["ok"] && details.Count == 3 && Convert.ToInt32(((Dictionary<string, object>)details[2])["error"]) == unchecked((int)0xC0040007), Json(added));
                    var items = GroupItems(alice, port, "Line1");
                    // Removes the item at index 1; the restart check later expects the single
                    // remaining item to be Simulation.Counter. With fewer than two items, handle 0
                    // is sent and the check fails.
                    var removed = WebPost(alice, port, "/api/group/removeitem", "{\"handle\":" + handle + ",\"item\":" + (items.Count > 1 ? ((Dictionary<string, object>)items[1])["handle"] : 0) + "}");
                    Check("组页：移除一个位号", removed != null && (bool)removed["ok"] && GroupItems(alice, port, "Line1").Count == 1, Json(removed));
                    var spare = WebPost(alice, port, "/api/group/create", "{\"name\":\"Spare\",\"updateRate\":1000,\"active\":true,\"owner\":0}");
                    // Deletes with force set to true. Afterwards GroupItems returns null, because
                    // no group named Spare is listed any more.
                    var deleted = WebPost(alice, port, "/api/group/delete", "{\"handle\":" + (spare != null ? spare["handle"] : 0) + ",\"force\":true}");
                    Check("组页：删除组", deleted != null && (bool)deleted["ok"] && GroupItems(alice, port, "Spare") == null, Json(deleted));

                    // Writes through the web API. The tag list must then show the value as the
                    // string "314" directly after the itemId.
                    var written = WebPost(alice, port, "/api/tagwrite", "{\"itemId\":\"Simulation.Counter\",\"value\":\"314\"}");
                    var tags = WebGet(alice, port, "/api/tags");
                    Check("位号页：列表与写入", written != null && (bool)written["ok"] && Json(tags).Contains("\"itemId\":\"Simulation.Counter\",\"value\":\"314\""), Json(tags));
                    var log = WebGet(alice, port, "/api/log?n=20");
                    Check("日志页：最近日志行", log != null && ((System.Collections.ArrayList)log["lines"]).Count > 0, Json(log));
                    var command = WebPost(alice, port, "/api/command", "{\"line\":\"bogus\"}");
                    // The err field is serialized back to JSON before the search, so the text is
                    // found whatever JSON shape err has.
                    Check("命令页：错误行与日志尾部", command != null && !(bool)command["ok"] && Json(command["err"]).Contains("未知命令") && ((System.Collections.ArrayList)command["log"]).Count > 0, Json(command));
                    var config = Json(WebGet(alice, port, "/api/config"));
                    // The issuer must appear exactly as configured and the client secret as six
                    // asterisks. The configured secret text must not appear anywhere in the
                    // response.
                    Check("配置页：列出设置，密钥打码", config.Contains("\"Key\":\"SsoIssuer\",\"Value\":\"http://localhost:18190\"") && config.Contains("\"Key\":\"SsoClientSecret\",\"Value\":\"******\"") && !config.Contains("stand-in-secret"), config);

                    var bob = SsoSignIn(port, "bob");
                    var bobAuth = WebGet(bob, port, "/api/authinfo");
                    // Sent directly instead of through WebPost, because WebPost turns any failure
                    // status into null and this check needs the exact 403.
                    var refused = bob.PostAsync("http://localhost:" + port + "/api/tagwrite", new StringContent("{\"itemId\":\"Simulation.Counter\",\"value\":\"1\"}")).Result;
                    Check("后登录账号为普通用户，写操作 403", bobAuth != null && (string)bobAuth["role"] == "user" && refused.StatusCode == HttpStatusCode.Forbidden, Json(bobAuth) + " " + refused.StatusCode);
                    // A client with no cookies must be refused with 401.
                    var anonymous = new HttpClient().GetAsync("http://localhost:" + port + "/api/status").Result;
                    Check("无会话访问接口 401", anonymous.StatusCode == HttpStatusCode.Unauthorized, anonymous.StatusCode.ToString());
                }

                // Restart on the same files with two-second sessions.
                sso["WebSessionMinutes"] = "0.034";
                // 0.034 minutes is 2.04 s. A new folder is built only to produce a config with
                // these settings; its config file then replaces the first server's, so everything
                // else in that folder is kept.
                var restartSettings = ServerProcess.CreateServerDirectory(sso);
                File.Copy(Path.Combine(restartSettings, "ZalviLor.OPC.DAServer.exe.config"), Path.Combine(directory, "ZalviLor.OPC.DAServer.exe.config"), true);
                // Passing a directory skips CreateServerDirectory, so the server runs on the files
                // the first server left behind.
                using (var server = ServerProcess.Start(null, directory))
                {
                    // Signing the second user in again after the restart must still give the user
                    // role. This shows the role was kept rather than assigned afresh.
                    var bob = SsoSignIn(port, "bob");
                    var bobAuth = WebGet(bob, port, "/api/authinfo");
                    Check("重启后账号角色保持（bob 仍为普通用户）", bobAuth != null && (string)bobAuth["role"] == "user", Json(bobAuth));
                    var items = GroupItems(bob, port, "Line1");
                    Check("重启后公共组及其位号恢复", items != null && items.Count == 1 && (string)((Dictionary<string, object>)items[0])["itemId"] == "Simulation.Counter", Json(WebGet(bob, port, "/api/groups")));
                    // The session cookie is sent by hand after the browser would have dropped it,
                    // so the 401 comes from the server's own expiry.
                    Thread.Sleep(2500);
                    // A new client with no cookie container carries the session id that SsoSignIn
                    // recorded. The 2500 ms wait exceeds the 2.04 s session length.
                    var stale = new HttpClient();
                    stale.DefaultRequestHeaders.Add("Cookie", "selvirio_web_session=" + bob.DefaultRequestHeaders.GetValues("X-Test-Session").First());
                    var expired = stale.GetAsync("http://localhost:" + port + "/api/status").Result;
                    Check("会话过期后 401", expired.StatusCode == HttpStatusCode.Unauthorized, expired.StatusCode.ToString());
                }
            }
            finally
            {
                // Runs even if a check throws, so the provider process does not outlive this
                // section.
                provider.Kill();
            }

            // This start also has its HTTPS port held by another listener: only HTTPS is lost.
            var held = new System.Net.Sockets.TcpListener(IPAddress.Any, 18443);
            // Holding port 18443 before the server starts makes the server's HTTPS listener fail.
            // The server must log that only HTTP is served this time and still reach ready.
            held.Start();
            using (var server = ServerProcess.Start(new Dictionary<string, string> { { "WebHttpsPort", "18443" } }))
            {
                Check("HTTPS 端口被占用时只提供 HTTP，服务器照常就绪", server.Output.Contains("本次仅提供 HTTP") && server.Output.Contains("服务器已就绪"), server.Output);
                // Without SSO settings, the login call takes a user and password. Here it must be
                // refused, with an error naming the Windows account interface.
                var login = WebPost(new HttpClient(), port, "/api/login", "{\"user\":\"root\",\"pass\":\"secret\"}");
                Check("操作系统账号登录在本机被拒，并说明原因", login != null && !(bool)login["ok"] && ((string)login["error"]).Contains("Windows 账号校验接口"), Json(login));
            }
            // Released only after the server is disposed, so the port stays held for the server's
            // whole run.
            held.Stop();
        }

        // ------------------------------------------------------------------
        // 命令行开关：/register、/unregister、/install-service、/selftest 与 Windows 服务
        // ------------------------------------------------------------------
        private static void RunSwitchTests()
        {
            Section("命令行开关：COM 注册/注销、安装服务、自测、mono-service 承载服务");
            // Only a folder is created. Each switch below runs the server exe as a short command
            // rather than as a long-running server.
            var directory = ServerProcess.CreateServerDirectory(null);
            // The ProgID and class id come from the Core's current identity settings, so every
            // registry path below follows those settings.
            var identity = OpcDaServerCom.CurrentIdentitySettings;
            var classes = @"SOFTWARE\Classes\";
            // Runs the copy in the temp folder, with that folder as working directory.
            // LocalServer32 must therefore hold this copy's full path in quotes.
            var register = RunProgram(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe"), "/register", null, directory);
            // Reads each key's default value; a missing key reads as null.
            var progIdClsid = RegistryDefault(classes + identity.ProgId + @"\CLSID");
            var localServer = RegistryDefault(classes + @"CLSID\{" + identity.ClassId + @"}\LocalServer32");
            var opcClsid = RegistryDefault(classes + @"OPC\CLSID\{" + identity.ClassId + "}");
            Check("/register 退出码 0，写入 ProgID、CLSID\\LocalServer32 与 OPC\\CLSID", register.Key == 0
                && progIdClsid == "{" + identity.ClassId + "}"
                && localServer == "\"" + Path.Combine(directory, "ZalviLor.OPC.DAServer.exe") + "\""
                && opcClsid == identity.ProgId, progIdClsid + " " + localServer + " " + opcClsid + "\n" + register.Value);
            // The unregister script must sit next to the exe and contain the /unregister switch.
            Check("/register 在 exe 旁生成注册/注销脚本", File.ReadAllText(Path.Combine(directory, "unregister-opc-da-server.cmd")).Contains("/unregister"));
            var unregister = RunProgram(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe"), "/unregister", null, directory);
            // After /unregister, all three keys must be gone, which RegistryDefault reports as
            // null.
            Check("/unregister 退出码 0，键已删除", unregister.Key == 0
                && RegistryDefault(classes + identity.ProgId + @"\CLSID") == null
                && RegistryDefault(classes + @"CLSID\{" + identity.ClassId + @"}\LocalServer32") == null
                && RegistryDefault(classes + @"OPC\CLSID\{" + identity.ClassId + "}") == null, unregister.Value);

            // Without a service manager, installing must fail with exit code 1 and mention sc.exe.
            var install = RunProgram(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe"), "/install-service", null, directory);
            Check("/install-service 无服务管理器时退出码 1 并说明", install.Key == 1 && install.Value.Contains("sc.exe"), install.Value);
            // Without COM activation the self test must fail. Both the [FAIL] marker and the
            // failure summary text are checked.
            var selfTest = RunProgram(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe"), "/selftest", null, directory);
            Check("/selftest 无 COM 激活时报告失败并退出码 1", selfTest.Key == 1 && selfTest.Value.Contains("[FAIL]") && selfTest.Value.Contains("自测失败"), selfTest.Value);

            // mono-service writes the service's process id into this lock file. The stop step
            // reads the id from there to send the signal.
            var lockFile = Path.Combine(directory, "service.lock");
            // mono-service forks the service into the background and returns at once.
            var host = Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + directory + " -m:" + ServiceProbe.Name + " " + Path.Combine(directory, "ZalviLor.OPC.DAServer.exe") + " /service") { UseShellExecute = false });
            // The host returns once the service is in the background, so its exit code only says
            // whether the launch worked. Readiness is found by polling the service pipe.
            host.WaitForExit();
            // The service answers on its own pipe name, not the console pipe name, and INFO must
            // report that name.
            using (var client = WaitForPipe(ControlChannel.ServicePipeName, 30000))
            {
                var info = client != null ? client.Request("INFO") : null;
                Check("mono-service 启动服务，服务管道应答", host.ExitCode == 0 && info != null && info.Contains("控制管道 : " + ControlChannel.ServicePipeName), Join(info));
            }
            // If the lock file is missing, the pid stays "0".
            var pid = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : "0";
            // kill with no signal option sends SIGTERM. The check below expects that to reach the
            // service's OnStop.
            Process.Start("kill", pid).WaitForExit();
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 15 s. The /proc status file disappears once the process
            // has ended.
            while (watch.ElapsedMilliseconds < 15000 && File.Exists("/proc/" + pid + "/status"))
            {
                Thread.Sleep(200);
            }
            // Once the process is gone, the service pipe must refuse a connection attempt lasting
            // 300 ms.
            Check("服务停止（SIGTERM → OnStop）后进程退出、管道关闭", !File.Exists("/proc/" + pid + "/status") && ControlChannelClient.TryConnect(ControlChannel.ServicePipeName, 300) == null);
        }

        // ------------------------------------------------------------------
        // ZalviLor 数据源与 engine 历史：对 RTDB 替身
        // ------------------------------------------------------------------
        private static void RunRtdbSourceTests()
        {
            Section("ZalviLor 数据源与 engine 历史存储（RTDB 替身）");
            // A single RtdbEngine.exe process serves as both the tag source and the history store.
            const string engine = "http://localhost:18200";
            // Started with port 18200 as its only argument. It is killed in finally if it is still
            // running.
            var rtdb = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RtdbEngine.exe") + " 18200")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var http = new HttpClient();
            try
            {
                // The series URL answering means the engine is listening.
                WaitForHttp(engine + "/v1/series");
                // These four settings point both the tag source and the history store at the
                // engine. WebPort stays as CreateServerDirectory writes it.
                using (var server = ServerProcess.Start(new Dictionary<string, string>
                {
                    { "TagSource", "ZalviLor" },
                    { "ZalviLorEndpoint", engine },
                    { "HistoryStore", "engine" },
                    { "HistoryStoreEndpoint", engine },
                }))
                {
                    // The tag must be missing (404) before the write and present with value 123
                    // after it. This shows the first write created the point.
                    var before = http.GetAsync(engine + "/tags/Simulation.Counter").Result;
                    var set = server.Request("CMD tag set Simulation.Counter 123");
                    var created = http.GetAsync(engine + "/tags/Simulation.Counter").Result;
                    Check("首次写入在 RTDB 建点", before.StatusCode == HttpStatusCode.NotFound && set != null && set.Length == 0
                        && created.IsSuccessStatusCode && created.Content.ReadAsStringAsync().Result.Contains("\"value\":123"), Join(set) + " " + created.StatusCode);
                    // Queries from 0 up to long.MaxValue microseconds, which covers every stored
                    // point. Splitting on "timeUs" yields n+1 pieces for n occurrences, so at
                    // least two points must be present.
                    var history = http.GetAsync(engine + "/v1/series/Simulation.Counter/range?from=0&to=9223372036854775807").Result.Content.ReadAsStringAsync().Result;
                    Check("写入值的历史落到 engine", history.Split(new[] { "\"timeUs\"" }, StringSplitOptions.None).Length - 1 >= 2, history);

                    // A newer point written straight into the engine, with its own quality and
                    // time, is what the server then reads.
                    var stamp = DateTime.UtcNow.Date.AddDays(2).AddHours(5).AddSeconds(7);
                    // One tick is 100 ns, so dividing by 10 gives microseconds since the Unix
                    // epoch. For example, 1 s after the epoch is 10,000,000 ticks, or 1,000,000
                    // µs. The stamp is two days in the future, so it is newer than any point the
                    // server wrote.
                    var timeUs = (stamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;
                    // Wait blocks until the engine has answered, so the read that follows sees the
                    // point.
                    http.PostAsync(engine + "/v1/write", new StringContent("{\"sync\":true,\"points\":[{\"device\":\"Simulation\",\"measurement\":\"Counter\",\"timeUs\":" + timeUs + ",\"status\":64,\"value\":77}]}")).Wait();
                    // TagEntry reads through the server's JSON tags request, so this is the
                    // server's view of the engine point.
                    var tag = TagEntry(server, "Simulation.Counter");
                    // The expected timestamp is the stamp converted to this machine's local time
                    // and formatted to the second. The check therefore holds in any time zone.
                    Check("读取返回 RTDB 的值、质量与时间", tag != null && (string)tag["value"] == "77" && Convert.ToInt32(tag["quality"]) == 64
                        && (string)tag["timestamp"] == stamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Json(tag));

                    // Waiting for the kill to finish makes sure the next read runs with the engine
                    // unreachable.
                    rtdb.Kill();
                    rtdb.WaitForExit();
                    tag = TagEntry(server, "Simulation.Counter");
                    // The value must stay 77, while the quality must drop to 0.
                    Check("RTDB 停止时降级为最后的好值、BAD 质量", tag != null && (string)tag["value"] == "77" && Convert.ToInt32(tag["quality"]) == 0, Json(tag));
                    // A tag kept locally must keep its value and quality 192 while the engine is
                    // down.
                    var local = TagEntry(server, "Simulation.Text.Status");
                    Check("本地模拟位号不受 RTDB 影响", local != null && (string)local["value"] == "Running" && Convert.ToInt32(local["quality"]) == 192, Json(local));
                }
            }
            finally
            {
                // The engine is normally killed already by the steps above; Kill is called here
                // only if it is still running.
                if (!rtdb.HasExited)
                {
                    rtdb.Kill();
                }
            }
        }

        /// <summary>
        /// Sends "JSON tags" over the pipe and joins the reply lines into one JSON text. Returns
        /// the entry whose itemId matches, or null.
        /// </summary>
        private static Dictionary<string, object> TagEntry(ServerProcess server, string itemId)
        {
            var tags = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Join(server.Request("JSON tags")));
            return ((System.Collections.ArrayList)tags["tags"]).Cast<Dictionary<string, object>>().FirstOrDefault(tag => (string)tag["itemId"] == itemId);
        }

        /// <summary>
        /// Opens the path under the local-machine hive and returns its default value as a string. A
        /// missing key or a non-string value gives null.
        /// </summary>
        private static string RegistryDefault(string path)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null ? key.GetValue(null) as string : null;
            }
        }

        /// <summary>
        /// Signs a user in through /sso/start, the stand-in's authorize (with login_hint naming
        /// the user) and /sso/callback, following each redirect by hand; the client keeps the
        /// cookies and carries its session id in an X-Test-Session header, which the server
        /// ignores.
        /// </summary>
        private static HttpClient SsoSignIn(int port, string user)
        {
            // Keeps the session cookie set at the callback, so every later call through this
            // client is signed in.
            var cookies = new CookieContainer();
            // Automatic redirects are off so each Location can be read and followed by hand, with
            // login_hint added at the authorize step.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies });
            var location = client.GetAsync("http://localhost:" + port + "/sso/start").Result.Headers.Location;
            // With no redirect from /sso/start, the client comes back without a session, and the
            // checks that use it fail.
            if (location == null)
            {
                return client;
            }
            // login_hint is added with "&", so the provider's authorize URL is expected to carry a
            // query string already. Its redirect is then followed to the server's callback.
            location = client.GetAsync(location.AbsoluteUri + "&login_hint=" + user).Result.Headers.Location;
            if (location != null)
            {
                client.GetAsync(location).Wait();
            }
            // The cookie value is copied into a header so the expiry check can resend it from a
            // client that has no cookie container.
            var cookie = cookies.GetCookies(new Uri("http://localhost:" + port + "/"))["selvirio_web_session"];
            // An empty value is stored when no session cookie was set.
            client.DefaultRequestHeaders.Add("X-Test-Session", cookie != null ? cookie.Value : string.Empty);
            return client;
        }

        /// <summary>
        /// Returns the items of the named group. Null means the group is not listed or /api/groups
        /// failed, and callers read null as "group absent".
        /// </summary>
        private static System.Collections.ArrayList GroupItems(HttpClient client, int port, string name)
        {
            var groups = WebGet(client, port, "/api/groups");
            foreach (Dictionary<string, object> group in groups != null ? (System.Collections.ArrayList)groups["groups"] : new System.Collections.ArrayList())
            {
                if ((string)group["name"] == name)
                {
                    return (System.Collections.ArrayList)group["items"];
                }
            }
            return null;
        }

        private static Dictionary<string, object> WebGet(HttpClient client, int port, string path)
        {
            // Any status other than success comes back as null through Parse.
            return Parse(client.GetAsync("http://localhost:" + port + path).Result);
        }

        private static Dictionary<string, object> WebPost(HttpClient client, int port, string path, string body)
        {
            return Parse(client.PostAsync("http://localhost:" + port + path, new StringContent(body, Encoding.UTF8, "application/json")).Result);
        }

        /// <summary>
        /// The body is read in every case but parsed only on a success status. Failures return
        /// null, so checks test for null instead of catching exceptions.
        /// </summary>
        private static Dictionary<string, object> Parse(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            return response.IsSuccessStatusCode ? new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) : null;
        }

        /// <summary>
        /// Produces the detail text for failed checks.
        /// </summary>
        private static string Json(object value)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
        }

        /// <summary>
        /// Runs one of the programs beside this one under Mono and returns its exit code and its
        /// output; input, when given, is written to its standard input and closed.
        /// </summary>
        internal static KeyValuePair<int, string> RunProgram(string exe, string arguments, string input, string workingDirectory = null)
        {
            // A relative exe name resolves against this runner's folder. Path.Combine returns an
            // absolute second path unchanged, which is how the switch tests run the temp copy.
            using (var process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments)
            {
                WorkingDirectory = workingDirectory ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }))
            {
                // Standard error is read asynchronously while standard output is read to the end.
                // A child that fills one stream therefore cannot stall while this side waits on
                // the other.
                var error = process.StandardError.ReadToEndAsync();
                // Input is always written and closed, even when empty, so a child that reads its
                // input sees the end of it.
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The output text comes first, then the error text.
                return new KeyValuePair<int, string>(process.ExitCode, output + error.Result);
            }
        }

        // ------------------------------------------------------------------
        // exit 在有客户端时拒绝（服务器在本进程内运行，客户端为进程内 OpcDaServerCom）
        // ------------------------------------------------------------------
        private static void RunExitWithClientTests()
        {
            Section("exit：有客户端连接时拒绝，exit yes 停止");
            // Discards the server's console log lines, since the server now runs in this process
            // and would otherwise print into the test report.
            Logger.ConsoleSink = line => { };
            // Stays -1 unless the server's entry point returns.
            int exitCode = -1;
            // Calls the server's entry point by reflection with an empty argument array. It runs
            // on a background thread, so a server that never stops cannot keep this process alive.
            var main = new Thread(() => exitCode = (int)typeof(ZalviLor.OPC.DAServer.Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.IsBackground = true;
            main.Start();
            // Uses the same pipe name as the child servers; those have been stopped by their
            // Dispose calls before this point.
            using (var client = WaitForPipe(ControlChannel.PipeName, 20000))
            {
                Check("进程内服务器应答 PING", client != null);
                if (client == null)
                {
                    // Without a pipe the remaining checks cannot run, so the section ends here.
                    return;
                }
                // Creating the COM class here counts as a connected OPC client for the server
                // running in this process. GC.KeepAlive keeps it alive until after exit yes.
                var opcClient = new OpcDaServerCom();
                var refused = client.Request("CMD exit");
                Check("有客户端时 exit 回 ERR 并要求 exit yes", refused != null && refused.Length == 1 && refused[0].StartsWith("ERR", StringComparison.Ordinal) && refused[0].Contains("exit yes"), Join(refused));
                // Join returning false after 1 s means the server's main thread is still running.
                Check("拒绝后服务器仍在运行", !main.Join(1000));
                client.Request("CMD exit yes");
                // exit yes must be accepted despite the client. Main must then end within 15 s and
                // return 0.
                Check("exit yes 停止服务器，Main 返回 0", main.Join(15000) && exitCode == 0);
                GC.KeepAlive(opcClient);
            }
        }

        /// <summary>
        /// Gives the tag's value as text, or null when the tag is not listed.
        /// </summary>
        private static string TagValue(ServerProcess server, string itemId)
        {
            var tag = TagEntry(server, itemId);
            return tag != null ? (string)tag["value"] : null;
        }

        /// <summary>
        /// Waits up to 30 s until a stand-in answers on its port.
        /// </summary>
        private static void WaitForHttp(string url)
        {
            // Only transport failures, surfacing as AggregateException from Wait, lead to a retry.
            // Any HTTP status, even an error, counts as answered. After 30 s it returns quietly,
            // and the steps that follow fail instead.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 30000)
            {
                try
                {
                    new HttpClient().GetAsync(url).Wait();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Each attempt connects with a 300 ms timeout, and only a connection that answers PONG is
        /// returned. Any other connection is disposed and retried every 200 ms until the timeout,
        /// after which null is returned.
        /// </summary>
        internal static ControlChannelClient WaitForPipe(string pipeName, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                var client = ControlChannelClient.TryConnect(pipeName, 300);
                if (client != null)
                {
                    if (Join(client.Request("PING")) == "PONG")
                    {
                        return client;
                    }
                    client.Dispose();
                }
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// A null reply becomes "&lt;null&gt;", so it shows in check details and never equals a
        /// real reply such as "PONG".
        /// </summary>
        internal static string Join(string[] lines)
        {
            return lines == null ? "<null>" : string.Join("\n", lines);
        }

        private static void Section(string title)
        {
            Console.WriteLine("== " + title);
        }

        /// <summary>
        /// Nothing is thrown on failure, so later checks still run. The detail text is appended
        /// after " | " only when there is some.
        /// </summary>
        private static void Check(string name, bool condition, string detail = null)
        {
            if (condition)
            {
                _passed++;
                Console.WriteLine("  [PASS] " + name);
            }
            else
            {
                _failed++;
                Console.WriteLine("  [FAIL] " + name + (string.IsNullOrEmpty(detail) ? string.Empty : " | " + detail));
            }
        }
    }

    /// <summary>
    /// One server process under Mono, run from a copy of the server's files in its own folder
    /// with the given appSettings; Dispose stops it.
    /// </summary>
    internal sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// The runner's own folder, from which the server exe and Core dll are copied for each
        /// start.
        /// </summary>
        private static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process _process;
        /// <summary>
        /// Filled by output and error events that arrive on other threads, so every append and
        /// every read takes the lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Null until the pipe answers in Start. While it is null, Request returns null; Stop
        /// disposes the client and clears the field.
        /// </summary>
        private ControlChannelClient _client;

        /// <summary>
        /// Runs the exe by relative name with the copied folder as working directory, so the server
        /// reads the config and writes its state files there.
        /// </summary>
        private ServerProcess(string directory, string arguments)
        {
            Directory = directory;
            _process = Process.Start(new ProcessStartInfo("mono", "ZalviLor.OPC.DAServer.exe " + arguments)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            _process.OutputDataReceived += (sender, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (sender, e) => { lock (_output) { _output.AppendLine(e.Data); } };
            // Line reading starts only after the handlers are attached, so no line is missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The folder the server runs from; RunWebAdminTests reuses it for the restart.
        /// </summary>
        internal string Directory { get; private set; }
        internal bool Ready { get { return _client != null; } }
        internal string Pid { get { return _process.Id.ToString(CultureInfo.InvariantCulture); } }

        internal string Output
        {
            get { lock (_output) { return _output.ToString(); } }
        }

        /// <summary>
        /// Copies the server into a new folder (or reuses the given one, to restart on its files)
        /// and waits until its pipe answers.
        /// </summary>
        internal static ServerProcess Start(IDictionary<string, string> settings, string directory = null, string arguments = "")
        {
            // A reused folder keeps its config and saved files as they are; settings are written
            // only into a new folder.
            directory = directory ?? CreateServerDirectory(settings);
            var server = new ServerProcess(directory, arguments);
            // If the pipe never answers within 30 s, _client stays null, the loop below is
            // skipped, and Ready is false.
            server._client = Program.WaitForPipe(ControlChannel.PipeName, 30000);
            // The pipe opens before the web admin; the ready line comes after every part.
            var watch = Stopwatch.StartNew();
            // Polls the last five log lines every 200 ms for up to 30 s until the ready line
            // appears. If it never appears, the server is returned anyway and the checks report
            // the failure.
            while (server._client != null && watch.ElapsedMilliseconds < 30000 && !Program.Join(server.Request("LOG 5")).Contains("服务器已就绪"))
            {
                Thread.Sleep(200);
            }
            return server;
        }

        internal static string CreateServerDirectory(IDictionary<string, string> settings)
        {
            // A dash-free GUID in the folder name makes each folder unique, so separate starts
            // never share state files.
            var directory = Path.Combine(Path.GetTempPath(), "daserver-test-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            foreach (var name in new[] { "ZalviLor.OPC.DAServer.exe", "ZalviLor.OPC.DA.Core.dll" })
            {
                File.Copy(Path.Combine(BinDirectory, name), Path.Combine(directory, name));
            }
            // WebPort 18181 is written by default; matching keys in settings overwrite it, and new
            // keys are added.
            var all = new Dictionary<string, string> { { "WebPort", "18181" } };
            foreach (var pair in settings ?? new Dictionary<string, string>())
            {
                all[pair.Key] = pair.Value;
            }
            // Writes a config holding only appSettings add elements, each with a key and a value
            // attribute.
            new XDocument(new XElement("configuration", new XElement("appSettings",
                all.Select(pair => new XElement("add", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value))))))
                .Save(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe.config"));
            return directory;
        }

        internal string[] Request(string request)
        {
            return _client != null ? _client.Request(request) : null;
        }

        /// <summary>
        /// Returns false if the process is still running when the timeout ends.
        /// </summary>
        internal bool WaitForExit(int timeoutMs)
        {
            return _process.WaitForExit(timeoutMs);
        }

        /// <summary>
        /// Stops the server with exit yes (so it saves its state) and kills it if it does not end.
        /// </summary>
        internal void Stop()
        {
            // Only a running server is asked to exit. A server already stopped by an exit check
            // goes straight to closing the pipe.
            if (!_process.HasExited)
            {
                // The reply is ignored. If the server does not end within 15 s, it is killed, and
                // the kill is waited on.
                Request("CMD exit yes");
                if (!_process.WaitForExit(15000))
                {
                    _process.Kill();
                    _process.WaitForExit();
                }
            }
            if (_client != null)
            {
                // Clearing the field makes a second Stop call harmless.
                _client.Dispose();
                _client = null;
            }
        }

        public void Dispose()
        {
            // Dispose simply calls Stop, so every using block ends with exit yes before any kill.
            Stop();
        }
    }
}
