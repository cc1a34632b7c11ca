/*
 * Runs a client console for a server instance that is already running, talking to it only through
 * ControlChannelClient.Request. Without an interactive console it either forwards redirected input
 * lines as CMD requests and prints the replies, or prints a notice and returns. Interactively, a
 * background thread polls STATS every cycle, INFO at most every 5 seconds and the last 60 log
 * lines, then renders. The main thread reads keys, edits a local input line and sends CMD on
 * Enter, appending the reply to the shown log. Both threads share the captured input, caret, log
 * list and running flag and render only under one lock, while static fields carry the incremental
 * render state between frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalviLor.OPC.DAServer
{
	internal static class AttachedConsole
	{
		// 与 ConsoleDashboard 共用 ProbeRightColumn 探测；
		// 探测结果静态缓存，启动时未完成则在下一次宽度变化时重试
		private static int _probeNarrow; // 探测出的"最右侧列"被宿主边框遮挡的列数
		private static int _lastWindowWidth = -1;
		private static string[] _lastFrame;
		private static int _lastFrameWidth = -1;
		private static uint _renderTick;
		private static bool _probeDone;
		private static int _lastResizeActionMs;
		/// <summary>
		/// Set at the start of each Run and read by Render to pick the footer text.
		/// </summary>
		private static bool _exitStopsServerForFooter = true;
		private const int RenderIntervalMs = 500;
		private const int InfoRefreshMs = 5000;
		/// <summary>
		/// Each poll replaces the whole shown list with the server's latest lines, so rows appended
		/// locally from command replies stay only until the next poll.
		/// </summary>
		private const int LogLinesToShow = 60;

		internal static int Run(ControlChannelClient client)
		{
			// This overload always lets exit reach the server as a normal command.
			return Run(client, exitStopsServer: true);
		}

		// exitStopsServer：true=交互开发调试（exit 停止本实例服务器）；false=纯前台服务托管（exit/quit 仅退出本控制台）
		internal static int Run(ControlChannelClient client, bool exitStopsServer)
		{
			_exitStopsServerForFooter = exitStopsServer;
			if (!IsInteractiveConsole())
			{
				bool inputRedirected = false;
				try { inputRedirected = Console.IsInputRedirected; } catch { }
				if (inputRedirected)
				{
					// 非交互且输入被重定向（从 bat/文件/管道喂入命令）：不渲染帧界面（输出本来就不可见），
					// 改为按行把每条命令发给服务器实例并把结果回显到输出，命令/结果全部进入 Output 日志。
					string line;
					// ReadLine returns null at end of input, which ends the loop with 0. When
					// exitStopsServer is true, exit and quit are not intercepted and go to the
					// server like any other command.
					while ((line = Console.ReadLine()) != null)
					{
						line = line.Trim();
						if (line.Length == 0)
							continue;
						// exitStopsServer=false 时 exit/quit 仅退出本控制台，不停服
						if (!exitStopsServer && IsExitWord(line))
							return 0;
						string[] reply = client.Request("CMD " + line);
						// A null reply is taken as a lost connection and ends the loop with 0.
						if (reply == null)
							return 0; // 服务器已退出
						foreach (string row in reply)
							Console.WriteLine(row);
					}
					return 0;
				}
				Console.WriteLine("检测到已有服务器实例在运行，已连接到该实例（当前无交互控制台，仅提示）。");
				Console.WriteLine("如需命令界面，请在登录会话的终端里再次运行本程序。");
				return 0;
			}

			// These locals are captured by the UI thread's lambda and shared with this thread;
			// sync guards rendering and changes to logLines.
			object sync = new object();
			var logLines = new List<string>();
			string[] info = new string[0];
			string[] stats = new string[0];
			string input = string.Empty;
			int caret = 0;
			// 附着端本地历史
			var attachHistory = new List<string>();
			int attachHistoryIndex = -1;

			bool running = true;
			// DateTime.MinValue makes the first cycle fetch INFO at once; a null INFO reply leaves
			// the timestamp unchanged, so it is retried on the next cycle.
			DateTime lastInfoRefresh = DateTime.MinValue;

			try
			{
				Console.CursorVisible = false;
				ConsoleDashboard.NormalizeConsoleBuffer();
				Console.Clear();
				Console.Title = "Selvirio OPC DA 2.05/3.0 Server（已连接）";
			}
			catch { }

			var uiThread = new Thread(() =>
			{
				while (running)
				{
					try
					{
						// A null STATS reply or any exception clears running, which also ends the
						// key loop on its next check, at most about 20 ms later while idle.
						string[] statsReply = client.Request("STATS");
						if (statsReply != null)
							stats = statsReply;
						else
						{
							running = false;
							break;
						}

						if ((DateTime.UtcNow - lastInfoRefresh).TotalMilliseconds >= InfoRefreshMs)
						{
							string[] infoReply = client.Request("INFO");
							if (infoReply != null)
							{
								info = infoReply;
								lastInfoRefresh = DateTime.UtcNow;
							}
						}

						// A null LOG reply keeps the lines already shown.
						string[] logReply = client.Request("LOG " + LogLinesToShow);
						if (logReply != null)
						{
							lock (sync)
							{
								logLines.Clear();
								logLines.AddRange(logReply);
							}
						}

						// UI 渲染放在 sync 锁内：避免与主线程 Render 交叉写光标导致卡死
						// Once the key loop has ended, the closing screen is not painted over.
						lock (sync)
						{
							if (running)
								Render(info, stats, logLines, input, caret);
						}
					}
					catch (Exception)
					{
						running = false;
					}

					Thread.Sleep(RenderIntervalMs);
				}
			});
			uiThread.IsBackground = true;
			uiThread.Name = "SelvirioOpcDaAttachedUI";
			uiThread.Start();

			while (running)
			{
				bool available;
				try
				{
					available = Console.KeyAvailable;
				}
				catch (InvalidOperationException)
				{
					// 输入重定向
					break;
				}
				if (!available)
				{
					Thread.Sleep(20);
					continue;
				}

				ConsoleKeyInfo key = Console.ReadKey(intercept: true);

				if (key.Key == ConsoleKey.Enter)
				{
					// Input is trimmed before use; blank input sends nothing but still clears the
					// line and the history selection.
					string command = input.Trim();
					input = string.Empty;
					caret = 0;
					attachHistoryIndex = -1;

					if (command.Length > 0)
					{
						// The command is added to local history before the exit check, so an exit
						// typed here can be recalled.
						attachHistory.Add(command);

						// exitStopsServer=false（服务模式）时 exit/quit 仅退出本控制台，不发往服务器
						if (!exitStopsServer && IsExitWord(command))
						{
							running = false;
							break;
						}

						string[] reply = client.Request("CMD " + command);
						if (reply == null)
						{
							running = false;
							break;
						}

						lock (sync)
						{
							foreach (string row in reply)
							{
								// Empty rows in a reply are skipped.
								if (!string.IsNullOrEmpty(row))
									logLines.Add(row);
							}
						}
					}
				}
				else
				{
					switch (key.Key)
					{
						case ConsoleKey.Backspace:
							if (caret > 0)
							{
								input = input.Remove(caret - 1, 1);
								caret--;
							}
							break;
						case ConsoleKey.Delete:
							if (caret < input.Length)
								input = input.Remove(caret, 1);
							break;
						case ConsoleKey.LeftArrow:
							if (caret > 0)
								caret--;
							break;
						case ConsoleKey.RightArrow:
							if (caret < input.Length)
								caret++;
							break;
						case ConsoleKey.Home:
							caret = 0;
							break;
						case ConsoleKey.End:
							caret = input.Length;
							break;
						case ConsoleKey.Escape:
							input = string.Empty;
							caret = 0;
							break;
						case ConsoleKey.UpArrow:
							if (attachHistory.Count > 0)
							{
								// With nothing selected, Up picks the newest entry; afterwards it
								// moves toward index 0 and stops there.
								attachHistoryIndex = attachHistoryIndex < 0 ? attachHistory.Count - 1 : Math.Max(0, attachHistoryIndex - 1);
								input = attachHistory[attachHistoryIndex];
								caret = input.Length;
							}
							break;
						case ConsoleKey.DownArrow:
							if (attachHistory.Count > 0)
							{
								// With nothing selected (-1), Down picks index 0, the oldest
								// entry. Example with three entries: Down gives 0, Down gives 1,
								// Up gives 0.
								attachHistoryIndex = Math.Min(attachHistory.Count - 1, attachHistoryIndex + 1);
								input = attachHistory[attachHistoryIndex];
								caret = input.Length;
							}
							break;
						default:
							if (!char.IsControl(key.KeyChar))
							{
								input = input.Insert(caret, key.KeyChar.ToString());
								caret++;
							}
							break;
					}

					lock (sync)
					{
						// Rendering under sync keeps this frame from interleaving cursor moves
						// with a frame from the UI thread.
						Render(info, stats, logLines, input, caret);
					}
				}
			}

			// Reached when either loop clears running, when key state can't be read, or after a
			// local exit word. Clearing running under sync waits for a frame in progress and keeps
			// the UI thread from painting another.
			lock (sync)
			{
				running = false;
				Console.ResetColor();
				Console.CursorVisible = true;
				Console.Clear();
				Console.WriteLine("与服务器实例的连接已断开（服务器可能已停止）。");
			}

			return 0;
		}

		/// <summary>
		/// Requires a user-interactive session, no redirection on either stream and a window of at
		/// least 40 by 12; a failing size query counts as non-interactive.
		/// </summary>
		private static bool IsInteractiveConsole()
		{
			if (!Environment.UserInteractive || Console.IsOutputRedirected || Console.IsInputRedirected)
				return false;
			try
			{
				return Console.WindowWidth >= 40 && Console.WindowHeight >= 12;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Paints the same frame as ConsoleDashboard.Render but keeps its diff state in static
		/// fields and has no horizontal-scroll warning. It takes no lock itself; both callers hold
		/// sync around it.
		/// </summary>
		private static void Render(string[] info, string[] stats, List<string> logLines, string input, int caret)
		{
			try
			{
				// 宽度变化后 2 秒内只做一次 Normalize，避免拖拽边缘反复 resize
				int currentWindowWidth = Console.WindowWidth;
				if (currentWindowWidth != _lastWindowWidth)
				{
					_lastWindowWidth = currentWindowWidth;
					int nowMs = Environment.TickCount;
					if (_lastResizeActionMs == 0 || unchecked(nowMs - _lastResizeActionMs) >= 2000)
					{
						_lastResizeActionMs = nowMs;
						ConsoleDashboard.NormalizeConsoleBuffer();
						currentWindowWidth = Console.WindowWidth;
						if (!_probeDone)
						{
							_probeDone = true;
							_probeNarrow = ConsoleDashboard.ProbeRightColumn();
						}
					}
				}
				int containerWidth = Math.Max(44, currentWindowWidth - _probeNarrow);
				int windowHeight = Math.Max(14, Console.WindowHeight);
				int maxBody = Math.Max(8, containerWidth - 6);
				int tailStart = caret > maxBody ? caret - maxBody : 0;
				int tailLength = Math.Min(maxBody, input.Length - tailStart);
				string visibleInput = tailLength > 0 ? input.Substring(tailStart, tailLength) : string.Empty;
				int visibleCaret = caret - tailStart;
				string footer = "已连接运行中实例 · "
					+ (_exitStopsServerForFooter ? "exit 停止服务器（有客户端时需 exit yes 确认）" : "exit/quit 仅退出本控制台（服务器继续运行）")
					+ " · Ctrl+C 仅断开";
				string[] frame = ConsoleFrame.Build(containerWidth, windowHeight, info, stats, logLines, visibleInput, footer);

				try
				{
					Console.SetWindowPosition(0, 0);
				}
				catch (ArgumentOutOfRangeException)
				{
					// 窗口尺寸临界变化时忽略本次定位。
				}
				catch (IOException)
				{
					// 控制台不可用时跳过本次定位。
				}

				Console.CursorVisible = false;
				string clearLine = new string(' ', Math.Max(44, currentWindowWidth));
				int rightGap = Math.Max(0, currentWindowWidth - containerWidth);
				string gapFill = new string(' ', rightGap);
				// The tick advances only when no earlier condition forced a full repaint, so every
				// 20th incremental frame becomes a full one.
				bool fullRefresh = _lastFrame == null || _lastFrame.Length != frame.Length
					|| _lastFrameWidth != containerWidth || (_renderTick++ % 20u) == 0;
				var dirty = new bool[frame.Length];
				for (int i = 0; i < frame.Length; i++)
				{
					dirty[i] = fullRefresh || _lastFrame[i] != frame[i];
					if (!dirty[i])
						continue;

					Console.SetCursorPosition(0, i);
					Console.ForegroundColor = ConsoleColor.Gray;
					Console.Write(clearLine);
					Console.SetCursorPosition(0, i);
					Console.ForegroundColor = GetRowColor(frame[i]);
					Console.Write(frame[i]);
					// 窗口被横向滚动时滚回最左
					if (Console.WindowLeft != 0)
					{
						try
						{
							Console.SetWindowPosition(0, Console.WindowTop);
						}
						catch (ArgumentOutOfRangeException)
						{
							// ignore
						}
						catch (IOException)
						{
							// ignore
						}
					}
					if (rightGap > 0)
					{
						Console.SetCursorPosition(containerWidth, i);
						Console.ForegroundColor = ConsoleColor.Gray;
						Console.Write(gapFill);
					}
				}

				// 在脏行的最右列补写面板右边框
				for (int i = 0; i < frame.Length; i++)
				{
					if (!dirty[i])
						continue;
					// Border characters are chosen as in ConsoleDashboard: ┐ and ┘ at the top and
					// bottom, ┤ on rows starting with ├, and │ elsewhere.
					char border = i == 0 ? '┐'
						: i == frame.Length - 1 ? '┘'
						: frame[i].Length > 0 && frame[i][0] == '├' ? '┤'
						: '│';
					Console.SetCursorPosition(containerWidth - 1, i);
					Console.ForegroundColor = ConsoleColor.DarkGray;
					Console.Write(border);
				}

				_lastFrame = frame;
				_lastFrameWidth = containerWidth;

				int prefixVisual = ConsoleFrame.InputTextColumn + ConsoleFrame.DisplayWidth(visibleCaret > 0 ? visibleInput.Substring(0, Math.Min(visibleCaret, visibleInput.Length)) : string.Empty);
				// InputTextColumn (3) matches the "│> " input prefix; the clamp keeps the cursor
				// between that column and containerWidth - 3.
				prefixVisual = Math.Min(containerWidth - 3, Math.Max(ConsoleFrame.InputTextColumn, prefixVisual));
				Console.SetCursorPosition(prefixVisual, ConsoleFrame.InputRowIndex(frame.Length));
				Console.ForegroundColor = ConsoleColor.White;
				Console.CursorVisible = true;
			}
			catch (IOException)
			{
				// 控制台不可用时静默
			}
			catch (ArgumentOutOfRangeException)
			{
				// 窗口尺寸临界变化时静默跳过本帧
			}
			catch (InvalidOperationException)
			{
				// 控制台句柄无效时静默
			}
		}

		/// <summary>
		/// Only the first space-separated word is compared, ignoring case: "EXIT yes" matches and
		/// "exitnow" does not. A leading space makes the first word empty, which Run avoids by
		/// trimming commands first.
		/// </summary>
		private static bool IsExitWord(string command)
		{
			string first = (command ?? string.Empty).Split(' ')[0];
			return string.Equals(first, "exit", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(first, "quit", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Uses the same order of checks as ConsoleDashboard.GetRowColor, so both consoles color
		/// the same row alike.
		/// </summary>
		private static ConsoleColor GetRowColor(string row)
		{
			if (string.IsNullOrEmpty(row))
				return ConsoleColor.Gray;
			if (row.StartsWith("│> ", StringComparison.Ordinal))
				return ConsoleColor.White;
			if (row[0] == '┌' || row[0] == '├' || row[0] == '└')
				return ConsoleColor.DarkGray;
			if (row.IndexOf("[ERROR]", StringComparison.Ordinal) >= 0)
				return ConsoleColor.Red;
			if (row.IndexOf("[WARNING]", StringComparison.Ordinal) >= 0)
				return ConsoleColor.Yellow;
			if (row.IndexOf("[SYSTEM]", StringComparison.Ordinal) >= 0)
				return ConsoleColor.Cyan;
			if (row.IndexOf("[INFO]", StringComparison.Ordinal) >= 0)
				return ConsoleColor.Green;
			return ConsoleColor.Gray;
		}
	}
}
