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
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer.Tests
{
    internal static class Program
    {
        private static int _passed;
        private static int _failed;

        private static int Main()
        {
            Console.WriteLine("ZalviLor.OPC.DAServer 测试");
            Console.WriteLine();

            RunServerTests();
            RunConsoleClientTests();
            RunExitWithClientTests();

            Console.WriteLine();
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "TESTS {0}: passed={1}, failed={2}",
                _failed == 0 ? "PASS" : "FAIL",
                _passed,
                _failed));
            return _failed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------
        // 服务器进程：控制管道的请求与命令
        // ------------------------------------------------------------------
        private static void RunServerTests()
        {
            Section("服务器进程：控制管道 INFO/STATS/SUMMARY/LOG/PING 与命令");
            using (var server = ServerProcess.Start(null))
            {
                Check("服务器启动并应答 PING", server.Ready, server.Output);
                var info = server.Request("INFO");
                Check("INFO 为“名称 : 值”行，含数据源", info != null && info.All(line => line.Contains(" : ")) && info.Any(line => line == "数据源 : HostState"), Join(info));
                var stats = server.Request("STATS");
                Check("STATS 报告客户端数 0", stats != null && stats.Contains("客户端 : 0"), Join(stats));
                var summary = server.Request("SUMMARY");
                Check("SUMMARY 为 key=value，含 pid 与 uptimeSec", summary != null && summary.Contains("pid=" + server.Pid) && summary.Any(line => line.StartsWith("uptimeSec=", StringComparison.Ordinal)), Join(summary));
                var log = server.Request("LOG 50");
                Check("LOG 返回启动日志", log != null && log.Any(line => line.Contains("服务器已就绪")), Join(log));
                Check("PING 回 PONG", Join(server.Request("PING")) == "PONG");

                var list = server.Request("CMD tag list");
                var tail = server.Request("LOG 10");
                Check("tag list 成功且把七个位号列进日志", list != null && list.Length == 0 && tail.Count(line => line.TrimStart().StartsWith("Simulation.", StringComparison.Ordinal)) == 7, Join(tail));

                var set = server.Request("CMD tag set Simulation.Counter 42");
                Check("tag set 可写位号成功", set != null && set.Length == 0, Join(set));
                Check("写入值可读回", TagValue(server, "Simulation.Counter") == "42", TagValue(server, "Simulation.Counter"));
                var readOnly = server.Request("CMD tag set Simulation.Random.Int32 5");
                Check("tag set 只读位号回 ERR（0xC0040006）", readOnly != null && readOnly.Length == 1 && readOnly[0].StartsWith("ERR", StringComparison.Ordinal) && readOnly[0].Contains("0xC0040006"), Join(readOnly));
                var unknown = server.Request("CMD frobnicate");
                Check("未知命令回 ERR", unknown != null && unknown.Length == 1 && unknown[0].StartsWith("ERR 未知命令", StringComparison.Ordinal), Join(unknown));
                var unknownRequest = server.Request("HELLO");
                Check("未知请求回 ERR", Join(unknownRequest).StartsWith("ERR", StringComparison.Ordinal), Join(unknownRequest));

                Check("无客户端时 exit 直接停止服务器", Join(server.Request("CMD exit")) == string.Empty && server.WaitForExit(15000), server.Output);
                Check("停止时模拟量状态落盘", File.Exists(Path.Combine(server.Directory, "opc-da-server-state.xml")) && File.ReadAllText(Path.Combine(server.Directory, "opc-da-server-state.xml")).Contains(">42<"));
            }
        }

        // ------------------------------------------------------------------
        // 命令行控制台 Selvirio.DA.Console：-c、附接面板的行模式、无服务器
        // ------------------------------------------------------------------
        private static void RunConsoleClientTests()
        {
            Section("命令行控制台：-c 的退出码、管道输入的附接模式、无服务器");
            using (var server = ServerProcess.Start(null))
            {
                var ok = RunProgram("Selvirio.DA.Console.exe", "-c tag set Simulation.Counter 9", null);
                Check("-c 成功命令退出码 0，并附打日志尾部", ok.Key == 0 && ok.Value.Contains("已写入 Simulation.Counter = 9"), ok.Value);
                var err = RunProgram("Selvirio.DA.Console.exe", "-c tag set No.Such.Tag 1", null);
                Check("-c 命令回 ERR 时退出码 1", err.Key == 1 && err.Value.StartsWith("ERR", StringComparison.Ordinal), err.Value);
                var piped = RunProgram("Selvirio.DA.Console.exe", string.Empty, "tag set Simulation.Counter 11\nbogus\n");
                Check("管道输入逐行发送命令并打印应答", piped.Key == 0 && piped.Value.Contains("ERR 未知命令: bogus") && TagValue(server, "Simulation.Counter") == "11", piped.Value);
            }
            var none = RunProgram("Selvirio.DA.Console.exe", "-c PING", null);
            Check("无服务器时退出码 2，并说明服务未注册", none.Key == 2 && none.Value.Contains("服务未注册"), none.Value);
        }

        /// <summary>
        /// Runs one of the programs beside this one under Mono and returns its exit code and its
        /// output; input, when given, is written to its standard input and closed.
        /// </summary>
        internal static KeyValuePair<int, string> RunProgram(string exe, string arguments, string input, string workingDirectory = null)
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments)
            {
                WorkingDirectory = workingDirectory ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new KeyValuePair<int, string>(process.ExitCode, output + error.Result);
            }
        }

        // ------------------------------------------------------------------
        // exit 在有客户端时拒绝（服务器在本进程内运行，客户端为进程内 OpcDaServerCom）
        // ------------------------------------------------------------------
        private static void RunExitWithClientTests()
        {
            Section("exit：有客户端连接时拒绝，exit yes 停止");
            Logger.ConsoleSink = line => { };
            int exitCode = -1;
            var main = new Thread(() => exitCode = (int)typeof(ZalviLor.OPC.DAServer.Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.IsBackground = true;
            main.Start();
            using (var client = WaitForPipe(ControlChannel.PipeName, 20000))
            {
                Check("进程内服务器应答 PING", client != null);
                if (client == null)
                {
                    return;
                }
                var opcClient = new OpcDaServerCom();
                var refused = client.Request("CMD exit");
                Check("有客户端时 exit 回 ERR 并要求 exit yes", refused != null && refused.Length == 1 && refused[0].StartsWith("ERR", StringComparison.Ordinal) && refused[0].Contains("exit yes"), Join(refused));
                Check("拒绝后服务器仍在运行", !main.Join(1000));
                client.Request("CMD exit yes");
                Check("exit yes 停止服务器，Main 返回 0", main.Join(15000) && exitCode == 0);
                GC.KeepAlive(opcClient);
            }
        }

        private static string TagValue(ServerProcess server, string itemId)
        {
            var json = Join(server.Request("JSON tags"));
            var tags = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            foreach (Dictionary<string, object> tag in (System.Collections.ArrayList)tags["tags"])
            {
                if ((string)tag["itemId"] == itemId)
                {
                    return (string)tag["value"];
                }
            }
            return null;
        }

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

        internal static string Join(string[] lines)
        {
            return lines == null ? "<null>" : string.Join("\n", lines);
        }

        private static void Section(string title)
        {
            Console.WriteLine("== " + title);
        }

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
        private static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private ControlChannelClient _client;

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
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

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
            directory = directory ?? CreateServerDirectory(settings);
            var server = new ServerProcess(directory, arguments);
            server._client = Program.WaitForPipe(ControlChannel.PipeName, 30000);
            return server;
        }

        internal static string CreateServerDirectory(IDictionary<string, string> settings)
        {
            var directory = Path.Combine(Path.GetTempPath(), "daserver-test-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            foreach (var name in new[] { "ZalviLor.OPC.DAServer.exe", "ZalviLor.OPC.DA.Core.dll" })
            {
                File.Copy(Path.Combine(BinDirectory, name), Path.Combine(directory, name));
            }
            var all = new Dictionary<string, string> { { "WebPort", "18181" } };
            foreach (var pair in settings ?? new Dictionary<string, string>())
            {
                all[pair.Key] = pair.Value;
            }
            new XDocument(new XElement("configuration", new XElement("appSettings",
                all.Select(pair => new XElement("add", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value))))))
                .Save(Path.Combine(directory, "ZalviLor.OPC.DAServer.exe.config"));
            return directory;
        }

        internal string[] Request(string request)
        {
            return _client != null ? _client.Request(request) : null;
        }

        internal bool WaitForExit(int timeoutMs)
        {
            return _process.WaitForExit(timeoutMs);
        }

        /// <summary>
        /// Stops the server with exit yes (so it saves its state) and kills it if it does not end.
        /// </summary>
        internal void Stop()
        {
            if (!_process.HasExited)
            {
                Request("CMD exit yes");
                if (!_process.WaitForExit(15000))
                {
                    _process.Kill();
                    _process.WaitForExit();
                }
            }
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
