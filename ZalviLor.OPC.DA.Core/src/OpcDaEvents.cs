/*
 * Fans server-side events out to Alarms & Events subscribers. Value-history changes and operator
 * messages become OpcEventEntry records, which Publish offers to every registered subscription.
 * Each subscription's filter decides whether the entry joins its own bounded queue. One background
 * thread, started by the first Register, wakes on a signal or every 500 ms, drains each queue in
 * batches of up to 100, converts them to native records and calls OnEvent on every connected sink.
 * A subscription registers itself in its constructor and leaves the shared list through Dispose or
 * its finalizer. The list holds it weakly, so a subscription the client has released is collected
 * and finalized.
 */
using System;
using System.Collections.Generic;
using ZalviLor.OPC.DA.Core;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Publish places the same instance in every matching subscription's queue, so an entry is
    /// shared by reference and must not be changed after publishing.
    /// </summary>
    internal sealed class OpcEventEntry
    {
        internal string Source;
        internal string Message;
        internal DateTime TimeUtc;
        internal int Severity;
        internal short Quality;
        internal int Category;
    }

    internal static class OpcDaEventManager
    {
        /// <summary>
        /// These three values are the keys of CategoryDescriptions. They are also what
        /// PublishFromHistory and PublishOperator write into OpcEventEntry.Category.
        /// </summary>
        internal const int EventCategoryValueChange = 1;
        internal const int EventCategoryQualityChange = 2;
        internal const int EventCategoryOperator = 3;
        internal const int EventTypeSimple = 1; // OPC_SIMPLE_EVENT
        internal const int SupportedFilterMask = 23;

        private static readonly Dictionary<int, string> CategoryDescriptions = new Dictionary<int, string>
        {
            { EventCategoryValueChange, "值变化事件" },
            { EventCategoryQualityChange, "质量变化事件" },
            { EventCategoryOperator, "操作员事件" }
        };

        /// <summary>
        /// Guards the subscription list and the one-time thread start. Each subscription guards its
        /// own queue with a separate lock.
        /// </summary>
        private static readonly object _syncRoot = new object();
        private static readonly List<WeakReference<OpcDaEventSubscription>> _subscriptions = new List<WeakReference<OpcDaEventSubscription>>();
        private static readonly ManualResetEvent _wakeEvent = new ManualResetEvent(false);
        private static Thread _deliveryThread;
        /// <summary>
        /// Counts entries evicted from full queues across all subscriptions. It is changed and read
        /// only through Interlocked.
        /// </summary>
        private static int _droppedEventCount;

        /// <summary>
        /// Assigns HistoryChanged instead of adding to it, which replaces any handler already set
        /// on that address space. A null address space is ignored.
        /// </summary>
        internal static void Attach(OpcAddressSpace addressSpace)
        {
            if (addressSpace == null) return;
            addressSpace.HistoryChanged = delegate (string itemId, TagValueHistoryEntry entry)
            {
                PublishFromHistory(itemId, entry);
            };
        }

        internal static int SubscriptionCount { get { lock (_syncRoot) return LiveSubscriptions().Length; } }
        /// <summary>
        /// CompareExchange with equal comparand and value is an atomic read that leaves the counter
        /// unchanged.
        /// </summary>
        internal static int DroppedEventCount { get { return Interlocked.CompareExchange(ref _droppedEventCount, 0, 0); } }
        internal static void IncrementDropped() { Interlocked.Increment(ref _droppedEventCount); }

        internal static string GetCategoryDescription(int category)
        {
            string description;
            return CategoryDescriptions.TryGetValue(category, out description) ? description : null;
        }

        internal static IEnumerable<int> CategoryIds
        {
            // Returns a sorted copy, 1, 2, 3, so callers can't reach the dictionary itself.
            get { return CategoryDescriptions.Keys.OrderBy(id => id).ToList(); }
        }

        /// <summary>
        /// The thread is created lazily under the lock, so concurrent first registrations start
        /// exactly one. Its loop never exits, and marking it background keeps it from holding the
        /// process open.
        /// </summary>
        internal static void Register(OpcDaEventSubscription subscription)
        {
            lock (_syncRoot)
            {
                _subscriptions.Add(new WeakReference<OpcDaEventSubscription>(subscription));
                if (_deliveryThread == null)
                {
                    _deliveryThread = new Thread(DeliveryLoop);
                    _deliveryThread.IsBackground = true;
                    _deliveryThread.Name = "SelvirioOPC-AE-Events";
                    _deliveryThread.Start();
                }
            }
        }

        /// <summary>
        /// Also drops every entry whose subscription has already been collected; from the
        /// finalizer the subscription's own entry is one of those.
        /// </summary>
        internal static void Unregister(OpcDaEventSubscription subscription)
        {
            lock (_syncRoot) _subscriptions.RemoveAll(delegate (WeakReference<OpcDaEventSubscription> reference)
            {
                OpcDaEventSubscription target;
                return !reference.TryGetTarget(out target) || target == subscription;
            });
        }

        /// <summary>
        /// The subscriptions still alive, as strong references; callers hold _syncRoot.
        /// </summary>
        private static OpcDaEventSubscription[] LiveSubscriptions()
        {
            var live = new List<OpcDaEventSubscription>();
            foreach (WeakReference<OpcDaEventSubscription> reference in _subscriptions)
            {
                OpcDaEventSubscription target;
                if (reference.TryGetTarget(out target)) live.Add(target);
            }
            return live.ToArray();
        }

        private static void PublishFromHistory(string itemId, TagValueHistoryEntry entry)
        {
            if (entry == null) return;
            // Only the bits kept by OPC_QUALITY_MASK are compared with OPC_QUALITY_GOOD. Good
            // values become severity 10 value-change events. Anything else becomes a severity 500
            // quality-change event with a prefixed message.
            bool good = (entry.Quality & OpcDaConstants.OPC_QUALITY_MASK) == OpcDaConstants.OPC_QUALITY_GOOD;
            string message = string.Format(CultureInfo.InvariantCulture, "值变化: {0} (质量 0x{1:X2})", entry.Value, entry.Quality);
            Publish(new OpcEventEntry
            {
                Source = itemId,
                Message = good ? message : ("质量劣化 - " + message),
                TimeUtc = entry.TimestampUtc,
                Severity = good ? 10 : 500,
                Quality = entry.Quality,
                Category = good ? EventCategoryValueChange : EventCategoryQualityChange
            });
        }

        internal static void PublishOperator(string source, string message)
        {
            // Operator events always carry good quality, severity 500 and the current UTC time. A
            // blank source is reported as "(server)" and a null message as an empty string.
            Publish(new OpcEventEntry
            {
                Source = string.IsNullOrWhiteSpace(source) ? "(server)" : source,
                Message = message ?? string.Empty,
                TimeUtc = DateTime.UtcNow,
                Severity = 500,
                Quality = (short)OpcDaConstants.OPC_QUALITY_GOOD,
                Category = EventCategoryOperator
            });
        }

        private static void Publish(OpcEventEntry entry)
        {
            OpcDaEventSubscription[] subscriptions;
            // The list is copied under the lock and Enqueue runs outside it, so filtering never
            // holds the manager lock. The signal is set even when no queue accepted the entry.
            lock (_syncRoot) subscriptions = LiveSubscriptions();
            foreach (OpcDaEventSubscription subscription in subscriptions) subscription.Enqueue(entry);
            _wakeEvent.Set();
        }

        private static void DeliveryLoop()
        {
            while (true)
            {
                try
                {
                    // Resetting before the snapshot keeps late signals from being lost. A Set that
                    // lands before the Reset has its entries drained in this pass, and one that
                    // lands after the Reset wakes the next wait at once. The timeout still drains
                    // queues every 500 ms with no signal.
                    _wakeEvent.WaitOne(500);
                    _wakeEvent.Reset();
                    OpcDaEventSubscription[] subscriptions;
                    lock (_syncRoot) subscriptions = LiveSubscriptions();
                    foreach (OpcDaEventSubscription subscription in subscriptions) DeliverPending(subscription);
                }
                catch (Exception ex)
                {
                    OpcDaServerCom.Log(CoreLogLevel.Warning, "AE 事件投递循环异常（已继续）。", ex);
                }
            }
        }

        private static void DeliverPending(OpcDaEventSubscription subscription)
        {
            // An inactive subscription discards what it has queued instead of delivering it when
            // it is reactivated.
            if (!subscription.IsActive) { subscription.ClearPending(); return; }
            while (true)
            {
                // Drains in chunks of 100 until the queue is empty. For example, 250 pending
                // entries go out as calls of 100, 100 and 50.
                List<OpcEventEntry> batch = subscription.DequeueBatch(100);
                if (batch.Count == 0) return;
                DeliverBatch(subscription, batch);
            }
        }

        private static void DeliverBatch(OpcDaEventSubscription subscription, List<OpcEventEntry> batch)
        {
            IOPCEventSink[] sinks = subscription.GetSinks();
            // With no sink connected, the batch already taken off the queue is discarded.
            if (sinks.Length == 0) return;
            // One native record per entry, all sharing the same fixed state and change fields.
            // They carry no condition, attributes, cookie or acknowledgement request.
            OpcOneEventNative[] nativeEvents = new OpcOneEventNative[batch.Count];
            for (int i = 0; i < batch.Count; i++)
            {
                OpcEventEntry entry = batch[i];
                nativeEvents[i] = new OpcOneEventNative
                {
                    wChangeMask = (ushort)0x58,
                    wNewState = 0,
                    szSource = entry.Source,
                    ftTime = DateTimeToFileTime(entry.TimeUtc),
                    szMessage = entry.Message,
                    dwEventType = EventTypeSimple,
                    dwEventCategory = entry.Category,
                    dwSeverity = entry.Severity,
                    szConditionName = null,
                    szSubconditionName = null,
                    wQuality = (ushort)(entry.Quality & 0xFF),
                    wReserved = 0,
                    bAckRequired = 0,
                    ftActiveTime = new OpcFileTime(),
                    dwCookie = 0,
                    dwNumEventAttrs = 0,
                    pEventAttributes = IntPtr.Zero,
                    szActorID = null
                };
            }

            foreach (IOPCEventSink sink in sinks)
            {
                try
                {
                    // Every sink receives the same array. A sink that throws is logged and
                    // disconnected, and the remaining sinks still get this batch.
                    sink.OnEvent(subscription.ClientSubscriptionHandle, 0, 0, nativeEvents.Length, nativeEvents);
                }
                catch (Exception ex)
                {
                    OpcDaServerCom.Log(CoreLogLevel.Warning, "向客户端推送 AE 事件失败（已移除该 sink）。", ex);
                    subscription.RemoveSink(sink);
                }
            }
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified kind as local and shifts it, while a Utc value passes
        /// through unchanged. The 64-bit UTC file time is then split into two unchecked 32-bit
        /// halves, the same way OpcFileTime.FromDateTime splits it.
        /// </summary>
        internal static OpcFileTime DateTimeToFileTime(DateTime dateTimeUtc)
        {
            DateTime utc = dateTimeUtc.ToUniversalTime();
            long fileTime = utc.ToFileTimeUtc();
            return new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(fileTime & 0xffffffff)),
                dwHighDateTime = unchecked((int)(fileTime >> 32))
            };
        }
    }

    /// <summary>
    /// One COM-visible event subscription. It holds the client's filter and state, a bounded
    /// pending queue, per-category attribute selections, and a single connection point for
    /// IOPCEventSink callbacks. Its own _syncRoot guards every mutable field.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("9F6C4A8E-2C51-4B9A-9E1D-7A3D5C2E8B41")]
    public sealed class OpcDaEventSubscription : IOPCEventSubscriptionMgt, IConnectionPointContainer
    {
        /// <summary>
        /// Fixed cap per subscription. On overflow the oldest entries are dropped first.
        /// </summary>
        private const int MaxPendingEvents = 1000;

        private readonly object _syncRoot = new object();
        private readonly Queue<OpcEventEntry> _pending = new Queue<OpcEventEntry>();
        private readonly Dictionary<int, int[]> _returnedAttributes = new Dictionary<int, int[]>();
        private readonly OpcEventSinkConnectionPoint _connectionPoint;
        private bool _active;
        private int _bufferTime;
        private int _maxSize;
        private int _clientSubscription;
        private int _eventType;
        private int[] _categories = new int[0];
        private int _lowSeverity;
        /// <summary>
        /// Together with the zero defaults, this lets every severity from 0 to 1000 through, along
        /// with every event type, category and source.
        /// </summary>
        private int _highSeverity = 1000;
        private string[] _areas = new string[0];
        private string[] _sources = new string[0];

        public OpcDaEventSubscription(bool active, int bufferTime, int clientSubscription)
        {
            _active = active;
            _bufferTime = bufferTime;
            _clientSubscription = clientSubscription;
            _connectionPoint = new OpcEventSinkConnectionPoint(this);
            // Registration happens before the caller can call SetFilter, so entries published in
            // between are queued under the pass-all defaults.
            OpcDaEventManager.Register(this);
        }

        internal int ClientSubscriptionHandle { get { lock (_syncRoot) return _clientSubscription; } }
        internal bool IsActive { get { lock (_syncRoot) return _active; } }
        internal IOPCEventSink[] GetSinks() { return _connectionPoint.GetSinks(); }
        internal void RemoveSink(IOPCEventSink sink) { _connectionPoint.RemoveSink(sink); }

        /// <summary>
        /// Filtering happens at enqueue time, so a later SetFilter doesn't re-check entries already
        /// queued. With 1000 queued, the 1001st entry evicts the oldest and adds one to the dropped
        /// count.
        /// </summary>
        internal void Enqueue(OpcEventEntry entry)
        {
            lock (_syncRoot)
            {
                if (!MatchesFilter(entry)) return;
                _pending.Enqueue(entry);
                while (_pending.Count > MaxPendingEvents)
                {
                    _pending.Dequeue();
                    OpcDaEventManager.IncrementDropped();
                }
            }
        }

        internal void ClearPending() { lock (_syncRoot) _pending.Clear(); }

        internal List<OpcEventEntry> DequeueBatch(int maxCount)
        {
            var batch = new List<OpcEventEntry>();
            lock (_syncRoot)
            {
                while (_pending.Count > 0 && batch.Count < maxCount) batch.Add(_pending.Dequeue());
            }
            return batch;
        }

        /// <summary>
        /// Runs under _syncRoot from Enqueue. The severity range is inclusive on both ends. An
        /// event-type filter of 0 or 7, or one with the simple bit, passes. An empty category or
        /// source list passes everything. Sources match ignoring case, and an entry whose source is
        /// "(any)" passes any source list.
        /// </summary>
        private bool MatchesFilter(OpcEventEntry entry)
        {
            if (entry.Severity < _lowSeverity || entry.Severity > _highSeverity) return false;
            if (_eventType != 0 && _eventType != 7 && (_eventType & OpcDaEventManager.EventTypeSimple) == 0) return false;
            if (_categories.Length > 0 && Array.IndexOf(_categories, entry.Category) < 0) return false;
            if (_sources.Length > 0 && !entry.Source.Equals("(any)", StringComparison.OrdinalIgnoreCase) && !_sources.Any(delegate (string source) { return string.Equals(source, entry.Source, StringComparison.OrdinalIgnoreCase); })) return false;
            return true;
        }

        /// <summary>
        /// Both only remove the subscription from the manager. The finalizer swallows errors
        /// because it runs on the finalizer thread.
        /// </summary>
        internal void Dispose() { OpcDaEventManager.Unregister(this); }
        ~OpcDaEventSubscription() { try { OpcDaEventManager.Unregister(this); } catch { } }

        public int SetFilter(int dwEventType, int dwNumCategories, int[] pdwEventCategories, int dwLowSeverity, int dwHighSeverity, int dwNumAreas, string[] pszAreaList, int dwNumSources, string[] pszSourceList)
        {
            // Only the three lowest bits may be set. Any other value is rejected before a single
            // field changes.
            if (dwEventType != 0 && (dwEventType & ~7) != 0) return OpcDaConstants.E_INVALIDARG;
            lock (_syncRoot)
            {
                _eventType = dwEventType;
                // Take trims each list to its declared count, so a longer array contributes only
                // its first entries. A nonpositive count or a null array clears that part of the
                // filter.
                _categories = dwNumCategories > 0 && pdwEventCategories != null ? pdwEventCategories.Take(dwNumCategories).ToArray() : new int[0];
                _lowSeverity = dwLowSeverity;
                // A high bound below the low bound is replaced by 1000 instead of being rejected.
                // For example, low 200 and high 100 becomes 200..1000.
                _highSeverity = dwHighSeverity < dwLowSeverity ? 1000 : dwHighSeverity;
                _areas = dwNumAreas > 0 && pszAreaList != null ? pszAreaList.Take(dwNumAreas).ToArray() : new string[0];
                _sources = dwNumSources > 0 && pszSourceList != null ? pszSourceList.Take(dwNumSources).ToArray() : new string[0];
            }
            OpcDaServerCom.Log(CoreLogLevel.Info, string.Format(CultureInfo.InvariantCulture, "AE SetFilter: EventType={0}, Categories={1}, Severity={2}..{3}, Sources={4}", dwEventType, _categories.Length, _lowSeverity, _highSeverity, _sources.Length), null);
            return OpcDaConstants.S_OK;
        }

        public int GetFilter(out int pdwEventType, ref int pdwNumCategories, out int[] ppdwEventCategories, out int pdwLowSeverity, out int pdwHighSeverity, ref int pdwNumAreas, out IntPtr[] ppszAreaList, ref int pdwNumSources, out IntPtr[] ppszSourceList)
        {
            string[] areas;
            string[] sources;
            // Copies are taken under the lock, and the strings are marshalled after it is
            // released. Each count is set from the marshalled array's length, not from the
            // caller's input.
            lock (_syncRoot)
            {
                pdwEventType = _eventType;
                ppdwEventCategories = (int[])_categories.Clone();
                pdwNumCategories = _categories.Length;
                pdwLowSeverity = _lowSeverity;
                pdwHighSeverity = _highSeverity;
                areas = (string[])_areas.Clone();
                sources = (string[])_sources.Clone();
            }
            ppszAreaList = OpcDaServerCom.ToCoTaskMemStringArray(areas);
            pdwNumAreas = ppszAreaList.Length;
            ppszSourceList = OpcDaServerCom.ToCoTaskMemStringArray(sources);
            pdwNumSources = ppszSourceList.Length;
            return OpcDaConstants.S_OK;
        }

        public int SelectReturnedAttributes(int dwEventCategory, int dwCount, int[] pdwAttributeIDs)
        {
            if (dwEventCategory <= 0) return OpcDaConstants.E_INVALIDARG;
            // A count larger than the array takes all the IDs it has. A later call for the same
            // category replaces the earlier selection.
            lock (_syncRoot) _returnedAttributes[dwEventCategory] = dwCount > 0 && pdwAttributeIDs != null ? pdwAttributeIDs.Take(dwCount).ToArray() : new int[0];
            return OpcDaConstants.S_OK;
        }

        public int GetReturnedAttributes(int dwEventCategory, ref int pdwCount, out int[] ppdwAttributeIDs)
        {
            int[] attributes;
            // A category that was never selected reports a fixed default pair of IDs. The result
            // is cloned so the caller can't change the stored array.
            lock (_syncRoot) if (!_returnedAttributes.TryGetValue(dwEventCategory, out attributes)) attributes = new[] { 1001, 1002 };
            ppdwAttributeIDs = (int[])attributes.Clone();
            pdwCount = ppdwAttributeIDs.Length;
            return OpcDaConstants.S_OK;
        }

        /// <summary>
        /// Both only check that the connection value is nonzero; no queued or past events are
        /// replayed.
        /// </summary>
        public int Refresh(int dwConnection) { return dwConnection != 0 ? OpcDaConstants.S_OK : OpcDaConstants.E_INVALIDARG; }
        public int CancelRefresh(int dwConnection) { return dwConnection != 0 ? OpcDaConstants.S_OK : OpcDaConstants.E_INVALIDARG; }

        public int GetState(out int pbActive, out int pdwBufferTime, out int pdwMaxSize, out int phClientSubscription)
        {
            lock (_syncRoot)
            {
                pbActive = _active ? 1 : 0;
                pdwBufferTime = _bufferTime;
                pdwMaxSize = _maxSize;
                phClientSubscription = _clientSubscription;
            }
            return OpcDaConstants.S_OK;
        }

        /// <summary>
        /// Each pointer argument is optional: a zero pointer leaves that field unchanged, and a
        /// zero handle keeps the old client handle. The revised values echo what was stored, with
        /// no clamping.
        /// </summary>
        public int SetState(IntPtr pbActive, IntPtr pdwBufferTime, IntPtr pdwMaxSize, int hClientSubscription, out int pdwRevisedBufferTime, out int pdwRevisedMaxSize)
        {
            lock (_syncRoot)
            {
                if (pbActive != IntPtr.Zero) _active = Marshal.ReadInt32(pbActive) != 0;
                if (pdwBufferTime != IntPtr.Zero) _bufferTime = Marshal.ReadInt32(pdwBufferTime);
                if (pdwMaxSize != IntPtr.Zero) _maxSize = Marshal.ReadInt32(pdwMaxSize);
                if (hClientSubscription != 0) _clientSubscription = hClientSubscription;
                pdwRevisedBufferTime = _bufferTime;
                pdwRevisedMaxSize = _maxSize;
            }
            return OpcDaConstants.S_OK;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = this; }
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            ppEnum = new ConnectionPointEnumerator(new IConnectionPoint[] { _connectionPoint });
        }

        /// <summary>
        /// Only the sink interface GUID is served. Any other IID throws a COMException carrying
        /// CONNECT_E_NOCONNECTION, and GetConnectionPoint inherits the same behaviour.
        /// </summary>
        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != OpcEventSinkConnectionPoint.SinkInterfaceGuid)
                throw new COMException("Unsupported connection point interface.", OpcDaConstants.CONNECT_E_NOCONNECTION);
            ppCP = _connectionPoint;
        }

        public void GetConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) { FindConnectionPoint(ref riid, out ppCP); }

    }
}
