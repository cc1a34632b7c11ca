/*
 * Serves one client group of a COM-exposed OPC DA style server. Items are keyed by server handle,
 * and synchronous reads and writes go straight to OpcDaServerCom.SharedAddressSpace. Asynchronous
 * reads, writes and refreshes run on the thread pool and report through the data callback
 * connection point. A timer ticking every UpdateRate milliseconds publishes changed values,
 * filtered by per-item sampling rate and percent deadband, or sends an empty keep-alive when
 * nothing changed for long enough. Pending requests are tracked by cancel id so Cancel2 and the
 * worker agree on which callback goes out. One lock guards the item, cache and request tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Public methods return an HRESULT as int instead of throwing; only the
    /// IConnectionPointContainer members signal failure with COMException. Most methods that take a
    /// count and handle arrays share one shape. An invalid count fails the whole call with empty
    /// outputs. Otherwise each entry gets its own error code, and the call returns S_FALSE if any
    /// entry failed and S_OK if all succeeded.
    /// </summary>
    [ComVisible(true)]
    [Guid("EE5A1459-69A0-4C65-AAC1-2D8265D4A69D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class OpcDaGroup :
        IOPCGroupStateMgt,
        IOPCGroupStateMgt2,
        IOPCPublicGroupStateMgt,
        IOPCItemMgt,
        IOPCSyncIO,
        IOPCSyncIO2,
        IOPCAsyncIO2,
        IOPCAsyncIO3,
        IOPCItemDeadbandMgt,
        IOPCItemSamplingMgt,
        IConnectionPointContainer,
        IOPCBrowseServerAddressSpace,
        IDisposable
    {
        /// <summary>
        /// Guards _items, _subscriptionCache, _pendingRequests and the per-item buffered queues.
        /// Scalar settings such as Active, UpdateRate and _keepAliveTime are read and written
        /// without it, including from the timer thread.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Items keyed by the server handle handed out by AddItems. Handles come from
        /// _nextItemHandle and are never reused within the group, so a removed handle stays unknown
        /// for good.
        /// </summary>
        private readonly Dictionary<int, GroupItem> _items = new Dictionary<int, GroupItem>();
        /// <summary>
        /// Last value published per server handle, stored as the invariant string from
        /// ToComparableValue together with its quality and timestamp. PublishCurrentValues compares
        /// new reads against it, and an item with no entry always counts as changed.
        /// </summary>
        private readonly Dictionary<int, SubscriptionCacheEntry> _subscriptionCache = new Dictionary<int, SubscriptionCacheEntry>();
        /// <summary>
        /// Asynchronous requests keyed by cancel id. Each is added before its work item is queued,
        /// so Cancel2 can find it, and CompleteAsyncRequest removes it when the worker runs.
        /// </summary>
        private readonly Dictionary<int, AsyncRequest> _pendingRequests = new Dictionary<int, AsyncRequest>();
        private readonly OpcDataCallbackConnectionPoint _connectionPoint;
        private readonly OpcHdaDataCallbackConnectionPoint _hdaConnectionPoint;
        /// <summary>
        /// Thread-pool timer that drives OnSubscriptionTick. Its due time and period both follow
        /// UpdateRate, and SetState resets them.
        /// </summary>
        private readonly Timer _subscriptionTimer;
        /// <summary>
        /// Incremented with Interlocked before use, so the first item handle is 1 and 0 never names
        /// an item.
        /// </summary>
        private int _nextItemHandle;
        /// <summary>
        /// Follows the same pattern, so cancel ids start at 1; Cancel2 rejects ids of zero or less
        /// up front.
        /// </summary>
        private int _nextCancelId;
        /// <summary>
        /// Set by SetEnable. When false, the timer tick publishes nothing and sends no keep-alive,
        /// while asynchronous completion callbacks are still sent.
        /// </summary>
        private bool _callbacksEnabled;
        private bool _disposed;
        private bool _removed;
        private int _ownerClientInstanceHandle;
        /// <summary>
        /// Keep-alive period in milliseconds, where 0 means disabled. SetKeepAlive and the array
        /// form of SetState keep any positive value at or above UpdateRate.
        /// </summary>
        private int _keepAliveTime;
        /// <summary>
        /// Time of the last non-empty data change. It starts at construction time, so the first
        /// keep-alive waits one full keep-alive period.
        /// </summary>
        private DateTime _lastDataCallbackUtc;
        /// <summary>
        /// Time of the last keep-alive. It is also updated after every data change, so
        /// NotifyKeepAliveIfRequired measures from whichever callback went out most recently.
        /// </summary>
        private DateTime _lastKeepAliveCallbackUtc;
        /// <summary>
        /// Browse cursor used by this instance's IOPCBrowseServerAddressSpace calls.
        /// ChangeBrowsePosition replaces it only when the address space reports a successful move.
        /// </summary>
        private string _groupBrowsePosition = string.Empty;

        /// <summary>
        /// The percent deadband is normalized, so an out-of-range value such as 150 or NaN silently
        /// becomes 0 instead of failing. No 100 ms floor is applied to updateRate here. The timer
        /// is created last and first fires after updateRate milliseconds, so every field it reads
        /// is already set.
        /// </summary>
        internal OpcDaGroup(int serverHandle, string name, bool active, int updateRate, int clientHandle, int localeId, int timeBias, float percentDeadband)
        {
            ServerHandle = serverHandle;
            Name = name;
            Active = active;
            UpdateRate = updateRate;
            ClientHandle = clientHandle;
            LocaleId = localeId;
            TimeBias = timeBias;
            PercentDeadband = NormalizePercentDeadband(percentDeadband);
            _keepAliveTime = 0;
            _lastDataCallbackUtc = DateTime.UtcNow;
            _lastKeepAliveCallbackUtc = DateTime.MinValue;
            _callbacksEnabled = true;
            _ownerClientInstanceHandle = 0;
            _connectionPoint = new OpcDataCallbackConnectionPoint(this);
            _hdaConnectionPoint = new OpcHdaDataCallbackConnectionPoint(
                this,
                "Group",
                () => OwnerClientInstanceHandle);
            _subscriptionTimer = new Timer(OnSubscriptionTick, null, updateRate, updateRate);
        }

        internal int ServerHandle { get; private set; }

        internal string Name { get; set; }

        internal int OwnerClientInstanceHandle
        {
            get
            {
                return _ownerClientInstanceHandle;
            }
            set
            {
                _ownerClientInstanceHandle = value;
            }
        }

        internal bool IsPublic { get; set; }

        private bool Active { get; set; }

        private int UpdateRate { get; set; }

        private int ClientHandle { get; set; }

        private int LocaleId { get; set; }

        private int TimeBias { get; set; }

        private float PercentDeadband { get; set; }

        /// <summary>
        /// Captures the group settings and, under the lock, each item's handles, id, active flag
        /// and requested type. Per-item sampling rate, deadband and buffering are not captured, so
        /// RestoreSnapshot brings them back at their defaults.
        /// </summary>
        internal OpcGroupSnapshot CreateSnapshot()
        {
            lock (_syncRoot)
            {
                return new OpcGroupSnapshot
                {
                    Name = Name,
                    IsPublic = IsPublic,
                    Active = Active,
                    UpdateRate = UpdateRate,
                    ClientHandle = ClientHandle,
                    LocaleId = LocaleId,
                    TimeBias = TimeBias,
                    PercentDeadband = PercentDeadband,
                    KeepAliveTime = _keepAliveTime,
                    Items = _items.Values.Select(CreateItemSnapshot).ToArray()
                };
            }
        }

        /// <summary>
        /// A forced removal is always allowed. Otherwise the group must have no pending
        /// asynchronous requests and no data callback subscribers.
        /// </summary>
        internal bool CanRemove(bool force)
        {
            if (force)
            {
                return true;
            }

            lock (_syncRoot)
            {
                return _pendingRequests.Count == 0 && !_connectionPoint.HasSubscribers;
            }
        }

        /// <summary>
        /// Only pending asynchronous requests block the move to public; subscribers do not.
        /// </summary>
        internal bool CanTransitionToPublic()
        {
            lock (_syncRoot)
            {
                return _pendingRequests.Count == 0;
            }
        }

        internal bool GetActiveState()
        {
            return Active;
        }

        internal int GetUpdateRate()
        {
            return UpdateRate;
        }

        internal int GetClientHandle()
        {
            return ClientHandle;
        }

        internal int GetLocaleId()
        {
            return LocaleId;
        }

        internal int GetItemCount()
        {
            lock (_syncRoot)
            {
                return _items.Count;
            }
        }

        internal int GetSubscriberCount()
        {
            return _connectionPoint.SubscriberCount;
        }

        internal int GetTimeBias()
        {
            return TimeBias;
        }

        internal float GetPercentDeadband()
        {
            return PercentDeadband;
        }

        /// <summary>
        /// Accepts finite values from 0 to 100 inclusive. For example, 100 passes, while 100.5,
        /// -0.1, NaN and the infinities fail.
        /// </summary>
        internal static bool IsValidPercentDeadband(float percentDeadband)
        {
            return !float.IsNaN(percentDeadband)
                && !float.IsInfinity(percentDeadband)
                && percentDeadband >= 0.0f
                && percentDeadband <= 100.0f;
        }

        internal static float NormalizePercentDeadband(float percentDeadband)
        {
            return IsValidPercentDeadband(percentDeadband) ? percentDeadband : 0.0f;
        }

        /// <summary>
        /// Sets _removed before disposing, so IsRemoved is already true for any call that races
        /// with Dispose; Dispose itself never sets _removed.
        /// </summary>
        internal void MarkRemoved()
        {
            _removed = true;
            Dispose();
        }

        /// <summary>
        /// Replaces the group state in place from a snapshot; a null snapshot changes nothing.
        /// Scalar settings are assigned outside the lock, and both callback clocks are reset so
        /// keep-alive timing starts afresh.
        /// </summary>
        internal void RestoreSnapshot(OpcGroupSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            Name = snapshot.Name;
            IsPublic = snapshot.IsPublic;
            Active = snapshot.Active;
            UpdateRate = snapshot.UpdateRate;
            ClientHandle = snapshot.ClientHandle;
            LocaleId = snapshot.LocaleId;
            TimeBias = snapshot.TimeBias;
            PercentDeadband = snapshot.PercentDeadband;
            _keepAliveTime = snapshot.KeepAliveTime;
            _lastDataCallbackUtc = DateTime.UtcNow;
            _lastKeepAliveCallbackUtc = DateTime.MinValue;

            lock (_syncRoot)
            {
                // Clearing the subscription cache makes every restored item count as changed on
                // the next publish, so subscribers receive a full set of values.
                _items.Clear();
                _subscriptionCache.Clear();

                // Items get fresh server handles from this group's counter, not the snapshot's
                // handles. For example, a group that already issued handles 1 to 3 restores two
                // items as 4 and 5. A null item list restores no items.
                foreach (var itemSnapshot in snapshot.Items ?? new OpcGroupItemSnapshot[0])
                {
                    var serverHandle = Interlocked.Increment(ref _nextItemHandle);
                    _items[serverHandle] = new GroupItem
                    {
                        ServerHandle = serverHandle,
                        ClientHandle = itemSnapshot.ClientHandle,
                        ItemId = itemSnapshot.ItemId,
                        Active = itemSnapshot.Active,
                        RequestedDataType = itemSnapshot.RequestedDataType,
                        SamplingRate = UpdateRate,
                        BufferEnabled = false,
                        PercentDeadband = null,
                        LastSampleTimeUtc = DateTime.MinValue,
                        LastBufferedSampleTimeUtc = DateTime.MinValue,
                        LastBufferedQueueTimeUtc = DateTime.MinValue
                    };
                }
            }
        }

        /// <summary>
        /// Called at the start of nearly every COM entry point so OpcDaServerCom can record the
        /// caller's address for the owning client instance, using the group name as a label.
        /// </summary>
        private void RefreshClientAddress()
        {
            OpcDaServerCom.RefreshClientAddressFromCurrentCall(OwnerClientInstanceHandle, "OpcDaGroup." + Name);
        }

        /// <summary>
        /// The name is returned in memory allocated by Marshal.StringToCoTaskMemUni, which the COM
        /// caller owns and must free. Every other output is a plain copy of the current setting. A
        /// removed group zeroes all outputs and returns 0xC0040001.
        /// </summary>
        public int GetState(out int pUpdateRate, out int pActive, out IntPtr ppName, out int pTimeBias, out float pPercentDeadband, out int pLCID, out int phClientGroup, out int phServerGroup)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pUpdateRate = 0;
                pActive = 0;
                ppName = IntPtr.Zero;
                pTimeBias = 0;
                pPercentDeadband = 0;
                pLCID = 0;
                phClientGroup = 0;
                phServerGroup = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            pUpdateRate = UpdateRate;
            pActive = Active ? 1 : 0;
            ppName = Marshal.StringToCoTaskMemUni(Name);
            pTimeBias = TimeBias;
            pPercentDeadband = PercentDeadband;
            pLCID = LocaleId;
            phClientGroup = ClientHandle;
            phServerGroup = ServerHandle;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Pointer form: a null pointer leaves that setting unchanged. Each non-null pointer is
        /// read as a 32-bit int, except the deadband, which is read as a float.
        /// </summary>
        public int SetState(IntPtr pRequestedUpdateRate, out int pRevisedUpdateRate, IntPtr pActive, IntPtr pTimeBias, IntPtr pPercentDeadband, IntPtr pLCID, IntPtr phClientGroup)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pRevisedUpdateRate = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            var requestedUpdateRate = 0;
            if (pRequestedUpdateRate != IntPtr.Zero)
            {
                requestedUpdateRate = Marshal.ReadInt32(pRequestedUpdateRate);
                // Rates below 100 ms are raised to 100. A request of 50 sets UpdateRate to 100,
                // reports 100 as revised and returns OPC_S_UNSUPPORTEDRATE. A request of 0 or less
                // also becomes 100, but the final check only compares positive requests, so that
                // case returns S_OK.
                UpdateRate = Math.Max(100, requestedUpdateRate);
                // Restarts the timer with the new rate as both due time and period, so the next
                // tick comes one full new interval after this call.
                _subscriptionTimer.Change(UpdateRate, UpdateRate);
            }

            if (pActive != IntPtr.Zero)
            {
                Active = Marshal.ReadInt32(pActive) != 0;
            }

            if (pTimeBias != IntPtr.Zero)
            {
                TimeBias = Marshal.ReadInt32(pTimeBias);
            }

            if (pPercentDeadband != IntPtr.Zero)
            {
                var percentDeadband = Marshal.PtrToStructure<float>(pPercentDeadband);
                // An invalid deadband fails the call with E_INVALIDARG and reports the rate
                // currently in effect as the revised rate.
                if (!IsValidPercentDeadband(percentDeadband))
                {
                    pRevisedUpdateRate = UpdateRate;
                    return (int)OpcResultCodes.E_INVALIDARG;
                }
                PercentDeadband = percentDeadband;
            }

            if (pLCID != IntPtr.Zero)
            {
                LocaleId = Marshal.ReadInt32(pLCID);
            }

            if (phClientGroup != IntPtr.Zero)
            {
                ClientHandle = Marshal.ReadInt32(phClientGroup);
            }

            pRevisedUpdateRate = UpdateRate;
            // Returns the OPC_S_UNSUPPORTEDRATE success code only when a positive request was
            // changed by the 100 ms floor; any other case, including no rate at all, returns S_OK.
            return requestedUpdateRate > 0 && UpdateRate != requestedUpdateRate ? HResults.OPC_S_UNSUPPORTEDRATE : (int)OpcResultCodes.S_OK;
        }

        public int GetState(out int pPublic)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pPublic = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            pPublic = IsPublic ? 1 : 0;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Bool overload that delegates to the int form and converts only the active flag.
        /// </summary>
        public int GetState(out int pUpdateRate, out bool pActive, out IntPtr ppName, out int pTimeBias, out float pPercentDeadband, out int pLCID, out int phClientGroup, out int phServerGroup)
        {
            var result = GetState(out pUpdateRate, out int active, out ppName, out pTimeBias, out pPercentDeadband, out pLCID, out phClientGroup, out phServerGroup);
            pActive = active != 0;
            return result;
        }

        /// <summary>
        /// Array form: a null or empty array leaves that setting unchanged, and only element 0 of
        /// each array is read. The rate floor, timer restart and deadband check behave as in the
        /// pointer form.
        /// </summary>
        public int SetState(int[] pRequestedUpdateRate, out int pRevisedUpdateRate, bool[] pActive, int[] pTimeBias, float[] pPercentDeadband, int[] pLCID, int[] phClientGroup)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pRevisedUpdateRate = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            var requestedUpdateRate = 0;
            if (pRequestedUpdateRate != null && pRequestedUpdateRate.Length > 0)
            {
                requestedUpdateRate = pRequestedUpdateRate[0];
                UpdateRate = Math.Max(100, requestedUpdateRate);
                _subscriptionTimer.Change(UpdateRate, UpdateRate);
            }

            if (pActive != null && pActive.Length > 0)
            {
                Active = pActive[0];
            }

            if (pTimeBias != null && pTimeBias.Length > 0)
            {
                TimeBias = pTimeBias[0];
            }

            if (pPercentDeadband != null && pPercentDeadband.Length > 0)
            {
                if (!IsValidPercentDeadband(pPercentDeadband[0]))
                {
                    pRevisedUpdateRate = UpdateRate;
                    return (int)OpcResultCodes.E_INVALIDARG;
                }
                PercentDeadband = pPercentDeadband[0];
            }

            if (pLCID != null && pLCID.Length > 0)
            {
                LocaleId = pLCID[0];
            }

            if (phClientGroup != null && phClientGroup.Length > 0)
            {
                ClientHandle = phClientGroup[0];
            }

            // Keeps the rule SetKeepAlive enforces: a positive keep-alive is never shorter than
            // the update rate. For example, a keep-alive of 500 with a new rate of 1000 becomes
            // 1000, while a disabled keep-alive of 0 stays 0.
            if (_keepAliveTime > 0 && _keepAliveTime < UpdateRate)
            {
                _keepAliveTime = UpdateRate;
            }

            pRevisedUpdateRate = UpdateRate;
            return requestedUpdateRate > 0 && UpdateRate != requestedUpdateRate ? HResults.OPC_S_UNSUPPORTEDRATE : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Only the removal check is done here; the result comes from
        /// OpcDaServerCom.MoveGroupToPublic, called with this group's server handle.
        /// </summary>
        public int MoveToPublic()
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }

            return OpcDaServerCom.MoveGroupToPublic(ServerHandle);
        }

        /// <summary>
        /// Blank or whitespace names are refused here. The rename and its result come from
        /// OpcDaServerCom.RenameGroup, and Name is not assigned in this method.
        /// </summary>
        public int SetName(string szName)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (string.IsNullOrWhiteSpace(szName))
            {
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            return OpcDaServerCom.RenameGroup(ServerHandle, szName);
        }

        /// <summary>
        /// The new group, its interface for riid and the result code all come from
        /// OpcDaServerCom.CloneGroup.
        /// </summary>
        public int CloneGroup(string szName, ref Guid riid, out object ppUnk)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppUnk = null;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            return OpcDaServerCom.CloneGroup(ServerHandle, szName, riid, out ppUnk);
        }

        /// <summary>
        /// Zero or negative disables keep-alive and reports 0. A positive value shorter than
        /// UpdateRate is raised to it. With UpdateRate 1000, a request of 300 is stored and
        /// reported as 1000 and returns OPC_S_UNSUPPORTEDRATE. A request of 2000 is kept and
        /// returns S_OK.
        /// </summary>
        public int SetKeepAlive(int dwKeepAliveTime, out int pdwRevisedKeepAliveTime)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pdwRevisedKeepAliveTime = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwKeepAliveTime <= 0)
            {
                _keepAliveTime = 0;
                pdwRevisedKeepAliveTime = 0;
                return (int)OpcResultCodes.S_OK;
            }

            _keepAliveTime = Math.Max(UpdateRate, dwKeepAliveTime);
            pdwRevisedKeepAliveTime = _keepAliveTime;
            return _keepAliveTime == dwKeepAliveTime ? (int)OpcResultCodes.S_OK : HResults.OPC_S_UNSUPPORTEDRATE;
        }

        public int GetKeepAlive(out int pdwKeepAliveTime)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pdwKeepAliveTime = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            // Reports 0 for any non-positive stored value.
            pdwKeepAliveTime = _keepAliveTime > 0 ? _keepAliveTime : 0;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Checks each definition in order: access path, then item existence, then requested type.
        /// It stops at the first failure for that entry and leaves the entry's result at its
        /// default value. Passing entries get a new server handle and are inserted under the lock
        /// one at a time, so a concurrent reader can see part of the batch before the call returns.
        /// </summary>
        public int AddItems(int dwCount, OpcItemDef[] pItemArray, out OpcItemResult[] ppAddResults, out int[] ppErrors)
        {
            RefreshClientAddress();
            // Logs the declared count and the array length, with -1 for a null array, before any
            // validation, so malformed calls are recorded too.
            OpcDaServerCom.Log(
                CoreLogLevel.Info,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "IOPCItemMgt.AddItems 进入: dwCount={0}, arrayLen={1}",
                    dwCount,
                    pItemArray == null ? -1 : pItemArray.Length));
            if (IsRemoved())
            {
                ppAddResults = new OpcItemResult[0];
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            // dwCount must be positive and no larger than the array. For example, dwCount 3 with
            // two definitions fails the whole call with E_INVALIDARG and empty outputs.
            if (dwCount <= 0 || !IsCountWithin(dwCount, pItemArray))
            {
                ppAddResults = new OpcItemResult[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppAddResults = new OpcItemResult[dwCount];
            ppErrors = new int[dwCount];

            for (var i = 0; i < dwCount; i++)
            {
                var itemDef = pItemArray[i];
                var pathError = OpcDaServerCom.SharedAddressSpace.ValidateAccessPath(itemDef.szItemID, itemDef.szAccessPath);
                if (pathError != (int)OpcResultCodes.S_OK)
                {
                    ppErrors[i] = pathError;
                    continue;
                }

                if (!OpcDaServerCom.SharedAddressSpace.TryGetTag(itemDef.szItemID, out var tag))
                {
                    ppErrors[i] = (int)OpcResultCodes.UnknownItemId;
                    continue;
                }

                var requestedDataType = NormalizeRequestedDataType(itemDef.vtRequestedDataType);
                // For example, an item whose canonical type is VT_R8 fails with BadType when
                // requested as VT_BOOL, but VT_I4 or VT_BSTR are accepted.
                if (!IsRequestedTypeSupported(tag.CanonicalDataType, requestedDataType))
                {
                    ppErrors[i] = (int)OpcResultCodes.BadType;
                    continue;
                }

                var serverHandle = Interlocked.Increment(ref _nextItemHandle);
                // New items sample at the group's current rate, with buffering off and no item
                // deadband, so the group deadband applies. A LastSampleTimeUtc of MinValue makes
                // the first timer publish sample them at once.
                var item = new GroupItem
                {
                    ServerHandle = serverHandle,
                    ClientHandle = itemDef.hClient,
                    ItemId = itemDef.szItemID,
                    Active = itemDef.bActive != 0,
                    RequestedDataType = requestedDataType,
                    SamplingRate = UpdateRate,
                    BufferEnabled = false,
                    PercentDeadband = null,
                    LastSampleTimeUtc = DateTime.MinValue,
                    LastBufferedSampleTimeUtc = DateTime.MinValue
                };
                lock (_syncRoot)
                {
                    _items[serverHandle] = item;
                }

                OpcDaServerCom.Log(
                    CoreLogLevel.Info,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "客户端 {0} 向组 {1} 添加位号: ItemId={2}, ServerHandle={3}, ClientHandle={4}",
                        OpcDaServerCom.GetClientAddress(OwnerClientInstanceHandle),
                        Name,
                        item.ItemId,
                        item.ServerHandle,
                        item.ClientHandle));
                // The canonical type and access rights come from the address-space tag; no blob is
                // returned.
                ppAddResults[i] = new OpcItemResult
                {
                    hServer = serverHandle,
                    vtCanonicalDataType = tag.CanonicalDataType,
                    wReserved = 0,
                    dwAccessRights = tag.AccessRights,
                    dwBlobSize = 0,
                    pBlob = IntPtr.Zero
                };
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            // S_FALSE means at least one entry failed while the others were still added, so
            // callers must check ppErrors entry by entry.
            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Runs the same three checks as AddItems and reports the tag's type and access rights, but
        /// adds nothing and returns server handle 0.
        /// </summary>
        public int ValidateItems(int dwCount, OpcItemDef[] pItemArray, int bBlobUpdate, out OpcItemResult[] ppValidationResults, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppValidationResults = new OpcItemResult[0];
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, pItemArray))
            {
                ppValidationResults = new OpcItemResult[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppValidationResults = new OpcItemResult[dwCount];
            ppErrors = new int[dwCount];

            for (var i = 0; i < dwCount; i++)
            {
                var pathError = OpcDaServerCom.SharedAddressSpace.ValidateAccessPath(
                    pItemArray[i].szItemID,
                    pItemArray[i].szAccessPath);
                if (pathError != (int)OpcResultCodes.S_OK)
                {
                    ppErrors[i] = pathError;
                    continue;
                }

                if (!OpcDaServerCom.SharedAddressSpace.TryGetTag(pItemArray[i].szItemID, out var tag))
                {
                    ppErrors[i] = (int)OpcResultCodes.UnknownItemId;
                    continue;
                }

                var requestedDataType = NormalizeRequestedDataType(pItemArray[i].vtRequestedDataType);
                if (!IsRequestedTypeSupported(tag.CanonicalDataType, requestedDataType))
                {
                    ppErrors[i] = (int)OpcResultCodes.BadType;
                    continue;
                }

                ppValidationResults[i] = new OpcItemResult
                {
                    hServer = 0,
                    vtCanonicalDataType = tag.CanonicalDataType,
                    wReserved = 0,
                    dwAccessRights = tag.AccessRights,
                    dwBlobSize = 0,
                    pBlob = IntPtr.Zero
                };
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Each removal runs under the lock. The item is fetched before Remove so its id and
        /// handles can still be logged afterwards.
        /// </summary>
        public int RemoveItems(int dwCount, int[] phServer, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                lock (_syncRoot)
                {
                    _items.TryGetValue(phServer[i], out var removedItem);
                    var removed = _items.Remove(phServer[i]);
                    var removedSnapshot = removed ? removedItem : null;
                    if (removed)
                    {
                        // Dropping the cache entry and the buffered queue keeps stale values for
                        // this handle from ever being published. Handles are not reused, so
                        // nothing later collides with this one.
                        _subscriptionCache.Remove(phServer[i]);
                        if (removedItem != null)
                        {
                            removedItem.BufferedSamples.Clear();
                        }
                    }
                    // An unknown or already removed handle gets 0xC0040001, the same code a
                    // removed group returns.
                    ppErrors[i] = removed ? (int)OpcResultCodes.S_OK : HResults.OPC_E_INVALIDHANDLE;
                    if (removedSnapshot != null)
                    {
                        OpcDaServerCom.Log(
                            CoreLogLevel.Info,
                            string.Format(
                                CultureInfo.InvariantCulture, "客户端 {0} 从组 {1} 移除位号: \r\r\nItemId={2}, ServerHandle={3}, ClientHandle={4}",
                                OpcDaServerCom.GetClientAddress(OwnerClientInstanceHandle),
                                Name,
                                removedSnapshot.ItemId,
                                removedSnapshot.ServerHandle,
                                removedSnapshot.ClientHandle));
                    }

                }
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// One active flag applies to every listed item. The flag is set on the shared GroupItem
        /// outside the lock; cache-source reads and the next publish see the new value.
        /// </summary>
        public int SetActiveState(int dwCount, int[] phServer, int bActive, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                item.Active = bActive != 0;
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Changes only the handle reported back to the client in reads and callbacks; the server
        /// handle key stays the same.
        /// </summary>
        public int SetClientHandles(int dwCount, int[] phServer, int[] phClient, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer) || !IsCountWithin(dwCount, phClient))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                item.ClientHandle = phClient[i];
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// The item's tag is looked up again so the requested type is checked against the current
        /// canonical type. If the tag no longer exists, the entry gets UnknownItemId and the old
        /// requested type stays in place.
        /// </summary>
        public int SetDatatypes(int dwCount, int[] phServer, short[] pRequestedDatatypes, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer) || !IsCountWithin(dwCount, pRequestedDatatypes))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                if (!OpcDaServerCom.SharedAddressSpace.TryGetTag(item.ItemId, out var tag))
                {
                    ppErrors[i] = (int)OpcResultCodes.UnknownItemId;
                    continue;
                }

                var requestedDataType = NormalizeRequestedDataType(pRequestedDatatypes[i]);
                if (!IsRequestedTypeSupported(tag.CanonicalDataType, requestedDataType))
                {
                    ppErrors[i] = (int)OpcResultCodes.BadType;
                    continue;
                }

                item.RequestedDataType = requestedDataType;
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Accepts the item-attributes enumerator interface, an empty GUID or one further fixed
        /// GUID; any other riid yields 0x80004002 with a null object. The enumerator is built over
        /// an array taken under the lock, so items added or removed later do not change it.
        /// </summary>
        public int CreateEnumerator(ref Guid riid, out object ppUnk)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                ppUnk = null;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (riid == typeof(IEnumOPCItemAttributes).GUID
                || riid == Guid.Empty
                || riid == ComInterfaceSupport.IUnknownGuid)
            {
                ppUnk = new OpcItemAttributesEnumerator(GetItemAttributesSnapshot());
                return (int)OpcResultCodes.S_OK;
            }

            ppUnk = null;
            return HResults.E_NOINTERFACE;
        }

        /// <summary>
        /// Device reads return the address space's quality unchanged. Cache reads from an inactive
        /// group or an inactive item replace the quality with 0x1C but keep the value and
        /// timestamp. Each value is converted to the item's requested type.
        /// </summary>
        public int Read(OpcDataSource dwSource, int dwCount, int[] phServer, out OpcItemState[] ppItemValues, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statReadCalls);
            if (IsRemoved())
            {
                ppItemValues = new OpcItemState[0];
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppItemValues = new OpcItemState[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppItemValues = new OpcItemState[dwCount];
            ppErrors = new int[dwCount];

            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // The address-space read runs outside the lock; TryGetItem holds the lock only
                // long enough to fetch the item.
                var value = OpcDaServerCom.SharedAddressSpace.Read(item.ItemId, dwSource);
                var quality = value.Quality;
                if (dwSource == OpcDataSource.Cache)
                {
                    if (!Active || !item.Active)
                    {
                        quality = 0x1C;
                    }
                }
                var error = TryConvertForRequestedType(value.Value, item.RequestedDataType, out var converted);
                ppItemValues[i] = new OpcItemState
                {
                    hClient = item.ClientHandle,
                    ftTimeStamp = ToFileTime(value.TimestampUtc),
                    wQuality = quality,
                    wReserved = 0,
                    vDataValue = converted
                };
                ppErrors[i] = error;
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Values are matched to handles by index and passed to the address space as given. Each
        /// entry's code is whatever SharedAddressSpace.Write returns.
        /// </summary>
        public int Write(int dwCount, int[] phServer, object[] pItemValues, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statWriteCalls);
            if (IsRemoved())
            {
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer) || !IsCountWithin(dwCount, pItemValues))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                ppErrors[i] = OpcDaServerCom.SharedAddressSpace.Write(item.ItemId, pItemValues[i]);
            }

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// All outputs start as null and stay null after a removal or a bad count; only a full pass
        /// assigns all four arrays. If pdwMaxAge is missing or short, the remaining entries use max
        /// age 0, which forces a device read.
        /// </summary>
        public int ReadMaxAge(int dwCount, int[] phServer, int[] pdwMaxAge, out object[] ppValues, out short[] ppwQualities, out OpcFileTime[] ppftTimeStamps, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statReadCalls);
            ppValues = null;
            ppwQualities = null;
            ppftTimeStamps = null;
            ppErrors = null;
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            var values = new object[dwCount];
            var qualities = new short[dwCount];
            var timestamps = new OpcFileTime[dwCount];
            var errors = new int[dwCount];

            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                var readValue = ReadItemWithMaxAge(item, pdwMaxAge != null && i < pdwMaxAge.Length ? pdwMaxAge[i] : 0);
                errors[i] = TryConvertForRequestedType(readValue.Value, item.RequestedDataType, out values[i]);
                qualities[i] = readValue.Quality;
                timestamps[i] = ToFileTime(readValue.TimestampUtc);
            }

            ppValues = values;
            ppwQualities = qualities;
            ppftTimeStamps = timestamps;
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        public int WriteVQT(int dwCount, int[] phServer, OpcItemVqt[] pItemValues, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statWriteCalls);
            ppErrors = null;
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // A missing VQT entry falls back to a new OpcItemVqt. If no quality is specified,
                // 0xC0 is written; if no timestamp is specified, the current UTC time is used.
                var vqt = pItemValues != null && pItemValues.Length > i ? pItemValues[i] : new OpcItemVqt();
                var quality = vqt.bQualitySpecified ? vqt.wQuality : (short)OpcDaConstants.OPC_QUALITY_GOOD;
                var timestamp = vqt.bTimeStampSpecified ? FromFileTime(vqt.ftTimeStamp) : DateTime.UtcNow;
                errors[i] = OpcDaServerCom.SharedAddressSpace.Write(item.ItemId, vqt.vDataValue, quality, timestamp);
            }

            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Handles are resolved now, and the per-item errors are returned synchronously. The queued
        /// read always uses the device source and reports through NotifyReadComplete. The request
        /// is registered before it is queued, so the worker finds it pending and Cancel2 can
        /// suppress the callback until the worker starts.
        /// </summary>
        public int Read(int dwCount, int[] phServer, int dwTransactionID, out int pdwCancelID, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statReadCalls);
            if (IsRemoved())
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            var items = ResolveItems(dwCount, phServer, out ppErrors);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);

            // The errors array passed here is the same one returned to the caller; workers copy it
            // with ToArray before filling in results.
            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncRead((AsyncRequestContext)state), new AsyncRequestContext(
                pdwCancelID,
                dwTransactionID,
                OpcDataSource.Device,
                items,
                ppErrors));

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// The values array is held in the context and written when the worker runs, not at call
        /// time. Unresolved handles keep their error and are never written.
        /// </summary>
        public int Write(int dwCount, int[] phServer, object[] pItemValues, int dwTransactionID, out int pdwCancelID, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statWriteCalls);
            if (IsRemoved())
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer) || !IsCountWithin(dwCount, pItemValues))
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            var items = ResolveItems(dwCount, phServer, out ppErrors);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);

            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncWrite((AsyncWriteContext)state), new AsyncWriteContext(
                pdwCancelID,
                dwTransactionID,
                items,
                pItemValues,
                ppErrors));

            return ppErrors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// No items are checked here, and the call always returns S_OK. The worker publishes every
        /// active item with forceAll, bypassing sampling and deadband.
        /// </summary>
        public int Refresh2(OpcDataSource dwSource, int dwTransactionID, out int pdwCancelID)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pdwCancelID = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);

            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncRefresh((AsyncRefreshContext)state), new AsyncRefreshContext(pdwCancelID, dwTransactionID, dwSource));
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Marks the request cancelled under the lock and sends the cancel callback at once. The
        /// worker later finds a non-pending state in CompleteAsyncRequest, drops the entry and
        /// sends nothing. A request that has already completed is no longer in the table, so
        /// cancelling it returns E_INVALIDARG.
        /// </summary>
        public int Cancel2(int dwCancelID)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (dwCancelID <= 0)
            {
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            AsyncRequest request;
            lock (_syncRoot)
            {
                if (!_pendingRequests.TryGetValue(dwCancelID, out request))
                {
                    return (int)OpcResultCodes.E_INVALIDARG;
                }

                if (request.State != AsyncRequestState.Pending)
                {
                    return (int)OpcResultCodes.E_INVALIDARG;
                }

                request.State = AsyncRequestState.Cancelled;
            }

            // Sent after the lock is released, so the call out to subscribers does not hold
            // _syncRoot.
            _connectionPoint.NotifyCancelComplete(request.TransactionId, ClientHandle);
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Affects only timer-driven data changes and keep-alives, because OnSubscriptionTick
        /// checks the flag first.
        /// </summary>
        public int SetEnable(int bEnable)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                return HResults.OPC_E_INVALIDHANDLE;
            }
            _callbacksEnabled = bEnable != 0;
            return (int)OpcResultCodes.S_OK;
        }

        public int GetEnable(out int pbEnable)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pbEnable = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }
            pbEnable = _callbacksEnabled ? 1 : 0;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Bool overloads map to the int forms, with true sent as 1 and any non-zero read back as
        /// true.
        /// </summary>
        public int SetEnable(bool bEnable)
        {
            return SetEnable(bEnable ? 1 : 0);
        }

        public int GetEnable(out bool pbEnable)
        {
            var result = GetEnable(out int enable);
            pbEnable = enable != 0;
            return result;
        }

        /// <summary>
        /// Unlike the synchronous form, there is no positive-count check, so dwCount 0 queues a
        /// request whose callback carries empty arrays. The worker reads the max ages index by
        /// index when it runs, treating missing entries as 0.
        /// </summary>
        public int ReadMaxAge(int dwCount, int[] phServer, int[] pdwMaxAge, int dwTransactionID, out int pdwCancelID, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statReadCalls);
            ppErrors = null;
            if (IsRemoved())
            {
                pdwCancelID = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (!IsCountWithin(dwCount, phServer))
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            var items = ResolveItems(dwCount, phServer, out var errors);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);
            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncReadMaxAge((AsyncReadMaxAgeContext)state), new AsyncReadMaxAgeContext(
                pdwCancelID,
                dwTransactionID,
                items,
                errors,
                pdwMaxAge));
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Same shape as asynchronous Write. The worker applies the per-entry quality and timestamp
        /// defaults the same way the synchronous WriteVQT does.
        /// </summary>
        public int WriteVQT(int dwCount, int[] phServer, OpcItemVqt[] pItemValues, int dwTransactionID, out int pdwCancelID, out int[] ppErrors)
        {
            RefreshClientAddress();
            Interlocked.Increment(ref OpcDaServerCom._statWriteCalls);
            ppErrors = null;
            if (IsRemoved())
            {
                pdwCancelID = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            if (!IsCountWithin(dwCount, phServer))
            {
                pdwCancelID = 0;
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            var items = ResolveItems(dwCount, phServer, out var errors);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);
            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncWriteVqt((AsyncWriteVqtContext)state), new AsyncWriteVqtContext(
                pdwCancelID,
                dwTransactionID,
                items,
                pItemValues,
                errors));
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Only int.MaxValue is special: the worker then publishes from the cache. Any other max
        /// age, such as 5000, publishes from the device.
        /// </summary>
        public int RefreshMaxAge(int dwMaxAge, int dwTransactionID, out int pdwCancelID)
        {
            RefreshClientAddress();
            if (IsRemoved())
            {
                pdwCancelID = 0;
                return HResults.OPC_E_INVALIDHANDLE;
            }

            pdwCancelID = Interlocked.Increment(ref _nextCancelId);
            RegisterAsyncRequest(pdwCancelID, dwTransactionID);

            ThreadPool.QueueUserWorkItem(state => ExecuteAsyncRefreshMaxAge((AsyncRefreshMaxAgeContext)state), new AsyncRefreshMaxAgeContext(
                pdwCancelID,
                dwTransactionID,
                dwMaxAge));
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// There is no removed-group check at the top; on a removed group each entry fails in
        /// TryGetItem instead. Negative deadbands are rejected per entry. A missing array entry
        /// stores 0, which turns deadband off for that item even if the group has one, because
        /// GetEffectivePercentDeadband then returns 0 and the publish path needs a positive value.
        /// </summary>
        public int SetItemDeadband(int dwCount, int[] phServer, float[] pPercentDeadband, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                var deadband = pPercentDeadband != null && i < pPercentDeadband.Length
                    ? pPercentDeadband[i]
                    : 0f;
                if (deadband < 0f)
                {
                    errors[i] = (int)OpcResultCodes.E_INVALIDARG;
                    continue;
                }

                item.PercentDeadband = deadband;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// A count of 0 passes and returns empty arrays with S_OK. An item that never had its own
        /// deadband, or had it cleared, reports 0x80004005 rather than the group value.
        /// </summary>
        public int GetItemDeadband(int dwCount, int[] phServer, out float[] ppPercentDeadband, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (!IsCountWithin(dwCount, phServer))
            {
                ppPercentDeadband = new float[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }
            var deadbands = new float[dwCount];
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                if (!item.PercentDeadband.HasValue)
                {
                    errors[i] = HResults.E_FAIL;
                    continue;
                }

                deadbands[i] = item.PercentDeadband.Value;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppPercentDeadband = deadbands;
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Clearing restores the fallback to the group deadband in GetEffectivePercentDeadband.
        /// </summary>
        public int ClearItemDeadband(int dwCount, int[] phServer, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                item.PercentDeadband = null;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Zero, negative or missing rates fall back to the current UpdateRate, and the stored
        /// number stays fixed even if SetState later changes the group rate. Resetting
        /// LastBufferedSampleTimeUtc makes the next buffered enqueue start fresh at that value's
        /// timestamp instead of back-filling on the old grid.
        /// </summary>
        public int SetItemSamplingRate(int dwCount, int[] phServer, int[] pdwRequestedSamplingRate, out int[] ppdwRevisedSamplingRate, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (dwCount <= 0 || !IsCountWithin(dwCount, phServer))
            {
                ppdwRevisedSamplingRate = new int[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }

            var revised = new int[dwCount];
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                var requestedRate = pdwRequestedSamplingRate != null && i < pdwRequestedSamplingRate.Length
                    ? pdwRequestedSamplingRate[i]
                    : UpdateRate;
                item.SamplingRate = requestedRate <= 0 ? UpdateRate : requestedRate;
                item.LastBufferedSampleTimeUtc = DateTime.MinValue;
                revised[i] = item.SamplingRate;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppdwRevisedSamplingRate = revised;
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Reports UpdateRate for a stored rate that is not positive.
        /// </summary>
        public int GetItemSamplingRate(int dwCount, int[] phServer, out int[] ppdwSamplingRate, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (!IsCountWithin(dwCount, phServer))
            {
                ppdwSamplingRate = new int[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }
            var rates = new int[dwCount];
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                rates[i] = item.SamplingRate > 0 ? item.SamplingRate : UpdateRate;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppdwSamplingRate = rates;
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Resets both sampling clocks along with the rate, so the next tick samples the item
        /// whatever its interval, and buffering restarts from the next notified value.
        /// </summary>
        public int ClearItemSamplingRate(int dwCount, int[] phServer, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (!IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                item.SamplingRate = UpdateRate;
                item.LastSampleTimeUtc = DateTime.MinValue;
                item.LastBufferedSampleTimeUtc = DateTime.MinValue;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// A missing flag counts as false. Disabling drops any queued samples and clears both
        /// buffer clocks. Enabling seeds the buffered clock from the last notification time, so
        /// back-filling continues from that point. For an item never sampled, that seed is
        /// MinValue, and the first buffered value is queued as is.
        /// </summary>
        public int SetItemBufferEnable(int dwCount, int[] phServer, bool[] pbEnable, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (!IsCountWithin(dwCount, phServer))
            {
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // Under the lock a timer tick holds while it publishes and clears the queue.
                lock (_syncRoot)
                {
                    item.BufferEnabled = pbEnable != null && i < pbEnable.Length && pbEnable[i];
                    if (!item.BufferEnabled)
                    {
                        item.BufferedSamples.Clear();
                        item.LastBufferedSampleTimeUtc = DateTime.MinValue;
                        item.LastBufferedQueueTimeUtc = DateTime.MinValue;
                    }
                    else if (item.LastBufferedSampleTimeUtc == DateTime.MinValue)
                    {
                        item.LastBufferedSampleTimeUtc = item.LastSampleTimeUtc;
                    }
                }
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        public int GetItemBufferEnable(int dwCount, int[] phServer, out bool[] ppbEnable, out int[] ppErrors)
        {
            RefreshClientAddress();
            if (!IsCountWithin(dwCount, phServer))
            {
                ppbEnable = new bool[0];
                ppErrors = new int[0];
                return (int)OpcResultCodes.E_INVALIDARG;
            }
            var values = new bool[dwCount];
            var errors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    errors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                values[i] = item.BufferEnabled;
                errors[i] = (int)OpcResultCodes.S_OK;
            }

            ppbEnable = values;
            ppErrors = errors;
            return errors.Any(code => code != (int)OpcResultCodes.S_OK)
                ? (int)OpcResultCodes.S_FALSE
                : (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Always reports a hierarchical namespace, whatever the address space holds.
        /// </summary>
        public int QueryOrganization(out OpcNamespaceType pNameSpaceType)
        {
            OpcDaServerCom.Log(CoreLogLevel.Trace, string.Format(CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.QueryOrganization(组 {0}): Hierarchical", Name));
            pNameSpaceType = OpcNamespaceType.Hierarchical;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// A move past the beginning and an invalid path both return 0xC004000A and leave the
        /// position unchanged. Only a successful move stores the new position computed by the
        /// address space.
        /// </summary>
        public int ChangeBrowsePosition(OpcBrowseDirection dwBrowseDirection, string szString)
        {
            string newPosition;
            var move = OpcDaServerCom.SharedAddressSpace.MoveBrowsePosition(
                _groupBrowsePosition, dwBrowseDirection, szString, out newPosition);
            OpcDaServerCom.Log(CoreLogLevel.Trace, string.Format(CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.ChangeBrowsePosition(组 {0}): 方向={1}, 目标={2}, 当前={3}, 结果={4}",
                Name, dwBrowseDirection, szString ?? "<null>", _groupBrowsePosition ?? string.Empty, move));

            if (move == OpcBrowseMove.AlreadyAtBeginning)
            {
                return HResults.OPC_E_UNKNOWNPATH;
            }

            if (move == OpcBrowseMove.InvalidPath)
            {
                return HResults.OPC_E_UNKNOWNPATH;
            }

            _groupBrowsePosition = newPosition;
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// The query is built lazily and runs once, at ToArray. Type and access-rights filters
        /// apply only to non-branch browses, and they drop any candidate without a resolved item
        /// id. Rights match when any bit overlaps, so a filter of 1 accepts rights 3 but not 2.
        /// </summary>
        public int BrowseOPCItemIDs(
            OpcBrowseType dwBrowseFilterType,
            string szFilterCriteria,
            short vtDataTypeFilter,
            int dwAccessRightsFilter,
            out IEnumString ppIEnumString)
        {
            var items = OpcDaServerCom.SharedAddressSpace.Browse(_groupBrowsePosition, dwBrowseFilterType)
                .Select(name => new BrowseCandidate
                {
                    BrowseName = name,
                    ResolvedItemId = OpcDaServerCom.ResolveBrowseCandidateItemId(_groupBrowsePosition, name, dwBrowseFilterType)
                });

            // A blank filter, or one that OpcDaServerCom treats as match-all, skips name matching
            // entirely.
            if (!string.IsNullOrWhiteSpace(szFilterCriteria) && !OpcDaServerCom.IsMatchAllFilter(szFilterCriteria))
            {
                items = items.Where(item => OpcDaServerCom.MatchesBrowseFilter(item.BrowseName, szFilterCriteria));
            }

            if (vtDataTypeFilter != (short)VarEnum.VT_EMPTY
                && dwBrowseFilterType != OpcBrowseType.Branch)
            {
                items = items.Where(item =>
                    !string.IsNullOrEmpty(item.ResolvedItemId) &&
                    OpcDaServerCom.SharedAddressSpace.GetCanonicalDataType(item.ResolvedItemId) == vtDataTypeFilter);
            }

            if (dwAccessRightsFilter != 0
                && dwBrowseFilterType != OpcBrowseType.Branch)
            {
                items = items.Where(item =>
                    !string.IsNullOrEmpty(item.ResolvedItemId) &&
                    (OpcDaServerCom.SharedAddressSpace.GetAccessRights(item.ResolvedItemId) & dwAccessRightsFilter) != 0);
            }

            var result = items.Select(item => item.BrowseName).ToArray();
            ppIEnumString = new StringEnumerator(result);
            OpcDaServerCom.Log(CoreLogLevel.Trace, string.Format(CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.BrowseOPCItemIDs(组 {0}): 位置={1}, 过滤类型={2}, 过滤器={3}, 类型过滤={4}, 权限过滤={5}, 返回={6} 项[{7}]",
                Name, _groupBrowsePosition ?? string.Empty, dwBrowseFilterType,
                szFilterCriteria ?? "<null>", vtDataTypeFilter, dwAccessRightsFilter,
                result.Length, string.Join(",", result)));
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Resolves the name relative to this group's browse position. The returned string is
        /// allocated with CoTaskMem for the caller to free. A failed lookup returns a null pointer
        /// with UnknownItemId.
        /// </summary>
        public int GetItemID(string szItemDataID, out IntPtr szItemID)
        {
            if (!OpcDaServerCom.SharedAddressSpace.TryResolveItemId(_groupBrowsePosition, szItemDataID, out var itemId))
            {
                szItemID = IntPtr.Zero;
                OpcDaServerCom.Log(CoreLogLevel.Trace, string.Format(CultureInfo.InvariantCulture,
                    "IOPCBrowseServerAddressSpace.GetItemID(组 {0}): {1} 未找到（位置={2}）",
                    Name, szItemDataID ?? "<null>", _groupBrowsePosition ?? string.Empty));
                return (int)OpcResultCodes.UnknownItemId;
            }

            szItemID = Marshal.StringToCoTaskMemUni(itemId);
            OpcDaServerCom.Log(CoreLogLevel.Trace, string.Format(CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.GetItemID(组 {0}): {1} -> {2}",
                Name, szItemDataID, itemId));
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Known items always get an empty enumeration; no access paths are listed.
        /// </summary>
        public int BrowseAccessPaths(string szItemID, out IEnumString ppIEnumString)
        {
            if (!OpcDaServerCom.SharedAddressSpace.Contains(szItemID))
            {
                ppIEnumString = null;
                return (int)OpcResultCodes.UnknownItemId;
            }

            ppIEnumString = new StringEnumerator(new string[0]);
            return (int)OpcResultCodes.S_OK;
        }

        /// <summary>
        /// Signals a removed group by throwing COMException with 0xC0040001, because
        /// IConnectionPointContainer methods return void. The enumeration lists the data callback
        /// point first, then the HDA point.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            if (IsRemoved())
            {
                throw new COMException("Group was removed.", HResults.OPC_E_INVALIDHANDLE);
            }

            ppEnum = new ConnectionPointEnumerator(new IConnectionPoint[] { _connectionPoint, _hdaConnectionPoint });
        }

        /// <summary>
        /// The HDA callback GUID is checked first. Any riid other than it or the data callback GUID
        /// throws with 0x80040200.
        /// </summary>
        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (IsRemoved())
            {
                throw new COMException("Group was removed.", HResults.OPC_E_INVALIDHANDLE);
            }

            if (riid == OpcHdaDataCallbackConnectionPoint.CallbackInterfaceGuid)
            {
                ppCP = _hdaConnectionPoint;
                return;
            }

            if (riid != OpcDataCallbackConnectionPoint.CallbackInterfaceGuid)
            {
                throw new COMException("Unsupported connection point interface.", HResults.CONNECT_E_NOCONNECTION);
            }

            ppCP = _connectionPoint;
        }

        /// <summary>
        /// Repeat calls return at once through _disposed. Queued buffered samples, pending
        /// requests, the subscription cache and the items are cleared under the lock, so any worker
        /// already queued finds its request gone and sends nothing. The timer and the data
        /// connection point are disposed after the lock is released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            OpcDaServerCom.Log(
                CoreLogLevel.Info,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端 {0} 关闭连接: Group={1}, ServerHandle={2}",
                    OpcDaServerCom.GetClientAddress(OwnerClientInstanceHandle),
                    Name,
                    ServerHandle));
            lock (_syncRoot)
            {
                foreach (var item in _items.Values)
                {
                    item.BufferedSamples.Clear();
                }
                _pendingRequests.Clear();
                _subscriptionCache.Clear();
                _items.Clear();
            }

            _subscriptionTimer.Dispose();
            _connectionPoint.Dispose();
        }

        /// <summary>
        /// Returns false for every handle once the group is removed, so per-item methods then
        /// report 0xC0040001.
        /// </summary>
        private bool TryGetItem(int serverHandle, out GroupItem item)
        {
            if (IsRemoved())
            {
                item = null;
                return false;
            }

            lock (_syncRoot)
            {
                return _items.TryGetValue(serverHandle, out item);
            }
        }

        /// <summary>
        /// Returns an array aligned with phServer, holding null where a handle is unknown, with the
        /// matching error set. Asynchronous workers skip those null slots.
        /// </summary>
        private GroupItem[] ResolveItems(int dwCount, int[] phServer, out int[] ppErrors)
        {
            var items = new GroupItem[dwCount];
            ppErrors = new int[dwCount];
            for (var i = 0; i < dwCount; i++)
            {
                if (!TryGetItem(phServer[i], out var item))
                {
                    ppErrors[i] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                items[i] = item;
                ppErrors[i] = (int)OpcResultCodes.S_OK;
            }

            return items;
        }

        private static OpcGroupItemSnapshot CreateItemSnapshot(GroupItem item)
        {
            return new OpcGroupItemSnapshot
            {
                ServerHandle = item.ServerHandle,
                ClientHandle = item.ClientHandle,
                ItemId = item.ItemId,
                Active = item.Active,
                RequestedDataType = item.RequestedDataType
            };
        }

        /// <summary>
        /// Items are ordered by ItemId, ignoring case. An item whose tag is gone gets zero access
        /// rights, canonical type 0 and OpcNoEuInfo. EU info is a two-element low/high array only
        /// for analog tags that have both limits.
        /// </summary>
        private OpcItemAttributes[] GetItemAttributesSnapshot()
        {
            lock (_syncRoot)
            {
                return _items.Values
                    .OrderBy(item => item.ItemId, StringComparer.OrdinalIgnoreCase)
                    .Select(item =>
                    {
                        var hasTag = OpcDaServerCom.SharedAddressSpace.TryGetTag(item.ItemId, out var tag);
                        return new OpcItemAttributes
                        {
                            szAccessPath = string.Empty,
                            szItemID = item.ItemId,
                            bActive = item.Active,
                            hClient = item.ClientHandle,
                            hServer = item.ServerHandle,
                            dwAccessRights = hasTag ? tag.AccessRights : 0,
                            dwBlobSize = 0,
                            pBlob = IntPtr.Zero,
                            vtRequestedDataType = item.RequestedDataType,
                            vtCanonicalDataType = hasTag ? tag.CanonicalDataType : (short)0,
                            dwEUType = hasTag ? tag.EuType : (int)OpcEuType.OpcNoEuInfo,
                            vEUInfo = hasTag && tag.EuType == (int)OpcEuType.OpcAnalog && tag.EuLow.HasValue && tag.EuHigh.HasValue
                                ? new double[] { tag.EuLow.Value, tag.EuHigh.Value }
                                : null
                        };
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Overwrites any entry with the same id, although ids come from an increasing counter.
        /// </summary>
        private void RegisterAsyncRequest(int cancelId, int transactionId)
        {
            lock (_syncRoot)
            {
                _pendingRequests[cancelId] = new AsyncRequest(cancelId, transactionId);
            }
        }

        /// <summary>
        /// Returns true for exactly one caller per request: a pending request is marked completed
        /// and removed. A cancelled request is removed and returns false, so the worker sends
        /// nothing after Cancel2 has already sent the cancel callback. A missing request, for
        /// example after Dispose cleared the table, also returns false.
        /// </summary>
        private bool CompleteAsyncRequest(int cancelId, out AsyncRequest request)
        {
            lock (_syncRoot)
            {
                if (!_pendingRequests.TryGetValue(cancelId, out request))
                {
                    return false;
                }

                if (request.State != AsyncRequestState.Pending)
                {
                    _pendingRequests.Remove(cancelId);
                    return false;
                }

                request.State = AsyncRequestState.Completed;
                _pendingRequests.Remove(cancelId);
                return true;
            }
        }

        /// <summary>
        /// The request is completed before any read, so a Cancel2 that arrives during the reads
        /// fails with E_INVALIDARG and the read callback is still sent. Slots for unknown handles
        /// keep client handle 0, a null value and their resolution error.
        /// </summary>
        private void ExecuteAsyncRead(AsyncRequestContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            var clientHandles = new int[context.Items.Length];
            var values = new object[context.Items.Length];
            var qualities = new short[context.Items.Length];
            var timestamps = new OpcFileTime[context.Items.Length];
            // The copy keeps the array already returned to the caller unchanged while results are
            // filled in.
            var errors = context.Errors.ToArray();

            for (var i = 0; i < context.Items.Length; i++)
            {
                var item = context.Items[i];
                if (item == null)
                {
                    continue;
                }

                var value = OpcDaServerCom.SharedAddressSpace.Read(item.ItemId, context.DataSource);
                clientHandles[i] = item.ClientHandle;
                errors[i] = TryConvertForRequestedType(value.Value, item.RequestedDataType, out values[i]);
                qualities[i] = value.Quality;
                timestamps[i] = ToFileTime(value.TimestampUtc);
            }

            _connectionPoint.NotifyReadComplete(request.TransactionId, ClientHandle, clientHandles, values, qualities, timestamps, errors);
        }

        /// <summary>
        /// Only entries that resolved with S_OK are written, and values are indexed by the same
        /// position as the handles.
        /// </summary>
        private void ExecuteAsyncWrite(AsyncWriteContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            var clientHandles = new int[context.Items.Length];
            var errors = context.Errors.ToArray();

            for (var i = 0; i < context.Items.Length; i++)
            {
                var item = context.Items[i];
                if (item == null)
                {
                    continue;
                }

                clientHandles[i] = item.ClientHandle;
                if (errors[i] == (int)OpcResultCodes.S_OK)
                {
                    errors[i] = OpcDaServerCom.SharedAddressSpace.Write(item.ItemId, context.Values[i]);
                }
            }

            _connectionPoint.NotifyWriteComplete(request.TransactionId, ClientHandle, clientHandles, errors);
        }

        /// <summary>
        /// Publishes every active item through NotifyDataChange with the request's transaction id
        /// and the caller's source, bypassing sampling and deadband. If no item is active, no
        /// callback is sent.
        /// </summary>
        private void ExecuteAsyncRefresh(AsyncRefreshContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            PublishCurrentValues(request.TransactionId, true, context.DataSource);
        }

        private void ExecuteAsyncReadMaxAge(AsyncReadMaxAgeContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            var clientHandles = new int[context.Items.Length];
            var values = new object[context.Items.Length];
            var qualities = new short[context.Items.Length];
            var timestamps = new OpcFileTime[context.Items.Length];
            var errors = context.Errors.ToArray();

            for (var i = 0; i < context.Items.Length; i++)
            {
                var item = context.Items[i];
                if (item == null)
                {
                    continue;
                }

                var readValue = ReadItemWithMaxAge(item, context.MaxAges != null && i < context.MaxAges.Length ? context.MaxAges[i] : 0);
                clientHandles[i] = item.ClientHandle;
                errors[i] = TryConvertForRequestedType(readValue.Value, item.RequestedDataType, out values[i]);
                qualities[i] = readValue.Quality;
                timestamps[i] = ToFileTime(readValue.TimestampUtc);
            }

            _connectionPoint.NotifyReadComplete(request.TransactionId, ClientHandle, clientHandles, values, qualities, timestamps, errors);
        }

        private void ExecuteAsyncWriteVqt(AsyncWriteVqtContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            var clientHandles = new int[context.Items.Length];
            var errors = context.Errors.ToArray();
            for (var i = 0; i < context.Items.Length; i++)
            {
                var item = context.Items[i];
                if (item == null)
                {
                    continue;
                }

                clientHandles[i] = item.ClientHandle;
                if (errors[i] == (int)OpcResultCodes.S_OK)
                {
                    var vqt = context.Values != null && context.Values.Length > i ? context.Values[i] : new OpcItemVqt();
                    var quality = vqt.bQualitySpecified ? vqt.wQuality : (short)OpcDaConstants.OPC_QUALITY_GOOD;
                    var timestamp = vqt.bTimeStampSpecified ? FromFileTime(vqt.ftTimeStamp) : DateTime.UtcNow;
                    errors[i] = OpcDaServerCom.SharedAddressSpace.Write(item.ItemId, vqt.vDataValue, quality, timestamp);
                }
            }

            _connectionPoint.NotifyWriteComplete(request.TransactionId, ClientHandle, clientHandles, errors);
        }

        /// <summary>
        /// A max age of int.MaxValue refreshes from the cache; every other value reads the device.
        /// </summary>
        private void ExecuteAsyncRefreshMaxAge(AsyncRefreshMaxAgeContext context)
        {
            if (IsRemoved())
            {
                return;
            }

            if (!CompleteAsyncRequest(context.CancelId, out var request))
            {
                return;
            }

            PublishCurrentValues(
                request.TransactionId,
                true,
                context.MaxAge == int.MaxValue ? OpcDataSource.Cache : OpcDataSource.Device);
        }

        /// <summary>
        /// Runs on a thread-pool thread every UpdateRate milliseconds and can overlap with COM
        /// calls and with an earlier tick. A tick publishes only when the group is active,
        /// callbacks are enabled and the data point has a subscriber. A keep-alive is considered
        /// only when that publish sent nothing.
        /// </summary>
        private void OnSubscriptionTick(object state)
        {
            if (_removed
                || _disposed
                || !_callbacksEnabled
                || !_connectionPoint.HasSubscribers)
            {
                return;
            }

            if (!Active)
            {
                return;
            }

            if (!PublishCurrentValues(0, false, OpcDataSource.Device))
            {
                NotifyKeepAliveIfRequired();
            }
        }

        /// <summary>
        /// Reads each active item, then decides under the lock whether to report it. Without
        /// forceAll, the sampling interval must have elapsed first. An item is then reported if its
        /// quality changed or, with quality unchanged, its value changed; a positive deadband
        /// replaces that value test. With forceAll, every active item is reported. Returns true
        /// only when a callback was sent, which also resets both callback clocks.
        /// </summary>
        private bool PublishCurrentValues(int transactionId, bool forceAll, OpcDataSource dataSource)
        {
            if (IsRemoved())
            {
                return false;
            }

            GroupItem[] items;
            lock (_syncRoot)
            {
                // Takes a snapshot of the active items under the lock, so the reads below run
                // without holding it.
                items = _items.Values.Where(item => item.Active).ToArray();
            }

            if (items.Length == 0)
            {
                return false;
            }

            var clientHandles = new List<int>();
            var values = new List<object>();
            var qualities = new List<short>();
            var timestamps = new List<OpcFileTime>();
            var errors = new List<int>();
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var value = OpcDaServerCom.SharedAddressSpace.Read(item.ItemId, dataSource);
                lock (_syncRoot)
                {
                    _subscriptionCache.TryGetValue(item.ServerHandle, out var cached);
                    // The sampling check runs before the change tests, so an item read too early
                    // is skipped without touching its cache entry or its sample time.
                    if (!forceAll && !ShouldSample(item, value.TimestampUtc))
                    {
                        continue;
                    }

                    var currentValue = ToComparableValue(value.Value);
                    var qualityChanged = cached == null || cached.Quality != value.Quality;
                    var valueChanged = cached == null || !string.Equals(cached.Value, currentValue, StringComparison.Ordinal);
                    var shouldNotify = forceAll || qualityChanged || valueChanged;
                    // Deadband applies only when a cached value exists and quality is unchanged. A
                    // quality change always notifies, and so does an item with no cache entry.
                    if (!forceAll && cached != null && !qualityChanged)
                    {
                        var percentDeadband = GetEffectivePercentDeadband(item);
                        if (percentDeadband.HasValue && percentDeadband.Value > 0)
                        {
                            // With a deadband, a value that changed but stays within the threshold
                            // is suppressed, and the cache keeps the older value, so small steps
                            // add up until the total passes the threshold. Take an EU range of 0
                            // to 100 at 5 percent, a threshold of 5. With a cached 50, a read of
                            // 53 is suppressed, and a later 56 notifies.
                            shouldNotify = IsDeadbandExceeded(item.ItemId, cached.Value, currentValue, percentDeadband.Value);
                        }
                    }

                    if (shouldNotify)
                    {
                        _subscriptionCache[item.ServerHandle] = new SubscriptionCacheEntry(currentValue, value.Quality, value.TimestampUtc);
                        // LastSampleTimeUtc moves only on a notification, so ShouldSample measures
                        // the interval from the last reported value, not from the last read.
                        item.LastSampleTimeUtc = value.TimestampUtc;

                        // A buffered item first back-fills its queue up to this value, then sends
                        // every queued sample oldest first, each as its own entry with the same
                        // client handle.
                        if (item.BufferEnabled)
                        {
                            EnqueueBufferedSamples(item, value);
                        }

                        if (item.BufferEnabled && item.BufferedSamples.Count > 0)
                        {
                            foreach (var sample in item.BufferedSamples)
                            {
                                clientHandles.Add(item.ClientHandle);
                                errors.Add(TryConvertForRequestedType(sample.Value, item.RequestedDataType, out var sampleValue));
                                values.Add(sampleValue);
                                qualities.Add(sample.Quality);
                                timestamps.Add(ToFileTime(sample.TimestampUtc));
                            }
                            item.BufferedSamples.Clear();
                        }
                        else
                        {
                            clientHandles.Add(item.ClientHandle);
                            errors.Add(TryConvertForRequestedType(value.Value, item.RequestedDataType, out var convertedValue));
                            values.Add(convertedValue);
                            qualities.Add(value.Quality);
                            timestamps.Add(ToFileTime(value.TimestampUtc));
                        }
                    }
                }
            }

            if (clientHandles.Count == 0)
            {
                return false;
            }

            // Sent outside the lock. The transaction id is 0 for timer ticks and the request's id
            // for refreshes.
            _connectionPoint.NotifyDataChange(
                transactionId,
                ClientHandle,
                clientHandles.ToArray(),
                values.ToArray(),
                qualities.ToArray(),
                timestamps.ToArray(),
                errors.ToArray());

            var now = DateTime.UtcNow;
            _lastDataCallbackUtc = now;
            _lastKeepAliveCallbackUtc = now;
            return true;
        }

        /// <summary>
        /// Called only from a tick that published nothing. Sends an empty data change once the
        /// newer of the two callback clocks is at least _keepAliveTime milliseconds old. With a
        /// keep-alive of 5000 and the last callback at T, a tick at T+4000 sends nothing and one at
        /// T+5000 sends. Ticks come every UpdateRate, so the real gap rounds up to the next tick.
        /// </summary>
        private void NotifyKeepAliveIfRequired()
        {
            if (_keepAliveTime <= 0)
            {
                return;
            }

            var keepAliveTime = _keepAliveTime;
            var now = DateTime.UtcNow;
            var lastCallbackUtc = _lastDataCallbackUtc > _lastKeepAliveCallbackUtc
                ? _lastDataCallbackUtc
                : _lastKeepAliveCallbackUtc;
            // If both clocks are still MinValue, the keep-alive goes out at once.
            if (lastCallbackUtc != DateTime.MinValue
                && (now - lastCallbackUtc).TotalMilliseconds < keepAliveTime)
            {
                return;
            }

            _connectionPoint.NotifyDataChange(
                0,
                ClientHandle,
                new int[0],
                new object[0],
                new short[0],
                new OpcFileTime[0],
                new int[0]);
            _lastKeepAliveCallbackUtc = now;
        }

        /// <summary>
        /// Fills the item's queue with samples on its sampling grid. With no positive rate, no
        /// previous buffered time, or a timestamp not after it, the value is queued once at its own
        /// timestamp. Otherwise the value repeats at each grid point up to its timestamp. With last
        /// time T, rate 500 and a value at T+1200, copies go at T+500 and T+1000. A value at T+300
        /// fits no point and is queued at T+300.
        /// </summary>
        private static void EnqueueBufferedSamples(GroupItem item, OpcItemValue value)
        {
            if (item == null || item.BufferedSamples == null)
            {
                return;
            }

            var intervalMs = item.SamplingRate > 0 ? item.SamplingRate : 0;
            var lastSampleTimeUtc = item.LastBufferedSampleTimeUtc;
            if (intervalMs <= 0 || lastSampleTimeUtc == DateTime.MinValue || value.TimestampUtc <= lastSampleTimeUtc)
            {
                EnqueueBufferedSample(item, value.Value, value.Quality, value.TimestampUtc);
                item.LastBufferedSampleTimeUtc = value.TimestampUtc;
                item.LastBufferedQueueTimeUtc = value.TimestampUtc;
                return;
            }

            var nextSampleTimeUtc = lastSampleTimeUtc.AddMilliseconds(intervalMs);
            var enqueuedAnySample = false;
            while (nextSampleTimeUtc <= value.TimestampUtc)
            {
                EnqueueBufferedSample(item, value.Value, value.Quality, nextSampleTimeUtc);
                item.LastBufferedSampleTimeUtc = nextSampleTimeUtc;
                item.LastBufferedQueueTimeUtc = nextSampleTimeUtc;
                nextSampleTimeUtc = nextSampleTimeUtc.AddMilliseconds(intervalMs);
                enqueuedAnySample = true;
            }

            if (!enqueuedAnySample)
            {
                EnqueueBufferedSample(item, value.Value, value.Quality, value.TimestampUtc);
                item.LastBufferedSampleTimeUtc = value.TimestampUtc;
                item.LastBufferedQueueTimeUtc = value.TimestampUtc;
            }
        }

        /// <summary>
        /// Once the queue exceeds item.MaxBufferedSamples, the oldest samples are dropped, so a
        /// long gap with a short rate keeps only the newest points.
        /// </summary>
        private static void EnqueueBufferedSample(GroupItem item, object value, short quality, DateTime timestampUtc)
        {
            if (item == null || item.BufferedSamples == null)
            {
                return;
            }

            item.BufferedSamples.Enqueue(new BufferedItemSample
            {
                Value = value,
                Quality = quality,
                TimestampUtc = timestampUtc
            });

            while (item.BufferedSamples.Count > item.MaxBufferedSamples)
            {
                item.BufferedSamples.Dequeue();
            }
        }

        /// <summary>
        /// Deadband applies only to tags whose EU type is analog; other tags get null and are
        /// compared by exact value. An item's own deadband wins, even 0. Otherwise the group
        /// deadband is used when it is positive.
        /// </summary>
        private float? GetEffectivePercentDeadband(GroupItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.ItemId))
            {
                return null;
            }

            if (OpcDaServerCom.SharedAddressSpace.GetEuType(item.ItemId) != (int)OpcEuType.OpcAnalog)
            {
                return null;
            }

            if (item.PercentDeadband.HasValue)
            {
                return item.PercentDeadband.Value;
            }

            return PercentDeadband > 0 ? PercentDeadband : (float?)null;
        }

        /// <summary>
        /// Turns values into strings so any type can be compared for change and stored in the
        /// cache. DateTime values become UTC round-trip text, so Local and Utc values for the same
        /// instant compare equal. Everything else uses invariant formatting, so 1.5 becomes "1.5"
        /// whatever the server's culture.
        /// </summary>
        private static string ToComparableValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is DateTime dateTimeValue)
            {
                return dateTimeValue.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }

            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// If either value does not parse as a number, the check falls back to exact string
        /// comparison. With an EU range, the threshold is that percentage of the span; without one,
        /// it is that percentage of the previous value's magnitude. A range of 0 to 200 at 5
        /// percent gives 10; no range and a previous 40 gives 2. The change must be strictly
        /// greater, so a previous 0 without a range notifies on any change.
        /// </summary>
        private static bool IsDeadbandExceeded(string itemId, string previousValue, string currentValue, float percentDeadband)
        {
            // NumberStyles.Any with the invariant culture parses the text ToComparableValue
            // produced, including exponent notation.
            if (!double.TryParse(previousValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var previousNumeric)
                || !double.TryParse(currentValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var currentNumeric))
            {
                return !string.Equals(previousValue, currentValue, StringComparison.Ordinal);
            }

            double threshold;
            if (OpcDaServerCom.SharedAddressSpace.TryGetEuRange(itemId, out var low, out var high))
            {
                threshold = Math.Abs(high - low) * (percentDeadband / 100.0);
            }
            else
            {
                threshold = Math.Abs(previousNumeric) * (percentDeadband / 100.0);
            }

            return Math.Abs(currentNumeric - previousNumeric) > threshold;
        }

        /// <summary>
        /// The interval is the item's sampling rate, or UpdateRate if that is not positive. An item
        /// never sampled, or a non-positive interval, always samples. Otherwise the value's
        /// timestamp must be at least one interval after the last notification: with 1000 ms and
        /// the last notification at T, a value at T+800 is skipped and one at T+1000 passes. An
        /// unchanged source timestamp keeps the item from being sampled.
        /// </summary>
        private bool ShouldSample(GroupItem item, DateTime timestampUtc)
        {
            if (item == null)
            {
                return false;
            }

            var intervalMs = item.SamplingRate > 0 ? item.SamplingRate : UpdateRate;
            if (intervalMs <= 0 || item.LastSampleTimeUtc == DateTime.MinValue)
            {
                return true;
            }

            return (timestampUtc - item.LastSampleTimeUtc).TotalMilliseconds >= intervalMs;
        }

        /// <summary>
        /// Splits the 64-bit UTC file time into the two 32-bit halves of OpcFileTime. The unchecked
        /// casts keep the bit patterns, so a low half with its top bit set is stored as a negative
        /// int.
        /// </summary>
        private static OpcFileTime ToFileTime(DateTime timestampUtc)
        {
            var fileTime = timestampUtc.ToFileTimeUtc();
            return new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(fileTime & 0xFFFFFFFF)),
                dwHighDateTime = unchecked((int)(fileTime >> 32))
            };
        }

        /// <summary>
        /// Rebuilds the 64-bit value, masking the low half to 32 bits so a negative int does not
        /// sign-extend over the high half. Zero, negative or out-of-range file times fall back to
        /// the current UTC time instead of failing the write.
        /// </summary>
        private static DateTime FromFileTime(OpcFileTime fileTime)
        {
            var value = ((long)fileTime.dwHighDateTime << 32) | (fileTime.dwLowDateTime & 0xFFFFFFFFL);
            if (value <= 0)
            {
                return DateTime.UtcNow;
            }

            try
            {
                return DateTime.FromFileTimeUtc(value);
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Negative max ages count as 0. int.MaxValue always uses the cache, and 0 always reads the
        /// device. A positive age uses the cache when its timestamp is no older than that many
        /// milliseconds, and the device otherwise; max age 1000 with a cache value 400 ms old
        /// returns the cached value. The cache is read in every case, even when the device value is
        /// returned.
        /// </summary>
        private OpcItemValue ReadItemWithMaxAge(GroupItem item, int maxAge)
        {
            if (item == null)
            {
                return new OpcItemValue(null, 0, DateTime.UtcNow);
            }

            if (maxAge < 0)
            {
                maxAge = 0;
            }

            var cacheValue = OpcDaServerCom.SharedAddressSpace.Read(item.ItemId, OpcDataSource.Cache);
            if (maxAge == int.MaxValue)
            {
                return WithCacheActiveQuality(item, cacheValue);
            }

            if (maxAge > 0)
            {
                var ageMs = (DateTime.UtcNow - cacheValue.TimestampUtc).TotalMilliseconds;
                if (ageMs <= maxAge)
                {
                    return WithCacheActiveQuality(item, cacheValue);
                }
            }

            return OpcDaServerCom.SharedAddressSpace.Read(item.ItemId, OpcDataSource.Device);
        }

        /// <summary>
        /// Cached values keep their own quality only while both the group and the item are active;
        /// otherwise the quality becomes 0x1C, as in the synchronous cache Read. Device values
        /// never pass through here.
        /// </summary>
        private OpcItemValue WithCacheActiveQuality(GroupItem item, OpcItemValue value)
        {
            if (Active && item != null && item.Active)
            {
                return value;
            }

            return new OpcItemValue(value.Value, 0x1C, value.TimestampUtc);
        }

        internal bool IsRemoved() => _removed;

        /// <summary>
        /// The count must be non-negative and no larger than the array, and a null array allows
        /// only 0. For example, count 2 passes with a three-element array and count 4 fails.
        /// Callers that need a positive count check it separately.
        /// </summary>
        private static bool IsCountWithin(int count, Array array)
        {
            return count >= 0 && count <= (array == null ? 0 : array.Length);
        }

        private static short NormalizeRequestedDataType(short requestedDataType)
        {
            return requestedDataType == (short)VarEnum.VT_EMPTY ? (short)VarEnum.VT_EMPTY : requestedDataType;
        }

        // Returns true if the client's requested variant type can be satisfied from the item's
        // canonical type.
        private static bool IsRequestedTypeSupported(short canonicalDataType, short requestedDataType)
        {
            var requested = (VarEnum)requestedDataType;
            if (requested == VarEnum.VT_EMPTY)
            {
                return true;
            }
            if (requestedDataType == canonicalDataType)
            {
                return true;
            }

            // Exact matches and the empty type are already accepted. Beyond those, booleans and
            // dates convert only to strings, and the four numeric types convert among themselves
            // and to strings. Strings convert to bool, the four numeric types and date. Any other
            // canonical type accepts only an exact match, so a VT_UI4 item requested as VT_I4 is
            // rejected.
            switch ((VarEnum)canonicalDataType)
            {
                case VarEnum.VT_BOOL:
                    return requested == VarEnum.VT_BSTR;
                case VarEnum.VT_I2:
                case VarEnum.VT_I4:
                case VarEnum.VT_R4:
                case VarEnum.VT_R8:
                    return requested == VarEnum.VT_I2
                        || requested == VarEnum.VT_I4
                        || requested == VarEnum.VT_R4
                        || requested == VarEnum.VT_R8
                        || requested == VarEnum.VT_BSTR;
                case VarEnum.VT_DATE:
                    return requested == VarEnum.VT_BSTR;
                case VarEnum.VT_BSTR:
                    return requested == VarEnum.VT_BOOL
                        || requested == VarEnum.VT_I2
                        || requested == VarEnum.VT_I4
                        || requested == VarEnum.VT_R4
                        || requested == VarEnum.VT_R8
                        || requested == VarEnum.VT_DATE;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Null stays null, and the empty type or any unlisted type returns the value unchanged; a
        /// DateTime requested as VT_DATE is also returned as is. Other types go through
        /// System.Convert with the invariant culture. That throws for values it cannot convert,
        /// such as the text "abc" to VT_I4 or 40000 to VT_I2.
        /// </summary>
        private static object ConvertForRequestedType(object value, short requestedDataType)
        {
            var requestedType = (VarEnum)requestedDataType;
            if (value == null)
            {
                return null;
            }

            switch (requestedType)
            {
                case VarEnum.VT_EMPTY:
                    return value;
                case VarEnum.VT_BOOL:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_I2:
                    return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_I4:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_R4:
                    return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_R8:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_DATE:
                    return value is DateTime ? value : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_BSTR:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Converts like ConvertForRequestedType, but a value that cannot be converted gives a
        /// null value and OPC_E_BADTYPE for that item instead of an exception.
        /// </summary>
        private static int TryConvertForRequestedType(object value, short requestedDataType, out object converted)
        {
            try
            {
                converted = ConvertForRequestedType(value, requestedDataType);
                return (int)OpcResultCodes.S_OK;
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
                converted = null;
                return (int)OpcResultCodes.BadType;
            }
        }
    }
}
