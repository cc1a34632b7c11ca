/*
 * Builds a single Windows Forms window that drives an OPC HDA server over COM. Connect activates
 * the server by ProgID and keeps its server and sync-read interfaces, then browses tags, loads
 * aggregates and shows historian status. Tags the user adds are turned into server handles and
 * kept in _picked, and every read sends handles in that order, so Dump maps result i back to
 * _picked[i]. Dump unpacks the returned native arrays of timestamps, qualities and VARIANTs into
 * the grid, which ExportCsv writes out. A session file plus a /resume argument lets a language
 * switch restart the process and reconnect with the same ProgID and tags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZalviLor.OPC.DA.Core;

/// <summary>
/// 标准 OPC HDA 测试客户端：跨进程激活一台 OPC HDA 服务器，
/// 浏览/加入位号（取句柄），然后用 ReadRaw / ReadAtTime / ReadProcessed 查询历史
/// 并把 Value / Quality / Timestamp 显示在结果表里。库中没有可用历史时显式报告。
/// </summary>
internal sealed class HdaTesterForm : Form
{
    private readonly TextBox _txtProgID;
    private readonly TextBox _txtFilter;
    private readonly TextBox _txtBuckets;
    private readonly TextBox _txtAtTimes;
    private readonly ComboBox _cboAggregate;
    private readonly DateTimePicker _dtpStart;
    private readonly DateTimePicker _dtpEnd;
    /// <summary>
    /// Shows only the filtered subset of _allTags, so "Add all" adds exactly what is visible here.
    /// </summary>
    private readonly ListBox _lstTags;
    private ToolStripStatusLabel _lblConn;
    /// <summary>
    /// Holds the same PickedItem instances as _picked, so removing an entry by reference keeps both
    /// collections in step.
    /// </summary>
    private readonly ListBox _lstPicked;
    private readonly DataGridView _grid;
    private readonly Button _btnConnect;

    /// <summary>
    /// Both fields are interfaces on one COM object and both are null when disconnected; that null
    /// is the connected-state test used throughout the form.
    /// </summary>
    private IOPCHDA_Server _server;
    private IOPCHDA_SyncRead _syncRead;
    private ToolStripStatusLabel _statusBottom;
    /// <summary>
    /// Full result of the last tag browse. It starts empty so FillTagList can run before any
    /// connection.
    /// </summary>
    private string[] _allTags = new string[0];
    /// <summary>
    /// Order matters: PickedHandles sends handles in this order, and Dump labels result i with
    /// entry i.
    /// </summary>
    private readonly List<PickedItem> _picked = new List<PickedItem>(); // 每项：ItemId + 句柄

    /// <summary>
    /// Builds every control with absolute coordinates, then inspects command-line flags. Work that
    /// needs the server is deferred to the Load event, so it runs once the window exists.
    /// </summary>
    public HdaTesterForm()
    {
        this.Text = "Selvirio HDA Explorer";
        // Falls back to the default icon when the executable's associated icon cannot be
        // extracted.
        try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        this.Font = new Font("Microsoft YaHei UI", 9.0F);
        ClientSize = new Size(1008, 661);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(880, 560);

        // ------- 顶部：连接 -------
        AddLabel("ProgID", 10, 15, 48);
        // Default ProgID shown at start; a /resume session replaces it before Load runs Connect.
        _txtProgID = AddTextBox("ZalviLor.OPC.DAServer.1", 60, 12, 250);
        AddButton(Lang.T("浏览", "Browse"), 318, 11, 56, delegate { BrowseServers(); });
        _btnConnect = new Button();
        _btnConnect.Text = Lang.T("连接", "Connect");
        // The width depends on the current language because the English labels are longer; the
        // neighbouring status button shifts its x and width the same way.
        _btnConnect.SetBounds(378, 11, Lang.En ? 86 : 72, 26);
        // One button toggles: a null _server means Connect, otherwise Disconnect. Each of those
        // relabels the button.
        _btnConnect.Click += delegate { if (_server == null) Connect(); else Disconnect(); };
        Controls.Add(_btnConnect);
        AddButton(Lang.T("历史库状态", "Historian status"), Lang.En ? 470 : 458, 11, Lang.En ? 120 : 104, delegate { ShowStatus(); });

        // ------- 浏览位号 -------
        AddLabel(Lang.T("筛选", "Filter"), 10, 47, 36);
        _txtFilter = AddTextBox("", 48, 44, 172);
        // Refilters on every keystroke from the cached _allTags, without calling the server.
        _txtFilter.TextChanged += delegate { FillTagList(); };
        AddButton(Lang.T("浏览位号", "Browse tags"), 228, 43, Lang.En ? 92 : 84, delegate { BrowseTags(); });

        SplitContainer split = new SplitContainer();
        split.SetBounds(10, 72, 988, 262);
        split.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        split.Orientation = Orientation.Vertical;
        split.SplitterWidth = 6;
        split.Panel1MinSize = 160;
        split.Panel2MinSize = 220;
        Controls.Add(split);
        // SplitterDistance can throw when it conflicts with the panel minimum sizes at that
        // moment; a failure leaves the default split.
        try { split.SplitterDistance = 308; } catch { }

        _lstTags = new ListBox();
        _lstTags.Dock = DockStyle.Top;
        _lstTags.Height = 208;
        _lstTags.SelectionMode = SelectionMode.MultiExtended;
        // Double-click adds the whole current selection, not only the clicked row.
        _lstTags.DoubleClick += delegate { AddTag(GetTagSelection()); };
        split.Panel1.Controls.Add(_lstTags);
        Label leftHeader = new Label();
        leftHeader.Text = Lang.T("服务器历史位号（双击=加入右侧并取句柄）", "Server HDA tags (double-click = add right)");
        leftHeader.Height = 18;
        leftHeader.Dock = DockStyle.Top;
        // Dock layout processes controls in reverse order of adding, so this header, added after
        // the list, sits above it.
        split.Panel1.Controls.Add(leftHeader);
        Panel leftActions = new Panel();
        leftActions.Dock = DockStyle.Bottom;
        leftActions.Height = 30;
        split.Panel1.Controls.Add(leftActions);
        Button btnAdd = new Button(); btnAdd.Text = Lang.T("加入 →", "Add →"); btnAdd.SetBounds(0, 2, 142, 26);
        btnAdd.Click += delegate { AddTag(GetTagSelection()); };
        leftActions.Controls.Add(btnAdd);
        Button btnAddAll = new Button(); btnAddAll.Text = Lang.T("全部加入", "Add all"); btnAddAll.SetBounds(150, 2, 142, 26);
        // Passes the visible items, so when a filter is typed only the matching tags are added.
        btnAddAll.Click += delegate { AddTag(_lstTags.Items); };
        leftActions.Controls.Add(btnAddAll);

        _lstPicked = new ListBox();
        _lstPicked.Dock = DockStyle.Top;
        _lstPicked.Height = 208;
        _lstPicked.SelectionMode = SelectionMode.MultiExtended;
        split.Panel2.Controls.Add(_lstPicked);
        Label rightHeader = new Label();
        rightHeader.Text = Lang.T("已选位号", "Selected tags");
        rightHeader.Height = 18;
        rightHeader.Dock = DockStyle.Top;
        split.Panel2.Controls.Add(rightHeader);
        Panel rightActions = new Panel();
        rightActions.Dock = DockStyle.Bottom;
        rightActions.Height = 30;
        split.Panel2.Controls.Add(rightActions);
        Button btnRemove = new Button(); btnRemove.Text = Lang.T("移除选中（释放句柄）", "Remove (release handles)"); btnRemove.SetBounds(0, 2, 160, 26);
        btnRemove.Click += delegate { RemovePicked(); };
        rightActions.Controls.Add(btnRemove);

        // ------- 时间范围 + 聚合 -------
        AddLabel(Lang.T("开始", "Start"), 10, 344, 36);
        // The default range is the last 24 hours, ending at construction time.
        _dtpStart = AddTimePicker(DateTime.Now.AddHours(-24), 48, 340);
        AddButton("1h", 208, 339, 36, delegate { QuickRange(1); });
        AddButton("24h", 248, 339, 38, delegate { QuickRange(24); });
        // 168 hours is seven days.
        AddButton("7d", 290, 339, 36, delegate { QuickRange(168); });
        AddLabel(Lang.T("结束", "End"), 334, 344, 32);
        _dtpEnd = AddTimePicker(DateTime.Now, 368, 340);
        AddLabel(Lang.T("桶数", "Buckets"), 534, 344, 52);
        // Buckets feed ReadProcessed and Times feeds ReadAtTime. Both are parsed only at query
        // time and replaced by 20 and 5 when they are not positive integers.
        _txtBuckets = AddTextBox("20", 588, 341, 40);
        AddLabel(Lang.T("时刻数", "Times"), 638, 344, 42);
        _txtAtTimes = AddTextBox("5", 682, 341, 34);

        AddLabel(Lang.T("聚合", "Agg"), 726, 344, 30);
        _cboAggregate = new ComboBox();
        // DropDownList limits the combo to AggregateEntry items, so SelectedAggregateId can always
        // cast the selection. The combo stays empty until LoadAggregates fills it.
        _cboAggregate.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboAggregate.SetBounds(758, 340, 140, 24);
        Controls.Add(_cboAggregate);
        AddButton(Lang.T("重载聚合", "Reload agg."), 902, 339, 84, delegate { LoadAggregates(); });

        // ------- 按钮 -------
        AddButton("ReadRaw", 10, 372, 90, delegate { ReadRaw(); });
        AddButton("ReadAtTime", 104, 372, 96, delegate { ReadAtTime(); });
        AddButton("ReadProcessed", 204, 372, 106, delegate { ReadProcessed(); });
        // Clearing the grid also makes ExportCsv refuse to write.
        AddButton(Lang.T("清结果", "Clear"), 314, 372, 70, delegate { _grid.Rows.Clear(); });
        AddButton(Lang.T("导出 CSV", "Export CSV"), 390, 372, 84, delegate { ExportCsv(); });

        // ------- 结果网格 -------
        _grid = new DataGridView();
        _grid.SetBounds(10, 404, 988, 230);
        _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(Col("TAGNAME", 250));
        _grid.Columns.Add(Col("VALUE", 150));
        _grid.Columns.Add(Col("CONFIDENCE", 190));
        _grid.Columns.Add(Col("TIMESTAMP", 170));
        // Only the tag column stretches with the window; the others keep fixed widths.
        DataGridViewTextBoxColumn tagCol = (DataGridViewTextBoxColumn)_grid.Columns[0];
        tagCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        tagCol.FillWeight = 100;
        tagCol.MinimumWidth = 150;
        Controls.Add(_grid);

        // ------- 状态栏 -------
        StatusStrip status = new StatusStrip();
        _lblConn = new ToolStripStatusLabel(Lang.T("未连接", "Not connected"));
        _lblConn.BorderSides = ToolStripStatusLabelBorderSides.Right;
        _statusBottom = new ToolStripStatusLabel(Lang.T("浏览服务器或直接输入 ProgID → 连接 → 浏览位号 → 加入 → 选时间/聚合查询。",
            "Browse servers or type a ProgID → Connect → Browse tags → Add → pick time/aggregate → query."));
        // Spring lets this label take the remaining strip width, which pushes the language combo
        // to the right edge.
        _statusBottom.Spring = true;
        _statusBottom.TextAlign = ContentAlignment.MiddleLeft;
        status.Items.Add(_lblConn);
        status.Items.Add(_statusBottom);
        ToolStripComboBox langCombo = new ToolStripComboBox();
        langCombo.Alignment = ToolStripItemAlignment.Right;
        langCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        langCombo.AutoSize = false;
        langCombo.Width = 96;
        langCombo.Items.Add("中文");
        langCombo.Items.Add("English");
        langCombo.SelectedIndex = Lang.En ? 1 : 0;
        langCombo.ToolTipText = "界面语言 / UI language";
        // Switching language restarts the process rather than relabelling controls. The choice is
        // saved, the session is written, a new instance starts with /resume, and this window
        // closes.
        langCombo.SelectedIndexChanged += delegate
        {
            bool en = langCombo.SelectedIndex == 1;
            // Ignores a reselect of the language already in use; the handler is attached after the
            // initial SelectedIndex, so that assignment does not reach it.
            if (en == Lang.En) return;
            Lang.En = en;
            Lang.Save("hda-explorer");
            SaveSession(); // 保留 ProgID 与已选位号，重启后回到同一上下文
            // If the new process cannot start, the error is swallowed and this window still
            // closes.
            try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/resume"); } catch { }
            Close();
        };
        status.Items.Add(langCombo);
        Controls.Add(status);

        // GetCommandLineArgs includes the executable path as its first entry. Flags are matched
        // exactly and case-sensitively, and each flag present adds its own Load handler.
        string[] args = Environment.GetCommandLineArgs();
        foreach (string arg in args)
        {
            if (arg == "/demo")
            {
                // /demo connects with the ProgID in the box, adds three fixed simulation tags and
                // runs an aggregated read as soon as the window loads.
                Load += delegate
                {
                    Connect();
                    List<string> demo = new List<string>();
                    demo.Add("Simulation.Clock.UtcNow");
                    demo.Add("Simulation.Random.Double");
                    demo.Add("Simulation.Random.Int32");
                    AddTag(demo);
                    ReadProcessed();
                };
            }
            else if (arg == "/resume")
            {
                string progId;
                string[] ids;
                // The session is read in the constructor so the ProgID is in the text box before
                // Connect reads it. A missing or unreadable file yields an empty ProgID and no
                // tags, which leaves the default in place.
                LoadSession(out progId, out ids);
                if (progId.Length > 0) _txtProgID.Text = progId;
                Load += delegate
                {
                    Connect();
                    // Tags are re-added only when the reconnect succeeded, which obtains fresh
                    // server handles for them.
                    if (_server != null && ids.Length > 0)
                    {
                        AddTag(new List<string>(ids));
                    }
                };
            }
        }
    }

    private void SetStatus(string text)
    {
        _statusBottom.Text = text;
    }

    // ------------------------------------------------------------------
    // 浏览服务器（本机 OpcEnum）
    // ------------------------------------------------------------------
    private void BrowseServers()
    {
        // Lists the HDA servers registered on this machine in a modal dialog. Picking one fills
        // the ProgID box and connects at once; cancelling only reports how many servers were
        // found.
        try
        {
            List<OpcServerInfo> servers = OpcServerBrowser.EnumerateServers(OpcServerBrowser.HdaCategories);
            using (Form dialog = new Form())
            using (ListView list = new ListView())
            {
                dialog.Text = Lang.T("浏览并选择 OPC HDA 服务器（本机 OpcEnum）", "Browse and select an OPC HDA server (local OpcEnum)");
                dialog.Font = Font;
                dialog.Icon = Icon;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(560, 340);
                list.SetBounds(10, 10, 540, 280);
                list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                list.View = View.Details;
                list.FullRowSelect = true;
                list.Columns.Add("ProgID", 240);
                list.Columns.Add(Lang.T("说明", "Description"), 290);
                for (int i = 0; i < servers.Count; i++)
                {
                    // The row index equals the index into servers, which is how the selection is
                    // mapped back below.
                    list.Items.Add(new ListViewItem(new string[] { servers[i].ProgId, servers[i].Description }));
                }
                Button ok = new Button(); ok.Text = Lang.T("选择并填入", "Select"); ok.DialogResult = DialogResult.OK; ok.SetBounds(374, 300, 90, 28); ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // Double-click accepts only when a row is selected; setting DialogResult closes
                // the modal dialog.
                list.DoubleClick += delegate { if (list.SelectedIndices.Count > 0) dialog.DialogResult = DialogResult.OK; };
                Button cancel = new Button(); cancel.Text = Lang.T("取消", "Cancel"); cancel.DialogResult = DialogResult.Cancel; cancel.SetBounds(468, 300, 82, 28); cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Controls.Add(list);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                // Preselecting the first row lets Enter on the default button choose it directly.
                if (list.Items.Count > 0) list.Items[0].Selected = true;
                if (dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndices.Count > 0)
                {
                    _txtProgID.Text = servers[list.SelectedIndices[0]].ProgId;
                    Connect();
                }
                else
                {
                    SetStatus(Lang.T("枚举到 " + servers.Count + " 台服务器（未选择）。", "Enumerated " + servers.Count + " servers (none selected)."));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from enumeration or from the dialog is shown with Describe's HRESULT
            // formatting.
            MessageBox.Show(Describe(ex), Lang.T("浏览服务器", "Browse servers"));
        }
    }

    // ------------------------------------------------------------------
    private void Connect()
    {
        // DisconnectCore runs first, so a new ProgID replaces the old server reference rather than
        // sitting beside it.
        try
        {
            DisconnectCore();
            // The old server is gone, so label and button say so until this connect succeeds.
            if (_lblConn != null) _lblConn.Text = Lang.T("未连接", "Not connected");
            _btnConnect.Text = Lang.T("连接", "Connect");
            // With throwOnError false, an unregistered ProgID comes back as null and is handled as
            // a message instead of an exception.
            Type type = Type.GetTypeFromProgID(_txtProgID.Text.Trim(), false);
            if (type == null)
            {
                MessageBox.Show(Lang.T("ProgID 未注册：", "ProgID not registered: ") + _txtProgID.Text, Lang.T("连接失败", "Connect failed"));
                return;
            }
            // Creating the instance activates the COM server, which may start a separate server
            // process.
            object coObject = Activator.CreateInstance(type);
            _server = (IOPCHDA_Server)coObject;
            // Both casts query the same object. A server lacking either interface throws
            // InvalidCastException, which is caught below.
            _syncRead = (IOPCHDA_SyncRead)_server;
            try
            {
                IOPCCommon common = coObject as IOPCCommon;
                // The client name is the machine name plus this executable's full path. A failure
                // here is ignored and does not stop the connection.
                if (common != null) common.SetClientName(Environment.MachineName + "\\" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception) { }
            if (_lblConn != null) _lblConn.Text = Lang.T("已连接 ", "Connected ") + _txtProgID.Text.Trim();
            SetStatus(Lang.T("已连接 ", "Connected ") + _txtProgID.Text.Trim() + Lang.T("（跨进程 COM，服务器进程已由 COM 激活）。", " (cross-process COM, server process activated by COM)."));
            _btnConnect.Text = Lang.T("断开", "Disconnect");
            // These three calls all need _server, so they run after it is set. Each reports its
            // own errors, so a failed browse does not undo the connection.
            BrowseTags();
            LoadAggregates();
            ShowStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Describe(ex), Lang.T("连接失败", "Connect failed"));
        }
    }

    /// <summary>
    /// Resets the form to its unconnected state: picked item handles released, interfaces
    /// dropped, tag lists, picks and results cleared, and both labels reset.
    /// </summary>
    private void Disconnect()
    {
        // The server keeps item handles until they are released, so the picked ones go back
        // before the lists are cleared.
        if (_server != null && _picked.Count > 0)
        {
            try { int[] errors; _server.ReleaseItemHandles(_picked.Count, PickedHandles(), out errors); } catch { }
        }
        DisconnectCore();
        _lstPicked.Items.Clear();
        _picked.Clear();
        _lstTags.Items.Clear();
        _grid.Rows.Clear();
        SetStatus(Lang.T("已断开。", "Disconnected."));
        if (_lblConn != null) _lblConn.Text = Lang.T("未连接", "Not connected");
        _btnConnect.Text = Lang.T("连接", "Connect");
    }

    /// <summary>
    /// Touches no controls, so Connect can reuse it before a new activation without wiping the
    /// user's lists.
    /// </summary>
    private void DisconnectCore()
    {
        // The sync-read interface shares the server's wrapper; releasing it ends the connection
        // now rather than at a later garbage collection.
        try { if (_server != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_server); } catch { }
        _server = null;
        _syncRead = null;
    }

    // ------------------------------------------------------------------
    private void ShowStatus()
    {
        // Writes historian state, version and time values to the status bar. Errors also go to the
        // status bar rather than a dialog, which keeps the automatic call from Connect quiet.
        if (_server == null) { MessageBox.Show(Lang.T("请先连接。", "Connect first."), Lang.T("提示", "Notice")); return; }
        try
        {
            int hrStatus;
            IntPtr ftStart, ftCurrent, vendorInfo, reservedPtr;
            ushort majorVersion, minorVersion, buildNumber;
            int reserved;
            // The two time outputs are pointers to FILETIME values; in this call's out order the
            // current time comes before the start time.
            int hr = _server.GetHistorianStatus(out hrStatus, out ftCurrent, out ftStart,
                out majorVersion, out minorVersion, out buildNumber, out reserved, out vendorInfo, out reservedPtr);
            // Each time pointer is read as a 64-bit FILETIME only when both the pointer and the
            // value are non-zero, otherwise '-' is shown. The oldest time includes the date; the
            // current time shows only the clock.
            string text = Lang.T("历史库=", "Historian=") + HistorianStatusText(hrStatus) + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) +
                          Lang.T(" 版本=", " Ver=") + majorVersion + "." + minorVersion + "." + buildNumber +
                          Lang.T(" 最旧=", " Oldest=") + ((ftStart != IntPtr.Zero && System.Runtime.InteropServices.Marshal.ReadInt64(ftStart) != 0) ? DateTime.FromFileTimeUtc(System.Runtime.InteropServices.Marshal.ReadInt64(ftStart)).ToLocalTime().ToString("MM-dd HH:mm:ss") : "-") +
                          Lang.T(" 当前时刻=", " Now=") + ((ftCurrent != IntPtr.Zero) ? (System.Runtime.InteropServices.Marshal.ReadInt64(ftCurrent) != 0 ? DateTime.FromFileTimeUtc(System.Runtime.InteropServices.Marshal.ReadInt64(ftCurrent)).ToLocalTime().ToString("HH:mm:ss") : "-") : "-");
            SetStatus(text);
        }
        catch (Exception ex)
        {
            SetStatus(Lang.T("GetHistorianStatus 异常：", "GetHistorianStatus error: ") + Describe(ex));
        }
    }

    /// <summary>
    /// Maps 1, 2 and 3 to UP, DOWN and DEGRADED; any other value prints as '?' plus the number, so
    /// 7 gives '?7'.
    /// </summary>
    private static string HistorianStatusText(int status)
    {
        return status == 1 ? "UP" : status == 2 ? "DOWN" : status == 3 ? "DEGRADED" : "?" + status.ToString(CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    // 浏览服务器位号 + 取句柄
    // ------------------------------------------------------------------
    private void BrowseTags()
    {
        // Creates an unfiltered browser, enumerates names from it in batches, replaces _allTags
        // with the result and refills the list through the current filter.
        if (_server == null) { MessageBox.Show(Lang.T("请先连接。", "Connect first."), Lang.T("提示", "Notice")); return; }
        try
        {
            IOPCHDA_Browser browser;
            int[] continuationPoints;
            // A zero filter count with empty arrays requests an unfiltered browse. A non-zero hr
            // or a null browser stops here, with the hr shown in the status bar.
            int hr = _server.CreateBrowse(0, new int[0], new int[0], new object[0], out browser, out continuationPoints);
            if (hr != 0 || browser == null)
            {
                SetStatus("CreateBrowse hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }
            System.Runtime.InteropServices.ComTypes.IEnumString enumerator;
            hr = browser.GetEnum(2, out enumerator);
            if (hr != 0 || enumerator == null)
            {
                // The finally below that releases the browser is not reached from here.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(browser);
                SetStatus("Browser.GetEnum hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }
            List<string> names = new List<string>();
            string[] batch = new string[32];
            // IEnumString.Next reports the fetched count through a raw pointer, so a 4-byte
            // unmanaged int is allocated once and reused for every batch.
            IntPtr pFetched = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                while (true)
                {
                    // Reset to zero on each pass, so a server that does not write the count ends
                    // the loop instead of reusing the last value.
                    System.Runtime.InteropServices.Marshal.WriteInt32(pFetched, 0);
                    enumerator.Next(batch.Length, batch, pFetched);
                    int fetched = System.Runtime.InteropServices.Marshal.ReadInt32(pFetched);
                    for (int i = 0; i < fetched; i++) names.Add(batch[i]);
                    // The loop ends on the first empty batch, so a short but non-empty batch
                    // triggers one more call. For example, 70 names arrive as 32, 32, 6, then 0.
                    if (fetched == 0) break;
                }
            }
            finally
            {
                // Frees the count buffer and releases both COM objects even if Next throws.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pFetched);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(enumerator);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(browser);
            }
            _allTags = names.ToArray();
            FillTagList();
            SetStatus(Lang.T("浏览到 " + _allTags.Length + " 个历史位号（双击或「全部加入」）。", "Browsed " + _allTags.Length + " HDA tags (double-click or Add all)."));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Describe(ex), Lang.T("浏览位号", "Browse tags"));
        }
    }

    /// <summary>
    /// Keeps cached names that contain the filter as a case-insensitive substring; an empty filter
    /// shows all. For example, the filter 'random' keeps 'Simulation.Random.Double'.
    /// </summary>
    private void FillTagList()
    {
        // BeginUpdate and EndUpdate suppress repaints while a long list is re-added.
        _lstTags.BeginUpdate();
        _lstTags.Items.Clear();
        string filter = _txtFilter.Text.Trim();
        for (int i = 0; i < _allTags.Length; i++)
        {
            if (filter.Length == 0 || _allTags[i].IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _lstTags.Items.Add(_allTags[i]);
            }
        }
        _lstTags.EndUpdate();
    }

    /// <summary>
    /// Returns the live selected-items collection of _lstTags, which AddTag iterates as an IList.
    /// </summary>
    private ListBox.SelectedObjectCollection GetTagSelection()
    {
        return _lstTags.SelectedItems;
    }

    /// <summary>
    /// Collects tag strings from any list and asks the server for all handles in one call, keeping
    /// only tags whose per-item error is zero. There is no duplicate check, so adding a tag twice
    /// gives it a second entry and a second handle.
    /// </summary>
    private void AddTag(System.Collections.IList items)
    {
        if (_server == null) { MessageBox.Show(Lang.T("请先连接。", "Connect first."), Lang.T("提示", "Notice")); return; }
        List<string> ids = new List<string>();
        if (items != null)
        {
            foreach (object item in items)
            {
                if (item != null) ids.Add(item.ToString());
            }
        }
        // With an empty collection it falls back to the single selected item; with nothing
        // selected it stops with a message.
        if (ids.Count == 0 && _lstTags.SelectedItem != null) ids.Add(_lstTags.SelectedItem.ToString());
        if (ids.Count == 0) { MessageBox.Show(Lang.T("先在左侧选择位号。", "Select tags on the left first."), Lang.T("加入", "Add")); return; }
        string[] itemIdsRaw = ids.ToArray();
        int[] clientHandles = new int[itemIdsRaw.Length];
        // Client handles are TickCount modulo 100000 plus a 1-based index. For example, TickCount
        // 1234567 gives 34568 and 34569 for the first two tags. They are sent to the server but
        // not stored.
        for (int i = 0; i < clientHandles.Length; i++) clientHandles[i] = Environment.TickCount % 100000 + i + 1;
        int[] serverHandles;
        int[] errors;
        int hr = _server.GetItemHandles(itemIdsRaw.Length, itemIdsRaw, clientHandles, out serverHandles, out errors);
        int added = 0;
        for (int i = 0; i < itemIdsRaw.Length; i++)
        {
            // A missing or short errors array counts as success for that index. A handle is stored
            // only if serverHandles also has that index.
            int err = (errors != null && i < errors.Length) ? errors[i] : 0;
            if (err == 0 && serverHandles != null && i < serverHandles.Length)
            {
                PickedItem item = new PickedItem(); item.ItemId = itemIdsRaw[i]; item.Handle = serverHandles[i];
                _picked.Add(item);
                _lstPicked.Items.Add(item);
                added++;
            }
            else
            {
                // Each failing tag writes its own status line, but the summary below replaces it,
                // so the summary is what stays visible.
                SetStatus("GetItemHandles " + itemIdsRaw[i] + " err=0x" + err.ToString("X8", CultureInfo.InvariantCulture));
            }
        }
        SetStatus("GetItemHandles hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) +
                  Lang.T(" 加入 " + added + " 项，已选 " + _picked.Count + " 项。", " added " + added + ", selected " + _picked.Count + "."));
    }

    /// <summary>
    /// Does nothing when disconnected or when nothing is selected. The selection is copied out
    /// first, because removing items from the ListBox would change SelectedItems during the loop.
    /// </summary>
    private void RemovePicked()
    {
        if (_server == null || _lstPicked.SelectedItems.Count == 0) return;
        List<PickedItem> selected = new List<PickedItem>();
        foreach (object obj in _lstPicked.SelectedItems) selected.Add((PickedItem)obj);
        int[] handles = new int[selected.Count];
        for (int i = 0; i < selected.Count; i++) handles[i] = selected[i].Handle;
        int[] errors;
        int hr = _server.ReleaseItemHandles(handles.Length, handles, out errors);
        // Entries are removed locally whatever hr and per-item errors the release call returned.
        foreach (PickedItem item in selected)
        {
            _picked.Remove(item);
            _lstPicked.Items.Remove(item);
        }
        SetStatus("ReleaseItemHandles hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) +
                  Lang.T(" 剩余 " + _picked.Count + " 项。", " remaining " + _picked.Count + "."));
    }

    /// <summary>
    /// Builds the handle array in _picked order. Every read passes this array, which is what lets
    /// Dump pair result i with _picked[i].
    /// </summary>
    private int[] PickedHandles()
    {
        int[] handles = new int[_picked.Count];
        for (int i = 0; i < handles.Length; i++) handles[i] = _picked[i].Handle;
        return handles;
    }

    /// <summary>
    /// Falls back to '#index' when the server returns more items than were sent; for example, index
    /// 3 with two picks shows '#3'.
    /// </summary>
    private string PickedId(int index)
    {
        if (index >= _picked.Count) return "#" + index;
        return _picked[index].ItemId;
    }

    // ------------------------------------------------------------------
    // 查询：ReadRaw / ReadAtTime / ReadProcessed
    // ------------------------------------------------------------------
    private void ReadRaw()
    {
        // Reads stored raw values for all picked handles between the two picker times, which
        // MakeTime turns into UTC FILETIMEs. The result header shows the local range and the hr.
        if (!EnsureReady()) return;
        try
        {
            int[] handles = PickedHandles();
            OpcHdaTimeNative start = MakeTime(_dtpStart.Value);
            OpcHdaTimeNative end = MakeTime(_dtpEnd.Value);
            OpcHdaItemNative[] values; int[] errors;
            int hr = _syncRead.ReadRaw(ref start, ref end, 0, 1, handles.Length, handles, out values, out errors);
            Dump("ReadRaw [" + _dtpStart.Value.ToString("MM-dd HH:mm") + " ~ " + _dtpEnd.Value.ToString("MM-dd HH:mm") + "] hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture), values, errors);
        }
        catch (Exception ex) { SetStatus("ReadRaw " + Lang.T("异常：", "error: ") + Describe(ex)); }
    }

    /// <summary>
    /// Spreads n timestamps evenly from start to end inclusive and asks for each item's value at
    /// those times.
    /// </summary>
    private void ReadAtTime()
    {
        if (!EnsureReady()) return;
        try
        {
            int[] handles = PickedHandles();
            int n;
            // Non-numeric input, or a value below 1, falls back to 5.
            if (!int.TryParse(_txtAtTimes.Text.Trim(), out n) || n < 1) n = 5;
            OpcFileTime[] times = new OpcFileTime[n];
            long span = _dtpEnd.Value.Ticks - _dtpStart.Value.Ticks;
            for (int i = 0; i < n; i++)
            {
                // For n above 1, step i is span times i divided by (n−1), so both ends are
                // included: 24 h with n = 5 gives start, +6 h, +12 h, +18 h and end. n = 1 uses
                // the start alone, which also avoids dividing by zero.
                DateTime t = n == 1 ? _dtpStart.Value : _dtpStart.Value.AddTicks(span * i / (n - 1));
                times[i] = ToFileTime(t);
            }
            OpcHdaItemNative[] values; int[] errors;
            int hr = _syncRead.ReadAtTime(n, times, handles.Length, handles, out values, out errors);
            Dump("ReadAtTime [" + n + Lang.T(" 均匀时刻]", " uniform timestamps]") + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture), values, errors);
        }
        catch (Exception ex) { SetStatus("ReadAtTime " + Lang.T("异常：", "error: ") + Describe(ex)); }
    }

    /// <summary>
    /// Splits the range into equal buckets and asks the server to apply the selected aggregate in
    /// each bucket, using the same aggregate for every item.
    /// </summary>
    private void ReadProcessed()
    {
        if (!EnsureReady()) return;
        try
        {
            int[] handles = PickedHandles();
            int buckets;
            // Zero, negative or non-numeric bucket counts fall back to 20.
            if (!int.TryParse(_txtBuckets.Text.Trim(), out buckets) || buckets <= 0) buckets = 20;
            int aggId = SelectedAggregateId();
            OpcHdaTimeNative start = MakeTime(_dtpStart.Value);
            OpcHdaTimeNative end = MakeTime(_dtpEnd.Value);
            // Resolution is the bucket width as a duration in 100 ns ticks, a unit DateTime ticks
            // and FILETIME share. For example, 24 h / 20 = 72 min = 43,200,000,000 ticks. Math.Max
            // keeps it at least 1 tick when the end is not after the start.
            OpcFileTime resolution = ToFileTimeTicks(Math.Max(1L, (_dtpEnd.Value.Ticks - _dtpStart.Value.Ticks) / buckets));
            int[] aggregates = new int[handles.Length];
            // The aggregate array runs parallel to handles, with one entry per item.
            for (int i = 0; i < aggregates.Length; i++) aggregates[i] = aggId;
            OpcHdaItemNative[] values; int[] errors;
            int hr = _syncRead.ReadProcessed(ref start, ref end, resolution, handles.Length, handles, aggregates, out values, out errors);
            Dump("ReadProcessed [" + _cboAggregate.Text + ", " + buckets + Lang.T(" 桶]", " buckets]") + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture), values, errors);
        }
        catch (Exception ex) { SetStatus("ReadProcessed " + Lang.T("异常：", "error: ") + Describe(ex)); }
    }

    /// <summary>
    /// Shared precondition for every read: a live server and at least one picked handle. When
    /// either is missing, a message names the step still to do.
    /// </summary>
    private bool EnsureReady()
    {
        if (_server == null) { MessageBox.Show(Lang.T("请先连接。", "Connect first."), Lang.T("提示", "Notice")); return false; }
        if (_picked.Count == 0) { MessageBox.Show(Lang.T("请先浏览位号并「加入」（取句柄）。", "Browse tags and add them first."), Lang.T("提示", "Notice")); return false; }
        return true;
    }

    // ------------------------------------------------------------------
    // 结果展示：Value / Quality / Timestamp
    // ------------------------------------------------------------------
    private void Dump(string header, OpcHdaItemNative[] values, int[] errors)
    {
        // Rebuilds the grid from the native results, adding dwCount rows per item; each row reads
        // the k-th timestamp, quality and VARIANT from the item's three arrays by byte offset. The
        // count in this status line is the number of items returned, not the number of rows.
        SetStatus(header + "  " + Lang.T("结果 " + (values == null ? 0 : values.Length) + " 项", (values == null ? 0 : values.Length) + " rows"));
        _grid.SuspendLayout();
        try
        {
            _grid.Rows.Clear();
            // A null result leaves the grid empty after clearing it.
            if (values == null) return;
            // A VARIANT is 16 bytes in a 32-bit process and 24 bytes in a 64-bit one, so
            // IntPtr.Size picks the stride between values.
            int pitch = IntPtr.Size == 8 ? 24 : 16; // sizeof(VARIANT)
            for (int i = 0; i < values.Length; i++)
            {
                // Errors pair with items by index. A missing entry counts as zero and adds nothing
                // to the row.
                int err = (errors != null && i < errors.Length) ? errors[i] : 0;
                string itemId = PickedId(i);
                int count = values[i].dwCount;
                if (count == 0)
                {
                    // An item with no values still gets one row, so every picked tag appears in
                    // the output.
                    _grid.Rows.Add(itemId, "-", Lang.T("无数据", "No data") + (err != 0 ? " err=0x" + err.ToString("X8", CultureInfo.InvariantCulture) : ""), "-");
                    continue;
                }
                for (int k = 0; k < count; k++)
                {
                    // Timestamps are 8-byte UTC FILETIMEs at offset k·8. A null array yields
                    // MinValue, which is shown as '-'.
                    DateTime stamp = values[i].pftTimeStamps == IntPtr.Zero
                        ? DateTime.MinValue
                        : DateTime.FromFileTimeUtc(System.Runtime.InteropServices.Marshal.ReadInt64(values[i].pftTimeStamps, k * 8));
                    // Qualities are 4-byte values at offset k·4; a null array is treated as
                    // quality 0.
                    int quality = values[i].pdwQualities == IntPtr.Zero
                        ? 0 : System.Runtime.InteropServices.Marshal.ReadInt32(values[i].pdwQualities, k * 4);
                    string value = "?";
                    if (values[i].pvDataValues != IntPtr.Zero)
                    {
                        try
                        {
                            // Converts the k-th VARIANT to a managed object. A conversion failure
                            // puts the exception type name in angle brackets instead of stopping
                            // the dump, and a null values array leaves '?'.
                            object v = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(values[i].pvDataValues + k * pitch);
                            value = Convert.ToString(v, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex) { value = "<" + ex.GetType().Name + ">"; }
                    }
                    // The quality column holds the decoded text, the raw hex and the item error
                    // only when it is non-zero, for example 'Good/RAW (0x000400C0)'.
                    _grid.Rows.Add(itemId, value, QualityText(quality) + " (0x" + quality.ToString("X8", CultureInfo.InvariantCulture)
                        + (err != 0 ? " err=0x" + err.ToString("X8", CultureInfo.InvariantCulture) : "") + ")",
                        stamp == DateTime.MinValue ? "-" : stamp.ToLocalTime().ToString("MM-dd HH:mm:ss.fff"));
                }
            }
        }
        finally { _grid.ResumeLayout(true); }
        // When more than 2000 rows were added, the status line is replaced by a hint to narrow the
        // range or raise the bucket count.
        if (_grid.Rows.Count > 2000)
            SetStatus(header + "  " + Lang.T("行数超 2000（截断显示），可缩小时间范围或增加桶数。", "Over 2000 rows (truncated); narrow the range or increase buckets."));
    }

    // ------------------------------------------------------------------
    // 导出结果网格为 CSV（UTF-8 BOM，Excel 直接可开）
    // ------------------------------------------------------------------
    private void ExportCsv()
    {
        // Writes the grid's header texts and cell values as CSV to a file the user chooses. An
        // empty grid stops here with a message, and cancelling the dialog writes nothing.
        if (_grid.Rows.Count == 0)
        {
            MessageBox.Show(Lang.T("没有可导出的结果。", "No results to export."), Lang.T("导出 CSV", "Export CSV"));
            return;
        }
        using (SaveFileDialog dlg = new SaveFileDialog())
        {
            dlg.Filter = "CSV (*.csv)|*.csv";
            // The default file name embeds the current local time as yyyyMMdd-HHmmss, so
            // successive exports get distinct default names.
            dlg.FileName = "selvirio-hda-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // UTF8Encoding(true) emits a byte-order mark, and false as the second argument
                // overwrites an existing file.
                using (StreamWriter w = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true)))
                {
                    for (int c = 0; c < _grid.Columns.Count; c++)
                    {
                        if (c > 0) w.Write(",");
                        w.Write(CsvCell(_grid.Columns[c].HeaderText));
                    }
                    w.WriteLine();
                    foreach (DataGridViewRow row in _grid.Rows)
                    {
                        for (int c = 0; c < _grid.Columns.Count; c++)
                        {
                            if (c > 0) w.Write(",");
                            object v = row.Cells[c].Value;
                            // Null cells become empty fields, and every value passes through
                            // CsvCell.
                            w.Write(CsvCell(v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture)));
                        }
                        w.WriteLine();
                    }
                }
                SetStatus(Lang.T("已导出 " + _grid.Rows.Count + " 行 → " + dlg.FileName, "Exported " + _grid.Rows.Count + " rows → " + dlg.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Describe(ex), Lang.T("导出 CSV", "Export CSV"));
            }
        }
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote or a line feed, and doubles the
    /// inner quotes: a"b,c becomes "a""b,c". Null becomes an empty field.
    /// </summary>
    private static string CsvCell(string text)
    {
        if (text == null) return "";
        if (text.IndexOf(',') >= 0 || text.IndexOf('"') >= 0 || text.IndexOf('\n') >= 0)
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        return text;
    }

    // ------------------------------------------------------------------
    // 聚合列表：优先从服务器枚举（GetAggregates），失败回退内置表
    // ------------------------------------------------------------------
    private void LoadAggregates()
    {
        // Fills the aggregate combo from the server's list. It falls back to the built-in table
        // when disconnected, when the call fails or returns nothing, or when it throws.
        if (_server == null) { FillFallbackAggregates(); SetStatus(Lang.T("未连接：已用内置聚合列表（" + _cboAggregate.Items.Count + " 种）。", "Not connected: built-in aggregate list (" + _cboAggregate.Items.Count + ").")); return; }
        try
        {
            int count;
            IntPtr pIds, pNames, pDesc;
            // Returns a count and three native arrays: 4-byte ids, plus pointers to Unicode name
            // and description strings.
            int hr = _server.GetAggregates(out count, out pIds, out pNames, out pDesc);
            // Any non-zero hr, a null id array or a non-positive count switches to the built-in
            // list.
            if (hr != 0 || pIds == IntPtr.Zero || count <= 0)
            { FillFallbackAggregates(); SetStatus("GetAggregates hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + Lang.T("，已用内置聚合列表（" + _cboAggregate.Items.Count + " 种）。", " — built-in aggregate list (" + _cboAggregate.Items.Count + ")."));
                return; }
            // The previous selection is remembered, so a reload keeps the user's choice when the
            // server still offers that id.
            object selected = _cboAggregate.SelectedItem;
            _cboAggregate.BeginUpdate();
            _cboAggregate.Items.Clear();
            for (int i = 0; i < count; i++)
            {
                AggregateEntry entry = new AggregateEntry();
                entry.Id = System.Runtime.InteropServices.Marshal.ReadInt32(pIds, i * 4);
                if (pNames != IntPtr.Zero)
                {
                    // Each name pointer is read at offset i·IntPtr.Size. A null pointer shows '?',
                    // and a null name array shows '?' plus the id.
                    IntPtr pName = System.Runtime.InteropServices.Marshal.ReadIntPtr(pNames, i * IntPtr.Size);
                    entry.Name = pName == IntPtr.Zero ? "?" : System.Runtime.InteropServices.Marshal.PtrToStringUni(pName);
                }
                else entry.Name = "?" + entry.Id;
                _cboAggregate.Items.Add(entry);
            }
            _cboAggregate.EndUpdate();
            // 默认选 Interpolative(1)；若之前已选中某项则保持
            int defaultIndex = 0;
            // If several entries have id 1, the last one wins, and a remembered selection
            // overrides it; with neither, index 0 is used. For example, ids 3, 1, 5 with a
            // previous Average(3) selects index 0.
            for (int i = 0; i < _cboAggregate.Items.Count; i++)
                if (((AggregateEntry)_cboAggregate.Items[i]).Id == 1) { defaultIndex = i; }
            if (selected is AggregateEntry)
                for (int i = 0; i < _cboAggregate.Items.Count; i++)
                    if (((AggregateEntry)_cboAggregate.Items[i]).Id == ((AggregateEntry)selected).Id) { defaultIndex = i; }
            _cboAggregate.SelectedIndex = defaultIndex;
            SetStatus(Lang.T("重载聚合：服务器返回 " + count + " 种（hr=0x00000000），已选中 " + (_cboAggregate.SelectedItem != null ? ((AggregateEntry)_cboAggregate.SelectedItem).Name : "?") + "，可在下拉框改选。", "Reloaded: server returned " + count + " aggregates, selected " + (_cboAggregate.SelectedItem != null ? ((AggregateEntry)_cboAggregate.SelectedItem).Name : "?") + "."));
            try
            {
                // The native arrays are freed only on this success path, after all values have
                // been copied; errors while freeing are ignored.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pIds);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pNames);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pDesc);
            }
            catch { }
        }
        catch (Exception ex)
        {
            SetStatus(Lang.T("GetAggregates 异常，用内置聚合：", "GetAggregates error, built-in list: ") + Describe(ex));
            FillFallbackAggregates();
        }
    }

    /// <summary>
    /// Replaces the combo with nine fixed id/name pairs and selects the first, Interpolative (1).
    /// The two arrays must keep the same length and order.
    /// </summary>
    private void FillFallbackAggregates()
    {
        int[] ids = { 1 /*Interpolative*/, 3 /*Average*/, 4 /*TimeAverage*/, 5 /*Count*/, 8 /*Minimum*/, 10 /*Maximum*/, 11 /*Start*/, 12 /*End*/, 13 /*Delta*/ };
        string[] names = { "Interpolative", "Average", "TimeAverage", "Count", "Minimum", "Maximum", "Start", "End", "Delta" };
        _cboAggregate.Items.Clear();
        for (int i = 0; i < ids.Length; i++)
        {
            AggregateEntry entry = new AggregateEntry();
            entry.Id = ids[i];
            entry.Name = names[i];
            _cboAggregate.Items.Add(entry);
        }
        _cboAggregate.SelectedIndex = 0;
    }

    /// <summary>
    /// With nothing selected it returns 1, the same id the built-in list selects first.
    /// </summary>
    private int SelectedAggregateId()
    {
        AggregateEntry picked = _cboAggregate.SelectedItem as AggregateEntry;
        return picked == null ? 1 : picked.Id;
    }

    /// <summary>
    /// Bits 6–7 give the major quality: 3 is Good, 0 is Bad, and 1 or 2 is Uncertain. Bit 0x40000
    /// is then labelled RAW, otherwise 0x80000 is labelled CALC, otherwise '-'. For example,
    /// 0x00080040 has major 1 and gives 'Uncertain/CALC'.
    /// </summary>
    private static string QualityText(int quality)
    {
        int major = (quality >> 6) & 0x3;
        string majorText = major == 3 ? "Good" : (major == 0 ? "Bad" : "Uncertain");
        string substatus = (quality & 0x40000) != 0 ? "RAW" : ((quality & 0x80000) != 0 ? "CALC" : "-");
        return majorText + "/" + substatus;
    }

    /// <summary>
    /// Converts local time to UTC and rebases DateTime ticks from year 1 to the 1601 FILETIME
    /// epoch. Both count 100 ns units, so only the offset changes. Unspecified-kind picker values
    /// are treated as local by ToUniversalTime.
    /// </summary>
    private static OpcFileTime ToFileTime(DateTime localTime)
    {
        return ToFileTimeTicks(localTime.ToUniversalTime().Ticks - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks);
    }

    /// <summary>
    /// Splits a 64-bit tick count into two 32-bit halves, so 0x1_00000005 gives low 5 and high 1.
    /// The casts keep the bit pattern, so a low half at or above 0x80000000 is stored as a negative
    /// int.
    /// </summary>
    private static OpcFileTime ToFileTimeTicks(long fileTimeTicks)
    {
        OpcFileTime ft = new OpcFileTime();
        ft.dwLowDateTime = (int)(fileTimeTicks & 0xFFFFFFFFL);
        ft.dwHighDateTime = (int)(fileTimeTicks >> 32);
        return ft;
    }

    /// <summary>
    /// Builds a time argument carried by its FILETIME, with bString 0 and no time string.
    /// </summary>
    private static OpcHdaTimeNative MakeTime(DateTime localTime)
    {
        OpcHdaTimeNative time = new OpcHdaTimeNative();
        time.bString = 0;
        time.szTime = null;
        time.ftTime = ToFileTime(localTime);
        return time;
    }

    /// <summary>
    /// Sets the end to now and the start the given hours earlier. The two DateTime.Now reads can
    /// differ by a few milliseconds.
    /// </summary>
    private void QuickRange(double hours)
    {
        _dtpEnd.Value = DateTime.Now;
        _dtpStart.Value = DateTime.Now.AddHours(-hours);
    }

    private static DataGridViewTextBoxColumn Col(string header, int width)
    {
        DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
        column.HeaderText = header;
        column.Width = width;
        return column;
    }

    /// <summary>
    /// COM exceptions show their HRESULT as 8 hex digits plus the message; any other exception
    /// shows its type name and message, for example 'InvalidCastException: …'.
    /// </summary>
    private static string Describe(Exception exception)
    {
        System.Runtime.InteropServices.COMException com = exception as System.Runtime.InteropServices.COMException;
        if (com != null)
            return "HRESULT=0x" + com.ErrorCode.ToString("X8", CultureInfo.InvariantCulture) + " " + com.Message;
        return exception.GetType().Name + ": " + exception.Message;
    }

    private void AddLabel(string text, int x, int y, int w)
    {
        AddLabel(text, x, y, w, true);
    }

    private void AddLabel(string text, int x, int y, int w, bool anchorRight)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.SetBounds(x, y, w, 22);
        Controls.Add(label);
    }

    private TextBox AddTextBox(string text, int x, int y, int w)
    {
        TextBox textBox = new TextBox();
        textBox.Text = text;
        textBox.SetBounds(x, y, w, 23);
        Controls.Add(textBox);
        return textBox;
    }

    /// <summary>
    /// Pickers show seconds and use up-down spinners instead of a calendar drop-down.
    /// </summary>
    private DateTimePicker AddTimePicker(DateTime value, int x, int y)
    {
        DateTimePicker picker = new DateTimePicker();
        picker.Format = DateTimePickerFormat.Custom;
        picker.CustomFormat = "yyyy-MM-dd HH:mm:ss";
        picker.ShowUpDown = true;
        picker.Value = value;
        picker.SetBounds(x, y, 160, 24);
        Controls.Add(picker);
        return picker;
    }

    private void AddButton(string text, int x, int y, int w, EventHandler handler)
    {
        Button button = new Button();
        button.Text = text;
        button.SetBounds(x, y, w, 26);
        button.Click += handler;
        Controls.Add(button);
    }

    /// <summary>
    /// STAThread puts the UI thread in a single-threaded apartment, which Windows Forms requires
    /// and in which the COM server objects are created.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Lang.Load is called before the form is constructed, because the constructor reads
        // Lang.En for its texts and widths.
        Lang.Load("hda-explorer");
        Application.Run(new HdaTesterForm());
    }

    /// <summary>
    /// The same instance sits in both _picked and _lstPicked. ToString gives the ListBox its
    /// display text, and Handle is the server handle from GetItemHandles.
    /// </summary>
    private sealed class PickedItem
    {
        public string ItemId;
        public int Handle;
        public override string ToString() { return ItemId; }
    }

    /// <summary>
    /// Combo item pairing an aggregate id with its name, displayed for example as 'Average(3)'.
    /// </summary>
    private sealed class AggregateEntry
    {
        public int Id;
        public string Name;
        public override string ToString() { return Name + "(" + Id.ToString(CultureInfo.InvariantCulture) + ")"; }
    }

    // ------------------------------------------------------------------
    // 会话记忆：语言切换重启后恢复 ProgID / 已选位号（自动重连并重新加入位号）
    // ------------------------------------------------------------------
    private static string SessionFile()
    {
        // A fixed path under the user's local application-data folder; SaveSession creates the
        // folder when needed.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio", "hda-explorer.session");
    }

    /// <summary>
    /// Writes the ProgID on the first line and one picked item id on each following line. Any error
    /// is swallowed, so a failed save means /resume finds an older file or none.
    /// </summary>
    private void SaveSession()
    {
        try
        {
            List<string> lines = new List<string>();
            lines.Add(_txtProgID.Text.Trim());
            foreach (PickedItem item in _picked) lines.Add(item.ItemId);
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile()));
            File.WriteAllLines(SessionFile(), lines.ToArray());
        }
        catch { }
    }

    /// <summary>
    /// Reads that format back: the trimmed first line is the ProgID, and later non-blank lines are
    /// tag ids. The outputs start empty, so a missing file or a read error leaves an empty ProgID
    /// and no tags.
    /// </summary>
    private static void LoadSession(out string progId, out string[] ids)
    {
        progId = "";
        ids = new string[0];
        try
        {
            if (File.Exists(SessionFile()))
            {
                string[] lines = File.ReadAllLines(SessionFile());
                if (lines.Length > 0)
                {
                    progId = lines[0].Trim();
                    List<string> tags = new List<string>();
                    for (int i = 1; i < lines.Length; i++) if (lines[i].Trim().Length > 0) tags.Add(lines[i].Trim());
                    ids = tags.ToArray();
                }
            }
        }
        catch { }
    }

}
