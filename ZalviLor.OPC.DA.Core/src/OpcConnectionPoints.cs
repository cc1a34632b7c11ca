/*
 * Delivers group data, read, write and cancel notifications to every client sink subscribed
 * through the standard connection-point interface. The file also supplies the enumerators over
 * connection points and connections. Sinks are kept by cookie under one lock. Each notification
 * copies the current set and calls each sink outside the lock, counting consecutive failures per
 * cookie and dropping a sink after five in a row. Before calling, the notify methods turn empty
 * input into empty arrays and fold the per-item qualities and errors into single summary values.
 * When the container is a group, subscribe and unsubscribe also refresh and log the owning
 * client's address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// OPCDataCallback 出站连接点（IOPCDataCallback）。
    /// </summary>
    internal sealed class OpcDataCallbackConnectionPoint : IConnectionPoint, IDisposable
    {
        internal static readonly Guid CallbackInterfaceGuid = typeof(IOPCDataCallback).GUID;

        private readonly IConnectionPointContainer _container;
        /// <summary>
        /// Sinks by cookie; only objects implementing the callback interface are accepted here.
        /// </summary>
        private readonly Dictionary<int, IOPCDataCallback> _sinks = new Dictionary<int, IOPCDataCallback>();
        /// <summary>
        /// Consecutive failed deliveries per cookie; an entry exists only between a failure and the
        /// next success or removal.
        /// </summary>
        private readonly Dictionary<int, int> _sinkFailures = new Dictionary<int, int>();
        private readonly object _syncRoot = new object();
        private int _nextCookie;

        /// <summary>推送连续失败达到该次数后自动摘除该订阅 sink，避免每次数据变化都重复无谓推送。</summary>
        private const int SinkFailureCleanupThreshold = 5;

        public OpcDataCallbackConnectionPoint(IConnectionPointContainer container)
        {
            _container = container;
        }

        public bool HasSubscribers
        {
            get { lock (_syncRoot) { return _sinks.Count > 0; } }
        }

        /// <summary>当前订阅数（用于容量诊断快照）。</summary>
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
            var group = _container as OpcDaGroup;
            if (group != null)
            {
                // The caller's address is refreshed first, so the log line below shows the current
                // address.
                OpcDaServerCom.RefreshClientAddressFromCurrentCall(group.OwnerClientInstanceHandle, "OpcDataCallbackConnectionPoint.Advise");
            }

            var callback = pUnkSink as IOPCDataCallback;
            if (callback == null)
            {
                // A sink without the callback interface is refused with 0x80040202, and no cookie
                // is issued.
                throw new COMException("Sink does not implement IOPCDataCallback.", HResults.CONNECT_E_CANNOTCONNECT);
            }

            lock (_syncRoot)
            {
                // Cookies start at 1 and only grow, so a removed cookie is never handed out again
                // by this instance.
                pdwCookie = ++_nextCookie;
                _sinks[pdwCookie] = callback;
            }

            if (group != null)
            {
                OpcDaServerCom.Log(CoreLogLevel.Info, string.Format(CultureInfo.InvariantCulture,
                    "客户端 {0} 订阅组回调: Group={1}, ServerHandle={2}, Cookie={3}",
                    OpcDaServerCom.GetClientAddress(group.OwnerClientInstanceHandle),
                    group.Name, group.ServerHandle, pdwCookie));
            }
        }

        public void Unadvise(int dwCookie)
        {
            var group = _container as OpcDaGroup;
            if (group != null)
            {
                OpcDaServerCom.RefreshClientAddressFromCurrentCall(group.OwnerClientInstanceHandle, "OpcDataCallbackConnectionPoint.Unadvise");
            }

            lock (_syncRoot)
            {
                // An unknown cookie throws with 0x80040200; a known one also loses its failure
                // count.
                if (!_sinks.Remove(dwCookie))
                {
                    throw new COMException("Connection cookie was not found.", HResults.CONNECT_E_NOCONNECTION);
                }

                _sinkFailures.Remove(dwCookie);
            }

            if (group != null)
            {
                OpcDaServerCom.Log(CoreLogLevel.Info, string.Format(CultureInfo.InvariantCulture,
                    "客户端 {0} 取消组回调: Group={1}, ServerHandle={2}, Cookie={3}",
                    OpcDaServerCom.GetClientAddress(group.OwnerClientInstanceHandle),
                    group.Name, group.ServerHandle, dwCookie));
            }
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            // Throws once the owning group has been removed; otherwise it always returns an empty
            // enumerator, whatever sinks are stored.
            if (IsRemoved())
            {
                throw new COMException("Group was removed.", HResults.OPC_E_INVALIDHANDLE);
            }

            ppEnum = new ConnectionEnumerator(new System.Runtime.InteropServices.ComTypes.CONNECTDATA[0]);
        }

        public void NotifyDataChange(int transactionId, int groupHandle, int[] clientHandles, object[] values, short[] qualities, OpcFileTime[] timestamps, int[] errors)
        {
            // A null or empty handle list makes count zero and replaces every array with an empty
            // one, so sinks receive non-null arrays that match count. A non-empty list passes the
            // other arrays through as given.
            int count = clientHandles != null ? clientHandles.Length : 0;
            if (count == 0)
            {
                clientHandles = new int[0];
                values = new object[0];
                qualities = new short[0];
                timestamps = new OpcFileTime[0];
                errors = new int[0];
            }

            // The summaries are computed once and passed to every sink along with the per-item
            // arrays.
            int masterQuality = GetMasterQuality(qualities);
            int masterError = GetMasterError(errors);
            // Interlocked keeps concurrent notifications from losing counts on this static
            // counter, which all connection points share.
            System.Threading.Interlocked.Increment(ref OpcDaServerCom._statDataChangeCallbacks);
            ForEachSink(callback => callback.OnDataChange(transactionId, groupHandle, masterQuality, masterError, count, clientHandles, values, qualities, timestamps, errors));
        }

        public void NotifyReadComplete(int transactionId, int groupHandle, int[] clientHandles, object[] values, short[] qualities, OpcFileTime[] timestamps, int[] errors)
        {
            int count = clientHandles != null ? clientHandles.Length : 0;
            if (count == 0)
            {
                clientHandles = new int[0];
                values = new object[0];
                qualities = new short[0];
                timestamps = new OpcFileTime[0];
                errors = new int[0];
            }

            int masterQuality = GetMasterQuality(qualities);
            int masterError = GetMasterError(errors);
            // The read-complete path bumps the same counter as data changes.
            System.Threading.Interlocked.Increment(ref OpcDaServerCom._statDataChangeCallbacks);
            ForEachSink(callback => callback.OnReadComplete(transactionId, groupHandle, masterQuality, masterError, count, clientHandles, values, qualities, timestamps, errors));
        }

        public void NotifyWriteComplete(int transactionId, int groupHandle, int[] clientHandles, int[] errors)
        {
            int count = clientHandles != null ? clientHandles.Length : 0;
            if (count == 0)
            {
                clientHandles = new int[0];
                errors = new int[0];
            }

            // Write completions carry only errors, so there is no quality summary.
            int masterError = GetMasterError(errors);
            ForEachSink(callback => callback.OnWriteComplete(transactionId, groupHandle, masterError, count, clientHandles, errors));
        }

        public void NotifyCancelComplete(int transactionId, int groupHandle)
        {
            // Cancel completions carry only the two IDs, so nothing needs normalizing.
            ForEachSink(callback => callback.OnCancelComplete(transactionId, groupHandle));
        }

        /// <summary>
        /// Drops all sinks and counts without notifying them, so later notifications reach no one.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _sinks.Clear();
                _sinkFailures.Clear();
            }
        }

        /// <summary>
        /// Delivers one callback to every sink. The pairs are copied under the lock and the calls
        /// run outside it, so a slow client does not block Advise or Unadvise, and removals during
        /// the loop do not break the enumeration. Each sink's exception is caught, so one failing
        /// client never stops delivery to the rest.
        /// </summary>
        private void ForEachSink(Action<IOPCDataCallback> action)
        {
            KeyValuePair<int, IOPCDataCallback>[] snapshot;
            lock (_syncRoot)
            {
                snapshot = new KeyValuePair<int, IOPCDataCallback>[_sinks.Count];
                int i = 0;
                foreach (var pair in _sinks)
                {
                    snapshot[i++] = pair;
                }
            }

            foreach (var pair in snapshot)
            {
                try
                {
                    action(pair.Value);

                    lock (_syncRoot)
                    {
                        // A success clears the count, so only an unbroken run of failures leads to
                        // removal. Example: four failures followed by a success leave the sink
                        // with no count.
                        _sinkFailures.Remove(pair.Key);
                    }
                }
                catch (Exception exception)
                {
                    int failures;
                    lock (_syncRoot)
                    {
                        _sinkFailures.TryGetValue(pair.Key, out failures);
                        failures++;
                        _sinkFailures[pair.Key] = failures;
                    }

                    // On the fifth consecutive failure the sink and its count are removed, and a
                    // warning records the cookie and the last exception message.
                    if (failures >= SinkFailureCleanupThreshold)
                    {
                        lock (_syncRoot)
                        {
                            _sinks.Remove(pair.Key);
                            _sinkFailures.Remove(pair.Key);
                        }

                        // 连续失败的多半是客户端已无通知接收能力：摘除该 sink，避免每次数据变化都重复无谓推送。
                        OpcDaServerCom.Log(CoreLogLevel.Warning, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "向客户端推送回调连续 {0} 次失败，已自动移除该订阅 sink（客户端可能已退出；Cookie={1}，不再重复推送）。原因：{2}",
                            failures, pair.Key, exception.Message));
                    }
                    else
                    {
                        // The first failure in a run logs at Warning, and the second to fourth log
                        // at Trace.
                        OpcDaServerCom.Log(failures == 1 ? CoreLogLevel.Warning : CoreLogLevel.Trace,
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "向客户端推送回调失败（连续 {0} 次，达 {1} 次将自动移除该 sink；已忽略本次通知）。原因：{2}",
                            failures, SinkFailureCleanupThreshold, exception.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Returns 1 if any item error is non-zero, otherwise 0; null or empty arrays give 0.
        /// Example: errors 0, 0, 5 give 1.
        /// </summary>
        private static int GetMasterError(int[] errors)
        {
            if (errors == null || !errors.Any(error => error != 0))
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Returns 0 when every quality has both bits of mask 0xC0 set, and also for null or empty
        /// input; otherwise 1. Example: 0xC0 and 0xD8 give 0, but adding 0x40 gives 1, because 0x40
        /// &amp; 0xC0 is 0x40.
        /// </summary>
        private static int GetMasterQuality(short[] qualities)
        {
            if (qualities == null || qualities.Length == 0)
            {
                return 0;
            }

            for (int index = 0; index < qualities.Length; index++)
            {
                if ((qualities[index] & OpcDaConstants.OPC_QUALITY_MASK) != OpcDaConstants.OPC_QUALITY_GOOD)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// True once the owning group has been removed; EnumConnections uses it to decide whether
        /// to throw.
        /// </summary>
        private bool IsRemoved()
        {
            var group = _container as OpcDaGroup;
            return group != null && group.IsRemoved();
        }
    }

    /// <summary>
    /// COM 枚举器：连接点列表（IEnumConnectionPoints）。
    /// </summary>
    internal sealed class ConnectionPointEnumerator : IEnumConnectionPoints
    {
        private readonly IConnectionPoint[] _items;
        private int _index;

        public ConnectionPointEnumerator(IConnectionPoint[] items)
        {
            _items = items ?? new IConnectionPoint[0];
        }

        public void Clone(out IEnumConnectionPoints ppEnum)
        {
            var clone = new ConnectionPointEnumerator(_items);
            clone._index = _index;
            ppEnum = clone;
        }

        /// <summary>
        /// Follows the same rules as the other enumerators: E_INVALIDARG on bad arguments, 0 for a
        /// full batch, and 1 when the end cut it short.
        /// </summary>
        public int Next(int cConnections, IConnectionPoint[] ppCP, IntPtr pcFetched)
        {
            if (ppCP == null || ComEnumeratorBehavior.IsNextRequestInvalid(cConnections, ppCP.Length, pcFetched))
            {
                return HResults.E_INVALIDARG;
            }

            int count = 0;
            while (count < cConnections && _index < _items.Length && count < ppCP.Length)
            {
                ppCP[count] = _items[_index];
                _index++;
                count++;
            }

            if (pcFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcFetched, count);
            }

            return count == cConnections ? 0 : 1;
        }

        public int Skip(int cConnections)
        {
            return ComEnumeratorBehavior.GetSkipResult(ref _index, cConnections, _items.Length);
        }

        public void Reset()
        {
            _index = 0;
        }
    }

    /// <summary>
    /// COM 枚举器：连接列表（IEnumConnections）。
    /// </summary>
    internal sealed class ConnectionEnumerator : IEnumConnections
    {
        private readonly System.Runtime.InteropServices.ComTypes.CONNECTDATA[] _items;
        private int _index;

        /// <summary>
        /// The array is held, not copied; both connection points pass in a freshly built array.
        /// </summary>
        public ConnectionEnumerator(System.Runtime.InteropServices.ComTypes.CONNECTDATA[] items)
        {
            _items = items ?? new System.Runtime.InteropServices.ComTypes.CONNECTDATA[0];
        }

        public void Clone(out IEnumConnections ppEnum)
        {
            var clone = new ConnectionEnumerator(_items);
            clone._index = _index;
            ppEnum = clone;
        }

        public int Next(int cConnections, System.Runtime.InteropServices.ComTypes.CONNECTDATA[] rgcd, IntPtr pcFetched)
        {
            if (rgcd == null || ComEnumeratorBehavior.IsNextRequestInvalid(cConnections, rgcd.Length, pcFetched))
            {
                return HResults.E_INVALIDARG;
            }

            int count = 0;
            while (count < cConnections && _index < _items.Length && count < rgcd.Length)
            {
                rgcd[count] = _items[_index];
                _index++;
                count++;
            }

            if (pcFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcFetched, count);
            }

            return count == cConnections ? 0 : 1;
        }

        public int Skip(int cConnections)
        {
            return ComEnumeratorBehavior.GetSkipResult(ref _index, cConnections, _items.Length);
        }

        public void Reset()
        {
            _index = 0;
        }
    }
}
