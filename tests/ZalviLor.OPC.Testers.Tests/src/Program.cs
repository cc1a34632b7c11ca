/*
 * Runs a console test suite for the two WinForms testers that checks itself, in the style of the
 * Core's test program. It needs an X display (xvfb-run). Each tester's form is built in this
 * process from the tester's own assembly and driven through its controls: what works without COM,
 * the DA tester's language switch and the HDA tester's local controls. The language switch starts
 * this program's executable again with /resume (Application.ExecutablePath is the running exe);
 * that second start only leaves a marker file, which shows the restart happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ZalviLor.OPC.Testers.Tests
{
    internal static class Program
    {
        /// <summary>
        /// The `/resume` child run writes this file in the temp folder, and the DA test polls for
        /// it; the test deletes it first so a leftover file from an earlier run cannot satisfy the
        /// restart check.
        /// </summary>
        private static readonly string ResumeMarker = Path.Combine(Path.GetTempPath(), "testers-tests-resumed");
        private static int _passed;
        private static int _failed;

        /// <summary>
        /// WinForms controls, their message pump and modal dialogs need a single-threaded apartment
        /// on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // In a child run, only the marker is written and the process exits with 0, so no tests
            // run and the counters stay unused.
            if (args.Contains("/resume"))
            {
                File.WriteAllText(ResumeMarker, "resumed");
                return 0;
            }
            Console.WriteLine("Selvirio DA/HDA Explorer 测试");
            Console.WriteLine();

            RunDaTesterTests();
            RunHdaTesterTests();

            Console.WriteLine();
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "TESTS {0}: passed={1}, failed={2}",
                _failed == 0 ? "PASS" : "FAIL",
                _passed,
                _failed));
            // Any failed check gives exit code 1, so a calling script can see the failure without
            // reading the output; for example, passed=7 and failed=0 returns 0.
            return _failed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------
        // DA 测试器：窗口与语言切换（保存会话，以 /resume 重启）
        // ------------------------------------------------------------------
        private static void RunDaTesterTests()
        {
            Section("DA 测试器：窗口控件、语言切换保存会话并以 /resume 重启");
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio");
            File.Delete(ResumeMarker);
            var form = OpenForm("Selvirio.DA.Explorer", "DaTesterForm");
            // Button texts are gathered from the whole nested control tree, so buttons inside
            // panels or group boxes are found too.
            var buttons = All<Button>(form).Select(button => button.Text).ToList();
            Check("窗口含浏览/连接/读写/订阅按钮、位号树与结果网格", form.Text.Contains("Selvirio DA Explorer")
                && new[] { "浏览", "连接", "读 Cache", "读 Device", "订阅", "写 Device" }.All(buttons.Contains)
                && All<TreeView>(form).Any() && All<DataGridView>(form).Any(), string.Join(",", buttons));

            // Connect fails here (no COM activation) after dropping the old group: its rows go too.
            var grid = All<DataGridView>(form).First();
            // A row is seeded here so that an empty grid after the click can only come from the
            // connect path clearing it.
            grid.Rows.Add("Old.Group.Item", "1", "Good", "-");
            // The dialog closer keeps the connect error box from holding this thread inside its
            // modal loop.
            ClickClosingDialogs(form, "连接");
            Check("连接先清掉旧组的行", grid.Rows.Count == 0, grid.Rows.Count.ToString(CultureInfo.InvariantCulture));

            // The server box is found by its default text containing "DAServer"; the value set
            // here is expected back as the first line of the saved session file.
            All<TextBox>(form).First(box => box.Text.Contains("DAServer")).Text = "Test.ProgId.7";
            var language = All<StatusStrip>(form).SelectMany(strip => strip.Items.OfType<ToolStripComboBox>()).First();
            // Choosing index 1 starts the language switch, which the check below expects to write
            // "en", close the form and start a `/resume` child.
            language.SelectedIndex = 1;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // This waits up to 20 seconds in 100 ms steps, pumping messages meanwhile so the
            // form's queued work keeps running on this thread.
            while (!File.Exists(ResumeMarker) && watch.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Check("切换到 English：语言与会话落盘、窗口关闭、以 /resume 重启",
                File.ReadAllText(Path.Combine(appData, "da-explorer.lang")) == "en"
                && File.ReadAllLines(Path.Combine(appData, "da-explorer.session"))[0] == "Test.ProgId.7"
                && form.IsDisposed && File.Exists(ResumeMarker));
            // The saved language and session files are removed so later runs start without them.
            File.Delete(Path.Combine(appData, "da-explorer.lang"));
            File.Delete(Path.Combine(appData, "da-explorer.session"));
        }

        // ------------------------------------------------------------------
        // HDA 测试器：快捷时间范围、内置聚合列表、清结果、筛选
        // ------------------------------------------------------------------
        private static void RunHdaTesterTests()
        {
            Section("HDA 测试器：快捷时间范围、内置聚合列表、清结果、筛选");
            var form = OpenForm("Selvirio.HDA.Explorer", "HdaTesterForm");
            // Sorting by `Left` treats the leftmost picker as the start time and the other as the
            // end time.
            var pickers = All<DateTimePicker>(form).OrderBy(picker => picker.Left).ToList();
            Click(form, "7d");
            // Seven days is 168 hours; the tolerance of 0.01 hours allows a 36-second difference.
            var span = pickers[1].Value - pickers[0].Value;
            Check("7d 把开始设为结束前 168 小时", pickers.Count == 2 && Math.Abs(span.TotalHours - 168) < 0.01, span.ToString());

            Click(form, "重载聚合");
            // The first drop-down list that has items is taken to be the aggregate list.
            var aggregates = All<ComboBox>(form).First(combo => combo.DropDownStyle == ComboBoxStyle.DropDownList && combo.Items.Count > 0);
            Check("未连接时重载聚合用内置列表", aggregates.Items.Count > 1, aggregates.Items.Count.ToString(CultureInfo.InvariantCulture));

            var grid = All<DataGridView>(form).First();
            grid.Rows.Add("Simulation.Counter", "1", "Good", "-");
            Click(form, "清结果");
            Check("清结果清空网格", grid.Rows.Count == 0);

            // The tag list comes from the server's browse; here the cached names are set directly.
            form.GetType().GetField("_allTags", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(form, new[] { "Simulation.Random.Double", "Simulation.Counter", "Simulation.Random.Int32" });
            // These private fields are reached through reflection; if a field is renamed in the
            // form, `GetField` returns null and the next call throws.
            var filter = (TextBox)form.GetType().GetField("_txtFilter", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            // The upper-case filter tests case-insensitive matching: two of the three cached names
            // contain "Random", so exactly two should remain.
            filter.Text = "RANDOM";
            var list = (ListBox)form.GetType().GetField("_lstTags", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Check("筛选不分大小写地只留匹配的位号", list.Items.Count == 2 && list.Items.Cast<object>().All(item => item.ToString().Contains("Random")), string.Join(",", list.Items.Cast<object>()));
            form.Close();
        }

        /// <summary>
        /// The `nonPublic` argument `true` lets a non-public parameterless constructor be used;
        /// `Show` followed by `DoEvents` lets the form's load handling finish before the tests
        /// touch its controls.
        /// </summary>
        private static Form OpenForm(string assembly, string type)
        {
            var form = (Form)Activator.CreateInstance(Assembly.Load(assembly).GetType(type), true);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// This clicks the first button whose text matches exactly; `First` throws if there is
        /// none. `DoEvents` then handles messages that the click queued.
        /// </summary>
        private static void Click(Control root, string text)
        {
            All<Button>(root).First(button => button.Text == text).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Clicks while a timer closes every other window, such as the error box a failed
        /// connect shows.
        /// </summary>
        private static void ClickClosingDialogs(Form form, string text)
        {
            // A WinForms timer ticks on this thread and only while messages are pumped, such as
            // inside a modal dialog's loop. `ToList` copies the open forms before any are closed,
            // because closing a form changes `Application.OpenForms`.
            var closer = new System.Windows.Forms.Timer { Interval = 200 };
            closer.Tick += delegate
            {
                foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    open.Close();
                }
            };
            closer.Start();
            Click(form, text);
            closer.Stop();
        }

        /// <summary>
        /// The search is depth-first, yielding each parent before its children; a matching
        /// control's own children are still searched.
        /// </summary>
        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (var nested in All<T>(child))
                {
                    yield return nested;
                }
            }
        }

        private static void Section(string title)
        {
            Console.WriteLine("== " + title);
        }

        /// <summary>
        /// The detail text is printed only for a failed check.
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
}
