/*
 * Keeps a bounded queue of log lines and an editable input line, and paints them with server info
 * and statistics as a boxed frame in the console. Start replays the logger's buffered lines,
 * points the logger sink at AppendLog, probes the right column, and starts a timer that calls
 * Render every 500 ms. ReadCommand polls keys on the caller's thread and also renders after every
 * key. AppendLog and Render share _sync, so each frame is built from one consistent copy of the
 * log queue. Render repaints only rows that changed since the last frame, with a periodic full
 * repaint, and then places the cursor on the input row; Dispose stops the timer, detaches the sink
 * and restores the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalviLor.OPC.DAServer
{
	// 服务器自身控制台仪表盘：下方保留最近 4000 行日志，日志/状态渲染保持自动，
	// 输入行支持 ↑↓ 历史、←→ 左右移动光标、Backspace、Delete 删除、Home/End、Esc 清空。
	internal sealed class ConsoleDashboard : IDisposable
	{
		/// <summary>
		/// After each append the queue is trimmed to this count, dropping the oldest lines first.
		/// </summary>
		private const int MaxLogLines = 4000;
		private const int RenderIntervalMs = 500; // 自动渲染（发送/报错/刷新）保持固定节奏
		/// <summary>
		/// The tick counter advances only on frames that would otherwise be incremental, so with
		/// timer renders alone a forced full repaint comes about every 10 seconds.
		/// </summary>
		private const int FullRedrawEveryFrames = 20; // 每 N 帧全量重绘，自愈偶发错位/撕裂

		/// <summary>
		/// Both the timer thread and the thread in ReadCommand enter Render, so this lock covers
		/// the log queue and the whole paint pass.
		/// </summary>
		private readonly object _sync = new object();
		private readonly Queue<string> _logLines = new Queue<string>();
		private readonly List<string> _history = new List<string>();
		private readonly Func<string[]> _infoProvider;
		private readonly Func<string[]> _statsProvider;
		private readonly WaitHandle _shutdownEvent;

		private Timer _renderTimer;

		private string _input = string.Empty;
		private int _caret; // 输入行内的光标下标（0..length）
		/// <summary>
		/// A value of -1 means no history entry is selected; Enter resets it, so the next Up starts
		/// again at the newest entry.
		/// </summary>
		private int _historyIndex = -1;

		private int _lastWindowWidth = -1;
		/// <summary>
		/// Rows painted by the previous render, compared row by row to find the rows that must be
		/// rewritten.
		/// </summary>
		private string[] _lastFrame;
		private int _lastFrameWidth = -1;
		private uint _renderTick;
		private int _probeNarrow; // 探测出的"最右侧列"被宿主边框遮挡的列数
		private bool _probeDone;
		/// <summary>
		/// Holds an Environment.TickCount value in milliseconds; zero means no resize has been
		/// handled yet.
		/// </summary>
		private int _lastResizeActionMs; // 尺寸稳定判定时间戳，避免拖拽边缘反复 resize
		private bool _windowLeftWarned; // 横向滚动告警只打印一次，避免滚爆缓冲区
		private bool _disposed;

		/// <summary>
		/// Laid out like the Win32 COORD that ReadConsoleOutputCharacterW takes by value: X is the
		/// column and Y the row, both 16-bit.
		/// </summary>
		private struct Coord
		{
			internal short X;
			internal short Y;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr GetStdHandle(int nStdHandle);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReadConsoleOutputCharacterW(
			IntPtr handle, out char character, int length, Coord coordinate, out int read);

		/// <summary>
		/// Set by Start and cleared by Dispose only while it still refers to the instance being
		/// disposed.
		/// </summary>
		internal static ConsoleDashboard Current { get; private set; }

		private ConsoleDashboard(
			WaitHandle shutdownEvent,
			Func<string[]> infoProvider,
			Func<string[]> statsProvider)
		{
			_shutdownEvent = shutdownEvent;
			_infoProvider = infoProvider;
			_statsProvider = statsProvider;
		}

		internal static ConsoleDashboard Start(
			WaitHandle shutdownEvent,
			Func<string[]> infoProvider,
			Func<string[]> statsProvider)
		{
			var dashboard = new ConsoleDashboard(shutdownEvent, infoProvider, statsProvider);
			Current = dashboard;
			// 先回放应用启动时缓存的日志行（启动日志先于仪表盘创建），再切换为直接写入控制台
			foreach (string line in Logger.RecentLines)
				dashboard.AppendLog(line);
			// The sink is set only after the replay, so buffered startup lines enter the queue
			// ahead of lines logged later.
			Logger.ConsoleSink = dashboard.AppendLog;
			try
			{
				Console.CursorVisible = false;
				NormalizeConsoleBuffer();
				Console.Clear();
			}
			catch
			{
				// 无法操作控制台：Render 会自行跳过异常
			}
			try
			{
				Logger.Info(string.Format(CultureInfo.InvariantCulture, "控制台面板: window={0}x{1}, buffer={2}x{3}",
					Console.WindowWidth, Console.WindowHeight, Console.BufferWidth, Console.BufferHeight));
				// ProbeRightColumn catches its own failures and returns 0, so the catch below
				// mainly covers the size query in the log call above; if that throws, the probe is
				// skipped and Render retries it.
				dashboard._probeNarrow = ProbeRightColumn();
				dashboard._probeDone = true;
			}
			catch
			{
				// 探测失败按 0 处理，由下一次 Resize 重试（_probeDone 保持 false）
			}

			// The first timer tick comes after 500 ms; the direct Render call below paints the
			// first frame at once.
			dashboard._renderTimer = new Timer(
				state => dashboard.Render(),
				null,
				RenderIntervalMs,
				RenderIntervalMs);
			dashboard.Render();

			return dashboard;
		}

		/// <summary>
		/// Null or empty input is dropped, but blank parts inside a multi-line string are kept as
		/// empty rows: "a\r\n\r\nb" becomes "a", "" and "b".
		/// </summary>
		internal void AppendLog(string line)
		{
			if (string.IsNullOrEmpty(line))
				return;

			lock (_sync)
			{
				// 多行文本（扫描表/诊断结果等）展开为逐行，避免一行内夹 \n 把帧算坏
				foreach (string part in line.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
					_logLines.Enqueue(part);
				while (_logLines.Count > MaxLogLines)
					_logLines.Dequeue();
			}
		}

		/// <summary>
		/// Returns the line on Enter, which may be empty or whitespace; returns null once disposed,
		/// once the shutdown event is set, or when key state can't be read. Only non-blank commands
		/// are added to history and echoed into the log as "&gt; command".
		/// </summary>
		internal string ReadCommand()
		{
			// ReadKey 配合 Thread.Sleep(20) 轮询，避开 ReadLine/ReadConsole(黑洞)挂死
			while (!_disposed && (_shutdownEvent == null || !_shutdownEvent.WaitOne(0)))
			{
				bool available;
				try
				{
					available = Console.KeyAvailable;
				}
				catch (InvalidOperationException)
				{
					// 输入重定向
					return null;
				}
				if (!available)
				{
					Thread.Sleep(20);
					continue;
				}

				// Intercepting the key keeps the console from echoing it, so the typed text
				// appears only through the rendered input row.
				ConsoleKeyInfo key = Console.ReadKey(intercept: true);
				if (key.Key == ConsoleKey.Enter)
				{
					string command;
					// Input, caret and history change under the lock the timer's Render reads
					// them under.
					lock (_sync)
					{
						command = _input;
						_input = string.Empty;
						_caret = 0;
						_historyIndex = -1;

						if (!string.IsNullOrWhiteSpace(command))
						{
							_history.Add(command);
							AppendLog("> " + command);
						}
					}

					Render();
					return command;
				}

				lock (_sync)
					HandleEditingKey(key);
				Render();
			}

			return null;
		}

		public void Dispose()
		{
			// Repeat calls return here, so the timer and console are released once. Taking the
			// lock waits for a render in progress, and Render checks _disposed again under it, so
			// no frame is painted after the console is restored below.
			lock (_sync)
			{
				if (_disposed)
					return;
				_disposed = true;
			}

			if (_renderTimer != null)
			{
				_renderTimer.Dispose();
				_renderTimer = null;
			}

			// 解除日志 sink，避免后续日志发往已释放的仪表盘
			if (Logger.ConsoleSink != null && ReferenceEquals(Logger.ConsoleSink.Target, this))
				Logger.ConsoleSink = null;
			if (ReferenceEquals(Current, this))
				Current = null;

			try
			{
				Console.ResetColor();
				Console.CursorVisible = true;
				Console.Clear();
			}
			catch
			{
				// 控制台不可用时静默
			}
		}

		/// <summary>
		/// Every branch keeps _caret within 0.._input.Length. Example: input "ab" with caret 1,
		/// Backspace gives "b" with caret 0. Unhandled control characters such as Tab fall to the
		/// default branch and are ignored.
		/// </summary>
		private void HandleEditingKey(ConsoleKeyInfo key)
		{
			switch (key.Key)
			{
				case ConsoleKey.Backspace:
					if (_caret > 0)
					{
						_input = _input.Remove(_caret - 1, 1);
						_caret--;
					}
					break;
				case ConsoleKey.Delete:
					if (_caret < _input.Length)
						_input = _input.Remove(_caret, 1);
					break;
				case ConsoleKey.LeftArrow:
					if (_caret > 0)
						_caret--;
					break;
				case ConsoleKey.RightArrow:
					if (_caret < _input.Length)
						_caret++;
					break;
				case ConsoleKey.Home:
					_caret = 0;
					break;
				case ConsoleKey.End:
					_caret = _input.Length;
					break;
				case ConsoleKey.Escape:
					_input = string.Empty;
					_caret = 0;
					break;
				case ConsoleKey.UpArrow:
					ShowHistory(-1);
					break;
				case ConsoleKey.DownArrow:
					ShowHistory(1);
					break;
				default:
					if (!char.IsControl(key.KeyChar))
					{
						_input = _input.Insert(_caret, key.KeyChar.ToString());
						_caret++;
					}
					break;
			}
		}

		/// <summary>
		/// The first press selects the newest entry for Up or the oldest for Down; later presses
		/// clamp at both ends. With three entries: Up gives 2, Up gives 1, Down gives 2, Down stays
		/// at 2.
		/// </summary>
		private void ShowHistory(int direction)
		{
			if (_history.Count == 0)
				return;

			if (_historyIndex < 0)
				_historyIndex = direction < 0 ? _history.Count - 1 : 0;
			else
				_historyIndex = Math.Max(0, Math.Min(_history.Count - 1, _historyIndex + direction));

			_input = _history[_historyIndex];
			_caret = _input.Length;
		}

		private void Render()
		{
			if (_disposed)
				return;

			lock (_sync)
			{
				if (_disposed)
					return;
				try
				{
					// 探测出的最右侧遮挡列整列让出：containerWidth = W - _probeNarrow（至少 44 列）。
					// 宽度变化后 2 秒内只做一次 Normalize，避免拖拽边缘反复 resize 导致原地 Clear+重绘炸裂
					int currentWindowWidth = Console.WindowWidth;
					// A width change re-arms the scroll warning. The unchecked subtraction keeps
					// the 2000 ms test correct when TickCount wraps past int.MaxValue. The width is
					// recorded only when it is normalized, so a change inside the 2 s window is
					// taken up by a later frame.
					if (currentWindowWidth != _lastWindowWidth)
					{
						int nowMs = Environment.TickCount;
						if (_lastResizeActionMs == 0 || unchecked(nowMs - _lastResizeActionMs) >= 2000)
						{
							_lastWindowWidth = currentWindowWidth;
							_windowLeftWarned = false;
							_lastResizeActionMs = nowMs;
							NormalizeConsoleBuffer();
							currentWindowWidth = Console.WindowWidth;
							// 启动探测失败时在此重试
							if (!_probeDone)
							{
								_probeDone = true;
								_probeNarrow = ProbeRightColumn();
							}
							Logger.Info(string.Format(CultureInfo.InvariantCulture, "控制台尺寸变化: window={0}x{1}, buffer={2}x{3}",
								currentWindowWidth, Console.WindowHeight, Console.BufferWidth, Console.BufferHeight));
						}
					}
					// Example: a 120-column window with one hidden column gives a 119-column
					// container and a 1-column gap; a 30-column window still gets 44.
					int containerWidth = Math.Max(44, currentWindowWidth - _probeNarrow);
					int windowHeight = Math.Max(14, Console.WindowHeight);
					// 输入区回显窗口宽度 = containerWidth - 6，光标超出时只显示光标前的尾部
					int maxBody = Math.Max(8, containerWidth - 6);
					// Example: container 106 gives maxBody 100; with a 150-character input and
					// caret 130, tailStart is 30, characters 30 to 129 are shown and the visible
					// caret is 100.
					int tailStart = 0;
					if (_caret > maxBody)
						tailStart = _caret - maxBody;
					int tailLength = Math.Min(maxBody, _input.Length - tailStart);
					string visibleInput = tailLength > 0 ? _input.Substring(tailStart, tailLength) : string.Empty;
					int visibleCaret = _caret - tailStart;
					string footer = "help 查看命令 · exit 退出 · 上下键历史";
					string[] frame = ConsoleFrame.Build(
						containerWidth,
						windowHeight,
						SafeInvoke(_infoProvider),
						SafeInvoke(_statsProvider),
						_logLines.ToArray(),
						visibleInput,
						footer);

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
					// Any change in row count or container width forces a full repaint, because
					// old rows can no longer be compared one to one.
					bool fullRefresh = _lastFrame == null || _lastFrame.Length != frame.Length
						|| _lastFrameWidth != containerWidth || (_renderTick++ % FullRedrawEveryFrames) == 0;
					var dirty = new bool[frame.Length];
					for (int i = 0; i < frame.Length; i++)
					{
						dirty[i] = fullRefresh || _lastFrame[i] != frame[i];
						if (!dirty[i])
							continue;

						// Blanking the full window width first removes what is left of a longer
						// previous row before the new row is written.
						Console.SetCursorPosition(0, i);
						Console.ForegroundColor = ConsoleColor.Gray;
						Console.Write(clearLine);
						Console.SetCursorPosition(0, i);
						Console.ForegroundColor = GetRowColor(frame[i]);
						Console.Write(frame[i]);
						// 多数终端：当第 i 行恰好写满右边框列时会把窗口横向滚动（WindowLeft>0）且不会自动归位，
						// 后续每行都从偏移位置写入会渐进式左移丢字。此处发现窗口已横向滚动就滚回最左。
						if (Console.WindowLeft != 0)
						{
							int curLeft = Console.WindowLeft;
							if (!_windowLeftWarned) // 一次性告警，避免长期每帧刷屏写满缓冲区
							{
								_windowLeftWarned = true;
								Logger.Warning("控制台窗口发生横向滚动（WindowLeft=" + curLeft + "），已把窗口滚回最左。");
							}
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
						// The columns to the right of the container are blanked so no stale text
						// stays in the column the probe found hidden.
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
						// 行首为 ├ 的分隔线行用 ┤ 收尾
						char border = i == 0 ? '┐'
							: i == frame.Length - 1 ? '┘'
							: frame[i].Length > 0 && frame[i][0] == '├' ? '┤'
							: '│';
						// Borders go in a second pass at column containerWidth - 1, after every
						// dirty row has been written: ┐ on the first row and ┘ on the last.
						Console.SetCursorPosition(containerWidth - 1, i);
						Console.ForegroundColor = ConsoleColor.DarkGray;
						Console.Write(border);
					}

					// The frame is stored only after a pass that threw nothing; a pass that throws
					// leaves the previous frame for the next comparison.
					_lastFrame = frame;
					_lastFrameWidth = containerWidth;

					// 光标落在当前 caret 之前文本的视觉宽度处（用 ConsoleFrame.DisplayWidth 而非 Substring.Length）
					int prefixVisual = ConsoleFrame.InputTextColumn + ConsoleFrame.DisplayWidth(visibleCaret > 0 ? visibleInput.Substring(0, Math.Min(visibleCaret, visibleInput.Length)) : string.Empty);
					// InputTextColumn (3) matches the "│> " prefix that GetRowColor checks for; the
					// clamp keeps the cursor between that column and containerWidth - 3.
					prefixVisual = Math.Min(containerWidth - 3, Math.Max(ConsoleFrame.InputTextColumn, prefixVisual));
					Console.SetCursorPosition(prefixVisual, ConsoleFrame.InputRowIndex(frame.Length));
					Console.ForegroundColor = ConsoleColor.White;
					Console.CursorVisible = true;
				}
				catch (IOException)
				{
					// 非交互控制台（服务/计划任务/输出重定向）无可用宽度，保持静默
					return;
				}
				catch (ArgumentOutOfRangeException)
				{
					// SetCursorPosition 在窗口尺寸临界变化时可能抛，静默跳过本帧
					return;
				}
				catch (InvalidOperationException)
				{
					// 控制台句柄无效（极端场景）静默
					return;
				}
			}
		}

		// 在最右一列写入 '>' 并回读，回读结果不符则认为该列被宿主窗口遮挡。
		// 返回"最右侧列因为宿主窗口边框遮挡"的列数（0 或 1），Render 据此决定容器与帧宽度。
		internal static int ProbeRightColumn()
		{
			try
			{
				int right = Console.WindowWidth - 1;
				int row = Math.Max(0, Console.WindowHeight - 2);
				Console.SetCursorPosition(right, row);
				Console.Write('>');
				Thread.Sleep(60);
				char? readback = ReadConsoleCell(right, row);
				Console.SetCursorPosition(right, row);
				Console.Write(' ');
				// A null readback means the cell could not be read and counts as unobstructed, so
				// only a successful read of another character returns 1.
				if (readback.HasValue && readback.Value != '>')
				{
					Logger.Info("控制台边框自检：最右一列不可靠，面板将让出最后一列。");
					return 1;
				}
			}
			catch
			{
				// 探测失败一律按无遮挡处理
			}
			return 0;
		}

		// 读取控制台屏幕缓冲区指定单元格的字符，失败返回 null
		static char? ReadConsoleCell(int x, int y)
		{
			IntPtr handle = GetStdHandle(-11); // STD_OUTPUT_HANDLE
			// Both a zero handle and the value -1 mean there is no usable output handle.
			if (handle == IntPtr.Zero || handle == new IntPtr(-1))
				return null;
			int read;
			char ch;
			// The call succeeds only when exactly one character was read from the given cell.
			if (ReadConsoleOutputCharacterW(handle, out ch, 1, new Coord { X = (short)x, Y = (short)y }, out read) && read == 1)
				return ch;
			return null;
		}

		// 仅在 BufferWidth≠WindowWidth 时调用 SetBufferSize，并在窗口偏移时滚回左上角。
		internal static void NormalizeConsoleBuffer()
		{
			try
			{
				int targetWidth = Console.WindowWidth;
				// The buffer height is never reduced below its current value, which keeps
				// scrollback, and the buffer is never smaller than the window, which SetBufferSize
				// requires.
				int targetHeight = Math.Max(Console.WindowHeight, Console.BufferHeight);
				if (Console.BufferWidth != targetWidth)
					Console.SetBufferSize(targetWidth, targetHeight);
				if (Console.WindowLeft != 0 || Console.WindowTop != 0)
					Console.SetWindowPosition(0, 0);
			}
			catch (ArgumentOutOfRangeException)
			{
				// ignore
			}
			catch (IOException)
			{
				// ignore
			}
			catch (InvalidOperationException)
			{
				// ignore
			}
		}

		/// <summary>
		/// A null provider yields an empty array, and a provider that throws yields one placeholder
		/// row, so one failing provider doesn't stop the frame.
		/// </summary>
		private static string[] SafeInvoke(Func<string[]> provider)
		{
			try
			{
				return provider != null ? provider() : new string[0];
			}
			catch
			{
				return new[] { "（状态采集失败）" };
			}
		}

		/// <summary>
		/// The checks run in order: input row, then frame lines, then level tags from ERROR to
		/// INFO, so a row that holds both [ERROR] and [INFO] is red.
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
