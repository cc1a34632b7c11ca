/*
 * Makes sure the process has a console to write to and switches that console to a chosen TrueType
 * font through kernel32. TrySetConsoleFont drives the work. Each of up to five rounds calls
 * EnsureConsole, fetches the standard output handle, and passes it with each candidate face name
 * to TryApplyConsoleFont. That method reads the current font record, overwrites its name, size,
 * weight and family, and writes it back. The static _consoleAttached flag is shared across calls
 * so later rounds skip the attach step.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// 控制台字体设置助手
    /// </summary>
    public class ConsoleFontHelper
    {
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const int STD_OUTPUT_HANDLE = -11;
        private const int TMPF_TRUETYPE = 4; // TrueType 字体
        private const int LF_FACESIZE = 32; // 字体名称长度
        /// <summary>
        /// Set only once a console window is confirmed, so an attempt that ends without a window is
        /// retried on the next EnsureConsole call.
        /// </summary>
        private static bool _consoleAttached;

        /// <summary>
        /// 获取当前控制台窗口句柄
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// 分配控制台
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        /// <summary>
        /// 附加到现有控制台
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCurrentConsoleFontEx(IntPtr consoleOutput, bool maximumWindow, ref CONSOLE_FONT_INFO_EX consoleCurrentFontEx);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCurrentConsoleFontEx(IntPtr consoleOutput, bool maximumWindow, ref CONSOLE_FONT_INFO_EX consoleCurrentFontEx);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleOutputCP(uint wCodePageID);

        /// <summary>
        /// 确保有控制台窗口可供写入
        /// </summary>
        public static void EnsureConsole()
        {
            if (_consoleAttached)
            {
                return;
            }

            // A window that is already present means there is nothing to attach or allocate.
            if (GetConsoleWindow() != IntPtr.Zero)
            {
                _consoleAttached = true;
                return;
            }

            // The parent's console is tried first so output lands in the window that launched the
            // process; a new console is allocated only when attaching fails.
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
            {
                AllocConsole();
            }

            _consoleAttached = GetConsoleWindow() != IntPtr.Zero;
        }

        /// <summary>
        /// 尝试设置控制台字体
        /// </summary>
        /// <param name="fontName">字体名称</param>
        /// <returns>是否设置成功</returns>
        public static bool TrySetConsoleFont(string fontName = "Cascadia Code Light")
        {
            // Fallbacks follow the requested name, and a blank name is replaced by Cascadia Code.
            // Distinct below drops repeats ignoring case, so "consolas" yields only two
            // candidates: "consolas", then Cascadia Mono.
            var candidateFonts = string.IsNullOrWhiteSpace(fontName)
                ? new[] { "Cascadia Code", "Cascadia Mono", "Consolas" }
                : new[] { fontName, "Cascadia Mono", "Consolas" };

            // Up to five rounds, 100 ms apart, give a freshly attached or allocated console time
            // to provide a usable output handle.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                EnsureConsole();

                var consoleHandle = GetStdHandle(STD_OUTPUT_HANDLE);
                // GetStdHandle reports failure as INVALID_HANDLE_VALUE and a missing handle as
                // zero; either one skips this round.
                if (consoleHandle == INVALID_HANDLE_VALUE || consoleHandle == IntPtr.Zero)
                {
                    Thread.Sleep(100);
                    continue;
                }

                foreach (var candidate in candidateFonts.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (TryApplyConsoleFont(consoleHandle, candidate))
                    {
                        // Console.Clear throws on redirected output, so the screen is cleared only
                        // when writing to a real console.
                        if (!Console.IsOutputRedirected)
                        {
                            Console.Clear();
                        }
                        return true;
                    }
                }

                Thread.Sleep(100);
            }

            Logger.Warning("显示字体设置失败，错误代码：" + Marshal.GetLastWin32Error());
            return false;
        }

        private static bool TryApplyConsoleFont(IntPtr consoleHandle, string fontName)
        {
            var fontInfo = new CONSOLE_FONT_INFO_EX();
            // cbSize must hold the structure's marshaled size before either font call, or the API
            // rejects the record.
            fontInfo.cbSize = (uint)Marshal.SizeOf(fontInfo);
            
            // Reading first fills the fields not overwritten below, such as nFont. A failed read
            // is only logged, and the set still proceeds with whatever the record holds.
            bool res = GetCurrentConsoleFontEx(consoleHandle, false, ref fontInfo);
            // Captured right after the call, before logging can run other code that replaces the
            // thread's last error.
            int error = Marshal.GetLastWin32Error();
            Logger.Info($"GetCurrentConsoleFontEx 返回值: {res}, 错误码: {error}");
            if (!res)
            {
                Logger.Warning($"读取当前字体失败，错误码: {error}");
            }
            fontInfo.FaceName = fontName;
            fontInfo.dwFontSize = new COORD { X = 0, Y = 18 };
            fontInfo.FontWeight = 400;
            fontInfo.FontFamily = TMPF_TRUETYPE;
            
            res = SetCurrentConsoleFontEx(consoleHandle, false, ref fontInfo);
            error = Marshal.GetLastWin32Error();
            Logger.Info($"SetCurrentConsoleFontEx 返回值: {res}, 错误码: {error}");
            if (!res)
            {
                Logger.Warning($"字体设置失败，错误码: {error}");
            }

            Thread.Sleep(100);
            return res;
        }

        /// <summary>
        /// CONSOLE_FONT_INFO_EX 结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CONSOLE_FONT_INFO_EX
        {
            internal uint cbSize;
            internal uint nFont;
            internal COORD dwFontSize;
            internal int FontFamily;
            internal int FontWeight;
            /// <summary>
            /// A fixed 32-character inline buffer as the native structure expects, so longer face
            /// names cannot be stored whole.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = LF_FACESIZE)]
            internal string FaceName;
        }

        /// <summary>
        /// COORD 结构体
        /// </summary>
        internal struct COORD
        {
            internal short X;
            internal short Y;
        }
    }
}
