/*
 * Presents a one-level browse tree for historical-data clients. It has a single root branch, and
 * its leaves are the live tag item IDs merged with the stored history series IDs. It also provides
 * an outbound connection point that records data-callback subscribers. The browser keeps its
 * current position under a lock and builds every leaf list fresh from the server's tag snapshots
 * and series list, sorted ignoring case. Item ID resolution and the series check are static and
 * shared, and the series list is cached for five seconds across all instances. The connection
 * point only registers and enumerates sinks, and it reports each subscribe and unsubscribe to the
 * server as a per-client count change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// OPC HDA 树浏览器（OPC HDA Browser）。位置模型与 DA Browser 一致：根分支 ZalviLor → 叶子项。
    /// 叶子集合 = 实时 OPC DA 标签 ∪ 历史序列（标签未启用实时采集仍能回溯历史）。
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("6A7E2C4D-91B3-4E5F-8D2A-3C6B7A1F4E29")]
    public sealed class OpcDaHdaBrowser : IOPCHDA_Browser
    {
        /// <summary>
        /// Name of the only branch; every position comparison against it ignores case.
        /// </summary>
        internal const string RootBranch = "ZalviLor";
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Current browse position, read and written only under _syncRoot; it starts at RootBranch
        /// and is only ever assigned RootBranch.
        /// </summary>
        private string _position = RootBranch;

        public int GetEnum(int dwBrowseType, out IEnumString ppIEnumString)
        {
            // The position is copied under the lock and the lock is released before the list is
            // built, so the tag and series lookups run without holding it.
            string position;
            lock (_syncRoot)
            {
                position = _position;
            }

            string[] items;
            switch (dwBrowseType)
            {
                case (int)OPCHDA_BROWSERTYPE.OPC_BRANCH:
                    // Branch browsing at the root yields nothing because the leaves sit directly
                    // under it; from any other position the root is the one branch listed.
                    items = string.Equals(position, RootBranch, StringComparison.OrdinalIgnoreCase)
                        ? new string[0]
                        : new[] { RootBranch };
                    break;
                case (int)OPCHDA_BROWSERTYPE.OPC_LEAF:
                    items = string.Equals(position, RootBranch, StringComparison.OrdinalIgnoreCase)
                        ? MergeLeafIds()
                        : new string[0];
                    break;
                // Flat and item browsing ignore the position and always return every leaf.
                case (int)OPCHDA_BROWSERTYPE.OPC_FLAT:
                case (int)OPCHDA_BROWSERTYPE.OPC_ITEMS:
                    items = MergeLeafIds();
                    break;
                default:
                    ppIEnumString = null;
                    OpcDaServerCom.Log(CoreLogLevel.Info, "HDA GetEnum: 未知浏览类型 " + dwBrowseType.ToString() + "（E_INVALIDARG）");
                    // An unknown browse type returns the E_INVALIDARG code named in the log line
                    // above, with a null enumerator.
                    return HResults.E_INVALIDARG;
            }

            // The enumerator keeps this array, so later tag changes do not alter a listing already
            // handed out.
            ppIEnumString = new StringEnumerator(items);
            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA GetEnum: type=" + dwBrowseType.ToString() + ", position=" + position + " → " + items.Length.ToString() + " 项");
            return COMErrors.S_OK;
        }

        /// <summary>
        /// Builds the leaf list from tag IDs first, then adds each series ID not already present
        /// (ignoring case), then sorts ignoring case. Example: tags "b","A" and series "a","C" give
        /// "A","b","C"; series "a" is dropped because tag "A" matches it, and the tag's spelling is
        /// kept. Duplicates among the tag IDs themselves are not removed.
        /// </summary>
        private static string[] MergeLeafIds()
        {
            var all = new List<string>(OpcDaServerCom.GetTagSnapshots().Select(snapshot => snapshot.ItemId));
            foreach (string seriesId in OpcDaServerCom.GetHistorySeriesIds())
            {
                if (!all.Any(id => string.Equals(id, seriesId, StringComparison.OrdinalIgnoreCase)))
                {
                    all.Add(seriesId);
                }
            }

            all.Sort((left, right) => string.Compare(left, right, StringComparison.OrdinalIgnoreCase));
            return all.ToArray();
        }

        public int ChangeBrowsePosition(int dwBrowseDirection, string szString)
        {
            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA ChangeBrowsePosition: direction=" + dwBrowseDirection.ToString() + ", target=" + (szString ?? "<null>"));
            lock (_syncRoot)
            {
                switch (dwBrowseDirection)
                {
                    // Moving up returns success and leaves the position unchanged.
                    case (int)OPCBROWSEDIRECTION.OPC_BROWSE_UP:
                        return COMErrors.S_OK;
                    case (int)OPCBROWSEDIRECTION.OPC_BROWSE_DOWN:
                        // Moving down is accepted only into the root branch, ignoring case; the
                        // constant is stored, not the caller's spelling.
                        if (string.Equals(szString, RootBranch, StringComparison.OrdinalIgnoreCase))
                        {
                            _position = RootBranch;
                            return COMErrors.S_OK;
                        }

                        return HResults.E_INVALIDARG;
                    case (int)OPCBROWSEDIRECTION.OPC_BROWSE_TO:
                        // Browse-to with a null, empty or blank target, or the root name, lands on
                        // the root; any other target is rejected.
                        if (string.IsNullOrWhiteSpace(szString) ||
                            string.Equals(szString, RootBranch, StringComparison.OrdinalIgnoreCase))
                        {
                            _position = RootBranch;
                            return COMErrors.S_OK;
                        }

                        return HResults.E_INVALIDARG;
                    default:
                        return HResults.E_INVALIDARG;
                }
            }
        }

        public int GetItemID(string szNode, out IntPtr pszItemID)
        {
            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA GetItemID: node=" + (szNode ?? "<null>"));
            return ResolveItemId(szNode, out pszItemID);
        }

        public int GetBranchPosition(out IntPtr pszBranchPos)
        {
            string position;
            lock (_syncRoot)
            {
                position = _position;
            }

            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA GetBranchPosition: " + position);
            // The string is allocated in task memory and handed to the caller, who owns it and
            // must free it with CoTaskMemFree.
            pszBranchPos = Marshal.StringToCoTaskMemUni(position);
            return COMErrors.S_OK;
        }

        /// <summary>
        /// Returns success and a task-memory copy of szNode when a tag snapshot exists for it or it
        /// matches a history series. Otherwise pszItemID stays IntPtr.Zero and 0xC0040007 is
        /// returned. Blank input fails before any lookup. The ID returned is the caller's input
        /// unchanged, not the stored casing of the matched ID.
        /// </summary>
        internal static int ResolveItemId(string szNode, out IntPtr pszItemID)
        {
            pszItemID = IntPtr.Zero;
            TagSnapshot snapshot;
            if (string.IsNullOrWhiteSpace(szNode) ||
                (!OpcDaServerCom.TryGetTagSnapshot(szNode, out snapshot) && !IsHistorySeriesId(szNode)))
            {
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            pszItemID = Marshal.StringToCoTaskMemUni(szNode);
            return COMErrors.S_OK;
        }

        /// <summary>
        /// Tests membership ignoring case, against a series list cached for five seconds across all
        /// instances. Example: a call at t=0 loads the list, one at t=3 s reuses it, and one at t=6
        /// s reloads it.
        /// </summary>
        internal static bool IsHistorySeriesId(string id)
        {
            IList<string> series;
            lock (SeriesCacheSync)
            {
                if (DateTime.UtcNow - _seriesCacheUtc > TimeSpan.FromSeconds(5))
                {
                    _seriesIdCache = OpcDaServerCom.GetHistorySeriesIds();
                    _seriesCacheUtc = DateTime.UtcNow;
                }

                // The scan below runs outside the lock on this captured reference, so a refresh by
                // another thread replaces the field without disturbing this loop.
                series = _seriesIdCache;
            }

            for (int i = 0; i < series.Count; i++)
            {
                if (string.Equals(series[i], id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These statics back IsHistorySeriesId; the cache starts empty and the time starts at
        /// MinValue, so the first check always forces a load.
        /// </summary>
        private static readonly object SeriesCacheSync = new object();
        private static IList<string> _seriesIdCache = new string[0];
        private static DateTime _seriesCacheUtc = DateTime.MinValue;
    }

    /// <summary>
    /// OPCHDA_DataCallback 出站连接点（IOPCHDA_DataCallback）。
    /// </summary>
    internal sealed class OpcHdaDataCallbackConnectionPoint : IConnectionPoint
    {
        internal static readonly Guid CallbackInterfaceGuid = typeof(IOPCHDA_DataCallback).GUID;

        private readonly IConnectionPointContainer _container;
        private readonly string _ownerDescription;
        /// <summary>
        /// Optional; when set, it yields the client handle whose subscription count is adjusted on
        /// Advise and Unadvise.
        /// </summary>
        private readonly Func<int> _clientHandleProvider;
        /// <summary>
        /// Sinks by cookie, stored as plain objects, so a sink without the callback interface is
        /// still registered.
        /// </summary>
        private readonly Dictionary<int, object> _sinks = new Dictionary<int, object>();
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Last cookie issued; it is pre-incremented under the lock, so cookies start at 1 and are
        /// never reused within an instance.
        /// </summary>
        private int _nextCookie;

        public OpcHdaDataCallbackConnectionPoint(IConnectionPointContainer container, string ownerDescription, Func<int> clientHandleProvider)
        {
            _container = container;
            // A blank owner description falls back to "Server", so log lines always name an owner.
            _ownerDescription = string.IsNullOrWhiteSpace(ownerDescription) ? "Server" : ownerDescription;
            _clientHandleProvider = clientHandleProvider;
        }

        /// <summary>当前订阅数（诊断快照）。</summary>
        internal int SubscriberCount
        {
            get { lock (_syncRoot) { return _sinks.Count; } }
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = CallbackInterfaceGuid;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            ppCPC = _container;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            if (pUnkSink == null)
            {
                throw new System.Runtime.InteropServices.COMException("Advise 需要 sink 对象（IOPCHDA_DataCallback）。", HResults.E_INVALIDARG);
            }

            // Checked only for the log line; registration does not depend on it.
            bool implementsCallback = pUnkSink is IOPCHDA_DataCallback;
            lock (_syncRoot)
            {
                pdwCookie = ++_nextCookie;
                _sinks[pdwCookie] = pUnkSink;
            }

            // The handle provider is called outside the lock and only after the sink is stored, so
            // a count change is reported only for a completed registration.
            if (_clientHandleProvider != null)
            {
                OpcDaServerCom.NoteHdaSubscriptionDelta(_clientHandleProvider(), 1);
            }

            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA 数据回调订阅: " + _ownerDescription + ", Cookie=" + pdwCookie.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", sink 实现 IOPCHDA_DataCallback=" + (implementsCallback ? "是" : "否（仅登记，不回调）"));
        }

        public void Unadvise(int dwCookie)
        {
            lock (_syncRoot)
            {
                // An unknown or already-removed cookie throws with 0x80040200 before any count
                // change, so a second Unadvise never decrements twice.
                if (!_sinks.Remove(dwCookie))
                {
                    throw new System.Runtime.InteropServices.COMException("连接 Cookie 不存在（IOPCHDA_DataCallback 连接点）。", HResults.CONNECT_E_NOCONNECTION);
                }
            }

            if (_clientHandleProvider != null)
            {
                OpcDaServerCom.NoteHdaSubscriptionDelta(_clientHandleProvider(), -1);
            }

            OpcDaServerCom.Log(CoreLogLevel.Info, "HDA 数据回调退订: " + _ownerDescription + ", Cookie=" + dwCookie.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            lock (_syncRoot)
            {
                // The pairs are copied into an array under the lock, so the returned enumerator is
                // unaffected by later Advise or Unadvise calls.
                var items = new System.Runtime.InteropServices.ComTypes.CONNECTDATA[_sinks.Count];
                int i = 0;
                foreach (var pair in _sinks)
                {
                    items[i++] = new System.Runtime.InteropServices.ComTypes.CONNECTDATA { pUnk = pair.Value, dwCookie = pair.Key };
                }

                ppEnum = new ConnectionEnumerator(items);
            }
        }
    }
}
