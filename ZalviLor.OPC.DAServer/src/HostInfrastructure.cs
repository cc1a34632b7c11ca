/*
 * Persists the server's shared groups (those with owner handle 0) to an XML file and recreates
 * them at startup. It also declares the COM call-context and console-window interop, the log
 * levels and a self-contained admin page. RestoreFromDisk reads each
 * saved group, creates it, then adds its item ids through the client id that creation returns.
 * SaveToDisk snapshots the current groups and rewrites the whole file each time. Both catch every
 * exception and only log it, so a missing, corrupt or unwritable file never stops startup or
 * shutdown. The admin page is one HTML string whose script polls the host's JSON endpoints.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.Linq;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// Round-trips group definitions through one XML file: every group element carries name,
    /// updateRate, active and zero or more item children, and restore reads exactly what save
    /// writes.
    /// </summary>
    internal static class WebGroupStore
    {
        /// <summary>
        /// Resolved against the application base directory rather than the current working
        /// directory, so save and restore always hit the same file however the process was
        /// launched.
        /// </summary>
        static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opc-da-server-groups.xml");
        /// <summary>
        /// Recreates groups in file order. An exception partway through stops the loop, but groups
        /// already created by then are kept, not rolled back.
        /// </summary>
        internal static void RestoreFromDisk()
        {
            // A missing file is treated as a first run and returns without logging anything.
            if (!File.Exists(FilePath))
            {
                return;
            }
            try
            {
                // Malformed XML throws here and lands in the catch below, so a corrupt file
                // restores nothing. The root element's name is never checked; only its group
                // children matter.
                var document = XDocument.Load(FilePath);
                var restored = 0;
                foreach (var g in document.Root.Elements("group"))
                {
                    // The explicit string cast of an XElement yields null when the element is
                    // absent, so a group without a name element passes null on to group creation.
                    var name = (string)g.Element("name");
                    int rate;
                    // The parse result is ignored; a missing or non-numeric value such as "abc"
                    // leaves rate at 0, and that 0 is what gets passed on.
                    int.TryParse((string)g.Element("updateRate"), out rate);
                    // Only the text "true" in any letter case counts as active, so "TRUE" is true
                    // while "1" or a missing element is false. SaveToDisk writes lowercase "true"
                    // or "false", which keeps this comparison symmetric.
                    var active = string.Equals((string)g.Element("active"), "true", StringComparison.OrdinalIgnoreCase);
                    // Keeps item ids in document order and drops empty or whitespace-only entries,
                    // so an item element containing only spaces is skipped rather than sent on.
                    var itemIds = g.Elements("item").Select(item => (string)item).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
                    int clientId;
                    // A negative HRESULT means the group was not created. Otherwise clientId is
                    // filled in and becomes the key for adding this group's items.
                    var code = OpcDaServerCom.CreateAdminGroup(name, rate, active, 0, out clientId);
                    if (code < 0)
                    {
                        // The code is formatted as eight hex digits in two's complement, so for
                        // example -2147467259 is logged as 0x80004005.
                        Logger.Warning(string.Format(System.Globalization.CultureInfo.InvariantCulture, "恢复 WEB 组失败: {0} (0x{1:X8})", name, code));
                        // A failed group adds no items and is not counted in restored.
                        continue;
                    }
                    // Skips the item call entirely for a group saved without items.
                    if (itemIds.Length > 0)
                    {
                        int[] serverHandles, errors;
                        // The returned handles, per-item errors and the call's own result are
                        // discarded. A group therefore counts as restored even when some or all of
                        // its items were rejected.
                        OpcDaServerCom.AddAdminGroupItems(clientId, itemIds, out serverHandles, out errors);
                    }
                    restored++;
                }
                // A run that restores zero groups, for example when every creation failed, writes
                // no summary line.
                if (restored > 0)
                {
                    Logger.System("WEB 组定义已从 " + Path.GetFileName(FilePath) + " 恢复: " + restored.ToString() + " 组。");
                }
            }
            catch (Exception exception)
            {
                // Any failure here leaves the host running with whatever groups were created
                // before the exception.
                Logger.Warning("WEB 组定义文件读取失败（忽略并以空配置启动）: " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the whole document from a fresh snapshot on every call rather than patching the
        /// file. Groups removed since the last save therefore disappear from disk on the next save.
        /// </summary>
        internal static void SaveToDisk()
        {
            try
            {
                // The root name is written for readability only; RestoreFromDisk reads whatever
                // root it finds.
                var document = new XDocument(new XElement("webGroups"));
                // Owner handle 0 is the same value the admin page offers as the shared web option.
                // Groups owned by a client connection are left out and so are not recreated after
                // a restart.
                foreach (var group in OpcDaServerCom.GetAdminGroupsSnapshot().Where(item => item.OwnerClientInstanceHandle == 0))
                {
                    // The update rate is written with the invariant culture so digits stay plain
                    // ASCII without group separators, which int.TryParse on restore reads back as
                    // the same value.
                    var element = new XElement("group",
                        new XElement("name", group.Name),
                        new XElement("updateRate", group.UpdateRate.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement("active", group.Active ? "true" : "false"));
                    // Items are written in the group's current order, and restore re-adds them in
                    // that order.
                    foreach (var item in group.Items)
                    {
                        element.Add(new XElement("item", item.ItemId));
                    }
                    document.Root.Add(element);
                }
                // Serialising to a side file first means a failure inside Save leaves the previous
                // definitions file untouched. The copy with overwrite then replaces it. The .tmp
                // file stays beside it afterwards and is overwritten by the next save.
                var temp = FilePath + ".tmp";
                document.Save(temp);
                File.Copy(temp, FilePath, true);
            }
            catch (Exception exception)
            {
                // Save failures are only logged; the caller gets no signal that the file on disk
                // is now stale.
                Logger.Warning("WEB 组定义落盘失败: " + exception.Message);
            }
        }
    }
    /// <summary>
    /// P/Invoke for retrieving the COM security context of the call currently being served on this
    /// thread.
    /// </summary>
    internal static class HostNativeMethods
    {
        /// <summary>
        /// Returns an HRESULT; riid must hold the IServerSecurity IID declared on
        /// IServerSecurityBridge. When the result is negative no interface was obtained and
        /// serverSecurity must not be used.
        /// </summary>
        [DllImport("Ole32.dll")]
        internal static extern int CoGetCallContext(ref Guid riid, [MarshalAs(UnmanagedType.Interface)]out IServerSecurityBridge serverSecurity);
    }

    // IID_IServerSecurity
    [ComImport]
    [Guid("0000013E-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IServerSecurityBridge
    {
        /// <summary>
        /// Members map to vtable slots in declaration order after IUnknown, so reordering or
        /// inserting members would invoke the wrong native method. Because the first three are
        /// declared void without PreserveSig, the runtime converts a failing HRESULT into an
        /// exception.
        /// </summary>
        void QueryBlanket(
            out IntPtr pAuthnSvc,   // DWORD*
            out IntPtr pAuthzSvc,   // DWORD*
            out IntPtr pServerPrincName,
            out IntPtr pAuthnLevel, // DWORD*
            out IntPtr pImpLevel,   // DWORD*
            out IntPtr pPrivs,
            out IntPtr pCapabilities);
        /// <summary>
        /// Each successful ImpersonateClient needs a matching RevertToSelf on the same thread,
        /// otherwise the thread keeps running under the caller's identity.
        /// </summary>
        void ImpersonateClient();
        void RevertToSelf();
        /// <summary>
        /// The native method returns the BOOL itself, not an HRESULT.
        /// </summary>
        [PreserveSig]
        bool IsImpersonating();
    }
    /// <summary>
    /// The numeric values order the levels from Trace lowest to System highest, leaving a wide gap
    /// between Error and System.
    /// </summary>
    internal enum LogLevel
    {
        Trace = -2,
        Prompt = -1,
        Info = 0,
        Warning = 1,
        Error = 2,
        System = 99
    }

    // 控制台窗口显隐（原生 API）
    internal static class NativeConsoleMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero when the process has no console, for example when running as a
        /// service, and that handle should not be passed to ShowWindow.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// The return value reports whether the window was visible before the call, not whether the
        /// call succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The Win32 SW_HIDE and SW_SHOW command values for ShowWindow's nCmdShow argument.
        /// </summary>
        internal const int SwHide = 0;
        internal const int SwShow = 5;
    }

    // WEB 管理界面的单文件回退：web\ 目录的 Ant Design 前端不存在时送这一页。
    internal static class WebAdminPage
    {
        /// <summary>
        /// The script polls refresh at the chosen interval (0 stops polling). refresh loads login
        /// info once and shows the login box when unauthenticated, redirecting to SSO when it is
        /// configured. Otherwise it fetches status, then reloads only the open tab. api posts JSON
        /// when given a body and switches to the login box on 401. The tag table is not redrawn
        /// while an input inside it has focus, so polling cannot overwrite an edit; writeTag forces
        /// a redraw. qtext takes the low 16 bits and reads bits 0xC0: 0xC0 is Good, 0x40 uncertain,
        /// anything else Bad.
        /// </summary>
        internal const string Html = @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>Selvirio OPC DA 管理</title>
<style>
body{font-family:Consolas,'Microsoft YaHei',sans-serif;font-size:14px;margin:0;background:#18202a;color:#dfe7ef}
header{padding:10px 16px;background:#10161d;display:flex;gap:16px;align-items:center;flex-wrap:wrap}
h1{font-size:18px;margin:0;color:#7fd0ff}
.meta{color:#8fa3b8;font-size:12px}
nav{padding:6px 16px 0;background:#10161d}
nav button{background:#233140;color:#dfe7ef;border:0;padding:8px 16px;margin-right:4px;cursor:pointer;border-radius:5px 5px 0 0}
nav button.sel{background:#2f7ea8;color:#fff}
main{padding:12px 16px}
table{border-collapse:collapse;width:100%;background:#1d2733;margin-bottom:10px}
th,td{border:1px solid #2c3a49;padding:4px 8px;text-align:left;vertical-align:top}
th{background:#22303f;color:#9fd3f0;white-space:nowrap}
.dim{color:#8fa3b8}.ok{color:#7ce38b}.bad{color:#ff8f8f}.warn{color:#ffd166}
input,select{background:#10161d;color:#dfe7ef;border:1px solid #2c3a49;padding:4px;border-radius:3px}
button.act{background:#2f7ea8;color:#fff;border:0;padding:5px 12px;border-radius:3px;cursor:pointer}
button.mini{background:#39506b;color:#fff;border:0;padding:2px 8px;border-radius:3px;cursor:pointer}
pre{background:#10161d;padding:10px;white-space:pre-wrap;word-break:break-all;max-height:60vh;overflow:auto}
fieldset{border:1px solid #2c3a49;margin:10px 0;padding:8px}
tr.itemrow td{color:#bcd0e0;font-size:13px}
.hidden{display:none}
</style></head>
<body>
<div style=""background:#613400;color:#ffd166;padding:6px 16px;font-size:13px"">提示：把 web\\ 前端目录（Ant Design）部署到 exe 同目录后刷新，可启用完整管理界面；当前为回退简易页。</div>
<header><h1>Selvirio OPC DA</h1><span id='meta' class='meta'>连接中…</span>
<span style='flex:1'></span>
<span class='meta'>刷新</span><select id='ival'><option value='1000'>1s</option><option value='2000' selected>2s</option><option value='5000'>5s</option><option value='0'>关闭</option></select>
<span id='who' class='meta'></span><button class='mini' id='logoutBtn' style='display:none' onclick='doLogout()'>退出</button>
<button class='act' onclick='refresh()'>刷新</button></header>
<div id='loginBox' class='hidden' style='max-width:380px;margin:6vh auto;padding:16px;background:#1d2733;border:1px solid #2c3a49;border-radius:6px'>
<p class='dim'>使用服务器操作系统账号登录；部署后<b>首个登录的账号=系统管理员</b>，其余为普通用户（只读）。</p>
<p><input id='loginUser' placeholder='账号' size='20'> <input id='loginPass' type='password' placeholder='口令' size='20'></p>
<p><button class='act' onclick='doLogin()'>登 录</button> <span id='loginErr' class='bad'></span></p>
</div>
<nav id='tabs'>
<button data-t='status' class='sel'>状态</button>
<button data-t='clients'>客户端</button>
<button data-t='groups'>组</button>
<button data-t='tags'>位号</button>
<button data-t='log'>日志</button>
<button data-t='cmd'>命令</button>
</nav>
<main>
<section id='t-status'><table id='statusTable'></table></section>
<section id='t-clients' class='hidden'><table id='clientsTable'></table></section>
<section id='t-groups' class='hidden'>
<table id='groupsTable'></table>
<fieldset>建组：<input id='gName' placeholder='组名' size='14'> 速率(ms) <input id='gRate' value='1000' size='6'>
归属 <select id='gOwner'><option value=0>WEB(公共组)</option></select>
<label><input type='checkbox' id='gActive' checked>激活</label>
<button class='act' onclick='createGroup()'>创建</button>
<label style='margin-left:16px'>删除组强制 <input type='checkbox' id='gForce' checked></label></fieldset>
<fieldset>批量添加位号：组 <select id='giGroup'></select>
<input id='giItems' size='44' placeholder='位号1,位号2（逗号分隔，需已存在于地址空间）'>
<button class='act' onclick='addItems()'>添加</button></fieldset>
<div id='grpMsg' class='meta'></div></section>
<section id='t-tags' class='hidden'>
<p>过滤 <input id='tagFilter' size='24' oninput='renderTags()'> <span id='tagCount' class='meta'></span> <span class='dim'>（改值后点“保存”，写入走地址空间并触发订阅回调）</span></p>
<table id='tagsTable'></table><div id='tagMsg' class='meta'></div></section>
<section id='t-log' class='hidden'>
<p>过滤 <input id='logFilter' size='24' oninput='renderLog()'> <span id='logPath' class='meta'></span></p>
<pre id='logBox'>加载中…</pre></section>
<section id='t-cmd' class='hidden'>
<p><input id='cmdInput' size='46' placeholder='help / clients / tag list ...'>
<button class='act' onclick='runCmd()'>发送</button>
<button class='mini' onclick='runCmd(""clients"")'>clients</button>
<button class='mini' onclick='runCmd(""exit"")'>exit</button>
<button class='mini' onclick='runCmd(""exit yes"")'>exit yes</button></p>
<pre id='cmdOut'>命令在服务器进程内执行；停止服务器后本页失联。</pre></section>
</main>
<script>
var AUTH = { loaded: false, authMode: 'OS', ssoConfigured: false, authenticated: false, user: null, role: null };
var cur = 'status', timer = null, tagsCache = [], tagsVisible = [], logCache = [], writing = false;
function $(id){ return document.getElementById(id); }
function esc(s){ return String(s == null ? '' : s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;').replace(/'/g,'&#39;'); }
function url(p){ return p; }
function showLogin(msg){ $('loginBox').classList.remove('hidden'); $('tabs').classList.add('hidden'); document.querySelector('main').classList.add('hidden'); $('loginErr').textContent = msg || ''; }
function hideLogin(){ $('loginBox').classList.add('hidden'); $('tabs').classList.remove('hidden'); document.querySelector('main').classList.remove('hidden'); $('who').textContent = AUTH.user + '（' + (AUTH.role === 'admin' ? '管理员' : '普通用户') + '）'; $('logoutBtn').style.display = ''; }
async function loadAuth(){ try { var d = await (await fetch('/api/authinfo')).json(); AUTH.loaded = true; AUTH.authMode = d.authMode; AUTH.ssoConfigured = d.ssoConfigured; AUTH.authenticated = d.authenticated; AUTH.user = d.user; AUTH.role = d.role; } catch (e) {} }
async function doLogin(){
  if (AUTH.authMode === 'SSO') { location.href = '/sso/start'; return; }
  try {
    var r = await fetch('/api/login', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ user: $('loginUser').value, pass: $('loginPass').value }) });
    var d = await r.json();
    if (d.ok) { AUTH.authenticated = true; AUTH.user = d.user; AUTH.role = d.role; hideLogin(); refresh(); }
    else { showLogin(d.error || ('登录失败 HTTP ' + r.status)); }
  } catch (e) { showLogin(e.message); }
}
function doLogout(){ fetch('/api/logout', { method: 'POST' }); AUTH.authenticated = false; $('logoutBtn').style.display = 'none'; showLogin('已退出。'); }
async function api(p, body){
  var opt = undefined;
  if (body) { opt = { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) }; }
  var r = await fetch(url(p), opt);
  if (r.status === 401) { AUTH.authenticated = false; showLogin('请先登录。'); throw new Error('未登录'); }
  if (!r.ok) { var e; try { e = (await r.json()).error; } catch (x) { e = 'HTTP ' + r.status; } throw new Error(e || ('HTTP ' + r.status)); }
  return await r.json();
}
function qtext(q){ q = q & 0xFFFF; var t = ((q & 0xC0) === 0xC0) ? '<span class=ok>Good</span>' : (((q & 0xC0) === 0x40) ? '<span class=warn>不确定</span>' : '<span class=bad>Bad</span>'); return t + ' <span class=dim>0x' + q.toString(16).toUpperCase() + '</span>'; }
function hr(code){ if (code >= 0) return '<span class=ok>OK</span>' + (code !== 0 ? ' (0x' + code.toString(16) + ')' : ''); return '<span class=bad>0x' + (code >>> 0).toString(16).toUpperCase() + '</span>'; }
function rowsTable(rows){ return rows.map(function(l){ var i = l.indexOf(' : '); return i < 0 ? '<tr><td colspan=2 class=dim>' + esc(l) + '</td></tr>' : '<tr><th>' + esc(l.slice(0, i)) + '</th><td>' + esc(l.slice(i + 3)) + '</td></tr>'; }).join(''); }
function metaLine(s){ $('meta').innerHTML = (s.mode === 'lan' ? '局域网' : '仅本机') + ':' + s.port + ' │ ' + esc(s.machine) + ' pid ' + s.pid + ' │ 运行 ' + esc(s.uptime) + ' │ 服务器时间 ' + esc(s.serverTime); }
async function refresh(){
  if (!AUTH.loaded) { await loadAuth(); }
  if (!AUTH.authenticated) { showLogin(AUTH.authMode === 'SSO' ? '' : ''); if (AUTH.authMode === 'SSO' && AUTH.ssoConfigured) { location.href = '/sso/start'; } return; }
  hideLogin();
  try {
    var s = await api('/api/status');
    metaLine(s);
    $('statusTable').innerHTML = rowsTable(s.info) + rowsTable(s.stats);
    if (cur === 'clients') { loadClients(); }
    else if (cur === 'groups') { loadGroups(); }
    else if (cur === 'tags') { loadTags(); }
    else if (cur === 'log') { loadLog(); }
  } catch (e) { $('meta').textContent = '未连接：' + e.message + '（服务器可能已停止）'; }
}
async function loadClients(){
  try {
    var d = await api('/api/clients');
    $('clientsTable').innerHTML = '<tr><th>句柄</th><th>来源 IP</th><th>自报名</th><th>RPC 标识</th><th>组数</th><th>首次活动</th><th>最近活动</th></tr>' +
      (d.clients.length ? d.clients.map(function(c){ return '<tr><td>#' + c.handle + '</td><td>' + esc(c.address) + '</td><td>' + esc(c.clientName) + '</td><td class=dim>' + esc(c.identity) + '</td><td>' + c.groupCount + '</td><td class=dim>' + esc(c.firstSeen) + '</td><td>' + esc(c.lastActivity) + '</td></tr>'; }).join('')
        : '<tr><td colspan=7 class=dim>当前没有已连接的客户端</td></tr>');
  } catch (e) { $('meta').textContent = '客户端读取失败：' + e.message; }
}
async function loadGroups(){
  try {
    var d = await api('/api/groups');
    var dc = await api('/api/clients');
    var ownerSel = '<option value=0>WEB(公共组)</option>' + dc.clients.map(function(c){ return '<option value=' + c.handle + '>客户端 #' + c.handle + ' ' + esc(c.clientName === '(未自报)' ? c.address : c.clientName) + '</option>'; }).join('');
    var keepOwner = $('gOwner').value;
    $('gOwner').innerHTML = ownerSel;
    if (keepOwner) { $('gOwner').value = keepOwner; }
    var html = '<tr><th>组句柄</th><th>名称</th><th>公共</th><th>激活</th><th>速率ms</th><th>客户端句柄</th><th>归属</th><th>订阅</th><th>位号数</th><th>操作</th></tr>';
    var sel = '';
    d.groups.forEach(function(g){
      html += '<tr><td>#' + g.handle + '</td><td>' + esc(g.name) + '</td><td>' + (g.isPublic ? '是' : '否') + '</td><td>' + (g.active ? '运行' : '<span class=bad>停止</span>') + '</td><td>' + g.updateRate + '</td><td>' + g.clientHandle + '</td><td>' + esc(g.owner) + '</td><td>' + g.subscribers + '</td><td>' + g.items.length + '</td><td><button class=mini onclick=""delGroup(' + g.handle + ')"">删除组</button></td></tr>';
      g.items.forEach(function(it){
        html += '<tr class=itemrow><td>└ #' + it.handle + '</td><td colspan=4>' + esc(it.itemId) + ' <span class=dim>' + esc(it.dataType) + '</span></td><td colspan=2>' + esc(it.value) + '</td><td>' + qtext(it.quality) + '</td><td class=dim>' + esc(it.timestamp) + '</td><td><button class=mini onclick=""delItem(' + g.handle + ',' + it.handle + ')"">×</button></td></tr>';
      });
      sel += '<option value=' + g.handle + '>#' + g.handle + ' ' + esc(g.name) + '</option>';
    });
    $('groupsTable').innerHTML = d.groups.length ? html : '<tr><td colspan=10 class=dim>当前没有组（客户端连接后自动出现，也可下方创建）</td></tr>';
    var keep = $('giGroup').value;
    $('giGroup').innerHTML = sel;
    if (keep) { $('giGroup').value = keep; }
  } catch (e) { $('grpMsg').textContent = e.message; }
}
async function createGroup(){
  try {
    var r = await api('/api/group/create', { name: $('gName').value, updateRate: parseInt($('gRate').value || '1000', 10), active: $('gActive').checked, owner: parseInt($('gOwner').value || '0', 10) });
    $('grpMsg').innerHTML = r.ok ? ('已创建 #' + r.handle + ' ' + hr(r.code)) : ('创建失败：' + esc(r.error || hr(r.code)));
    if (r.ok) { $('gName').value = ''; }
    loadGroups();
  } catch (e) { $('grpMsg').textContent = e.message; }
}
async function delGroup(h){
  if (!confirm('删除组 #' + h + '？')) { return; }
  try { var r = await api('/api/group/delete', { handle: h, force: $('gForce').checked }); $('grpMsg').innerHTML = '删除 #' + h + ' : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code))); loadGroups(); } catch (e) { $('grpMsg').textContent = e.message; }
}
async function delItem(gh, ih){
  try { var r = await api('/api/group/removeitem', { handle: gh, item: ih }); $('grpMsg').innerHTML = '移除位号 : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code))); loadGroups(); } catch (e) { $('grpMsg').textContent = e.message; }
}
async function addItems(){
  try {
    var r = await api('/api/group/additems', { handle: parseInt($('giGroup').value || '0', 10), items: $('giItems').value });
    if (!r.ok) { $('grpMsg').innerHTML = '添加失败：' + esc(r.error || hr(r.code)); return; }
    var bad = (r.details || []).filter(function(x){ return x.error !== 0; });
    $('grpMsg').innerHTML = '添加 ' + (r.details || []).length + ' 项，失败 ' + bad.length + '（' + bad.map(function(x){ return esc(x.itemId) + ' 0x' + (x.error >>> 0).toString(16).toUpperCase(); }).join('，') + '）';
    if (!bad.length) { $('giItems').value = ''; }
    loadGroups();
  } catch (e) { $('grpMsg').textContent = e.message; }
}
async function loadTags(force){ var d = await api('/api/tags'); tagsCache = d.tags; renderTags(force); }
function renderTags(force){
  if (!force && document.activeElement && $('tagsTable').contains(document.activeElement)) { return; }
  var f = ($('tagFilter').value || '').toLowerCase();
  tagsVisible = f ? tagsCache.filter(function(t){ return t.itemId.toLowerCase().indexOf(f) >= 0; }) : tagsCache;
  $('tagCount').textContent = tagsVisible.length + ' / ' + tagsCache.length + ' 项';
  $('tagsTable').innerHTML = '<tr><th>位号</th><th>类型</th><th>当前值</th><th>质量</th><th>时间戳</th><th>写操作</th></tr>' +
    tagsVisible.map(function(t, i){
      var op = '<span class=dim>只读</span>';
      if (t.writable) { op = ""<input id='tv"" + i + ""' value='"" + esc(t.value) + ""' size='12'> <button class='mini' onclick='writeTag("" + i + "")'>保存</button>""; }
      return '<tr><td>' + esc(t.itemId) + '</td><td class=dim>' + esc(t.dataType) + '</td><td>' + esc(t.value) + '</td><td>' + qtext(t.quality) + '</td><td class=dim>' + esc(t.timestamp) + '</td><td>' + op + '</td></tr>';
    }).join('');
}
async function writeTag(i){
  if (writing) { return; }
  writing = true;
  var t = tagsVisible[i];
  var v = $('tv' + i).value;
  try {
    var r = await api('/api/tagwrite', { itemId: t.itemId, value: v });
    $('tagMsg').innerHTML = '写入 ' + esc(t.itemId) + ' = ' + esc(v) + ' : ' + (r.ok ? hr(r.code) : esc(r.error || hr(r.code)));
    document.activeElement && document.activeElement.blur();
    await loadTags(true);
  } catch (e) { $('tagMsg').textContent = e.message; }
  writing = false;
}
async function loadLog(){ var d = await api('/api/log?n=200'); logCache = d.lines; renderLog(); $('logPath').textContent = '最近 ' + d.lines.length + ' 行（内存环形缓冲；文件路径见状态页）'; }
function renderLog(){
  var f = ($('logFilter').value || '').toLowerCase();
  var list = f ? logCache.filter(function(l){ return l.toLowerCase().indexOf(f) >= 0; }) : logCache;
  $('logBox').textContent = list.join('\n') || '(无)';
}
async function runCmd(cmd){
  var line = (cmd && cmd.length) ? cmd : $('cmdInput').value;
  if (!line) { return; }
  try {
    var r = await api('/api/command', { line: line });
    var out = '>> ' + line + '\n';
    if (r.err && r.err.length) { out += r.err.join('\n') + '\n'; }
    out += '──── 最近日志 ────\n' + (r.log || []).join('\n');
    if (/^exit/i.test(line)) { out += '\n（有客户端时 exit 需二次确认；exit yes 直接停止服务器）'; }
    $('cmdOut').textContent = out;
  } catch (e) { $('cmdOut').textContent = '发送失败：' + e.message; }
}
document.querySelectorAll('#tabs button').forEach(function(b){
  b.onclick = function(){
    document.querySelectorAll('#tabs button').forEach(function(x){ x.classList.remove('sel'); });
    b.classList.add('sel');
    cur = b.getAttribute('data-t');
    ['status','clients','groups','tags','log','cmd'].forEach(function(t){ $('t-' + t).classList.toggle('hidden', t !== cur); });
    refresh();
  };
});
$('ival').onchange = schedule;
function schedule(){ if (timer) { clearInterval(timer); } var ms = parseInt($('ival').value, 10); if (ms > 0) { timer = setInterval(refresh, ms); } }
schedule();
refresh();
</script>
</body></html>";
    }
}
