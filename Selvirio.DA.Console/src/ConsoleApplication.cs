/*
 * Parses the command line, connects to the server's control pipe, and then either hands the
 * connection to the attached panel or sends one command and prints the reply. When no pipe
 * answers, the service state decides what happens next: guidance and exit 2 if the service is
 * unregistered or disabled, a start attempt if it is stopped, then one more connection try. Exit
 * codes are 0 for success or help, 1 when the reply starts with ERR, 2 when no server can be
 * reached, and 3 when a connected server gives no reply.
 */
using System;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// 命令行控制台：附接本机运行中的服务器实例（应用模式或服务模式）。
    /// 无参数打开附接面板；-c 一次性执行命令；-p 指定控制管道。
    /// </summary>
    internal static class ConsoleApplication
    {
        private static int Main(string[] args)
        {
            string pipeName = null;
            string command = null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (MatchesAny(arg, "-h", "--help", "/?"))
                {
                    PrintUsage();
                    return 0;
                }
                // A trailing -p with no value is skipped rather than rejected, so the default pipe
                // search is used.
                if (MatchesAny(arg, "-p", "--pipe") && i + 1 < args.Length)
                {
                    pipeName = args[++i];
                    continue;
                }
                // Everything after -c becomes the command, so options written later, such as -p,
                // are sent to the server instead of being parsed.
                if (MatchesAny(arg, "-c", "--command"))
                {
                    // -c 之后的全部参数拼成一条命令行
                    command = i + 1 < args.Length
                        ? string.Join(" ", args, i + 1, args.Length - i - 1)
                        : string.Empty;
                    break;
                }
            }

            ControlChannelClient client = Connect(pipeName);
            if (client == null)
            {
                // 连不上管道：按服务状态给出提示，服务已停止则尝试拉起
                ServiceProbe.State state = ServiceProbe.Query();
                if (state == ServiceProbe.State.NotInstalled)
                {
                    Console.Error.WriteLine("未找到运行中的 Selvirio OPC DA 服务器，且服务未注册。");
                    Console.Error.WriteLine("提示：以管理员运行 ZalviLor.OPC.DAServer.exe /install-service 注册并启动服务。");
                    return 2;
                }
                if (state == ServiceProbe.State.Disabled)
                {
                    Console.Error.WriteLine("服务处于禁用状态。请在 services.msc 启用，或以管理员执行：sc config ZalviLor.DAServer start= demand");
                    return 2;
                }
                if (state == ServiceProbe.State.Stopped)
                {
                    Console.WriteLine("服务未启动，正在启动 ZalviLor.DAServer …");
                    if (!ServiceProbe.StartAndWait(15000))
                    {
                        Console.Error.WriteLine("服务启动失败（或超时）。可手动执行：sc start ZalviLor.DAServer");
                        return 2;
                    }
                }

                // Reached after a successful start, or when the state was none of the three
                // checked above, for example a service that is running but has not yet opened its
                // pipe.
                client = Connect(pipeName);
                if (client == null)
                {
                    Console.Error.WriteLine("服务已在运行但未找到控制管道（可能仍在启动中），请稍后重试。");
                    return 2;
                }
            }

            using (client)
            {
                if (string.IsNullOrEmpty(command))
                    return AttachedConsole.Run(client, false);

                // 旧协议动词原样发送，其余一律包装为 CMD
                string verb = command.Split(new[] { ' ' })[0];
                bool isLegacyVerb = MatchesAny(verb, "INFO", "STATS", "LOG", "PING");
                string[] response = client.Request(isLegacyVerb ? command : "CMD " + command);
                if (response == null)
                {
                    Console.Error.WriteLine("控制通道无响应（服务器可能刚好停止）。命令: " + command);
                    return 3;
                }

                foreach (string line in response)
                    Console.WriteLine(line);

                // Failure is detected only from an ordinal, case-sensitive ERR prefix on the first
                // line, and the reply has already been printed by then.
                if (response.Length > 0 && response[0].StartsWith("ERR", StringComparison.Ordinal))
                    return 1;

                // The tail request runs only for an empty reply. A null or empty tail prints
                // nothing, and the exit code stays 0 either way.
                if (response.Length == 0)
                {
                    // 命令输出走服务器日志：补打最近日志尾部
                    string[] tail = client.Request("LOG 10");
                    if (tail != null && tail.Length > 0)
                    {
                        Console.WriteLine("── 最近日志 ──");
                        foreach (string tailLine in tail)
                            Console.WriteLine(tailLine);
                    }
                }
                return 0;
            }
        }

        /// <summary>指定管道名则只连它；否则先本会话管道，再服务别名管道。</summary>
        private static ControlChannelClient Connect(string pipeName)
        {
            // An explicit pipe name gets a single longer attempt and no fallback.
            if (!string.IsNullOrEmpty(pipeName))
                return ControlChannelClient.TryConnect(pipeName, 1500);
            return ControlChannelClient.TryConnect(800)
                ?? ControlChannelClient.TryConnect(ControlChannel.ServicePipeName, 800);
        }

        /// <summary>
        /// The comparison is ordinal and case-insensitive, so -H and --HELP also match; an empty
        /// candidate list returns false.
        /// </summary>
        private static bool MatchesAny(string value, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Selvirio.DA.Console — Selvirio OPC DA 服务器命令行控制台（附接运行中实例）");
            Console.WriteLine();
            Console.WriteLine("用法：Selvirio.DA.Console [选项]");
            Console.WriteLine("  （无参数）        打开附接面板：信息/统计＋日志＋命令输入，exit 仅退出本控制台");
            Console.WriteLine("  -c <命令>         一次性执行服务器命令（脚本/探活；连不上=退出码 2）");
            Console.WriteLine("                    输出走服务器日志，命令成功时自动附打最近日志尾部");
            Console.WriteLine("                    例：-c clients、-c \"tag set Sinusoid 1.5\"、-c exit（停止服务器）");
            Console.WriteLine("  -p <管道名>       指定控制管道（缺省先本会话管道，再服务别名 " + ControlChannel.ServicePipeName + "）");
            Console.WriteLine();
            Console.WriteLine("服务器形态：应用=ZalviLor.OPC.DAServer.exe 直接运行；服务=sc 承载（/install-service 安装）。");
        }
    }
}
