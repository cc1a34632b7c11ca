/*
 * Drives an interactive OPC DA client over COM. The user types a ProgID or picks one from the
 * local enumeration, and Connect creates one group whose item-management, sync-IO and
 * connection-point interfaces carry every later action. The tree browses the server address space
 * lazily. Tags picked there or typed in are added to the group and mirrored as grid rows whose Tag
 * holds the client and server handles, and reads, writes, removals and subscription callbacks all
 * find their rows through those handles. The nullable COM fields double as the connection state. A
 * language switch saves the ProgID and item list, restarts with /resume and rebuilds the same
 * session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using ZalviLor.OPC.DA.Core;

internal sealed class DaTesterForm : Form
{
    private readonly TextBox _txtProgID;
    private readonly TextBox _txtUpdateRate;
    private readonly TextBox _txtWriteValue;
    private readonly TreeView _tree;
    private readonly Button _btnConnect;
    private readonly DataGridView _grid;
    private readonly Button _btnSubscribe;
    private readonly StatusStrip _status;
    private readonly ToolStripStatusLabel _lblStatus;

    /// <summary>
    /// _server doubles as the connected flag for the Connect button and ShowStatus; Connect sets it
    /// and the interfaces below, and DisconnectCore nulls them all together.
    /// </summary>
    private IOPCServer _server;
    private IOPCBrowseServerAddressSpace _browse;
    /// <summary>
    /// Group object returned by AddGroup. It is cast to IOPCItemMgt and IConnectionPointContainer,
    /// and ToggleSubscribe and DisconnectCore take a non-null value to mean a group exists.
    /// </summary>
    private object _groupUnk;
    /// <summary>
    /// Server-side group handle written by AddGroup and passed back to RemoveGroup on disconnect.
    /// </summary>
    private int _hGroup;
    private IOPCItemMgt _itemMgt;
    private IOPCSyncIO _syncIO;
    /// <summary>
    /// Set only when subscribing, and reset to null on failure or in StopSubscribe, so AddItems and
    /// ToggleSubscribe read it as the subscribed flag.
    /// </summary>
    private IConnectionPoint _connectionPoint;
    /// <summary>
    /// Kept in a field so the callback object stays referenced while the server may still call it.
    /// </summary>
    private DaDataSink _sink;
    /// <summary>
    /// Cookie returned by Advise; Unadvise needs it to cancel that same subscription.
    /// </summary>
    private int _adviseCookie;
    private readonly TextBox _txtLog;

    /// <summary>
    /// Client handles start at 1 and only ever increase, across reconnects too, so every item added
    /// in one run gets a distinct hClient for RowByClient to match.
    /// </summary>
    private int _nextClientHandle = 1;

    public DaTesterForm()
    {
        Text = "Selvirio DA Explorer";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Microsoft YaHei UI", 9F);
        ClientSize = new Size(1008, 661);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(860, 520);

        AddLabel("ProgID", 10, 15, 48);
        // X positions and widths in this layout switch on Lang.En, so Lang must already be loaded
        // when the form is constructed, which Main ensures.
        _txtProgID = AddTextBox("ZalviLor.OPC.DAServer.1", 60, 12, Lang.En ? 196 : 230);
        AddButton(Lang.T("浏览", "Browse"), Lang.En ? 262 : 296, 11, 56, delegate { BrowseServers(); });
        _btnConnect = new Button();
        _btnConnect.Text = Lang.T("连接", "Connect");
        _btnConnect.SetBounds(Lang.En ? 324 : 358, 11, Lang.En ? 86 : 72, 26);
        // One button both connects and disconnects, chosen by whether _server is set.
        _btnConnect.Click += delegate { if (_server == null) Connect(); else Disconnect(); };
        this.Controls.Add(_btnConnect);
        AddLabel(Lang.T("更新率", "Rate"), Lang.En ? 416 : 436, 15, 42);
        _txtUpdateRate = AddTextBox("1000", Lang.En ? 460 : 480, 12, 44);
        AddLabel("ms", Lang.En ? 510 : 530, 15, 22);

        // 左树：双击添加，右键菜单给出按钮功能
        ContextMenuStrip treeMenu = new ContextMenuStrip();
        // These menu items are captured by the tree's MouseDown handler below, which enables them
        // per node.
        ToolStripMenuItem miStatus = new ToolStripMenuItem(Lang.T("服务器状态", "Server status"));
        miStatus.Click += delegate { ShowStatus(); };
        treeMenu.Items.Add(miStatus);
        ToolStripMenuItem miAddLeaf = new ToolStripMenuItem(Lang.T("添加本位号", "Add this tag"));
        miAddLeaf.Click += delegate { AddSelectedLeaf(); };
        treeMenu.Items.Add(miAddLeaf);

        _tree = new TreeView();
        _tree.Dock = DockStyle.Fill;
        _tree.LabelEdit = false;
        // AfterExpand drives lazy browsing: a branch fills its children the first time it is
        // opened.
        _tree.AfterExpand += TreeExpand;
        _tree.NodeMouseDoubleClick += delegate { AddSelectedLeaf(); };
        _tree.ContextMenuStrip = treeMenu;
        // Selecting the node under the pointer on any button press makes the context menu and
        // double-click act on that node; status is offered only on the root (no parent), and
        // adding only on leaf tags.
        _tree.MouseDown += delegate(object s, MouseEventArgs e)
        {
            TreeNode node = _tree.GetNodeAt(e.Location);
            _tree.SelectedNode = node;
            BrowseTag tag = node == null ? null : node.Tag as BrowseTag;
            miStatus.Enabled = node != null && node.Parent == null;
            miAddLeaf.Enabled = tag != null && tag.IsLeaf;
        };

        // 右列表：右键菜单「添加位号」「移除本项」
        ContextMenuStrip gridMenu = new ContextMenuStrip();
        gridMenu.Items.Add(Lang.T("添加位号…", "Add tag…"), null, delegate { ManualAdd(); });
        gridMenu.Items.Add(Lang.T("移除本项", "Remove"), null, delegate { RemoveSelected(); });
        _grid = new DataGridView();
        _grid.ContextMenuStrip = gridMenu;
        // A right click selects the clicked row first, so Remove, which uses SelectedRows[0], acts
        // on the row under the pointer; RowIndex is -1 on the header, which is skipped.
        _grid.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0) { _grid.ClearSelection(); _grid.Rows[e.RowIndex].Selected = true; }
        };
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // Read-only, single, full-row selection keeps SelectedRows[0] as the one row that Write
        // and Remove use.
        _grid.ReadOnly = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // ApplyState writes column indexes 1, 2 and 3 directly, so this column order must stay;
        // only the ItemID column fills spare width.
        _grid.Columns.Add(Col("TAGNAME", "ItemID", 240));
        DataGridViewColumn tagColumn = _grid.Columns[0];
        tagColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        ((DataGridViewTextBoxColumn)tagColumn).FillWeight = 100F;
        ((DataGridViewTextBoxColumn)tagColumn).MinimumWidth = 150;
        _grid.Columns.Add(Col("VALUE", "Value", 150));
        _grid.Columns.Add(Col("CONFIDENCE", "Quality", 130));
        _grid.Columns.Add(Col("TIMESTAMP", "Timestamp", 150));

        const AnchorStyles TR = AnchorStyles.Top | AnchorStyles.Right;
        AddButtonIn(Lang.T("读 Cache", "Read Cache"), Lang.En ? 540 : 558, 11, 92, TR, this, delegate { Read(true); });
        AddButtonIn(Lang.T("读 Device", "Read Device"), Lang.En ? 636 : 652, 11, 94, TR, this, delegate { Read(false); });
        _btnSubscribe = AddButtonIn(Lang.T("订阅", "Subscribe"), Lang.En ? 734 : 748, 11, Lang.En ? 94 : 86, TR, this, delegate { ToggleSubscribe(); });
        AddButtonIn(Lang.T("写 Device", "Write Device"), Lang.En ? 834 : 836, 11, 96, TR, this, delegate { WriteSelected(); });
        // Write Device turns this box's text into a typed value through ParseValue.
        _txtWriteValue = AddTextBoxIn(this, "42", Lang.En ? 936 : 934, 12, 66, TR);

        _txtLog = new TextBox();
        _txtLog.Multiline = true;
        _txtLog.ReadOnly = true;
        _txtLog.ScrollBars = ScrollBars.Vertical;
        _txtLog.Font = new Font("Consolas", 9F);
        _txtLog.BackColor = Color.White;
        _txtLog.BorderStyle = BorderStyle.FixedSingle;
        _txtLog.Dock = DockStyle.Fill;

        SplitContainer outer = new SplitContainer();
        outer.SetBounds(10, 44, 994, 594);
        outer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        outer.Orientation = Orientation.Vertical;
        outer.SplitterWidth = 6;
        outer.Panel1MinSize = 140;
        outer.Panel2MinSize = 320;
        this.Controls.Add(outer);
        outer.Panel1.Controls.Add(_tree);

        SplitContainer logSplit = new SplitContainer();
        logSplit.Dock = DockStyle.Fill;
        logSplit.Orientation = Orientation.Horizontal;
        logSplit.SplitterWidth = 6;
        logSplit.Panel1MinSize = 80;
        logSplit.Panel2MinSize = 40;
        outer.Panel2.Controls.Add(logSplit);
        logSplit.Panel1.Controls.Add(_grid);
        logSplit.Panel2.Controls.Add(_txtLog);

        // Splitter distances are set on Load, once the containers have their real size; the catch
        // swallows the exception raised when a distance breaks the panel min sizes. Example: an
        // outer client height of 594 gives max(120, 396) = 396 pixels for the grid.
        this.Load += delegate
        {
            try
            {
                outer.SplitterDistance = 220;
                logSplit.SplitterDistance = Math.Max(120, (outer.ClientSize.Height * 2) / 3);
            }
            catch { }
        };

        // 状态栏：左服务器状态 + 右界面语言（中文/English）
        _status = new StatusStrip();
        _lblStatus = new ToolStripStatusLabel(Lang.T("未连接：浏览 → 连接 → 树中双击位号（自动订阅）。",
            "Disconnected: Browse → Connect → double-click a tag in the tree (auto-subscribe)."));
        _status.Items.Add(_lblStatus);
        ToolStripComboBox langCombo = new ToolStripComboBox();
        langCombo.Alignment = ToolStripItemAlignment.Right;
        langCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        langCombo.AutoSize = false;
        langCombo.Width = 96;
        langCombo.Items.Add("中文");
        langCombo.Items.Add("English");
        langCombo.SelectedIndex = Lang.En ? 1 : 0;
        langCombo.ToolTipText = "界面语言 / UI language";
        // Changing language persists the choice and the current session, starts a new instance
        // with /resume and closes this one, so every caption is rebuilt; choosing the language
        // already active does nothing.
        langCombo.SelectedIndexChanged += delegate
        {
            bool en = langCombo.SelectedIndex == 1;
            if (en == Lang.En) { return; }
            Lang.En = en;
            Lang.Save("da-explorer");
            SaveSession();
            // A failure to start the new process is ignored and this form still closes.
            try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/resume"); } catch { }
            Close();
        };
        _status.Items.Add(langCombo);

        this.Controls.Add(_status);

        // The first element is the executable path, which matches neither switch.
        foreach (string a in Environment.GetCommandLineArgs())
        {
            if (a == "/demo")
            {
                // /demo connects on Load and adds three fixed items; AddItems then starts the
                // subscription once any are accepted.
                Load += delegate
                {
                    Connect();
                    AddItems(new string[] { "Simulation.Random.Int32", "Simulation.Random.Double", "Simulation.Text.Status" });
                };
            }
            else if (a == "/resume")
            {
                string savedProg;
                string[] savedIds;
                // The session is read here in the constructor so the ProgID box is filled before
                // Load connects; an empty saved ProgID keeps the default text.
                LoadSession(out savedProg, out savedIds);
                if (savedProg.Length > 0) { _txtProgID.Text = savedProg; }
                Load += delegate
                {
                    Connect();
                    // Items are restored only if Connect got as far as creating the group; Connect
                    // reports its own failures.
                    if (_itemMgt != null && savedIds.Length > 0) { AddItems(savedIds); }
                };
            }
        }
    }

    /// <summary>
    /// Lists the DA servers registered on this machine in a modal picker. Choosing one fills the
    /// ProgID box and connects at once, while cancelling or an empty selection only logs the count.
    /// Exceptions from enumeration or the dialog go to a message box, not the log.
    /// </summary>
    private void BrowseServers()
    {
        try
        {
            List<OpcServerInfo> foundServers = OpcServerBrowser.EnumerateServers(OpcServerBrowser.DaCategories);
            using (Form dialog = new Form())
            using (ListView list = new ListView())
            {
                dialog.Text = Lang.T("浏览并选择 OPC DA 服务器（本机 OpcEnum）", "Browse and select an OPC DA server (local OpcEnum)");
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
                for (int i = 0; i < foundServers.Count; i++)
                {
                    list.Items.Add(new ListViewItem(new string[] { foundServers[i].ProgId, foundServers[i].Description }));
                }
                Button ok = new Button();
                ok.Text = Lang.T("选择并填入", "Select");
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(374, 300, 90, 28);
                ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // Double-clicking with a row selected closes the dialog with OK, the same as the
                // Select button.
                list.DoubleClick += delegate { if (list.SelectedIndices.Count > 0) { dialog.DialogResult = DialogResult.OK; } };
                Button cancel = new Button();
                cancel.Text = Lang.T("取消", "Cancel");
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(468, 300, 82, 28);
                cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Controls.Add(list);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                // Preselecting the first entry lets Enter (the AcceptButton) choose it at once.
                if (list.Items.Count > 0) { list.Items[0].Selected = true; }
                if (dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndices.Count > 0)
                {
                    // SelectedIndices index straight into foundServers because the list rows were
                    // added in the same order.
                    _txtProgID.Text = foundServers[list.SelectedIndices[0]].ProgId;
                    Connect();
                }
                else
                {
                    Log(Lang.T("枚举到 " + foundServers.Count + " 台服务器（未选择）。", "Enumerated " + foundServers.Count + " servers (none selected)."));
                }
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(Describe(exception), Lang.T("浏览服务器", "Browse servers"));
        }
    }

    /// <summary>
    /// Tears down any session, creates the COM server from the ProgID, adds one group and gets its
    /// item-management and sync-IO interfaces, then builds the browse tree and shows status. An
    /// AddGroup or GetGroupByName failure calls Disconnect, which also resets the UI; an exception
    /// only shows a message box.
    /// </summary>
    private void Connect()
    {
        try
        {
            // Runs first so a reconnect stops the old subscription and removes the old group
            // before a new one is made. The old rows carry that group's handles, so they go too,
            // and the button shows the form as disconnected until this connect succeeds.
            DisconnectCore();
            _grid.Rows.Clear();
            _btnConnect.Text = Lang.T("连接", "Connect");
            // With throwOnError false, an unregistered ProgID returns null, which is handled just
            // below.
            Type serverType = Type.GetTypeFromProgID(_txtProgID.Text.Trim(), false);
            if (serverType == null)
            {
                MessageBox.Show(Lang.T("ProgID 未注册：", "ProgID not registered: ") + _txtProgID.Text, Lang.T("连接失败", "Connect failed"));
                return;
            }
            object server = Activator.CreateInstance(serverType);
            _server = (IOPCServer)server;
            // Browsing is optional: without this interface _browse stays null and
            // RefreshBrowseTree logs that instead of building a tree.
            _browse = _server as IOPCBrowseServerAddressSpace;
            try
            {
                IOPCCommon common = server as IOPCCommon;
                if (common != null)
                {
                    // Setting the client name is best-effort; the empty catch ignores a server
                    // that rejects it or a failed MainModule lookup.
                    common.SetClientName(Environment.MachineName + "\\" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                }
            }
            catch (Exception) { }

            Guid itemMgt = typeof(IOPCItemMgt).GUID;
            Guid syncIo = typeof(IOPCSyncIO).GUID;
            int updateRate;
            // A blank, non-numeric, zero or negative rate falls back to 1000 ms; for example "abc"
            // and "-5" both give 1000.
            if (!int.TryParse(_txtUpdateRate.Text.Trim(), out updateRate) || updateRate <= 0)
            {
                updateRate = 1000;
            }
            int revised;
            object iface;
            // AddGroup returns the group as the interface whose IID is in itemMgt and writes the
            // server-side handle into _hGroup, which RemoveGroup needs later.
            int hr = _server.AddGroup("Selvirio DA Explorer", 1, updateRate, 1, IntPtr.Zero, IntPtr.Zero, 1033, out _hGroup, out revised, ref itemMgt, out iface);
            if (hr != 0 || iface == null)
            {
                MessageBox.Show("AddGroup hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture), Lang.T("建组失败", "AddGroup failed"));
                Disconnect();
                return;
            }
            _groupUnk = iface;
            _itemMgt = (IOPCItemMgt)iface;
            // The same group is looked up again by the name given to AddGroup, this time for
            // IOPCSyncIO, so both names must stay identical.
            int hr2 = _server.GetGroupByName("Selvirio DA Explorer", ref syncIo, out iface);
            if (hr2 != 0 || iface == null)
            {
                MessageBox.Show("GetGroupByName(SyncIO) hr=0x" + hr2.ToString("X8", CultureInfo.InvariantCulture), Lang.T("取组失败", "GetGroup failed"));
                Disconnect();
                return;
            }
            _syncIO = (IOPCSyncIO)iface;
            Log(Lang.T("已连接 ", "Connected ") + _txtProgID.Text.Trim() + Lang.T("，组 Selvirio DA Explorer 句柄=", ", group handle=") + _hGroup.ToString() + Lang.T("（更新率 ", " (rate ") + updateRate.ToString() + Lang.T("ms、已激活）。", "ms, active)."));
            _btnConnect.Text = Lang.T("断开", "Disconnect");
            RefreshBrowseTree();
            ShowStatus();
        }
        catch (Exception exception)
        {
            MessageBox.Show(Describe(exception), Lang.T("连接失败", "Connect failed"));
        }
    }

    /// <summary>
    /// User-level disconnect. After DisconnectCore releases the COM state, it clears the grid,
    /// whose rows carry handles valid only in the removed group, and resets the status text and
    /// button caption.
    /// </summary>
    private void Disconnect()
    {
        DisconnectCore();
        _grid.Rows.Clear();
        Log(Lang.T("已断开。", "Disconnected."));
        _lblStatus.Text = Lang.T("未连接：浏览 → 连接 → 树中双击位号（自动订阅）。",
            "Disconnected: Browse → Connect → double-click a tag in the tree (auto-subscribe).");
        _btnConnect.Text = Lang.T("连接", "Connect");
    }

    /// <summary>
    /// Releases server state in dependency order: the subscription is unadvised first, while the
    /// group that owns the connection point still exists, and only then is the group removed and
    /// the group and server objects released. RemoveGroup and release errors are swallowed, so the
    /// fields are always cleared even if the server has gone away.
    /// </summary>
    private void DisconnectCore()
    {
        StopSubscribe();
        try
        {
            if (_server != null && _groupUnk != null)
            {
                _server.RemoveGroup(_hGroup, 1);
            }
        }
        catch { }
        try
        {
            // Every group interface shares the group's runtime wrapper and the browse interface
            // the server's, so these two releases end the connection now rather than at a later
            // garbage collection.
            if (_groupUnk != null) { Marshal.FinalReleaseComObject(_groupUnk); }
            if (_server != null) { Marshal.FinalReleaseComObject(_server); }
        }
        catch { }
        _groupUnk = null;
        _itemMgt = null;
        _syncIO = null;
        _browse = null;
        _server = null;
    }

    /// <summary>
    /// Calls GetStatus, copies the server-allocated block into a managed struct and frees the
    /// vendor string and the block at once, since the caller owns that memory. The text goes to
    /// the status bar with line breaks turned into ideographic spaces to keep it on one line, and
    /// to the log with commas.
    /// </summary>
    private void ShowStatus()
    {
        if (_server == null)
        {
            MessageBox.Show(Lang.T("请先连接。", "Connect first."), Lang.T("提示", "Notice"));
            return;
        }
        try
        {
            IntPtr statusPtr;
            int hr = _server.GetStatus(out statusPtr);
            // A failing HRESULT or null pointer is only logged; there is no block to free.
            if (hr != 0 || statusPtr == IntPtr.Zero)
            {
                Log("GetStatus hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }
            OpcServerStatus status = (OpcServerStatus)Marshal.PtrToStructure(statusPtr, typeof(OpcServerStatus));
            // The copy holds its own vendor string; the server-allocated one inside the block and
            // then the block itself are freed at once, before anything below can throw.
            Marshal.DestroyStructure(statusPtr, typeof(OpcServerStatus));
            Marshal.FreeCoTaskMem(statusPtr);
            string text = Lang.T("供应商=", "Vendor=") + status.szVendorInfo + Lang.T(" 版本=", " Ver=")
                + status.wMajorVersion + "." + status.wMinorVersion + "." + status.wBuildNumber
                + Lang.T("\n组数=", "\nGroups=") + status.dwGroupCount + Lang.T(" 状态=", " State=") + ServerStateText((int)status.dwServerState)
                + Lang.T("\n启动=", "\nStarted=") + FileTimeToTime(status.ftStartTime).ToLocalTime().ToString("MM-dd HH:mm:ss")
                + Lang.T(" 当前=", " Now=") + FileTimeToTime(status.ftCurrentTime).ToLocalTime().ToString("HH:mm:ss");
            _lblStatus.Text = text.Replace("\n", "\u3000");
            Log("GetStatus: " + text.Replace("\n", Lang.T("，", ", ")));
        }
        catch (Exception exception)
        {
            Log(Lang.T("GetStatus 异常：", "GetStatus error: ") + Describe(exception));
        }
    }

    /// <summary>
    /// Rebuilds the tree as one root named after the ProgID, with an empty path and a single '…'
    /// placeholder child; expanding the root hands off to TreeExpand, which replaces the
    /// placeholder with the top level of the address space.
    /// </summary>
    private void RefreshBrowseTree()
    {
        _tree.Nodes.Clear();
        if (_browse == null)
        {
            Log(Lang.T("未连接或服务器不支持 IOPCBrowseServerAddressSpace。", "Not connected or server lacks IOPCBrowseServerAddressSpace."));
            return;
        }
        TreeNode root = new TreeNode(_txtProgID.Text.Trim());
        root.Tag = new BrowseTag { Path = string.Empty };
        root.Nodes.Add("…");
        _tree.Nodes.Add(root);
        root.Expand();
    }

    /// <summary>
    /// Fills a node on its first expansion; the lone '…' child marks an unloaded branch, so a node
    /// with other children is left alone. The server keeps one browse position per connection, so
    /// each expansion first moves to the root and then walks down each dotted segment of the node's
    /// path. Example: path "Simulation.Random" goes to the root, down "Simulation", then down
    /// "Random".
    /// </summary>
    private void TreeExpand(object sender, TreeViewEventArgs e)
    {
        TreeNode node = e.Node;
        if (node == null || node.Nodes.Count != 1 || node.Nodes[0].Text != "…")
        {
            return;
        }
        // The placeholder is removed before the server is asked, so a node is browsed only once
        // and collapsing and reopening does not browse again.
        node.Nodes.Clear();
        BrowseTag parent = node.Tag as BrowseTag;
        string path = parent == null ? string.Empty : parent.Path;
        try
        {
            int hr = _browse.ChangeBrowsePosition(OpcBrowseDirection.OPC_BROWSE_TO, string.Empty);
            if (hr != 0 && hr != 0x000D0002)
            {
                Log("ChangeBrowsePosition(root) hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
            }
            if (path.Length > 0)
            {
                // Splitting on '.' mirrors how AddBranchNodes joins names into fullPath.
                string[] parts = path.Split('.');
                for (int i = 0; i < parts.Length; i++)
                {
                    hr = _browse.ChangeBrowsePosition(OpcBrowseDirection.OPC_BROWSE_DOWN, parts[i]);
                    // A failure at any segment logs which one failed and ends the expansion,
                    // leaving the node without children.
                    if (hr != 0)
                    {
                        Log(Lang.T("进入 ", "Into ") + parts[i] + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
                        return;
                    }
                }
            }
            // Branches are added before leaves, so folders list first under each node.
            AddBranchNodes(node, path, OpcBrowseType.OPC_BRANCH);
            AddBranchNodes(node, path, OpcBrowseType.OPC_LEAF);
            if (node.Nodes.Count == 0)
            {
                // The '(empty)' marker has a null Tag, so it can never be added as an item.
                node.Nodes.Add(Lang.T("(空)", "(empty)"));
            }
        }
        catch (Exception exception)
        {
            Log(Lang.T("浏览异常：", "Browse error: ") + Describe(exception));
        }
    }

    /// <summary>
    /// Lists the branch or leaf names at the current browse position, up to 32 per batch, and
    /// appends one child per name. Each child's BrowseTag stores the dot-joined full path, which
    /// AddSelectedLeaf later passes to AddItems as the item ID for leaves.
    /// </summary>
    private void AddBranchNodes(TreeNode parent, string parentPath, OpcBrowseType kind)
    {
        IEnumString enumerator;
        // The '*' filter with zero type and access filters asks for every name; a failing HRESULT
        // or a null enumerator adds nothing.
        if (_browse.BrowseOPCItemIDs(kind, "*", 0, 0, out enumerator) != 0 || enumerator == null)
        {
            return;
        }
        string[] chunk = new string[32];
        // Next reports the fetched count through an unmanaged 4-byte integer, so this buffer is
        // allocated once and read back after each call.
        IntPtr fetched = Marshal.AllocHGlobal(4);
        try
        {
            int count;
            do
            {
                // Zeroing before every call means a call that writes no count ends the loop
                // instead of reusing the previous batch size.
                Marshal.WriteInt32(fetched, 0);
                // Next's HRESULT is ignored, so only the fetched count decides progress. Example:
                // 70 names come back as 32, 32, 6 and then 0, which ends the loop.
                enumerator.Next(chunk.Length, chunk, fetched);
                count = Marshal.ReadInt32(fetched);
                for (int i = 0; i < count; i++)
                {
                    string name = chunk[i];
                    string fullPath = parentPath.Length == 0 ? name : parentPath + "." + name;
                    TreeNode node = new TreeNode(name);
                    node.Tag = new BrowseTag { Path = fullPath, IsLeaf = kind == OpcBrowseType.OPC_LEAF };
                    node.ToolTipText = kind == OpcBrowseType.OPC_LEAF ? Lang.T("双击添加：", "Double-click to add: ") + fullPath : Lang.T("文件夹：", "Folder: ") + fullPath;
                    if (kind == OpcBrowseType.OPC_BRANCH)
                    {
                        // Only branches get the placeholder, so only they show an expand box and
                        // trigger TreeExpand.
                        node.Nodes.Add("…");
                    }
                    parent.Nodes.Add(node);
                }
            } while (count != 0);
        }
        finally
        {
            // Both the buffer and the COM enumerator are released even if building nodes throws.
            Marshal.FreeHGlobal(fetched);
            Marshal.ReleaseComObject(enumerator);
        }
    }

    /// <summary>
    /// Adds the selected node as an item only when its BrowseTag marks a leaf; the root, folders
    /// and the '(empty)' marker add nothing.
    /// </summary>
    private void AddSelectedLeaf()
    {
        TreeNode node = _tree.SelectedNode;
        if (node == null || node.Tag == null)
        {
            return;
        }
        BrowseTag tag = node.Tag as BrowseTag;
        if (tag == null || !tag.IsLeaf)
        {
            return;
        }
        AddItems(new string[] { tag.Path });
    }

    /// <summary>
    /// Prompts for item IDs separated by commas, semicolons or line breaks, trims them and drops
    /// blanks before one AddItems call. Example: " A, B;;\r\nC " yields A, B and C.
    /// </summary>
    private void ManualAdd()
    {
        using (Form dialog = new Form())
        using (TextBox input = new TextBox())
        {
            dialog.Text = Lang.T("手输位号 ItemID（逗号分隔可批量）", "Enter ItemID(s), comma-separated");
            dialog.Font = Font;
            dialog.Icon = Icon;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ClientSize = new Size(520, 110);
            input.SetBounds(10, 12, 500, 40);
            input.Multiline = true;
            input.WordWrap = false;
            input.Text = "Simulation.Random.Int32";
            Button ok = new Button();
            ok.Text = Lang.T("添加", "Add");
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(344, 66, 80, 28);
            Button cancel = new Button();
            cancel.Text = Lang.T("取消", "Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(430, 66, 80, 28);
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            dialog.Controls.Add(input);
            dialog.Controls.Add(ok);
            dialog.Controls.Add(cancel);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // RemoveEmptyEntries drops the empty pieces between adjacent separators; a piece
                // of only spaces survives the split and is dropped by the length check after
                // trimming.
                string[] parts = input.Text.Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = parts[i].Trim();
                }
                List<string> cleaned = new List<string>();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length > 0)
                    {
                        cleaned.Add(parts[i]);
                    }
                }
                if (cleaned.Count > 0)
                {
                    AddItems(cleaned.ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Skips IDs already in the grid or repeated in the request, and adds the rest to the group in
    /// one call. Every item the server accepts gets a grid row whose RowTag keeps its client and
    /// server handles. The first accepted item on an unsubscribed group also starts the
    /// subscription, so rows update without pressing Read.
    /// </summary>
    private void AddItems(string[] ids)
    {
        if (_itemMgt == null)
        {
            MessageBox.Show(Lang.T("请先连接建组。", "Connect and create the group first."), Lang.T("提示", "Notice"));
            return;
        }
        // 表中已有的位号不重复添加
        List<string> fresh = new List<string>();
        for (int i = 0; i < ids.Length; i++)
        {
            // Grid matches ignore case through RowByItemId, while repeats within this request are
            // dropped only on an exact, case-sensitive match.
            if (RowByItemId(ids[i]) == null && !fresh.Contains(ids[i]))
            {
                fresh.Add(ids[i]);
            }
            else
            {
                Log(Lang.T("已在表中，跳过：", "Already in table, skipped: ") + ids[i]);
            }
        }
        if (fresh.Count == 0)
        {
            return;
        }
        ids = fresh.ToArray();
        OpcItemDef[] defs = new OpcItemDef[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            defs[i] = new OpcItemDef();
            defs[i].szAccessPath = null;
            defs[i].szItemID = ids[i];
            defs[i].bActive = 1;
            // Each item gets a fresh client handle; sync reads and callbacks return it, and the
            // row lookups use it to find the row.
            defs[i].hClient = _nextClientHandle++;
            defs[i].dwBlobSize = 0;
            defs[i].pBlob = IntPtr.Zero;
            defs[i].vtRequestedDataType = 0;
        }
        OpcItemResult[] results;
        int[] errors;
        int hr = _itemMgt.AddItems(defs.Length, defs, out results, out errors);
        Log("AddItems hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + Lang.T(" 共 ", " n=") + ids.Length.ToString());
        int added = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            // A missing errors array counts as success for every item, but a row is created only
            // when a result also exists for that index.
            int err = errors != null && i < errors.Length ? errors[i] : 0;
            if (results != null && i < results.Length && err == 0)
            {
                // The result's server handle is what Read, Write and RemoveItems must send; the
                // client handle is what the server reports back.
                RowTag row = new RowTag { Client = defs[i].hClient, Server = results[i].hServer, ItemId = ids[i] };
                int r = _grid.Rows.Add(new object[] { row.ItemId, "-", "-", "-" });
                _grid.Rows[r].Tag = row;
                added += 1;
                if (results[i].dwAccessRights != 0)
                {
                    // The header records whether the writeable bit is set in the reported access
                    // rights; zero rights leave it unset.
                    _grid.Rows[r].HeaderCell.Value = (results[i].dwAccessRights & (int)OpcAccessRights.OPC_WRITEABLE) != 0 ? "RW" : "R";
                }
            }
            else
            {
                Log("  " + ids[i] + Lang.T(" 失败 err=0x", " failed err=0x") + err.ToString("X8", CultureInfo.InvariantCulture));
            }
        }
        // This starts the subscription only when none is active; later additions reuse the
        // existing connection on the same group.
        if (added > 0 && _connectionPoint == null)
        {
            ToggleSubscribe(); // 首次加入位号即自动订阅，表格无需手动刷新
        }
    }

    /// <summary>
    /// Collects the server handles of every grid row carrying a RowTag, in row order, for a read of
    /// all listed items.
    /// </summary>
    private int[] ServerHandles()
    {
        List<int> handles = new List<int>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            RowTag tag = row.Tag as RowTag;
            if (tag != null)
            {
                handles.Add(tag.Server);
            }
        }
        return handles.ToArray();
    }

    /// <summary>
    /// Synchronously reads every listed item from the group cache or from the device, depending on
    /// cache, logs the HRESULT and hands the states to ApplyStates. It needs a connected group and
    /// at least one row; otherwise it only shows a notice.
    /// </summary>
    private void Read(bool cache)
    {
        if (_syncIO == null)
        {
            MessageBox.Show(Lang.T("请先连接建组。", "Connect and create the group first."), Lang.T("提示", "Notice"));
            return;
        }
        int[] handles = ServerHandles();
        if (handles.Length == 0)
        {
            MessageBox.Show(Lang.T("项表为空：左树双击位号或手输位号添加。", "No items: double-click a tag in the tree or add manually."), Lang.T("提示", "Notice"));
            return;
        }
        try
        {
            OpcItemState[] states;
            int[] errors;
            int hr = _syncIO.Read(cache ? OpcDataSource.OPC_DS_CACHE : OpcDataSource.OPC_DS_DEVICE, handles.Length, handles, out states, out errors);
            Log(Lang.T("读 ", "Read ") + (cache ? "Cache" : "Device") + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + " n=" + handles.Length.ToString());
            // States are applied whatever hr reports, and each item's own error appears in its
            // quality column.
            ApplyStates(states, errors);
        }
        catch (Exception exception)
        {
            Log(Lang.T("读异常：", "Read error: ") + Describe(exception));
        }
    }

    /// <summary>
    /// Matches each returned state to its row by the client handle the server reports, not by
    /// position, so results land correctly in any order; a handle with no row is skipped.
    /// </summary>
    private void ApplyStates(OpcItemState[] values, int[] errors)
    {
        if (values == null)
        {
            return;
        }
        for (int i = 0; i < values.Length; i++)
        {
            int clientHandle = values[i].hClient;
            DataGridViewRow row = RowByClient(clientHandle);
            if (row != null)
            {
                ApplyState(row, values[i].vDataValue, values[i].wQuality, values[i].ftTimeStamp,
                    errors != null && i < errors.Length ? errors[i] : 0);
            }
        }
    }

    /// <summary>
    /// Fills columns 1 to 3 with value, quality and timestamp. Example: quality 0xC0 with error 0
    /// shows "Good (0x00C0)", and a non-zero error adds its code inside the brackets; a zero
    /// timestamp shows '-'.
    /// </summary>
    private void ApplyState(DataGridViewRow row, object value, short quality, OpcFileTime stamp, int error)
    {
        // Convert.ToString returns an empty string for null and formats numbers with the invariant
        // culture, so decimals always use a dot.
        row.Cells[1].Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        row.Cells[2].Value = QualityText(quality) + " (0x" + ((int)quality).ToString("X4", CultureInfo.InvariantCulture)
            + (error != 0 ? " err=0x" + error.ToString("X8", CultureInfo.InvariantCulture) : "") + ")";
        DateTime time = FileTimeToTime(stamp);
        row.Cells[3].Value = time == DateTime.MinValue ? "-" : time.ToLocalTime().ToString("HH:mm:ss.fff");
    }

    private DataGridViewRow RowByClient(int clientHandle)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            RowTag tag = row.Tag as RowTag;
            if (tag != null && tag.Client == clientHandle)
            {
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Same linear scan keyed by the server handle; the callback uses it only when a handle matches
    /// no row's client handle.
    /// </summary>
    private DataGridViewRow RowByServer(int serverHandle)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            RowTag tag = row.Tag as RowTag;
            if (tag != null && tag.Server == serverHandle)
            {
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// The comparison ignores case, so an ID typed with different casing still counts as already
    /// present.
    /// </summary>
    private DataGridViewRow RowByItemId(string itemId)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            RowTag tag = row.Tag as RowTag;
            if (tag != null && string.Equals(tag.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Starts or stops the group's data callback. Starting finds the group's IOPCDataCallback
    /// connection point, wraps the handler in a DaDataSink and advises it; stopping goes through
    /// StopSubscribe. A group must exist, and a failed start shows the error and leaves the form
    /// unsubscribed.
    /// </summary>
    private void ToggleSubscribe()
    {
        if (_groupUnk == null)
        {
            MessageBox.Show(Lang.T("请先连接建组。", "Connect and create the group first."), Lang.T("提示", "Notice"));
            return;
        }
        if (_connectionPoint != null)
        {
            StopSubscribe();
            _btnSubscribe.Text = Lang.T("订阅", "Subscribe");
            return;
        }
        try
        {
            // The cast to IConnectionPointContainer throws if the group object does not support
            // it, and the catch below reports that.
            IConnectionPointContainer container = (IConnectionPointContainer)_groupUnk;
            Guid callbackIid = typeof(IOPCDataCallback).GUID;
            container.FindConnectionPoint(ref callbackIid, out _connectionPoint);
            // The handler can run on any thread, so it only checks for disposal and posts the grid
            // update to the UI thread with BeginInvoke, which does not wait for it.
            _sink = new DaDataSink(delegate(int[] handles, object[] values, short[] qualities, OpcFileTime[] stamps)
            {
                // OPC 回调在任意线程：异步派到 UI 线程刷表。
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    if (handles == null || values == null)
                    {
                        return;
                    }
                    // The loop stops at the shorter array if handles and values differ in length.
                    for (int i = 0; i < handles.Length && i < values.Length; i++)
                    {
                        DataGridViewRow row = RowByClient(handles[i]);
                        if (row == null)
                        {
                            row = RowByServer(handles[i]);
                        }
                        if (row != null)
                        {
                            // A missing quality defaults to 0, which QualityText shows as Bad, and
                            // a missing stamp to zero, which ApplyState shows as '-'.
                            short q = qualities != null && i < qualities.Length ? qualities[i] : (short)0;
                            OpcFileTime t = stamps != null && i < stamps.Length ? stamps[i] : new OpcFileTime();
                            ApplyState(row, values[i], q, t, 0);
                        }
                    }
                });
            });
            // Advise returns the cookie StopSubscribe needs; from here the server calls the sink
            // until it is unadvised.
            _connectionPoint.Advise(_sink, out _adviseCookie);
            _btnSubscribe.Text = Lang.T("取消订阅", "Unsubscribe");
            Log(Lang.T("已订阅（Advise cookie=", "Subscribed (Advise cookie=") + _adviseCookie.ToString() + Lang.T("），表格数据自动刷新；要停止请点「取消订阅」。", "); rows refresh automatically. Click \"Unsubscribe\" to stop."));
        }
        catch (Exception exception)
        {
            MessageBox.Show(Describe(exception), Lang.T("订阅", "Subscribe"));
            // Clearing the field keeps a half-set connection point from being read as an active
            // subscription.
            _connectionPoint = null;
        }
    }

    /// <summary>
    /// Cancels the Advise if one is active, then always clears the subscription fields and resets
    /// the button caption. Unadvise errors are swallowed, so this still completes when the server
    /// is gone.
    /// </summary>
    private void StopSubscribe()
    {
        try
        {
            if (_connectionPoint != null)
            {
                _connectionPoint.Unadvise(_adviseCookie);
                Marshal.FinalReleaseComObject(_connectionPoint);
            }
        }
        catch { }
        _connectionPoint = null;
        _sink = null;
        if (_btnSubscribe != null) { _btnSubscribe.Text = Lang.T("订阅", "Subscribe"); }
    }

    /// <summary>
    /// Converts the value box with ParseValue and writes it by server handle to the first selected
    /// row's item. It logs the call HRESULT, the item's own error and the .NET type sent. Example:
    /// "42" is sent as Int32 and logged as "= 42 (Int32)".
    /// </summary>
    private void WriteSelected()
    {
        if (_syncIO == null)
        {
            MessageBox.Show(Lang.T("请先连接建组。", "Connect and create the group first."), Lang.T("提示", "Notice"));
            return;
        }
        if (_grid.SelectedRows.Count == 0)
        {
            MessageBox.Show(Lang.T("先在表中选中要写的行。", "Select a row to write first."), Lang.T("写 Device", "Write Device"));
            return;
        }
        RowTag tag = _grid.SelectedRows[0].Tag as RowTag;
        if (tag == null)
        {
            return;
        }
        object value = ParseValue(_txtWriteValue.Text.Trim());
        try
        {
            int[] handles = new int[] { tag.Server };
            object[] values = new object[] { value };
            int[] errors;
            int hr = _syncIO.Write(1, handles, values, out errors);
            // The call HRESULT and the item's own error are logged separately; the item error
            // applies to this tag alone.
            int itemErr = errors != null && errors.Length > 0 ? errors[0] : 0;
            Log(Lang.T("写 ", "Write ") + tag.ItemId + " = " + (value == null ? Lang.T("(空)", "(null)") : value.ToString() + " (" + value.GetType().Name + ")")
                + "  hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture)
                + "  itemErr=0x" + itemErr.ToString("X8", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            Log(Lang.T("写异常：", "Write error: ") + Describe(exception));
        }
    }

    /// <summary>
    /// Removes the first selected row's item from the group by its server handle, logs the HRESULT,
    /// then deletes the row.
    /// </summary>
    private void RemoveSelected()
    {
        if (_itemMgt == null || _grid.SelectedRows.Count == 0)
        {
            return;
        }
        DataGridViewRow row = _grid.SelectedRows[0];
        RowTag tag = row.Tag as RowTag;
        if (tag == null)
        {
            return;
        }
        int[] handles = new int[] { tag.Server };
        int[] errors;
        int hr = _itemMgt.RemoveItems(1, handles, out errors);
        Log("RemoveItems " + tag.ItemId + " hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
        _grid.Rows.Remove(row);
    }

    /// <summary>
    /// Converts typed text into the narrowest matching value: blank gives null, then bool, then
    /// integer, then double, else the text itself. Integers that fit in 32 bits become int, larger
    /// ones long. Examples: "42" → int, "3000000000" → long, "1.5" or "1e3" → double, "1,5" →
    /// string.
    /// </summary>
    private static object ParseValue(string text)
    {
        if (text.Length == 0)
        {
            return null;
        }
        bool boolValue;
        if (bool.TryParse(text, out boolValue))
        {
            return boolValue;
        }
        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        long integer;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
        {
            // Casting the long branch to object makes the conditional's type object, so an
            // in-range value stays boxed as int instead of being widened to long.
            return integer >= int.MinValue && integer <= int.MaxValue ? (int)integer : (object)integer;
        }
        double real;
        // Float allows a sign, a decimal point and an exponent but no thousands separators, and
        // the invariant culture fixes the dot as the decimal mark.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
        {
            return real;
        }
        return text;
    }

    /// <summary>
    /// Maps the OPC DA server-state numbers to names; any other value shows as '?' plus the number,
    /// e.g. 7 gives "?7".
    /// </summary>
    private static string ServerStateText(int state)
    {
        switch (state)
        {
            case 1: return "Running";
            case 2: return "Failed";
            case 3: return "NoServer";
            case 4: return "Suspended";
            default: return "?" + state.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Takes the two major-quality bits (7 and 6) of the OPC quality word. Example: 0xC0 &gt;&gt; 6
    /// = 3 gives Good, 0x40 gives 1 (Uncertain), 0x00 gives Bad; major value 2 also falls to
    /// Uncertain.
    /// </summary>
    private static string QualityText(short quality)
    {
        int major = (quality >> 6) & 0x3;
        if (major == 3) return "Good";
        if (major == 0) return "Bad";
        return "Uncertain";
    }

    /// <summary>
    /// Joins the two 32-bit halves into a 64-bit FILETIME. The low half is cast to uint first so a
    /// negative int does not sign-extend over the high half: high 0 and low -1 give 0xFFFFFFFF, not
    /// -1. Zero maps to DateTime.MinValue, which ApplyState shows as '-'.
    /// </summary>
    private static DateTime FileTimeToTime(OpcFileTime filetime)
    {
        long value = ((long)filetime.dwHighDateTime << 32) | (uint)filetime.dwLowDateTime;
        return value == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(value);
    }

    private static DataGridViewTextBoxColumn Col(string header, string name, int width)
    {
        return new DataGridViewTextBoxColumn { HeaderText = header, Name = name, Width = width };
    }

    /// <summary>
    /// Appends a line and moves the caret to the end, so the box scrolls to the newest message.
    /// </summary>
    private void Log(string message)
    {
        _txtLog.AppendText(message + Environment.NewLine);
        _txtLog.SelectionStart = _txtLog.TextLength;
        _txtLog.ScrollToCaret();
    }

    /// <summary>
    /// A COM error is shown as its HRESULT in eight hex digits, the two's-complement form of the
    /// negative int (-1 becomes FFFFFFFF); any other exception shows its type name and message.
    /// </summary>
    private static string Describe(Exception exception)
    {
        COMException com = exception as COMException;
        if (com != null)
        {
            return "HRESULT=0x" + com.ErrorCode.ToString("X8", CultureInfo.InvariantCulture) + " " + com.Message;
        }
        return exception.GetType().Name + ": " + exception.Message;
    }

    private void AddLabel(string text, int x, int y, int w)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.SetBounds(x, y, w, 22);
        this.Controls.Add(label);
    }

    private void AddLabelIn(Control parent, string text, int x, int y, int w, AnchorStyles anchor)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.SetBounds(x, y, w, 22);
        label.Anchor = anchor;
        parent.Controls.Add(label);
    }

    private TextBox AddTextBox(string text, int x, int y, int w)
    {
        TextBox box = new TextBox();
        box.Text = text;
        box.SetBounds(x, y, w, 23);
        this.Controls.Add(box);
        return box;
    }

    private TextBox AddTextBoxIn(Control parent, string text, int x, int y, int w, AnchorStyles anchor)
    {
        TextBox box = new TextBox();
        box.Text = text;
        box.SetBounds(x, y, w, 23);
        box.Anchor = anchor;
        parent.Controls.Add(box);
        return box;
    }

    private void AddButton(string text, int x, int y, int w, EventHandler handler)
    {
        Button button = new Button();
        button.Text = text;
        button.SetBounds(x, y, w, 26);
        button.Click += handler;
        this.Controls.Add(button);
    }

    /// <summary>
    /// Unlike AddButton, this returns the button, so the caller can keep it, as the constructor
    /// does for the subscribe button.
    /// </summary>
    private Button AddButtonIn(string text, int x, int y, int w, AnchorStyles anchor, Control parent, EventHandler handler)
    {
        Button button = new Button();
        button.Text = text;
        button.SetBounds(x, y, w, 26);
        button.Anchor = anchor;
        button.Click += handler;
        parent.Controls.Add(button);
        return button;
    }

    // 记忆 ProgID 与已加入的位号（%LocalAppData%\Selvirio\da-explorer.session），语言切换用 /resume 恢复
    private static string SessionFile()
    {
        // Per-user path under the local application-data folder; SaveSession creates its directory
        // when missing.
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio", "da-explorer.session");
    }

    /// <summary>
    /// Writes the trimmed ProgID on the first line and one grid item ID per following line, the
    /// format LoadSession reads back. I/O errors are swallowed, so a language switch still goes
    /// ahead.
    /// </summary>
    private void SaveSession()
    {
        try
        {
            List<string> content = new List<string>();
            content.Add(_txtProgID.Text.Trim());
            foreach (DataGridViewRow row in _grid.Rows)
            {
                RowTag tag = row.Tag as RowTag;
                if (tag != null) { content.Add(tag.ItemId); }
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SessionFile()));
            System.IO.File.WriteAllLines(SessionFile(), content.ToArray());
        }
        catch { }
    }

    private static void LoadSession(out string progId, out string[] ids)
    {
        progId = "";
        ids = new string[0];
        try
        {
            if (System.IO.File.Exists(SessionFile()))
            {
                string[] lines = System.IO.File.ReadAllLines(SessionFile());
                if (lines.Length > 0)
                {
                    progId = lines[0].Trim();
                    List<string> rest = new List<string>();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (lines[i].Trim().Length > 0) { rest.Add(lines[i].Trim()); }
                    }
                    ids = rest.ToArray();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// COM objects and Windows Forms both require the main thread to be a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // The language must be loaded before the form is built, because the constructor reads
        // Lang.En and Lang.T while laying out and captioning controls.
        Lang.Load("da-explorer");
        Application.Run(new DaTesterForm());
    }

    /// <summary>
    /// Tree node payload: Path is the dot-joined ID from the root, and IsLeaf marks nodes that can
    /// be added as items.
    /// </summary>
    private sealed class BrowseTag
    {
        public string Path;
        public bool IsLeaf;
    }

    /// <summary>
    /// Grid row payload linking a row to its group item. Client is the handle matched on reads and
    /// callbacks, Server the handle sent on read, write and remove, and ItemId the key for
    /// duplicate checks and the session file.
    /// </summary>
    private sealed class RowTag
    {
        public int Client;
        public int Server;
        public string ItemId;
    }
}
