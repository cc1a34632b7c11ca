/*
 * Lays out a fixed-size text console screen as an array of strings, one per row, with each row
 * padded to exactly the requested display width. Build sizes a two-column info panel, a log area
 * that shows the newest wrapped log lines, and an input line, and draws box borders around them.
 * Every width calculation goes through IsWide, so DisplayWidth, Truncate, Pad and WrapLines agree
 * on how many columns each character takes. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// 控制台界面布局计算（纯函数，可单元测试）：宽度按显示列计，中文/全角占 2 列。
    /// </summary>
    internal static class ConsoleFrame
    {
        /// <summary>
        /// Column where typed input starts on the input row, because the left border and the "&gt;
        /// " prompt fill columns 0 to 2.
        /// </summary>
        internal const int InputTextColumn = 3;

        internal static string[] Build(int width,
            int height,
            string[] leftLines,
            string[] rightLines,
            IList<string> logLines,
            string input,
            string hint)
        {
            // Smaller sizes are raised to 44 by 14 so every section can be drawn, which means the
            // caller can get back more rows than the height it passed.
            width = Math.Max(44, width);
            height = Math.Max(14, height);

            var infoRows = Math.Max(leftLines == null ? 0 : leftLines.Length, rightLines == null ? 0 : rightLines.Length);
            // The panel gets at least 8 rows. It is capped so that the five border and input rows
            // plus at least three log rows still fit.
            var panelRows = Math.Max(8, infoRows);
            if (panelRows > height - 8)
                panelRows = Math.Max(4, height - 8);

            // The log area gets whatever the top border, panel separator, input separator, input
            // row and bottom border leave. For example, height 24 with 10 info lines gives
            // panelRows 10 and logRows 9.
            var logRows = height - panelRows - 5;
            if (logRows < 3)
            {
                panelRows = Math.Max(3, height - 8);
                logRows = Math.Max(1, height - panelRows - 5);
            }

            // Three columns go to the left, middle and right vertical borders.
            var innerWidth = width - 3;
            var leftWidth = Math.Max(22, innerWidth / 2);
            var rightWidth = innerWidth - leftWidth;
            // Worked example: width 80 gives innerWidth 77 and a split of 38 and 39. Since 39 <
            // 46, the right side becomes min(46, 77*3/5 = 46) = 46 and the left side 31, so the
            // row totals 31 + 46 + 3 = 80.
            if (rightWidth < 46)
            {
                rightWidth = Math.Min(46, Math.Max(18, innerWidth * 3 / 5));
                leftWidth = innerWidth - rightWidth;
            }

            // Panel text is wrapped and limited to panelRows, and the last wrapped lines are kept
            // when it overflows.
            var left = WrapLines(leftLines, leftWidth, panelRows);
            var right = WrapLines(rightLines, rightWidth, panelRows);
            // Logs are wrapped with no limit (maxLines 0), so the tail below can be taken from the
            // full wrapped list.
            var logs = WrapLines(logLines, width - 2, 0);

            var rows = new string[height];
            rows[0] = "┌" + Decorate("服务器信息", leftWidth) + "┬" + Decorate("访问统计", rightWidth) + "┐";
            for (var i = 0; i < panelRows; i++)
            {
                rows[1 + i] = "│" + Pad(At(left, i), leftWidth) + "│" + Pad(At(right, i), rightWidth) + "│";
            }

            // The hint is shown in the separator title, after the log heading.
            rows[1 + panelRows] = "├" + Decorate("运行日志 · " + (hint ?? string.Empty), width - 2) + "┤";

            var logsTop = 2 + panelRows;
            // This start index shows the newest logRows wrapped lines. With fewer lines than rows,
            // At returns empty text and the extra rows stay blank.
            var tailStart = Math.Max(0, logs.Count - logRows);
            for (var i = 0; i < logRows; i++)
            {
                rows[logsTop + i] = "│" + Pad(At(logs, tailStart + i), width - 2) + "│";
            }

            rows[logsTop + logRows] = "├" + new string('─', width - 2) + "┤";
            rows[logsTop + logRows + 1] = "│" + Pad("> " + (input ?? string.Empty), width - 2) + "│";
            rows[logsTop + logRows + 2] = "└" + new string('─', width - 2) + "┘";

            // A final pass forces every row, including any left null, to exactly width columns, so
            // a border row shortened by truncating a wide character still lines up.
            for (var i = 0; i < rows.Length; i++)
            {
                if (rows[i] == null)
                    rows[i] = Pad(string.Empty, width);
                else
                    rows[i] = Pad(rows[i], width);
            }

            return rows;
        }

        /// <summary>
        /// 输入行逻辑行号（倒数第二行）。
        /// </summary>
        internal static int InputRowIndex(int height)
        {
            // This is the row where Build writes the "> " input, the second-to-last of height
            // rows.
            return Math.Max(0, height - 2);
        }

        internal static int DisplayWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            var width = 0;
            foreach (var ch in text)
            {
                // Each UTF-16 char counts as 2 columns if IsWide says so, otherwise 1.
                width += IsWide(ch) ? 2 : 1;
            }

            return width;
        }

        internal static string Truncate(string text, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0)
                return string.Empty;

            var builder = new StringBuilder(text.Length);
            var used = 0;
            foreach (var ch in text)
            {
                var cw = IsWide(ch) ? 2 : 1;
                // A wide character that would cross the limit is dropped, so the result can be one
                // column short. For example, "ab中文" at width 5 gives "ab中" (4 columns).
                if (used + cw > width)
                    break;

                builder.Append(ch);
                used += cw;
            }

            return builder.ToString();
        }

        internal static string Pad(string text, int width)
        {
            var truncated = Truncate(text, width);
            // The shortfall is filled with spaces, so Pad("ab中文", 5) returns "ab中 " at exactly 5
            // columns.
            var pad = width - DisplayWidth(truncated);
            if (pad <= 0)
                return truncated;

            return truncated + new string(' ', pad);
        }

        /// <summary>
        /// 按显示列折行（优先在空格、逗号等安全边界断开，避免撕裂 API 名）。
        /// </summary>
        internal static List<string> WrapLines(IList<string> lines, int width, int maxLines)
        {
            var wrapped = new List<string>();
            // Null input or a non-positive width gives an empty list. Each null or empty source
            // line becomes one empty wrapped line.
            if (lines == null || width <= 0)
                return wrapped;

            foreach (var line in lines)
            {
                var text = line ?? string.Empty;
                if (text.Length == 0)
                {
                    wrapped.Add(string.Empty);
                    continue;
                }

                var current = new StringBuilder();
                var used = 0;
                foreach (var ch in text)
                {
                    var cw = IsWide(ch) ? 2 : 1;
                    // A break happens only when the buffer already holds something, so a single
                    // character wider than width still goes out on its own line instead of
                    // looping.
                    if (used + cw > width && current.Length > 0)
                    {
                        var breakAt = current.Length;
                        // Looks back at most max(8, width/3) chars for a break character and
                        // breaks just after it. If none is found, the line is split hard at the
                        // end of the buffer.
                        var minBreak = Math.Max(0, current.Length - Math.Max(8, width / 3));
                        for (var i = current.Length - 1; i >= minBreak; i--)
                        {
                            if (IsBreakChar(current[i]))
                            {
                                breakAt = i + 1;
                                break;
                            }
                        }

                        // Example: width 10 and "abc def ghijk" overflow at 'i' with buffer "abc
                        // def gh". The space at index 7 gives breakAt 8, head "abc def" and
                        // carried tail "gh", so the final lines are "abc def" and "ghijk".
                        var head = current.ToString(0, breakAt).TrimEnd();
                        var tail = current.ToString(breakAt, current.Length - breakAt);
                        wrapped.Add(head);
                        current.Length = 0;
                        current.Append(tail);
                        // Counting restarts from the carried tail's width before the current
                        // character is appended.
                        used = DisplayWidth(tail);
                    }

                    current.Append(ch);
                    used += cw;
                }

                if (current.Length > 0)
                    wrapped.Add(current.ToString());
            }

            // Extra lines are removed from the front, so the most recent ones survive.
            if (maxLines > 0 && wrapped.Count > maxLines)
                wrapped.RemoveRange(0, wrapped.Count - maxLines);

            return wrapped;
        }

        private static bool IsBreakChar(char ch)
        {
            return ch == ' ' || ch == ',' || ch == ';' || ch == '/' || ch == '|'
                || ch == '，' || ch == '；' || ch == '、' || ch == '：';
        }

        private static string Decorate(string title, int width)
        {
            // The title is framed as "─ title " and then filled with '─' up to width. A title that
            // is too long is truncated instead.
            var text = "─ " + (title ?? string.Empty) + " ";
            if (DisplayWidth(text) >= width)
                return Truncate(text, width);

            return text + new string('─', width - DisplayWidth(text));
        }

        private static string At(IList<string> lines, int index)
        {
            // Out-of-range indexes return empty text, so callers can draw rows past the end of a
            // list.
            if (lines == null || index < 0 || index >= lines.Count)
                return string.Empty;

            return lines[index] ?? string.Empty;
        }

        private static bool IsWide(char ch)
        {
            // 全角中文括号按 1 列渲染（Windows 控制台默认），避免双列测量下无限折行
            if (ch == '（' || ch == '）')
                return false;

            // Characters in these ranges count as two columns. Everything else, including the
            // parentheses handled above, counts as one.
            return (ch >= 0x1100 && ch <= 0x115F)
                || (ch >= 0x2E80 && ch <= 0xA4CF)
                || (ch >= 0xAC00 && ch <= 0xD7A3)
                || (ch >= 0xF900 && ch <= 0xFAFF)
                || (ch >= 0xFE30 && ch <= 0xFE6F)
                || (ch >= 0xFF00 && ch <= 0xFF60)
                || (ch >= 0xFFE0 && ch <= 0xFFE6);
        }
    }
}
