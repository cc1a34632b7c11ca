using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Principal;
using System.Net;
using System.Net.Sockets;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// One COM-creatable object implements every DA, HDA and A&amp;E server interface plus a
    /// connection point container. Each activation gets a fresh client-instance handle in the
    /// constructor, and that handle keys the static client registries and tags the private groups
    /// the instance creates. The finalizer removes the instance from the live registry once the
    /// object is collected.
    /// </summary>
    [ComVisible(true)]
    [Guid("4F271839-C96A-49E3-A4B4-D00D8E86862A")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ZalviLor.OPC.DAServer.1")]
    public class OpcDaServerCom :
        IOPCServer,
        IOPCServerPublicGroups,
        IOPCCommon,
        IOPCBrowseServerAddressSpace,
        IOPCItemProperties,
        IOPCBrowse,
        IOPCItemIO,
        IOPCEventServer,
        IOPCHDA_Server,
        IOPCHDA_Browser,
        IOPCHDA_SyncRead,
        IOPCHDA_SyncUpdate,
        ComTypes.IConnectionPointContainer
    {
        /// <summary>
        /// Logging is routed through the optional
        /// <see cref="CoreRuntimeHooks.Log"/> callback only.
        /// </summary>
        internal static void Log(CoreLogLevel level, string message, Exception exception = null)
        {
            // The hook is read into a local once, so a concurrent Configure that swaps
            // RuntimeHooks cannot replace it between the null check and the call. With no hook
            // installed, logging does nothing.
            var hook = RuntimeHooks != null ? RuntimeHooks.Log : null;
            if (hook == null)
            {
                return;
            }

            // Any exception thrown by the host's log callback is swallowed, so a failing logger
            // can never turn a COM call, a finalizer or an error path into a new failure.
            try
            {
                hook(level, message, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attribute IDs that QueryEventAttributes reports for every known category, value first
        /// and quality second, with the types VT_R8 and VT_I2 in the same order.
        /// </summary>
        private const int AeAttrValue = 1001;
        private const int AeAttrQuality = 1002;
        private const int OpcSimpleEvent = 1;
        private const int OpcAllEvents = 7;
        /// <summary>
        /// The only two sub-condition names any condition has. GetConditionState picks Bad whenever
        /// the snapshot quality does not have both top bits set, and Normal otherwise.
        /// </summary>
        private const string ConditionSubNormal = "Normal";
        private const string ConditionSubBad = "Bad";

        /// <summary>
        /// Process-wide HDA server-handle table. GetItemHandles adds entries, ReleaseItemHandles
        /// removes them, and every HDA read, edit and delete resolves handles through it. It is
        /// guarded by HdaHandleSyncRoot, not SyncRoot, and handles are not tied to the COM instance
        /// that created them.
        /// </summary>
        static readonly Dictionary<int, OpcHdaHandleEntry> HdaHandles = new Dictionary<int, OpcHdaHandleEntry>();
        static readonly object HdaHandleSyncRoot = new object();
        /// <summary>
        /// Pre-incremented before use, so the first issued handle is 1. Handle 0 is therefore never
        /// issued, which is why ResolveHdaHandle can treat 0 as "no handle".
        /// </summary>
        static int _hdaNextHandle = 0;
        /// <summary>
        /// IDs returned by GetAggregates, in the same order as its name and description arrays.
        /// ReadProcessedCore accepts any value from 0 to 13, and ProcessHdaAggregate produces no
        /// rows for IDs in that range that have no case, such as 2, 6, 7 or 9.
        /// </summary>
        static readonly int[] HdaAggregateIds = new int[]
        {
            HdaAggrInterpolative, HdaAggrAverage, HdaAggrTimeAverage, HdaAggrCount, HdaAggrMinimum,
            HdaAggrMaximum, HdaAggrStart, HdaAggrEnd, HdaAggrDelta
        };
        const int HdaAttrDataType = 1; // Data Type
        const int HdaAttrDescription = 2; // Description
        const int HdaAttrEngUnits = 3; // Engineering Units
        const int HdaAggrInterpolative = 1; // Interpolative
        const int HdaAggrAverage = 3; // Average
        const int HdaAggrTimeAverage = 4; // TimeAverage
        const int HdaAggrCount = 5; // Count
        const int HdaAggrMinimum = 8; // Minimum
        const int HdaAggrMaximum = 10; // Maximum
        const int HdaAggrStart = 11; // Start
        const int HdaAggrEnd = 12; // End
        const int HdaAggrDelta = 13; // Delta
        // OPC HDA 数据质量位
        const int HdaQualityRaw = 0x00040000; // OPCHDA_RAW
        const int HdaQualityCalculated = 0x00080000; // OPCHDA_CALCULATED
        /// <summary>
        /// Cap on output points per item in ReadProcessed. The zero-interval path keeps only the
        /// newest 5000 raw rows, and ProcessHdaAggregate stops at 5000 buckets. For example, one
        /// day at a 1 s interval would give 86400 buckets, but only the first 5000, covering the
        /// first 5000 s, are produced.
        /// </summary>
        const int HdaMaxProcessedPoints = 5000; // processed 输出点数上限（防止内存失控）

        /// <summary>
        /// Starts with no tags and no history store, and Configure replaces it. Every static entry
        /// point and COM method reads this field at call time, so all of them follow the latest
        /// Configure.
        /// </summary>
        static OpcAddressSpace AddressSpace = new OpcAddressSpace(
            Array.Empty<OpcTagDefinition>(), null);
        /// <summary>
        /// All groups, private and public, keyed by server handle; every access is under SyncRoot.
        /// Private group names are unique per owner instance. Public names created through the
        /// admin path are checked against every group.
        /// </summary>
        static readonly Dictionary<int, OpcDaGroup> Groups = new Dictionary<int, OpcDaGroup>();
        /// <summary>
        /// Per client-instance handle: the last address resolved through the host hook, and the
        /// display identifier built by BuildClientIdentifier. Both are guarded by SyncRoot, and
        /// nothing in this class removes entries when an instance is finalized.
        /// </summary>
        static readonly Dictionary<int, string> ClientInstanceAddresses = new Dictionary<int, string>();
        static readonly Dictionary<int, string> ClientInstanceIdentifiers = new Dictionary<int, string>();
        static readonly object SyncRoot = new object();
        /// <summary>
        /// Captured once at type initialization. It is reported as the server start time, and it is
        /// the default HDA start time when a client leaves the start empty or sends "S".
        /// </summary>
        static readonly DateTime StartTime = DateTime.UtcNow;
        static readonly Version AssemblySemanticVersion = typeof(OpcDaServerCom).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

        /// <summary>
        /// Unique per COM instance (1, 2, 3 ...). It keys the three client dictionaries and is
        /// stored as the owner of every group this instance creates.
        /// </summary>
        private readonly int _clientInstanceHandle;
        /// <summary>
        /// Set once the first connection line has been logged, so each instance logs its connection
        /// only once, whichever of the two identity paths runs first.
        /// </summary>
        private bool _connectionLogged;

        /// <summary>
        /// Never issued to a COM instance, because the instance counter is pre-incremented.
        /// CreateAdminGroup treats any owner of 0 or less as a request for a public group.
        /// </summary>
        public const int WebAdminClientInstanceHandle = 0;

        /// <summary>
        /// Replaced as a whole by Configure. Vendor name, history store choice, endpoint, timeout
        /// and API key are all read from here.
        /// </summary>
        static ServerRuntimeSettings RuntimeSettings = new ServerRuntimeSettings();
        static ServerIdentitySettings IdentitySettings = new ServerIdentitySettings
        {
            ClassId = DefaultClassId,
            ProgId = DefaultProgId,
            VersionIndependentProgId = DefaultVersionIndependentProgId
        };
        /// <summary>
        /// Host callbacks for logging and for resolving the caller's address and identity.
        /// Configure replaces the object, and each callback that is null is treated as absent.
        /// </summary>
        static CoreRuntimeHooks RuntimeHooks = new CoreRuntimeHooks();

        /// <summary>
        /// Interlocked counters. The group counter is shared between AddGroup's default names and
        /// real handles, so a group created without a name consumes two numbers; e.g. "Group5" may
        /// receive handle 6. Client instance handles only grow, and the live count is decremented
        /// in the finalizer.
        /// </summary>
        static int _nextServerGroupHandle;
        static int _nextClientInstanceHandle;
        static int _liveClientInstances;

        // 服务端全局统计
        internal static long _statDataChangeCallbacks;
        /// <summary>
        /// Global counters read by GetStatistics without SyncRoot. _statLastActivityTicks holds UTC
        /// DateTime ticks, and 0 means no client call has been seen yet.
        /// </summary>
        internal static long _statReadCalls;
        internal static long _statWriteCalls;
        static long _statLastActivityTicks;
        static string _statLastClientAddress = string.Empty;
        /// <summary>
        /// Per-instance records for the admin console, added in the constructor and removed in the
        /// finalizer. GetClientInstancesSnapshot hands out these same objects after writing
        /// GroupCount and Identity into them.
        /// </summary>
        static readonly Dictionary<int, ClientInstanceInfo> LiveClientRegistry = new Dictionary<int, ClientInstanceInfo>();
        /// <summary>
        /// Backs the IOPCHDA_Browser methods that this object implements directly, giving one HDA
        /// browse position per COM instance. CreateBrowse hands out separate browser objects
        /// instead.
        /// </summary>
        readonly OpcDaHdaBrowser _defaultHdaBrowser = new OpcDaHdaBrowser();
        /// <summary>
        /// Current position for IOPCBrowseServerAddressSpace; an empty string means the root. Only
        /// a successful ChangeBrowsePosition moves it, and BrowseOPCItemIDs and GetItemID resolve
        /// names relative to it.
        /// </summary>
        string _browsePosition = string.Empty;
        /// <summary>
        /// Locale set by SetLocaleID. AddGroup falls back to it when the client passes an LCID of
        /// 0.
        /// </summary>
        int _localeId = CultureInfo.InvariantCulture.LCID;
        string _clientName = string.Empty;
        /// <summary>
        /// Scope values for CreateGroupEnumerator. Each connections variant is handled exactly like
        /// its plain counterpart: 1 and 4 give private groups, 2 and 5 give public groups, 3 and 6
        /// give all groups, and anything else is E_INVALIDARG.
        /// </summary>
        const int EnumScopePrivateConnections = 1;
        const int EnumScopePublicConnections = 2;
        const int EnumScopeAllConnections = 3;
        const int EnumScopePrivate = 4;
        const int EnumScopePublic = 5;
        const int EnumScopeAll = 6;
        const string DefaultClassId = "4F271839-C96A-49E3-A4B4-D00D8E86862A";
        const string DefaultProgId = "ZalviLor.OPC.DAServer.1";
        const string DefaultVersionIndependentProgId = "ZalviLor.OPC.DAServer";
        /// <summary>
        /// The HDA callback connection point is created lazily on first use; the lock makes
        /// concurrent first calls share a single instance.
        /// </summary>
        readonly object _hdaConnectionPointSyncRoot = new object();
        OpcHdaDataCallbackConnectionPoint _hdaCallbackConnectionPoint;

        /// <summary>
        /// A&amp;E status. The struct carries the server start time, the current time and the
        /// address space's last update time, and reports state 1 with a fixed version 1.0 build 1.
        /// </summary>
        int IOPCEventServer.GetStatus(out IntPtr ppEventServerStatus)
        {
            CaptureClientAddressFromCurrentCall();

            // The out pointer is cleared first, so the error path never hands back a stale or
            // freed value.
            ppEventServerStatus = IntPtr.Zero;
            IntPtr vendorInfoPointer = IntPtr.Zero;
            try
            {
                // The vendor text is a separate CoTaskMem string whose pointer is stored inside
                // the returned struct. It falls back to a built-in vendor string when the settings
                // leave it blank.
                vendorInfoPointer = Marshal.StringToCoTaskMemUni(
                    string.IsNullOrWhiteSpace(RuntimeSettings.VendorName)
                        ? "Selvirio OPC A&E Server"
                        : RuntimeSettings.VendorName);

                OpcEventServerStatusNative status = new OpcEventServerStatusNative
                {
                    ftStartTime = DateTimeToFileTime(StartTime),
                    ftCurrentTime = DateTimeToFileTime(DateTime.UtcNow),
                    ftLastUpdateTime = DateTimeToFileTime(AddressSpace.LastUpdateUtc),
                    dwServerState = 1, // running
                    wMajorVersion = 1,
                    wMinorVersion = 0,
                    wBuildNumber = 1,
                    wReserved = 0,
                    szVendorInfo = vendorInfoPointer
                };

                // The struct is copied into a fresh CoTaskMem block that the caller frees.
                // fDeleteOld is false because the new block holds nothing to release.
                int size = Marshal.SizeOf(typeof(OpcEventServerStatusNative));
                ppEventServerStatus = Marshal.AllocCoTaskMem(size);
                Marshal.StructureToPtr(status, ppEventServerStatus, false);
                // Clearing the local hands the vendor string to the caller, so the catch block
                // cannot free memory that the returned struct still points to.
                vendorInfoPointer = IntPtr.Zero;
                return (int)OpcResultCode.S_OK;
            }
            catch (Exception ex)
            {
                // On failure both blocks are released. The vendor string is freed only if it had
                // not yet been handed to the output struct.
                if (ppEventServerStatus != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ppEventServerStatus);
                    ppEventServerStatus = IntPtr.Zero;
                }

                if (vendorInfoPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(vendorInfoPointer);
                }

                Log(CoreLogLevel.Error, "IOPCEventServer.GetStatus 失败。", ex);
                return HResults.E_FAIL;
            }
        }

        public int CreateEventSubscription(
            int bActive,
            int dwBufferTime,
            int dwMaxSize,
            int hClientSubscription,
            ref Guid riid,
            out object ppUnk,
            out int pdwRevisedBufferTime,
            out int pdwRevisedMaxSize)
        {
            CaptureClientAddressFromCurrentCall();

            ppUnk = null;
            // Negative buffer times are clamped to 0 and reported back as the revised value. The
            // max size is echoed back unchanged and is not passed to the subscription.
            pdwRevisedBufferTime = Math.Max(dwBufferTime, 0);
            pdwRevisedMaxSize = dwMaxSize;

            // Only three requested interfaces are accepted. Any other riid fails with
            // E_NOINTERFACE before a subscription object is created.
            if (riid != ComInterfaceSupport.IUnknownGuid &&
                riid != typeof(ComTypes.IConnectionPointContainer).GUID &&
                riid != typeof(IOPCEventSubscriptionMgt).GUID)
            {
                return HResults.E_NOINTERFACE;
            }

            // The subscription receives the revised buffer time rather than the raw request, and
            // the new object itself is returned as the interface pointer.
            OpcDaEventSubscription subscription = new OpcDaEventSubscription(
                bActive != 0,
                pdwRevisedBufferTime,
                hClientSubscription);

            ppUnk = subscription;
            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "创建 AE 事件订阅: ClientSubscription={0}, Active={1}, BufferTime={2}ms, 订阅数={3}",
                hClientSubscription,
                bActive != 0,
                pdwRevisedBufferTime,
                OpcDaEventManager.SubscriptionCount));
            return (int)OpcResultCode.S_OK;
        }

        public int QueryAvailableFilters(out int pdwFilterMask)
        {
            // A fixed filter mask is returned regardless of server state or configuration.
            pdwFilterMask = OpcDaEventManager.SupportedFilterMask;
            return (int)OpcResultCode.S_OK;
        }

        public int QueryEventCategories(
            int dwEventType,
            ref int pdwCount,
            out int[] ppdwEventCategories,
            out IntPtr[] ppszEventCategoryDescs)
        {
            pdwCount = 0;
            ppdwEventCategories = null;
            ppszEventCategoryDescs = null;

            // 拒绝空或未知的事件类型。
            if (dwEventType == 0 ||
                (dwEventType & ~OpcAllEvents) != 0)
            {
                // dwEventType is a bit mask. It is rejected when it is zero or has bits outside
                // OpcAllEvents (7); e.g. 1 or 5 passes, while 0 or 8 fails with E_INVALIDARG.
                return HResults.E_INVALIDARG;
            }

            // The same category list is returned for every accepted mask. Descriptions are looked
            // up per ID in the same order, and each description is a CoTaskMem string the caller
            // frees.
            List<int> categories = OpcDaEventManager.CategoryIds.ToList();
            string[] descriptions = categories
                .Select(OpcDaEventManager.GetCategoryDescription)
                .ToArray();

            ppdwEventCategories = categories.ToArray();
            ppszEventCategoryDescs = ToCoTaskMemStringArray(descriptions);
            pdwCount = categories.Count;
            return (int)OpcResultCode.S_OK;
        }

        public int QueryConditionNames(
            int dwEventCategory,
            ref int pdwCount,
            out IntPtr[] ppszConditionNames)
        {
            pdwCount = 0;
            ppszConditionNames = null;

            // 只有本服务器登记的类别有条件（tag）；未知类别拒绝。
            if (OpcDaEventManager.GetCategoryDescription(dwEventCategory) == null)
            {
                return HResults.E_INVALIDARG;
            }

            // 方案 A：条件名返回 tag 自身的 ItemId（Source~Condition~SubCondition
            // 的条件部分；Source 也是 ItemId，保持一对一可反查）。
            string[] names = AddressSpace.GetTagSnapshots()
                .Select(snapshot => snapshot.ItemId)
                .Take(200)
                .ToArray();

            // At most 200 condition names are returned, taken in GetTagSnapshots order, so with
            // more tags some conditions are not listed. pdwCount is taken from the allocated
            // pointer array, so it always matches what was returned.
            ppszConditionNames = ToCoTaskMemStringArray(names);
            pdwCount = ppszConditionNames.Length;
            return (int)OpcResultCode.S_OK;
        }

        public int QuerySubConditionNames(
            string szConditionName,
            ref int pdwCount,
            out IntPtr[] ppszSubConditionNames)
        {
            pdwCount = 0;
            ppszSubConditionNames = null;

            // Any non-blank condition name gets the same two sub-conditions. Unlike
            // QuerySourceConditions, the name is not checked against the address space.
            if (string.IsNullOrWhiteSpace(szConditionName))
            {
                return HResults.E_INVALIDARG;
            }

            ppszSubConditionNames = ToCoTaskMemStringArray(new[] { ConditionSubNormal, ConditionSubBad });
            pdwCount = ppszSubConditionNames.Length;
            return (int)OpcResultCode.S_OK;
        }

        public int QuerySourceConditions(
            string szSource,
            ref int pdwCount,
            out IntPtr[] ppszConditionNames)
        {
            pdwCount = 0;
            ppszConditionNames = null;

            // A blank source and an unknown source both fail with the same code, because a source
            // has to be an existing tag ItemId.
            if (string.IsNullOrWhiteSpace(szSource) ||
                !AddressSpace.TryGetTagSnapshot(szSource, out _))
            {
                return HResults.OPC_E_UNKNOWNITEMID; // source 即 tag ItemId。
            }

            // 方案 A：每个 source 只有 1 个 condition，名字就是 source 自身。
            ppszConditionNames = ToCoTaskMemStringArray(new[] { szSource });
            pdwCount = 1;
            return (int)OpcResultCode.S_OK;
        }

        public int QueryEventAttributes(
            int dwEventCategory,
            ref int pdwCount,
            out int[] ppdwAttrIDs,
            out IntPtr[] ppszAttrDescs,
            out short[] ppvtAttrTypes)
        {
            pdwCount = 0;
            ppdwAttrIDs = null;
            ppszAttrDescs = null;
            ppvtAttrTypes = null;

            if (OpcDaEventManager.GetCategoryDescription(dwEventCategory) == null)
            {
                return HResults.E_INVALIDARG;
            }

            // Every known category reports the same two attributes. The ID, description and type
            // arrays are index-aligned.
            ppdwAttrIDs = new[] { AeAttrValue, AeAttrQuality };
            ppszAttrDescs = ToCoTaskMemStringArray(new[] { "值", "质量" });
            ppvtAttrTypes = new short[] { (short)VarEnum.VT_R8, (short)VarEnum.VT_I2 };
            pdwCount = ppdwAttrIDs.Length;
            return (int)OpcResultCode.S_OK;
        }

        public int TranslateToItemIDs(
            string szSource,
            int dwEventCategory,
            string szConditionName,
            string szSubconditionName,
            int dwCount,
            int[] pdwAssocAttrIDs,
            out IntPtr[] ppszAttrItemIDs,
            out IntPtr[] ppszNodeNames,
            out Guid[] ppCLSIDs)
        {
            // 方案 A：attribute 直接 ItemId=tag，nodeName=空，CLSID=空。
            ppszAttrItemIDs = new IntPtr[Math.Max(dwCount, 0)];
            // The arrays are sized to dwCount, with a negative count treated as 0, and left
            // zeroed. Each attribute therefore gets a null ItemID pointer, a null node name and an
            // empty CLSID. The call returns 1 whenever dwCount is non-zero and 0 otherwise.
            ppszNodeNames = new IntPtr[Math.Max(dwCount, 0)];
            ppCLSIDs = new Guid[Math.Max(dwCount, 0)];
            return dwCount != 0 ? 1 : 0;
        }

        public int GetConditionState(
            string szSource,
            string szConditionName,
            int dwNumEventAttrs,
            int[] pdwAttributeIDs,
            out IntPtr ppConditionState)
        {
            ppConditionState = IntPtr.Zero;
            //方案 A：condition 名 = tag ItemId，质量不良即 active。
            string itemId = string.IsNullOrWhiteSpace(szConditionName) ? szSource : szConditionName;

            if (string.IsNullOrWhiteSpace(itemId) ||
                !AddressSpace.TryGetTagSnapshot(itemId, out TagSnapshot snapshot))
            {
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            try
            {
                // Both top quality bits (0xC0) must be set for Normal. E.g. 0xC0 or 0xD8 is
                // Normal, while 0x40 or 0x00 is Bad.
                bool bad = (snapshot.Quality & OpcDaConstants.OPC_QUALITY_MASK) != OpcDaConstants.OPC_QUALITY_GOOD;
                string subCondition = bad ? ConditionSubBad : ConditionSubNormal;
                string comment = string.Format(
                    CultureInfo.InvariantCulture,
                    "当前值 {0}（质量 0x{1:X2}）",
                    snapshot.Value,
                    snapshot.Quality);

                // The block is zeroed before the struct is written, so any pointer field not
                // assigned below starts out null.
                IntPtr statePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(OpcConditionStateNative)));
                ZeroNativeMemory(statePointer, Marshal.SizeOf(typeof(OpcConditionStateNative)));

                // Every string field is its own CoTaskMem allocation and belongs to the caller
                // together with the state block. The sub-condition arrays and event attributes are
                // always empty, so dwNumEventAttrs from the request never reaches the result.
                // Severity is 500 when Bad and 10 when Normal.
                OpcConditionStateNative state = new OpcConditionStateNative
                {
                    wState = bad ? (ushort)0x0003 : (ushort)0x0001, // enabled | active : enabled
                    wReserved1 = 0,
                    szActiveSubCondition = Marshal.StringToCoTaskMemUni(subCondition),
                    szASCDefinition = Marshal.StringToCoTaskMemUni(bad ? "质量不良" : "正常"),
                    dwASCSeverity = bad ? 500 : 10,
                    szASCDescription = Marshal.StringToCoTaskMemUni(comment),
                    wQuality = (ushort)(snapshot.Quality & 0xFF),
                    wReserved2 = 0,
                    ftLastAckTime = new OpcFileTime(),
                    ftSubCondLastActive = DateTimeToFileTime(snapshot.TimestampUtc),
                    ftCondLastActive = DateTimeToFileTime(snapshot.TimestampUtc),
                    ftCondLastInactive = new OpcFileTime(),
                    szAcknowledgerID = IntPtr.Zero,
                    szComment = IntPtr.Zero,
                    dwNumSCs = 0,
                    pszSCNames = IntPtr.Zero,
                    pszSCDefinitions = IntPtr.Zero,
                    pdwSCSeverities = IntPtr.Zero,
                    pszSCDescriptions = IntPtr.Zero,
                    dwNumEventAttrs = 0,
                    pEventAttributes = IntPtr.Zero,
                    pErrors = IntPtr.Zero
                };

                Marshal.StructureToPtr(state, statePointer, false);
                ppConditionState = statePointer;
                return (int)OpcResultCode.S_OK;
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "IOPCEventServer.GetConditionState 失败。", ex);
                return HResults.E_FAIL;
            }
        }

        public int EnableConditionByArea(int dwNumAreas, string[] pszAreas)
        {
            // condition 恒使能；开关请求不改变状态。
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// Like the area variants, enabling or disabling by source succeeds without changing any
        /// state.
        /// </summary>
        public int EnableConditionBySource(int dwNumSources, string[] pszSources)
        {
            return (int)OpcResultCode.S_OK;
        }

        public int DisableConditionByArea(int dwNumAreas, string[] pszAreas)
        {
            return (int)OpcResultCode.S_OK;
        }

        public int DisableConditionBySource(int dwNumSources, string[] pszSources)
        {
            return (int)OpcResultCode.S_OK;
        }

        public int AckCondition(
            int dwCount,
            string szAcknowledgerID,
            string szComment,
            string[] pszSource,
            string[] pszConditionName,
            OpcFileTime[] pftActiveTime,
            int[] pdwCookie,
            out int[] ppErrors)
        {
            // 方案 A：condition 等于 tag，本服务器不维护独立的 ack 状态 → 记录应答请求，全部返回 S_OK。
            if (dwCount <= 0)
            {
                ppErrors = null;
                return (int)OpcResultCode.S_OK;
            }

            // With a positive count all four arrays must be present, though their lengths and
            // contents are not read. Every slot then gets S_OK, and only the count, acknowledger
            // and comment are logged.
            if (pszSource == null || pszConditionName == null ||
                pftActiveTime == null || pdwCookie == null)
            {
                ppErrors = null;
                return HResults.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (int i = 0; i < dwCount; i++)
            {
                ppErrors[i] = (int)OpcResultCode.S_OK;
            }

            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "AE AckCondition: Count={0}, Acknowledger={1}, Comment={2}",
                dwCount,
                szAcknowledgerID ?? string.Empty,
                szComment ?? string.Empty));
            return (int)OpcResultCode.S_OK;
        }

        public int CreateAreaBrowser(ref Guid riid, out object ppUnk)
        {
            ppUnk = null;
            // Unlike CreateEventSubscription, Guid.Empty is also accepted here. Each call returns
            // a new area browser object.
            if (riid != ComInterfaceSupport.IUnknownGuid &&
                riid != Guid.Empty &&
                riid != typeof(IOPCEventAreaBrowser).GUID)
            {
                return HResults.E_NOINTERFACE;
            }

            ppUnk = new OpcDaEventAreaBrowser();
            return (int)OpcResultCode.S_OK;
        }

        public int GetItemAttributes(
            out int pdwCount,
            out IntPtr ppdwAttrID,
            out IntPtr ppszAttrName,
            out IntPtr ppszAttrDesc,
            out IntPtr ppvtAttrDataType)
        {
            // The ID, name and type arrays are index-aligned, and the names double as
            // descriptions. Each array is one CoTaskMem block, and the two string arrays hold one
            // CoTaskMem string per slot, which the caller frees as well.
            int[] ids = { HdaAttrDataType, HdaAttrDescription, HdaAttrEngUnits };
            string[] names = { "Data Type", "Description", "Engineering Units" };
            short[] varTypes = { (short)VarEnum.VT_I4, (short)VarEnum.VT_BSTR, (short)VarEnum.VT_BSTR };
            Log(CoreLogLevel.Info, "HDA GetItemAttributes: 返回 " + ids.Length + " 个属性（Data Type/Description/Eng Units）");
            pdwCount = ids.Length;
            ppdwAttrID = AllocInt32Array(ids);
            ppszAttrName = AllocCoTaskMemStringArray(names);
            ppszAttrDesc = AllocCoTaskMemStringArray(names);
            ppvtAttrDataType = AllocInt16Array(varTypes);
            return (int)OpcResultCode.S_OK;
        }

        public int GetAggregates(
            out int pdwCount,
            out IntPtr ppdwAggrID,
            out IntPtr ppszAggrName,
            out IntPtr ppszAggrDesc)
        {
            // Clone leaves the static ID array untouched. The name and description arrays must
            // keep the same order as HdaAggregateIds, because clients match them by index.
            int[] ids = (int[])HdaAggregateIds.Clone();
            string[] names = { "Interpolative", "Average", "TimeAverage", "Count", "Minimum", "Maximum", "Start", "End", "Delta" };
            string[] descriptions = { "插值", "算术平均", "时间平均", "计数", "最小值", "最大值", "起始值", "结束值", "差值" };
            Log(CoreLogLevel.Info, "HDA GetAggregates: 返回 " + ids.Length + " 个聚合");
            pdwCount = ids.Length;
            ppdwAggrID = AllocInt32Array(ids);
            ppszAggrName = AllocCoTaskMemStringArray(names);
            ppszAggrDesc = AllocCoTaskMemStringArray(descriptions);
            return (int)OpcResultCode.S_OK;
        }

        public int GetHistorianStatus(
            out int pwStatus,
            out IntPtr pftCurrentTime,
            out IntPtr pftStartTime,
            out ushort pwMajorVersion,
            out ushort pwMinorVersion,
            out ushort pwBuildNumber,
            out int pdwMaxReturnValues,
            out IntPtr ppszStatusString,
            out IntPtr ppszVendorInfo)
        {
            CaptureClientAddressFromCurrentCall();

            pftCurrentTime = IntPtr.Zero;
            pftStartTime = IntPtr.Zero;
            ppszStatusString = IntPtr.Zero;
            ppszVendorInfo = IntPtr.Zero;
            try
            {
                // The oldest stored history time is reported as the historian start time. The
                // server start time stands in when the store reports none.
                DateTime oldestUtc = AddressSpace.GetOldestHistoryUtc() ?? StartTime;
                // Each FILETIME goes back in its own 8-byte CoTaskMem block, which the caller
                // frees.
                pftCurrentTime = Marshal.AllocCoTaskMem(8);
                Marshal.StructureToPtr(DateTimeToFileTime(DateTime.UtcNow), pftCurrentTime, false);
                pftStartTime = Marshal.AllocCoTaskMem(8);
                Marshal.StructureToPtr(DateTimeToFileTime(oldestUtc), pftStartTime, false);
                ppszStatusString = Marshal.StringToCoTaskMemUni("Historian Online (" + AddressSpace.HistoryStore.Kind + ")");
                ppszVendorInfo = Marshal.StringToCoTaskMemUni(
                    string.IsNullOrWhiteSpace(RuntimeSettings.VendorName) ? "Selvirio OPC HDA Server" : RuntimeSettings.VendorName);

                Log(CoreLogLevel.Info, "HDA GetHistorianStatus: 状态=UP, oldest="
                    + oldestUtc.ToString("u", CultureInfo.InvariantCulture) + ", maxReturnValues=" + AddressSpace.HistoryCapacity);
                pwStatus = 1; // OPCHDA_UP
                pwMajorVersion = 1;
                pwMinorVersion = 1;
                pwBuildNumber = 0;
                // The maximum number of returned values is the address space's per-tag history
                // capacity.
                pdwMaxReturnValues = AddressSpace.HistoryCapacity;
                return (int)OpcResultCode.S_OK;
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "IOPCHDA_Server.GetHistorianStatus 失败。", ex);
                // On failure the status is reported as indeterminate (3), with zero versions and a
                // zero maximum.
                pwStatus = 3; // OPCHDA_INDETERMINATE
                pwMajorVersion = 0;
                pwMinorVersion = 0;
                pwBuildNumber = 0;
                pdwMaxReturnValues = 0;
                return HResults.E_FAIL;
            }
        }

        public int GetItemHandles(int dwCount, string[] pszItemID, int[] phClient, out int[] pphServer, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA GetItemHandles: count=" + dwCount + (pszItemID == null ? string.Empty : " [" + string.Join(", ", pszItemID) + "]"));
            CaptureClientAddressFromCurrentCall();
            pphServer = null;
            ppErrors = null;
            // A null ID array or a non-positive count fails the whole call. pszItemID must hold at
            // least dwCount entries.
            if (dwCount <= 0 || pszItemID == null)
            {
                return HResults.E_INVALIDARG;
            }

            pphServer = new int[dwCount];
            ppErrors = new int[dwCount];
            // One lock covers both handle numbering and insertion into the table, so concurrent
            // calls never receive the same handle.
            lock (HdaHandleSyncRoot)
            {
                for (int i = 0; i < dwCount; i++)
                {
                    string itemId = pszItemID[i];
                    // An ID is accepted if the address space knows it or the HDA browser
                    // recognises it as a history series ID. Rejected slots keep server handle 0.
                    if (string.IsNullOrWhiteSpace(itemId) || (!AddressSpace.Contains(itemId) && !OpcDaHdaBrowser.IsHistorySeriesId(itemId)))
                    {
                        ppErrors[i] = HResults.OPC_E_UNKNOWNITEMID;
                        continue;
                    }
                    int serverHandle = ++_hdaNextHandle;
                    // The normalized ItemId is stored, so later history reads use that form rather
                    // than the client's spelling. A missing or short client-handle array gives
                    // client handle 0.
                    HdaHandles[serverHandle] = new OpcHdaHandleEntry
                    {
                        ItemId = OpcAddressSpace.NormalizeItemId(itemId),
                        ClientHandle = phClient != null && i < phClient.Length ? phClient[i] : 0
                    };
                    pphServer[i] = serverHandle;
                    ppErrors[i] = (int)OpcResultCode.S_OK;
                }
            }

            // The call returns S_OK even when every item failed, so callers must check ppErrors.
            return (int)OpcResultCode.S_OK;
        }

        public int ReleaseItemHandles(int dwCount, int[] phServer, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA ReleaseItemHandles: count=" + dwCount);
            ppErrors = null;
            if (dwCount <= 0 || phServer == null)
            {
                return HResults.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            lock (HdaHandleSyncRoot)
            {
                for (int i = 0; i < dwCount; i++)
                {
                    // Slots beyond the end of phServer become handle 0, which is never in the
                    // table and so reports OPC_E_INVALIDHANDLE. Releasing the same handle twice
                    // reports that error on the second release.
                    int handle = i < phServer.Length ? phServer[i] : 0;
                    ppErrors[i] = HdaHandles.Remove(handle)
                        ? (int)OpcResultCode.S_OK
                        : HResults.OPC_E_INVALIDHANDLE;
                }
            }

            return (int)OpcResultCode.S_OK;
        }

        public int ValidateItemIDs(int dwCount, string[] pszItemID, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA ValidateItemIDs: count=" + dwCount + (pszItemID == null ? string.Empty : " [" + string.Join(", ", pszItemID) + "]"));
            ppErrors = null;
            if (dwCount <= 0 || pszItemID == null)
            {
                return HResults.E_INVALIDARG;
            }

            ppErrors = new int[dwCount];
            for (int i = 0; i < dwCount; i++)
            {
                string itemId = pszItemID[i];
                // Uses the same acceptance rule as GetItemHandles, but creates no handles.
                ppErrors[i] = !string.IsNullOrWhiteSpace(itemId) && (AddressSpace.Contains(itemId) || OpcDaHdaBrowser.IsHistorySeriesId(itemId))
                    ? (int)OpcResultCode.S_OK
                    : HResults.OPC_E_UNKNOWNITEMID;
            }
            return (int)OpcResultCode.S_OK;
        }

        public int CreateBrowse(
            int dwCount,
            int[] pdwAttrID,
            int[] pOperator,
            object[] vFilter,
            out IOPCHDA_Browser pphBrowser,
            out int[] ppErrors)
        {
            // The filter arrays are not read. Every filter slot gets S_OK, and a fresh browser
            // object is returned whatever the filters say.
            Log(CoreLogLevel.Info, "HDA CreateBrowse: dwCount=" + dwCount + "（过滤器不裁剪，扁平树）");
            pphBrowser = new OpcDaHdaBrowser();
            ppErrors = new int[Math.Max(dwCount, 0)];
            for (int i = 0; i < ppErrors.Length; i++)
            {
                ppErrors[i] = (int)OpcResultCode.S_OK;
            }

            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// These explicit interface members forward to this instance's own browser, except
        /// GetItemID, which uses a static resolver that needs no browse position.
        /// </summary>
        int IOPCHDA_Browser.GetEnum(int dwBrowseType, out ComTypes.IEnumString ppIEnumString)
        {
            return _defaultHdaBrowser.GetEnum(dwBrowseType, out ppIEnumString);
        }

        int IOPCHDA_Browser.ChangeBrowsePosition(int dwBrowseDirection, string szString)
        {
            return _defaultHdaBrowser.ChangeBrowsePosition(dwBrowseDirection, szString);
        }

        int IOPCHDA_Browser.GetItemID(string szNode, out IntPtr pszItemID)
        {
            return OpcDaHdaBrowser.ResolveItemId(szNode, out pszItemID);
        }

        int IOPCHDA_Browser.GetBranchPosition(out IntPtr pszBranchPos)
        {
            return _defaultHdaBrowser.GetBranchPosition(out pszBranchPos);
        }

        public int ReadRaw(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, int dwNumValues, int bBounds, int dwNumItems, int[] phServer, out OpcHdaItemNative[] ppItemValues, out int[] ppErrors)
        {
            // The read is counted against this instance before any validation, so rejected calls
            // are counted as well.
            NoteHdaRead(_clientInstanceHandle);
            Log(CoreLogLevel.Trace, "HDA ReadRaw 调用: items=" + dwNumItems + ", maxCount=" + dwNumValues + ", bounds=" + (bBounds != 0) + ", start=" + DescribeHdaTime(htStartTime) + ", end=" + DescribeHdaTime(htEndTime));
            // The wrapper turns any exception from the core into E_FAIL with null outputs, so no
            // managed exception crosses the COM boundary.
            try
            {
                return ReadRawCore(ref htStartTime, ref htEndTime, dwNumValues, bBounds, dwNumItems, phServer, out ppItemValues, out ppErrors);
            }
            catch (Exception ex)
            {
                ppItemValues = null;
                ppErrors = null;
                Log(CoreLogLevel.Error, "IOPCHDA_SyncRead.ReadRaw 失败。", ex);
                return HResults.E_FAIL;
            }
        }

        int ReadRawCore(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, int dwNumValues, int bBounds, int dwNumItems, int[] phServer, out OpcHdaItemNative[] ppItemValues, out int[] ppErrors)
        {
            CaptureClientAddressFromCurrentCall();

            // Both arrays are sized by dwNumItems, with negatives treated as 0. Slots beyond the
            // end of phServer resolve handle 0 and report OPC_E_INVALIDHANDLE.
            OpcHdaItemNative[] items = new OpcHdaItemNative[Math.Max(dwNumItems, 0)];
            ppErrors = new int[Math.Max(dwNumItems, 0)];

            DateTime now = DateTime.UtcNow;
            // An unset start falls back to the server start time and an unset end to now. Only an
            // unparseable time string fails; then every item error and the call result are
            // E_INVALIDARG.
            if (!TryResolveHdaTimes(htStartTime, htEndTime, now, out DateTime startUtc, out DateTime endUtc))
            {
                ppItemValues = null;
                for (int i = 0; i < ppErrors.Length; i++)
                {
                    ppErrors[i] = HResults.E_INVALIDARG;
                }

                return HResults.E_INVALIDARG;
            }

            // 把解析出的绝对时间回填进出参。
            htStartTime.ftTime = DateTimeToFileTime(startUtc);
            // The ref parameters carry the resolved absolute times back, so a client that sent a
            // relative string such as "-1h" receives the actual FILETIME. The bString flag and the
            // string are left as sent.
            htEndTime.ftTime = DateTimeToFileTime(endUtc);

            for (int index = 0; index < items.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // The bounds flag and dwNumValues are passed straight to the store as the boundary
                // option and the row limit.
                IList<TagValueHistoryEntry> rows = AddressSpace.GetValueHistoryRange(
                    entry.ItemId, startUtc, endUtc, bBounds != 0, dwNumValues);
                Log(CoreLogLevel.Trace, "HDA ReadRaw: " + entry.ItemId
                    + " [" + startUtc.ToString("u", CultureInfo.InvariantCulture) + " → "
                    + endUtc.ToString("u", CultureInfo.InvariantCulture)
                    + "] maxCount=" + dwNumValues + " bounds=" + (bBounds != 0)
                    + " → " + rows.Count + " 点");
                // Each row's quality gets the raw flag added. An item with no rows still returns
                // an empty item, with code OPC_S_NODATA.
                items[index] = BuildHdaItem(entry.ClientHandle, 0, rows, HdaQualityRaw);
                ppErrors[index] = rows.Count > 0 ? (int)OpcResultCode.S_OK : HResults.OPC_S_NODATA;
            }

            ppItemValues = items;
            return (int)OpcResultCode.S_OK;
        }

        public int ReadProcessed(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, OpcFileTime ftResampleInterval, int dwNumItems, int[] phServer, int[] haAggregate, out OpcHdaItemNative[] ppItemValues, out int[] ppErrors)
        {
            NoteHdaRead(_clientInstanceHandle);
            // The interval is a 64-bit count of 100 ns units split into two words; the low word is
            // cast to uint so its sign bit is not extended into the high word. E.g. high 0 and low
            // 10000000 is one second.
            long resampleTicks = ((long)ftResampleInterval.dwHighDateTime << 32) | ((uint)ftResampleInterval.dwLowDateTime);
            Log(CoreLogLevel.Trace, "HDA ReadProcessed 调用: items=" + dwNumItems + ", start=" + DescribeHdaTime(htStartTime) + ", end=" + DescribeHdaTime(htEndTime) + ", 间隔=" + resampleTicks.ToString(CultureInfo.InvariantCulture) + "×100ns, aggregate=[" + (haAggregate == null ? "null" : string.Join(",", Array.ConvertAll(haAggregate, value => value.ToString(CultureInfo.InvariantCulture)))) + "]");
            try
            {
                return ReadProcessedCore(ref htStartTime, ref htEndTime, ftResampleInterval, dwNumItems, phServer, haAggregate, out ppItemValues, out ppErrors);
            }
            catch (Exception ex)
            {
                ppItemValues = null;
                ppErrors = null;
                Log(CoreLogLevel.Error, "IOPCHDA_SyncRead.ReadProcessed 失败。", ex);
                return HResults.E_FAIL;
            }
        }

        int ReadProcessedCore(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, OpcFileTime ftResampleInterval, int dwNumItems, int[] phServer, int[] haAggregate, out OpcHdaItemNative[] ppItemValues, out int[] ppErrors)
        {
            CaptureClientAddressFromCurrentCall();

            OpcHdaItemNative[] items = new OpcHdaItemNative[Math.Max(dwNumItems, 0)];
            ppErrors = new int[Math.Max(dwNumItems, 0)];

            DateTime now = DateTime.UtcNow;
            if (!TryResolveHdaTimes(htStartTime, htEndTime, now, out DateTime startUtc, out DateTime endUtc))
            {
                ppItemValues = null;
                for (int index = 0; index < ppErrors.Length; index++)
                {
                    ppErrors[index] = HResults.E_INVALIDARG;
                }

                return HResults.E_INVALIDARG;
            }

            // 回填绝对时间（收尾）
            htStartTime.ftTime = DateTimeToFileTime(startUtc);
            htEndTime.ftTime = DateTimeToFileTime(endUtc);

            // Recomputed here because the core does not receive the value logged by the wrapper.
            long resampleTicks = ((long)ftResampleInterval.dwHighDateTime << 32) | ((uint)ftResampleInterval.dwLowDateTime);

            for (int index = 0; index < items.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // A missing aggregate slot counts as 0. A negative interval or an aggregate
                // outside 0..13 fails only this item, not the call.
                int aggregate = haAggregate != null && index < haAggregate.Length ? haAggregate[index] : 0;
                if (resampleTicks < 0L || aggregate < 0 || aggregate > HdaAggrDelta)
                {
                    Log(CoreLogLevel.Warning, "HDA ReadProcessed 入参非法: " + entry.ItemId + ", 间隔=" + resampleTicks.ToString(CultureInfo.InvariantCulture) + "×100ns, aggregate=" + aggregate.ToString(CultureInfo.InvariantCulture));
                    ppErrors[index] = HResults.E_INVALIDARG;
                    continue;
                }

                // Aggregate 0 is treated as Interpolative, and that resolved ID is what comes back
                // in the item's haAggregate.
                int effectiveAggregate = aggregate == 0 ? HdaAggrInterpolative : aggregate;
                // Raw rows are fetched with bounds and no row limit, so the whole range is loaded
                // before any bucketing or trimming.
                IList<TagValueHistoryEntry> raw = AddressSpace.GetValueHistoryRange(entry.ItemId, startUtc, endUtc, true, 0);
                List<TagValueHistoryEntry> processedRows;
                int quality;
                // A zero interval returns raw rows without the calculated flag and without
                // resampling. Only the newest 5000 are kept; e.g. 7000 rows skip the oldest 2000.
                if (resampleTicks == 0L)
                {
                    // 区间内 raw 数据点：不重采样、不聚合；超过上限时保留最新的点。
                    processedRows = raw.Count > HdaMaxProcessedPoints
                        ? new List<TagValueHistoryEntry>(raw.Skip(raw.Count - HdaMaxProcessedPoints))
                        : new List<TagValueHistoryEntry>(raw);
                    quality = 0;
                }
                else
                {
                    // With a positive interval, each returned row is one bucket result and carries
                    // the calculated flag.
                    processedRows = ProcessHdaAggregate(raw, startUtc, endUtc, TimeSpan.FromTicks(resampleTicks), effectiveAggregate);
                    quality = HdaQualityCalculated;
                }
                Log(CoreLogLevel.Trace, "HDA ReadProcessed: " + entry.ItemId + " raw=" + raw.Count + " 点, aggregate=" + effectiveAggregate.ToString(CultureInfo.InvariantCulture) + " 间隔=" + resampleTicks.ToString(CultureInfo.InvariantCulture) + "×100ns → " + processedRows.Count + (resampleTicks == 0L ? " 点（不重采样）" : " 桶"));
                items[index] = BuildHdaItem(entry.ClientHandle, effectiveAggregate, processedRows, quality);
                // No rows, including the case where an aggregate met a non-numeric sample, gives
                // item code OPC_S_NODATA while the call still returns S_OK.
                ppErrors[index] = processedRows.Count > 0 ? (int)OpcResultCode.S_OK : HResults.OPC_S_NODATA;
            }

            ppItemValues = items;
            return (int)OpcResultCode.S_OK;
        }

        public int ReadAtTime(int dwNumTimeStamps, OpcFileTime[] ftTimeStamps, int dwNumItems, int[] phServer, out OpcHdaItemNative[] ppItemValues, out int[] ppErrors)
        {
            NoteHdaRead(_clientInstanceHandle);
            Log(CoreLogLevel.Trace, "HDA ReadAtTime 调用: times=" + dwNumTimeStamps + ", items=" + dwNumItems);
            CaptureClientAddressFromCurrentCall();

            OpcHdaItemNative[] items = new OpcHdaItemNative[Math.Max(dwNumItems, 0)];
            ppErrors = new int[Math.Max(dwNumItems, 0)];
            // Timestamps are required. Without them, every item and the call itself fail with
            // E_INVALIDARG.
            if (dwNumTimeStamps <= 0 || ftTimeStamps == null)
            {
                ppItemValues = null;
                for (int i = 0; i < ppErrors.Length; i++)
                {
                    ppErrors[i] = HResults.E_INVALIDARG;
                }

                return HResults.E_INVALIDARG;
            }

            List<DateTime> timesUtc = new List<DateTime>();
            // Only min(dwNumTimeStamps, array length) times are used, and a FILETIME of 0 or less
            // means now. The times are resolved once and shared by all items.
            for (int i = 0; i < dwNumTimeStamps && i < ftTimeStamps.Length; i++)
            {
                long fileTime = (((long)ftTimeStamps[i].dwHighDateTime) << 32) | (uint)ftTimeStamps[i].dwLowDateTime;
                timesUtc.Add(fileTime <= 0L ? DateTime.UtcNow : DateTime.FromFileTimeUtc(fileTime));
            }

            for (int index = 0; index < items.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // Only an empty result marks the item with code OPC_S_NODATA; otherwise the item
                // returns whatever samples the store produced for the requested times.
                List<TagValueHistoryEntry> values = AddressSpace.GetStepSamplesAtTimes(entry.ItemId, timesUtc);
                Log(CoreLogLevel.Trace, "HDA ReadAtTime: " + entry.ItemId + " 请求 " + timesUtc.Count + " 个时刻 → " + values.Count + " 点");
                items[index] = BuildHdaItem(entry.ClientHandle, 0, values, HdaQualityRaw);
                ppErrors[index] = values.Count > 0 ? (int)OpcResultCode.S_OK : HResults.OPC_S_NODATA;
            }

            ppItemValues = items;
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// QueryCapabilities does not advertise this read, and it always returns E_NOTIMPL with
        /// null outputs.
        /// </summary>
        public int ReadModified(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, int dwNumValues, int dwNumItems, int[] phServer, out IntPtr ppItemValues, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA ReadModified 调用: items=" + dwNumItems + "（H1 子集未实现，返回 E_NOTIMPL）");
            ppItemValues = IntPtr.Zero;
            ppErrors = null;
            return HResults.E_NOTIMPL;
        }

        public int ReadAttribute(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, int hServer, int dwNumAttributes, int[] pdwAttributeIDs, out OpcHdaAttributeNative[] ppAttributeValues, out int[] ppErrors)
        {
            NoteHdaRead(_clientInstanceHandle);
            Log(CoreLogLevel.Info, "HDA ReadAttribute 调用: hServer=" + hServer + ", attributes=" + dwNumAttributes);
            // The time range parameters are not used; every attribute is read from the current tag
            // snapshot.
            OpcHdaAttributeNative[] items = new OpcHdaAttributeNative[Math.Max(dwNumAttributes, 0)];
            ppErrors = new int[Math.Max(dwNumAttributes, 0)];

            // An unknown handle fails every attribute slot and the call itself with
            // OPC_E_INVALIDHANDLE.
            OpcHdaHandleEntry entry = ResolveHdaHandle(hServer);
            if (entry == null)
            {
                ppAttributeValues = null;
                for (int index = 0; index < ppErrors.Length; index++)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                }

                return HResults.OPC_E_INVALIDHANDLE;
            }

            for (int index = 0; index < items.Length; index++)
            {
                int attributeId = pdwAttributeIDs != null && index < pdwAttributeIDs.Length ? pdwAttributeIDs[index] : 0;
                object value = null;
                // Data type comes back as the VarEnum number parsed from the tag's canonical type
                // name, description as the ItemId itself, and engineering units as an empty
                // string.
                if (AddressSpace.TryGetTagSnapshot(entry.ItemId, out TagSnapshot snapshot))
                {
                    if (attributeId == HdaAttrDataType)
                    {
                        value = TryParseCanonicalVarEnum(snapshot.CanonicalDataType, out VarEnum varEnum) ? (int)varEnum : (int?)null;
                    }
                    else if (attributeId == HdaAttrDescription)
                    {
                        value = snapshot.ItemId;
                    }
                    else if (attributeId == HdaAttrEngUnits)
                    {
                        value = string.Empty;
                    }
                }

                // Engineering units passes even when no value was produced. Any other attribute
                // without a value gets E_NOTIMPL if the tag still exists, or OPC_E_INVALIDHANDLE
                // if it is gone.
                if (value == null && attributeId != HdaAttrEngUnits)
                {
                    ppErrors[index] = AddressSpace.TryGetTagSnapshot(entry.ItemId, out _)
                        ? HResults.E_NOTIMPL // 不支持的属性
                        : HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // Each attribute is returned as one value with quality 0xC0 and the snapshot's
                // timestamp, or the current time when no snapshot exists. The tag's live quality
                // is not used.
                List<TagValueHistoryEntry> rows = new List<TagValueHistoryEntry>
                {
                    new TagValueHistoryEntry { Value = Convert.ToString(value, CultureInfo.InvariantCulture), RawValue = value, Quality = OpcDaConstants.OPC_QUALITY_GOOD, TimestampUtc = snapshot != null ? snapshot.TimestampUtc : DateTime.UtcNow }
                };
                items[index] = BuildHdaAttribute(entry.ClientHandle, attributeId, rows);
                ppErrors[index] = (int)OpcResultCode.S_OK;
            }

            ppAttributeValues = items;
            return (int)OpcResultCode.S_OK;
        }

        public int QueryCapabilities(out int pCapabilities)
        {
            const int capRaw = 0x01;
            const int capProcessed = 0x02;
            const int capAtTime = 0x04;
            const int capAttribute = 0x08;
            const int capTimestampFormatString = 0x10;
            // One bit for each read this class serves: raw, processed, at-time, attribute and
            // timestamp strings, giving the mask 0x1F.
            pCapabilities = capRaw | capProcessed | capAtTime | capAttribute | capTimestampFormatString;
            Log(CoreLogLevel.Info, "HDA QueryCapabilities: 0x" + pCapabilities.ToString("X2", CultureInfo.InvariantCulture));
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// Insert passes replace=false, and Replace and InsertReplace both pass true, so those two
        /// behave identically here and the store applies the flag to an existing timestamp.
        /// </summary>
        public int Insert(int dwNumItems, int[] phServer, OpcFileTime[] ftTimeStamps, object[] vDataValues, int[] pdwQualities, out int[] ppErrors)
        {
            return UpdateHdaValues(dwNumItems, phServer, ftTimeStamps, vDataValues, pdwQualities, false, out ppErrors);
        }

        public int Replace(int dwNumItems, int[] phServer, OpcFileTime[] ftTimeStamps, object[] vDataValues, int[] pdwQualities, out int[] ppErrors)
        {
            return UpdateHdaValues(dwNumItems, phServer, ftTimeStamps, vDataValues, pdwQualities, true, out ppErrors);
        }

        public int InsertReplace(int dwNumItems, int[] phServer, OpcFileTime[] ftTimeStamps, object[] vDataValues, int[] pdwQualities, out int[] ppErrors)
        {
            return UpdateHdaValues(dwNumItems, phServer, ftTimeStamps, vDataValues, pdwQualities, true, out ppErrors);
        }

        public int DeleteRaw(ref OpcHdaTimeNative htStartTime, ref OpcHdaTimeNative htEndTime, int dwNumItems, int[] phServer, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA DeleteRaw: items=" + dwNumItems + ", start=" + DescribeHdaTime(htStartTime) + ", end=" + DescribeHdaTime(htEndTime));
            ppErrors = new int[Math.Max(dwNumItems, 0)];
            DateTime now = DateTime.UtcNow;
            // Times are resolved exactly as in ReadRawCore, so an empty start deletes from the
            // server start time and an empty end up to now.
            if (!TryResolveHdaTimes(htStartTime, htEndTime, now, out DateTime startUtc, out DateTime endUtc))
            {
                for (int i = 0; i < ppErrors.Length; i++)
                {
                    ppErrors[i] = HResults.E_INVALIDARG; // 绝对时间非法
                }

                return HResults.E_INVALIDARG;
            }

            htStartTime.ftTime = DateTimeToFileTime(startUtc);
            htEndTime.ftTime = DateTimeToFileTime(endUtc);
            for (int index = 0; index < ppErrors.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // Every resolved handle reports S_OK, whether or not anything lay in the range.
                AddressSpace.DeleteHistoryRange(entry.ItemId, startUtc, endUtc);
                ppErrors[index] = (int)OpcResultCode.S_OK;
            }

            return (int)OpcResultCode.S_OK;
        }

        public int DeleteAtTime(int dwNumItems, int[] phServer, OpcFileTime[] ftTimeStamps, out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA DeleteAtTime: items=" + dwNumItems);
            ppErrors = new int[Math.Max(dwNumItems, 0)];
            for (int index = 0; index < ppErrors.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // Each item uses the timestamp at its own index. Unlike ReadAtTime, a zero or
                // negative time is rejected instead of being read as now.
                long fileTimeTicks = ftTimeStamps != null && index < ftTimeStamps.Length
                    ? ((long)ftTimeStamps[index].dwHighDateTime << 32) | (uint)ftTimeStamps[index].dwLowDateTime
                    : 0L;
                if (fileTimeTicks <= 0L)
                {
                    ppErrors[index] = HResults.E_INVALIDARG; // 精确时刻非法
                    continue;
                }

                // Only a sample at that exact instant is removed, and a removed count of 0 gives
                // OPC_S_NODATA.
                ppErrors[index] = AddressSpace.DeleteHistoryAtTime(entry.ItemId, DateTime.FromFileTimeUtc(fileTimeTicks)) > 0
                    ? (int)OpcResultCode.S_OK : HResults.OPC_S_NODATA; // 该精确时刻无样本
            }

            return (int)OpcResultCode.S_OK;
        }

        private int UpdateHdaValues(
            int dwNumItems,
            int[] phServer,
            OpcFileTime[] ftTimeStamps,
            object[] vDataValues,
            int[] pdwQualities,
            bool replace,
            out int[] ppErrors)
        {
            Log(CoreLogLevel.Info, "HDA " + (replace ? "InsertReplace/Replace" : "Insert") + ": items=" + dwNumItems);
            CaptureClientAddressFromCurrentCall();

            // Errors are reported per item, and the method returns S_OK even if every write
            // failed.
            ppErrors = new int[Math.Max(dwNumItems, 0)];
            for (int index = 0; index < ppErrors.Length; index++)
            {
                OpcHdaHandleEntry entry = ResolveHdaHandle(phServer != null && index < phServer.Length ? phServer[index] : 0);
                if (entry == null)
                {
                    ppErrors[index] = HResults.OPC_E_INVALIDHANDLE;
                    continue;
                }

                // A missing or non-positive timestamp rejects the item; there is no fallback to
                // now as in WriteVQT.
                long fileTimeTicks = ftTimeStamps != null && index < ftTimeStamps.Length
                    ? (((long)ftTimeStamps[index].dwHighDateTime) << 32) | (uint)ftTimeStamps[index].dwLowDateTime
                    : 0L;
                if (fileTimeTicks <= 0L)
                {
                    ppErrors[index] = HResults.E_INVALIDARG; // 绝对时间非法
                    continue;
                }

                object value = vDataValues != null && index < vDataValues.Length ? vDataValues[index] : null;
                // A missing quality defaults to 0xC0, and a supplied quality keeps only its low
                // byte; e.g. 0x000400C0 is stored as 0xC0. A missing value becomes null.
                short quality = (short)(pdwQualities != null && index < pdwQualities.Length ? pdwQualities[index] & 0xFF : OpcDaConstants.OPC_QUALITY_GOOD);
                DateTime timestampUtc = DateTime.FromFileTimeUtc(fileTimeTicks);
                // 未知条目返回 OPC_E_UNKNOWNITEMID；历史 series 也可寻址。
                if (!AddressSpace.Contains(entry.ItemId) && !OpcDaHdaBrowser.IsHistorySeriesId(entry.ItemId))
                {
                    ppErrors[index] = HResults.OPC_E_UNKNOWNITEMID;
                    continue;
                }

                try
                {
                    // A false return means the store could not use the value for this tag,
                    // reported as E_INVALIDARG; an exception from the back end is reported as
                    // E_FAIL for this item only.
                    bool stored = AddressSpace.InsertHistoryEntry(entry.ItemId, value, quality, timestampUtc, replace);
                    ppErrors[index] = stored ? (int)OpcResultCode.S_OK : HResults.E_INVALIDARG; // 值不可解析
                }
                catch (Exception rejected)
                {
                    // 历史后端拒写：按项返回 E_FAIL（0x80004005），不上浮为整批 RPC 异常。
                    Log(CoreLogLevel.Warning, "HDA 历史写入被拒（" + entry.ItemId + " @ " + timestampUtc.ToString("u", CultureInfo.InvariantCulture) + "），按项返回 E_FAIL。", rejected);
                    ppErrors[index] = HResults.E_FAIL;
                }
            }

            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// Used only for log text. String times are quoted as given, and a FILETIME that cannot
        /// convert yields a placeholder instead of throwing.
        /// </summary>
        private static string DescribeHdaTime(OpcHdaTimeNative time)
        {
            if (time.bString != 0)
            {
                return time.szTime != null ? "\"" + time.szTime + "\"" : "<字符串:null>";
            }

            try
            {
                DateTime dt = time.ftTime.ToDateTime();
                return dt.ToString("u", CultureInfo.InvariantCulture);
            }
            catch
            {
                return "<非法FILETIME>";
            }
        }

        /// <summary>
        /// Unlike AllocateInt32Array, an empty array still allocates a zero-length block instead of
        /// returning a null pointer.
        /// </summary>
        private static IntPtr AllocInt32Array(int[] values)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(values.Length * 4);
            Marshal.Copy(values, 0, ptr, values.Length);
            return ptr;
        }

        private static IntPtr AllocInt16Array(short[] values)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(values.Length * 2);
            Marshal.Copy(values, 0, ptr, values.Length);
            return ptr;
        }

        /// <summary>
        /// Builds a CoTaskMem array of CoTaskMem string pointers. Null entries become empty
        /// strings, so no slot is a null pointer; the caller frees each string and then the array.
        /// </summary>
        private static IntPtr AllocCoTaskMemStringArray(string[] values)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(values.Length * IntPtr.Size);
            for (int i = 0; i < values.Length; i++)
            {
                Marshal.WriteIntPtr(ptr, i * IntPtr.Size, Marshal.StringToCoTaskMemUni(values[i] ?? string.Empty));
            }

            return ptr;
        }

        /// <summary>
        /// Handle 0 is answered without taking the lock, because GetItemHandles never issues it.
        /// The entry is returned by reference, carrying the normalized ItemId and client handle.
        /// </summary>
        private static OpcHdaHandleEntry ResolveHdaHandle(int handle)
        {
            if (handle == 0)
            {
                return null;
            }

            lock (HdaHandleSyncRoot)
            {
                return HdaHandles.TryGetValue(handle, out OpcHdaHandleEntry entry) ? entry : null;
            }
        }

        /// <summary>
        /// Start defaults to the server start time and end to the current time. If either fails,
        /// both outputs are set to default and the method returns false. A start later than the end
        /// is not rejected here; ProcessHdaAggregate returns no buckets for it.
        /// </summary>
        private bool TryResolveHdaTimes(OpcHdaTimeNative htStartTime, OpcHdaTimeNative htEndTime, DateTime nowUtc, out DateTime startUtc, out DateTime endUtc)
        {
            if (!TryResolveHdaTime(htStartTime, nowUtc, StartTime, out startUtc) || !TryResolveHdaTime(htEndTime, nowUtc, nowUtc, out endUtc))
            {
                startUtc = default;
                endUtc = default;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A binary time of 0 or less selects the fallback, so binary times never fail; only string
        /// times can.
        /// </summary>
        private bool TryResolveHdaTime(OpcHdaTimeNative time, DateTime nowUtc, DateTime fallbackUtc, out DateTime resolvedUtc)
        {
            resolvedUtc = fallbackUtc;
            if (time.bString == 0)
            {
                // The low word is cast to uint so it does not sign-extend into the high word.
                long ticks = (((long)time.ftTime.dwHighDateTime) << 32) | (uint)time.ftTime.dwLowDateTime;
                if (ticks > 0L)
                {
                    resolvedUtc = DateTime.FromFileTimeUtc(ticks);
                }

                return true;
            }

            return TryParseHdaTimeString(time.szTime, nowUtc, fallbackUtc, out resolvedUtc);
        }

        /// <summary>
        /// Parses an HDA time string against the single now shared by start and end. Keywords other
        /// than "S" and relative offsets are not recognised; anything else must parse as an
        /// absolute date.
        /// </summary>
        private static bool TryParseHdaTimeString(string text, DateTime nowUtc, DateTime fallbackUtc, out DateTime resolvedUtc)
        {
            resolvedUtc = fallbackUtc;
            // A blank string selects the fallback and succeeds.
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            string value = text.Trim();
            // "S" resolves to the fallback, which is the server start time for a start value and
            // now for an end value.
            if (value.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                resolvedUtc = fallbackUtc;
                return true;
            }

            // Relative times count back from now. Clock forms are tried first with
            // TimeSpan.TryParse; e.g. "-01:30:00" is 90 minutes before now.
            if (value.StartsWith("-", StringComparison.Ordinal))
            {
                string offset = value.Substring(1);
                if (TimeSpan.TryParse(offset, CultureInfo.InvariantCulture, out TimeSpan span))
                {
                    resolvedUtc = nowUtc - span;
                    return true;
                }

                // Otherwise one number, with an optional decimal comma or point, followed by one
                // unit letter w, d, h, m or s, case-insensitive. E.g. "-1,5h" is 1.5 hours ago and
                // "-2w" is 14 days ago; "m" means minutes. Combined forms such as "-1h30m" fall
                // through to absolute parsing.
                Match match = Regex.Match(offset, @"^(\d+(?:[.,]\d+)?)\s*([wdhms])$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    double amount = Convert.ToDouble(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                    switch (char.ToLowerInvariant(match.Groups[2].Value[0]))
                    {
                        case 'w':
                            resolvedUtc = nowUtc - TimeSpan.FromDays(amount * 7.0); return true;
                        case 'd':
                            resolvedUtc = nowUtc - TimeSpan.FromDays(amount); return true;
                        case 'h':
                            resolvedUtc = nowUtc - TimeSpan.FromHours(amount); return true;
                        case 'm':
                            resolvedUtc = nowUtc - TimeSpan.FromMinutes(amount); return true;
                        case 's':
                            resolvedUtc = nowUtc - TimeSpan.FromSeconds(amount); return true;
                    }
                }
            }

            // Absolute times are parsed with the invariant culture. A time without a zone is taken
            // as UTC, and local or offset times are converted to UTC.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            {
                resolvedUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
                return true;
            }

            // Only this path fails, and it makes the whole read or delete return E_INVALIDARG.
            return false;
        }

        private static List<TagValueHistoryEntry> ProcessHdaAggregate(
            IList<TagValueHistoryEntry> raw, DateTime startUtc, DateTime endUtc, TimeSpan interval, int aggregate)
        {
            List<TagValueHistoryEntry> rows = new List<TagValueHistoryEntry>();
            // An empty raw list, or a range with end not after start, gives no buckets at all.
            if (raw == null || raw.Count == 0 || endUtc <= startUtc)
            {
                return rows;
            }

            // Callers pass a positive interval. The bucket count is the whole number of intervals
            // in the range, so a trailing partial interval is dropped; e.g. 0 to 10 s at 3 s gives
            // buckets starting at 0, 3 and 6, and 9..10 s is not covered.
            long intervalTicks = interval.Ticks;
            int bucketCount = (int)Math.Min((endUtc - startUtc).Ticks / intervalTicks, HdaMaxProcessedPoints);
            for (int bucket = 0; bucket < bucketCount && rows.Count < HdaMaxProcessedPoints; bucket++)
            {
                DateTime bucketStart = startUtc + TimeSpan.FromTicks(intervalTicks * bucket);
                DateTime bucketEnd = bucketStart + interval;
                // Each bucket scans the whole raw list, so cost grows with buckets times rows. A
                // sample stamped exactly at bucketEnd belongs to the next bucket.
                List<TagValueHistoryEntry> entries = raw.Where(entry => entry.TimestampUtc >= bucketStart && entry.TimestampUtc < bucketEnd).ToList();
                // The last sample before the bucket start stands in for an empty bucket for
                // Interpolative and Start, and it supplies the quality when the bucket is empty.
                TagValueHistoryEntry previous = raw.LastOrDefault(entry => entry.TimestampUtc < bucketStart);
                List<TagValueHistoryEntry> numericEntries = new List<TagValueHistoryEntry>();
                // The scan stops at the first non-numeric sample, so when allNumeric is false
                // numericEntries holds only the numeric samples that came before it.
                bool allNumeric = true;
                foreach (TagValueHistoryEntry entry in entries)
                {
                    if (entry.RawValue == null || !TryConvertToDouble(entry.RawValue, out _))
                    {
                        allNumeric = false;
                        break;
                    }

                    numericEntries.Add(entry);
                }

                // 数值聚合（非 Interpolative/Start/End）遇到非数值原始样本时返回空结果。
                if (aggregate != HdaAggrInterpolative && aggregate != HdaAggrStart && aggregate != HdaAggrEnd &&
                    entries.Count > 0 && !allNumeric)
                {
                    // One non-numeric sample in any bucket discards every bucket built so far, not
                    // just this one, and the caller receives an empty list.
                    return MakeHdaErrorSentinel();
                }

                double? numericResult = null;
                object rawResult = null;
                // Quality comes from the first sample in the bucket, else from the previous
                // sample, else 0; only the low byte is kept.
                short quality = (short)(entries.Count > 0 ? entries[0].Quality & 0xFF : (previous != null ? previous.Quality & 0xFF : 0));

                switch (aggregate)
                {
                    // Interpolative returns the first value inside the bucket, or the value
                    // carried forward from before the bucket when it is empty. No blending between
                    // samples is done.
                    case HdaAggrInterpolative:
                        if (entries.Count == 0 && previous == null) { continue; }

                        rawResult = entries.Count > 0 ? entries[0].RawValue : previous.RawValue;
                        break;
                    // Average and TimeAverage both give the plain mean of the bucket's samples,
                    // without time weighting; e.g. 1 and 5 give 3.
                    case HdaAggrAverage:
                    case HdaAggrTimeAverage:
                        if (entries.Count == 0) { continue; }

                        numericResult = numericEntries.Average(entry => ToDouble(entry.RawValue));
                        break;
                    // Count is emitted even for an empty bucket, as 0, so Count always yields one
                    // row per bucket.
                    case HdaAggrCount:
                        numericResult = entries.Count;
                        break;
                    case HdaAggrMinimum:
                        if (entries.Count == 0) { continue; }

                        numericResult = numericEntries.Min(entry => ToDouble(entry.RawValue));
                        break;
                    case HdaAggrMaximum:
                        if (entries.Count == 0) { continue; }

                        numericResult = numericEntries.Max(entry => ToDouble(entry.RawValue));
                        break;
                    // Start is computed exactly like Interpolative.
                    case HdaAggrStart:
                        if (entries.Count == 0 && previous == null) { continue; }

                        rawResult = entries.Count > 0 ? entries[0].RawValue : previous.RawValue;
                        break;
                    // End is the last sample in the bucket and is skipped when the bucket is
                    // empty.
                    case HdaAggrEnd:
                        if (entries.Count == 0) { continue; }

                        rawResult = entries[entries.Count - 1].RawValue;
                        break;
                    // Delta is the last value minus the first in the bucket; e.g. samples 5, 2
                    // and 4 give -1.
                    case HdaAggrDelta:
                        if (entries.Count == 0) { continue; }

                        numericResult = ToDouble(numericEntries[numericEntries.Count - 1].RawValue) - ToDouble(numericEntries[0].RawValue);
                        break;
                    // IDs without a case produce no row for any bucket.
                    default:
                        continue;
                }

                // Numeric results are formatted with up to six decimals for the text value and
                // kept as double in RawValue. Every row is stamped at the bucket's end time.
                rows.Add(new TagValueHistoryEntry
                {
                    Value = numericResult.HasValue ? numericResult.Value.ToString("0.######", CultureInfo.InvariantCulture) : (Convert.ToString(rawResult, CultureInfo.InvariantCulture) ?? "(null)"),
                    RawValue = numericResult.HasValue ? (object)numericResult.Value : rawResult,
                    Quality = quality,
                    TimestampUtc = bucketEnd
                });
            }

            return rows;
        }

        /// <summary>
        /// Returns a fresh empty list, which callers cannot tell apart from a range with no data;
        /// both surface as item code OPC_S_NODATA.
        /// </summary>
        private static List<TagValueHistoryEntry> MakeHdaErrorSentinel()
        {
            return new List<TagValueHistoryEntry>();
        }

        /// <summary>
        /// Strings, dates and booleans are refused even though Convert could handle some of them,
        /// so "3.5" stays text and true is never read as 1.
        /// </summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0.0;
            if (value == null || value is string || value is DateTime || value is bool)
            {
                return false;
            }

            try
            {
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts names with or without the VT_ prefix, case-insensitively; e.g. "r8" and "VT_R8"
        /// both give VT_R8, while a name like "Double" fails.
        /// </summary>
        private static bool TryParseCanonicalVarEnum(string canonicalDataType, out VarEnum varEnum)
        {
            varEnum = VarEnum.VT_EMPTY;
            if (string.IsNullOrWhiteSpace(canonicalDataType))
            {
                return false;
            }

            string baseType = canonicalDataType.StartsWith("VT_", StringComparison.OrdinalIgnoreCase)
                ? canonicalDataType.Substring(3)
                : canonicalDataType;
            return Enum.TryParse("VT_" + baseType, true, out varEnum);
        }

        /// <summary>
        /// Allocates three parallel CoTaskMem arrays: 8-byte FILETIMEs, 4-byte qualities, and
        /// VARIANTs whose size depends on process bitness. Each quality is the sample's low byte
        /// OR-ed with the HDA flag; e.g. 0xC0 with the raw flag gives 0x000400C0. With no rows all
        /// three pointers stay null and the count is 0.
        /// </summary>
        private static OpcHdaItemNative BuildHdaItem(int clientHandle, int aggregate, IList<TagValueHistoryEntry> entries, int hdaQualityFlags)
        {
            OpcHdaItemNative item = new OpcHdaItemNative
            {
                hClient = clientHandle,
                haAggregate = aggregate,
                dwCount = entries != null ? entries.Count : 0
            };

            if (item.dwCount > 0)
            {
                int variantSize = IntPtr.Size == 8 ? 24 : 16;
                item.pftTimeStamps = Marshal.AllocCoTaskMem(8 * item.dwCount);
                item.pdwQualities = Marshal.AllocCoTaskMem(4 * item.dwCount);
                item.pvDataValues = Marshal.AllocCoTaskMem(variantSize * item.dwCount);
                for (int index = 0; index < item.dwCount; index++)
                {
                    TagValueHistoryEntry entry = entries[index];
                    Marshal.StructureToPtr(
                        DateTimeToFileTime(entry.TimestampUtc),
                        IntPtr.Add(item.pftTimeStamps, index * 8),
                        false);
                    Marshal.WriteInt32(item.pdwQualities, index * 4, (entry.Quality & 0xFF) | hdaQualityFlags);
                    // The typed raw value is preferred, and the text form is used only when no raw
                    // value was stored.
                    WriteVariantAt(item.pvDataValues, index * variantSize, NormalizeHdaVariantValue(entry.RawValue ?? entry.Value));
                }
            }

            return item;
        }

        /// <summary>
        /// Same layout as BuildHdaItem, without a quality array.
        /// </summary>
        private static OpcHdaAttributeNative BuildHdaAttribute(int clientHandle, int attributeId, IList<TagValueHistoryEntry> entries)
        {
            OpcHdaAttributeNative item = new OpcHdaAttributeNative
            {
                hClient = clientHandle,
                dwAttributeID = attributeId,
                dwNumValues = entries != null ? entries.Count : 0
            };

            if (item.dwNumValues > 0)
            {
                int variantSize = IntPtr.Size == 8 ? 24 : 16;
                item.ftTimeStamps = Marshal.AllocCoTaskMem(8 * item.dwNumValues);
                item.vAttributeValues = Marshal.AllocCoTaskMem(variantSize * item.dwNumValues);
                for (int index = 0; index < item.dwNumValues; index++)
                {
                    TagValueHistoryEntry entry = entries[index];
                    Marshal.StructureToPtr(
                        DateTimeToFileTime(entry.TimestampUtc),
                        IntPtr.Add(item.ftTimeStamps, index * 8),
                        false);
                    WriteVariantAt(item.vAttributeValues, index * variantSize, NormalizeHdaVariantValue(entry.RawValue ?? entry.Value));
                }
            }

            return item;
        }

        /// <summary>
        /// Writes one VARIANT in place. The type word is set to VT_EMPTY and the data words from
        /// offset 8 are cleared first, then the value picks VT_BOOL (-1 for true), VT_DATE as an
        /// OLE date, VT_R8 for anything convertible, and otherwise VT_BSTR. A BSTR written here is
        /// owned by the VARIANT.
        /// </summary>
        private static void WriteVariantAt(IntPtr arrayPointer, int offset, object value)
        {
            int variantSize = IntPtr.Size == 8 ? 24 : 16;
            Marshal.WriteInt16(arrayPointer, offset, (short)VarEnum.VT_EMPTY);
            for (int index = 8; index < variantSize; index += 8)
            {
                Marshal.WriteInt64(arrayPointer, offset + index, 0L);
            }

            if (value == null)
            {
                return;
            }

            if (value is bool)
            {
                Marshal.WriteInt16(arrayPointer, offset, (short)VarEnum.VT_BOOL);
                Marshal.WriteInt16(arrayPointer, offset + 8, ((bool)value) ? (short)-1 : (short)0);
            }
            else if (value is DateTime)
            {
                Marshal.WriteInt16(arrayPointer, offset, (short)VarEnum.VT_DATE);
                Marshal.WriteInt64(arrayPointer, offset + 8, BitConverter.DoubleToInt64Bits(((DateTime)value).ToOADate()));
            }
            else if (!(value is string) && TryConvertToDouble(value, out double numeric))
            {
                Marshal.WriteInt16(arrayPointer, offset, (short)VarEnum.VT_R8);
                Marshal.WriteInt64(arrayPointer, offset + 8, BitConverter.DoubleToInt64Bits(numeric));
            }
            else
            {
                Marshal.WriteInt16(arrayPointer, offset, (short)VarEnum.VT_BSTR);
                Marshal.WriteIntPtr(arrayPointer, offset + 8, NativeMethods.SysAllocString(Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Turns every numeric type into double so WriteVariantAt emits VT_R8; e.g. an int 7
        /// becomes 7.0. Other non-string objects become their invariant string.
        /// </summary>
        private static object NormalizeHdaVariantValue(object value)
        {
            if (value == null || value is string || value is bool || value is DateTime)
            {
                return value;
            }

            if (TryConvertToDouble(value, out double numeric))
            {
                return numeric;
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each COM activation takes the next handle, raises the live count and adds an entry to
        /// the live registry; nothing else runs until the client calls in.
        /// </summary>
        public OpcDaServerCom()
        {
            _clientInstanceHandle = Interlocked.Increment(ref _nextClientInstanceHandle);
            Interlocked.Increment(ref _liveClientInstances);
            RegisterClientInstance(_clientInstanceHandle);
        }

        /// <summary>
        /// Runs on the finalizer thread whenever the GC collects the released object, so the live
        /// count and registry trail client disconnects. The extra try keeps anything in the log
        /// path from escaping a finalizer.
        /// </summary>
        ~OpcDaServerCom()
        {
            int remaining = Interlocked.Decrement(ref _liveClientInstances);
            UnregisterClientInstance(_clientInstanceHandle);
            try
            {
                Log(CoreLogLevel.Info, string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端实例 {0} 已释放（剩余 {1} 个；COM 引用回收依赖 GC，clients/exit 前会主动收割）。",
                    _clientInstanceHandle,
                    remaining));
            }
            catch
            {
            }
        }

        internal static OpcAddressSpace SharedAddressSpace
        {
            get { return AddressSpace; }
        }

        /// <summary>
        /// Returns a fresh copy in which each blank field is replaced by its built-in default, so
        /// callers never see an empty ClassId or ProgId even after partial settings.
        /// </summary>
        public static ServerIdentitySettings CurrentIdentitySettings
        {
            get
            {
                return new ServerIdentitySettings
                {
                    ClassId = IdentitySettings != null && !string.IsNullOrWhiteSpace(IdentitySettings.ClassId)
                        ? IdentitySettings.ClassId
                        : DefaultClassId,
                    ProgId = IdentitySettings != null && !string.IsNullOrWhiteSpace(IdentitySettings.ProgId)
                        ? IdentitySettings.ProgId
                        : DefaultProgId,
                    VersionIndependentProgId = IdentitySettings != null && !string.IsNullOrWhiteSpace(IdentitySettings.VersionIndependentProgId)
                        ? IdentitySettings.VersionIndependentProgId
                        : DefaultVersionIndependentProgId
                };
            }
        }

        /// <summary>
        /// Replaces the static configuration as a whole. Groups, client registries and HDA handles
        /// are not cleared, so their ItemIds are looked up in the new address space afterwards.
        /// </summary>
        public static void Configure(ServerRuntimeSettings settings, IEnumerable<OpcTagDefinition> tagDefinitions, CoreRuntimeHooks runtimeHooks = null, ServerIdentitySettings identitySettings = null)
        {
            RuntimeSettings = settings ?? new ServerRuntimeSettings();
            // The history store comes from the factory, using the configured kind, endpoint and
            // API key. A non-positive timeout is replaced by the value of HdaMaxProcessedPoints,
            // 5000.
            AddressSpace = new OpcAddressSpace(
                tagDefinitions ?? Enumerable.Empty<OpcTagDefinition>(),
                HistoryStoreFactory.Create(
                    RuntimeSettings.HistoryStore,
                    RuntimeSettings.HistoryStoreEndpoint,
                    RuntimeSettings.HistoryStoreTimeoutMs > 0 ? RuntimeSettings.HistoryStoreTimeoutMs : HdaMaxProcessedPoints,
                    RuntimeSettings.HistoryStoreApiKey));
            AddressSpace.ValueHistoryPersistedByWriter = RuntimeSettings.ValueHistoryPersistedByWriter;
            // The event manager is attached to the new address space, so A&E conditions follow the
            // current tags.
            OpcDaEventManager.Attach(AddressSpace);
            // Hooks are swapped after the address space is built, so the log line below already
            // goes through the new hook.
            RuntimeHooks = runtimeHooks ?? new CoreRuntimeHooks();
            Log(CoreLogLevel.Info, "历史存储生效: kind=" + AddressSpace.HistoryStore.Kind
                + (string.IsNullOrWhiteSpace(RuntimeSettings.HistoryStoreEndpoint) ? "（未配置端点）" : " → " + RuntimeSettings.HistoryStoreEndpoint)
                + (RuntimeSettings.HistoryStoreTimeoutMs > 0 ? ", timeout=" + RuntimeSettings.HistoryStoreTimeoutMs.ToString(CultureInfo.InvariantCulture) + "ms" : string.Empty)
                + ", 配置=" + (RuntimeSettings.HistoryStore ?? "<null>")
                + ", 写回已入库=" + (RuntimeSettings.ValueHistoryPersistedByWriter ? "是（写回不再记账）" : "否（写回同时记账）"));
            IdentitySettings = identitySettings ?? new ServerIdentitySettings();

            // The factory may return a different kind than requested. A mismatch is only logged as
            // a fallback warning; Configure does not fail.
            if (!string.IsNullOrWhiteSpace(RuntimeSettings.HistoryStore) &&
                !string.Equals(RuntimeSettings.HistoryStore, AddressSpace.HistoryStore.Kind, StringComparison.OrdinalIgnoreCase))
            {
                Log(CoreLogLevel.Warning, "历史存储配置“" + RuntimeSettings.HistoryStore + "”当前不可用（engine 需配置端点），已回退 memory。");
            }
        }

        /// <summary>
        /// Thin static entry points for the host and web console. Each reads AddressSpace at call
        /// time, so they always follow the latest Configure.
        /// </summary>
        public static TagSnapshot[] GetTagSnapshots()
        {
            return AddressSpace.GetTagSnapshots();
        }

        /// <summary>
        /// 诊断页数据入口：以设备源读取一次 ItemId，供历史采样使用。
        /// 读取失败静默（诊断页轮询，不得抛）。
        /// </summary>
        public static void SampleTagForHistory(string itemId)
        {
            try
            {
                AddressSpace.Read(itemId, OpcDataSource.Device);
            }
            catch
            {
                // 诊断采样失败静默。
            }
        }

        /// <summary>
        /// 诊断页数据入口：列出历史存储中的 series 清单。读取失败返回空、静默。
        /// </summary>
        public static IList<string> GetHistorySeriesIds()
        {
            try
            {
                return AddressSpace.HistoryStore.QuerySeriesIds();
            }
            catch
            {
                return new string[0];
            }
        }

        public static bool TryGetTagSnapshot(string itemId, out TagSnapshot snapshot)
        {
            return AddressSpace.TryGetTagSnapshot(itemId, out snapshot);
        }

        public static int WriteTag(string itemId, object value)
        {
            return AddressSpace.Write(itemId, value);
        }

        public static IList<TagValueHistoryEntry> GetTagValueHistory(string itemId, int count)
        {
            return AddressSpace.GetValueHistory(itemId, count);
        }

        public static int GetTagHistoryCount(string itemId)
        {
            return AddressSpace.GetHistoryCount(itemId);
        }

        /// <summary>当前生效的 HDA 历史单 tag 容量。</summary>
        public static int HdaHistoryCapacity
        {
            get { return AddressSpace.HistoryCapacity; }
        }

        /// <summary>当前生效的历史存储种类。</summary>
        public static string HdaHistoryStoreKind
        {
            get { return AddressSpace.HistoryStore.Kind; }
        }

        /// <summary>诊断用：将操作员事件投递到当前已订阅 AE 事件订阅。</summary>
        public static void RaiseOperatorEvent(string source, string message)
        {
            OpcDaEventManager.PublishOperator(source, message);
        }

        /// <summary>当前已订阅的 AE 事件订阅个数（诊断用）。</summary>
        public static int AeSubscriptionCount
        {
            get { return OpcDaEventManager.SubscriptionCount; }
        }

        public static bool ContainsTag(string itemId)
        {
            return AddressSpace.Contains(itemId);
        }

        public static bool TryAddTag(OpcTagDefinition tagDefinition)
        {
            return AddressSpace.TryAddTag(tagDefinition);
        }

        public static bool TryUpdateTag(OpcTagDefinition tagDefinition)
        {
            return AddressSpace.TryUpdateTag(tagDefinition);
        }

        public static bool TryAddOrUpdateTag(OpcTagDefinition tagDefinition)
        {
            return AddressSpace.TryAddOrUpdateTag(tagDefinition);
        }

        public static bool TryRemoveTag(string itemId)
        {
            return AddressSpace.TryRemoveTag(itemId);
        }

        public static string GetErrorMessage(int code)
        {
            return ErrorStringLookup.Get(code);
        }

        /// <summary>
        /// Group references are copied under SyncRoot, and the per-group snapshots are taken after
        /// the lock is released, so a group removed meanwhile can still appear in the result.
        /// </summary>
        public static IList<OpcAdminGroupInfo> GetAdminGroupsSnapshot()
        {
            OpcDaGroup[] groups;
            lock (SyncRoot)
            {
                groups = Groups.Values.OrderBy(item => item.ServerHandle).ToArray();
            }

            List<OpcAdminGroupInfo> result = new List<OpcAdminGroupInfo>();
            foreach (OpcDaGroup group in groups)
            {
                OpcGroupSnapshot snapshot = group.CreateSnapshot();
                OpcAdminGroupInfo info = new OpcAdminGroupInfo
                {
                    ServerHandle = group.ServerHandle,
                    Name = snapshot.Name,
                    IsPublic = snapshot.IsPublic,
                    Active = snapshot.Active,
                    UpdateRate = snapshot.UpdateRate,
                    ClientHandle = snapshot.ClientHandle,
                    OwnerClientInstanceHandle = group.OwnerClientInstanceHandle,
                    Subscribers = group.GetSubscriberCount(),
                    Items = new List<OpcAdminItemInfo>()
                };

                foreach (OpcGroupItemSnapshot item in snapshot.Items)
                {
                    OpcAdminItemInfo itemInfo = new OpcAdminItemInfo
                    {
                        ServerHandle = item.ServerHandle,
                        ClientHandle = item.ClientHandle,
                        ItemId = item.ItemId,
                        Active = item.Active
                    };

                    // Tag details come from the live address space. An item whose tag was removed
                    // shows a placeholder value instead of failing the snapshot.
                    if (TryGetTagSnapshot(item.ItemId, out TagSnapshot tagSnapshot))
                    {
                        itemInfo.Value = tagSnapshot.Value;
                        itemInfo.DataType = tagSnapshot.CanonicalDataType;
                        itemInfo.Quality = tagSnapshot.Quality;
                        itemInfo.TimestampUtc = tagSnapshot.TimestampUtc;
                        itemInfo.AccessRights = tagSnapshot.AccessRights;
                    }
                    else
                    {
                        itemInfo.Value = "(位号不存在)";
                    }

                    info.Items.Add(itemInfo);
                }

                result.Add(info);
            }

            return result;
        }

        public static int CreateAdminGroup(
            string name,
            int updateRateMs,
            bool active,
            int ownerClientInstanceHandle,
            out int serverHandle)
        {
            serverHandle = 0;
            if (string.IsNullOrWhiteSpace(name))
            {
                return HResults.E_INVALIDARG;
            }

            string trimmedName = name.Trim();
            // Non-positive rates become 1000 ms, and other rates are raised to at least 100 ms;
            // e.g. 50 becomes 100 and 250 stays 250.
            int revisedUpdateRate = updateRateMs <= 0 ? 1000 : Math.Max(100, updateRateMs);
            // An owner of 0 or less makes the group public. A positive owner must be an instance
            // that already has an identifier registered.
            bool isPublic = ownerClientInstanceHandle <= 0;

            lock (SyncRoot)
            {
                if (!isPublic && !ClientInstanceIdentifiers.ContainsKey(ownerClientInstanceHandle))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                // A public name must be unique among all groups, private ones included. A private
                // name only has to be unique among that owner's private groups.
                bool exists = isPublic
                    ? Groups.Values.Any(item => string.Equals(item.Name, trimmedName, StringComparison.OrdinalIgnoreCase))
                    : Groups.Values.Any(item => !item.IsPublic &&
                        item.OwnerClientInstanceHandle == ownerClientInstanceHandle &&
                        string.Equals(item.Name, trimmedName, StringComparison.OrdinalIgnoreCase));

                if (exists)
                {
                    return HResults.OPC_E_DUPLICATENAME;
                }

                // Handle numbering and table insertion happen under the same lock, so the handle
                // and the registered group appear together.
                int handle = Interlocked.Increment(ref _nextServerGroupHandle);
                OpcDaGroup group = new OpcDaGroup(
                    handle,
                    trimmedName,
                    active,
                    revisedUpdateRate,
                    0,
                    CultureInfo.InvariantCulture.LCID,
                    0,
                    0f);
                group.OwnerClientInstanceHandle = isPublic ? 0 : ownerClientInstanceHandle;
                group.IsPublic = isPublic;
                Groups[handle] = group;
                serverHandle = handle;
            }

            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "WEB 管理创建组: Name={0}, ServerHandle={1}, Owner={2}, Public={3}, Active={4}, UpdateRate={5}",
                trimmedName,
                serverHandle,
                ownerClientInstanceHandle,
                isPublic,
                active,
                revisedUpdateRate));
            return 0;
        }

        /// <summary>
        /// Unlike the COM RemoveGroup, this removes public and private groups alike. MarkRemoved
        /// runs outside the lock, after the group has left the table.
        /// </summary>
        public static int RemoveAdminGroup(int serverHandle, bool force)
        {
            OpcDaGroup group;
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(serverHandle, out group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                if (!group.CanRemove(force))
                {
                    return HResults.E_FAIL; // 有订阅者
                }

                Groups.Remove(serverHandle);
            }

            group.MarkRemoved();
            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "WEB 管理移除组: ServerHandle={0}, Force={1}",
                serverHandle,
                force));
            return 0;
        }

        public static int AddAdminGroupItems(
            int serverHandle,
            string[] itemIds,
            out int[] itemServerHandles,
            out int[] itemErrors)
        {
            itemServerHandles = Array.Empty<int>();
            itemErrors = Array.Empty<int>();

            OpcDaGroup group;
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(serverHandle, out group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }
            }

            // Group existence is checked before the item list, so an unknown handle with no items
            // still reports OPC_E_INVALIDHANDLE.
            if (itemIds == null || itemIds.Length == 0)
            {
                return HResults.E_INVALIDARG;
            }

            // Each ID is added as an active item, with all other item definition fields left at
            // their defaults.
            OpcItemDef[] defs = itemIds.Select(itemId => new OpcItemDef
            {
                szItemID = itemId,
                bActive = 1
            }).ToArray();

            // AddItems runs outside SyncRoot. If the group was removed meanwhile, the returned
            // handles are discarded and OPC_E_INVALIDHANDLE is returned.
            int hr = group.AddItems(defs.Length, defs, out OpcItemResult[] results, out int[] errors);

            // AddItems 返回时该组可能已被并发移除；返回前按句柄注册表复核。
            lock (SyncRoot)
            {
                if (!Groups.ContainsKey(serverHandle))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }
            }

            itemServerHandles = results?.Select(item => item.hServer).ToArray() ?? Array.Empty<int>();
            itemErrors = errors ?? Array.Empty<int>();
            return hr;
        }

        /// <summary>
        /// The result code of RemoveItems itself is dropped; the per-item error is returned
        /// instead, with 0 meaning the item was removed.
        /// </summary>
        public static int RemoveAdminGroupItem(int serverHandle, int itemServerHandle)
        {
            OpcDaGroup group;
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(serverHandle, out group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }
            }

            group.RemoveItems(1, new[] { itemServerHandle }, out int[] errors);
            return errors == null || errors.Length == 0 ? 0 : errors[0];
        }

        /// <summary>
        /// Any LCID is stored without being checked against QueryAvailableLocaleIDs.
        /// </summary>
        public int SetLocaleID(int dwLcid)
        {
            CaptureClientAddressFromCurrentCall();
            _localeId = dwLcid;
            return (int)OpcResultCode.S_OK;
        }

        public int GetLocaleID(out int pdwLcid)
        {
            CaptureClientAddressFromCurrentCall();
            pdwLcid = _localeId;
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// Advertises the invariant locale plus two fixed LCIDs.
        /// </summary>
        public int QueryAvailableLocaleIDs(out int pdwCount, out int[] pdwLcid)
        {
            CaptureClientAddressFromCurrentCall();
            pdwLcid = new[] {
                CultureInfo.InvariantCulture.LCID,
                1033, 2052
            };
            pdwCount = pdwLcid.Length;
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// dwLocale is ignored. Messages come from the same lookup whatever the locale, and a null
        /// lookup result becomes an empty string.
        /// </summary>
        public int GetErrorString(int dwError, int dwLocale, out IntPtr ppString)
        {
            CaptureClientAddressFromCurrentCall();
            string message = ErrorStringLookup.Get(dwError);
            ppString = Marshal.StringToCoTaskMemUni(message ?? string.Empty);
            return (int)OpcResultCode.S_OK;
        }

        int IOPCCommon.GetErrorString(int dwError, out IntPtr ppString)
        {
            CaptureClientAddressFromCurrentCall();
            string message = ErrorStringLookup.Get(dwError);
            ppString = Marshal.StringToCoTaskMemUni(message ?? string.Empty);
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// EnsureClientIdentity runs first, so the identifier is registered. The client-supplied
        /// name is stored only in the registry record shown to the console, not in _clientName, so
        /// log lines keep using the resolved identity.
        /// </summary>
        public int SetClientName(string szName)
        {
            EnsureClientIdentity(szName);
            lock (SyncRoot)
            {
                if (LiveClientRegistry.TryGetValue(_clientInstanceHandle, out ClientInstanceInfo info))
                {
                    info.ClientName = (szName ?? string.Empty).Trim();
                    info.LastActivityUtc = DateTime.UtcNow;
                }
            }

            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "客户端实例 {0} 标识: {1}",
                _clientInstanceHandle,
                GetClientAddress(_clientInstanceHandle)));
            return (int)OpcResultCode.S_OK;
        }

        public int AddGroup(
            string szName,
            int bActive,
            int dwRequestedUpdateRate,
            int hClientGroup,
            IntPtr pTimeBias,
            IntPtr pPercentDeadband,
            int dwLCID,
            out int phServerGroup,
            out int pRevisedUpdateRate,
            ref Guid riid,
            out object ppUnk)
        {
            EnsureClientIdentity();
            ppUnk = null;
            phServerGroup = 0;
            // The revised rate is computed before validation: non-positive requests become 1000 ms
            // and anything under 100 ms is raised to 100.
            pRevisedUpdateRate = Math.Max(100, dwRequestedUpdateRate <= 0 ? 1000 : dwRequestedUpdateRate);

            if (string.IsNullOrWhiteSpace(szName))
            {
                // 组名未指定时生成默认名。
                szName = "Group" + Interlocked.Increment(ref _nextServerGroupHandle).ToString(CultureInfo.InvariantCulture);
            }

            lock (SyncRoot)
            {
                // Name uniqueness is checked only among this instance's private groups, so a
                // public group may share the name.
                if (Groups.Values.Any(existingGroup =>
                    !existingGroup.IsPublic &&
                    existingGroup.OwnerClientInstanceHandle == _clientInstanceHandle &&
                    string.Equals(existingGroup.Name, szName, StringComparison.OrdinalIgnoreCase)))
                {
                    return HResults.OPC_E_DUPLICATENAME;
                }

                // The handle is taken before the deadband check, so a rejected call still consumes
                // a handle number.
                phServerGroup = Interlocked.Increment(ref _nextServerGroupHandle);
                // Time bias and deadband arrive as optional pointers, and a null pointer means 0.
                int timeBias = pTimeBias == IntPtr.Zero ? 0 : Marshal.ReadInt32(pTimeBias);
                float percentDeadband = pPercentDeadband == IntPtr.Zero ? 0f : Marshal.PtrToStructure<float>(pPercentDeadband);
                if (!OpcDaGroup.IsValidPercentDeadband(percentDeadband))
                {
                    Log(CoreLogLevel.Warning, string.Format(CultureInfo.InvariantCulture, "AddGroup 参数无效：PercentDeadband={0}（允许 0..100）", percentDeadband));
                    phServerGroup = 0;
                    return HResults.E_INVALIDARG;
                }

                var group = new OpcDaGroup(
                    phServerGroup,
                    szName,
                    bActive != 0,
                    pRevisedUpdateRate,
                    hClientGroup,
                    dwLCID == 0 ? _localeId : dwLCID,
                    timeBias,
                    percentDeadband);
                // The group is registered before the interface check so the check can roll it
                // back. The removal happens inside the same lock, so no other call sees the
                // half-made group.
                group.OwnerClientInstanceHandle = _clientInstanceHandle;
                Groups[phServerGroup] = group;

                if (!ComInterfaceSupport.IsSupportedGroupInterface(riid))
                {
                    // 未支持的入口必须移除已注册的组并返回 E_NOINTERFACE（OPC AddGroup 契约）。
                    Groups.Remove(phServerGroup);
                    phServerGroup = 0;
                    Log(CoreLogLevel.Info, string.Format(
                        CultureInfo.InvariantCulture,
                        "AddGroup 拒绝 riid={0} (Name={1})", riid, szName));
                    return HResults.E_NOINTERFACE;
                }

                ppUnk = group;
            }

            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "客户端 {0} 创建组: InitialName={1}, ServerHandle={2}, ClientHandle={3}, Active={4}, UpdateRate={5}",
                GetClientAddress(_clientInstanceHandle),
                szName,
                phServerGroup,
                hClientGroup,
                bActive != 0,
                pRevisedUpdateRate));

            // OPC_S_UNSUPPORTEDRATE is returned only when the client asked for a positive rate
            // that was changed; e.g. 50 ms revised to 100 returns it, while 0 revised to 1000
            // returns S_OK.
            return dwRequestedUpdateRate > 0 && pRevisedUpdateRate != dwRequestedUpdateRate
                ? HResults.OPC_S_UNSUPPORTEDRATE
                : (int)OpcResultCode.S_OK;
        }

        public int GetGroupByName(string szName, ref Guid riid, out object ppUnk)
        {
            CaptureClientAddressFromCurrentCall();
            ppUnk = null;

            if (string.IsNullOrWhiteSpace(szName))
            {
                return HResults.E_INVALIDARG;
            }

            lock (SyncRoot)
            {
                // Only this instance's own private groups are found. If only a public group has
                // the name, the same code RemoveGroup uses for public groups is returned;
                // otherwise E_FAIL.
                OpcDaGroup group = Groups.Values.FirstOrDefault(item =>
                    !item.IsPublic && item.OwnerClientInstanceHandle == _clientInstanceHandle && string.Equals(item.Name, szName, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    bool existsPublic = Groups.Values.Any(item => item.IsPublic && string.Equals(item.Name, szName, StringComparison.OrdinalIgnoreCase));
                    return existsPublic ? HResults.OPC_E_PUBLIC : HResults.E_FAIL;
                }

                if (!ComInterfaceSupport.IsSupportedGroupInterface(riid))
                {
                    return HResults.E_NOINTERFACE;
                }

                ppUnk = group;
                return (int)OpcResultCode.S_OK;
            }
        }

        public int GetPublicGroupByName(string szName, ref Guid riid, out object ppUnk)
        {
            CaptureClientAddressFromCurrentCall();
            ppUnk = null;

            if (string.IsNullOrWhiteSpace(szName))
            {
                return HResults.E_INVALIDARG;
            }

            lock (SyncRoot)
            {
                // Any instance can obtain any public group by name, compared case-insensitively.
                OpcDaGroup group = Groups.Values.FirstOrDefault(item =>
                    item.IsPublic && string.Equals(item.Name, szName, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    return HResults.E_FAIL;
                }

                if (!ComInterfaceSupport.IsSupportedGroupInterface(riid))
                {
                    return HResults.E_NOINTERFACE;
                }

                ppUnk = group;
                return (int)OpcResultCode.S_OK;
            }
        }

        /// <summary>
        /// The clone copies settings and items through a snapshot and is always private to the
        /// source group's owner, even when the source is public. The duplicate check therefore runs
        /// against that owner's private groups.
        /// </summary>
        internal static int CloneGroup(int sourceServerHandle, string newName, Guid riid, out object clonedGroup)
        {
            clonedGroup = null;
            if (!ComInterfaceSupport.IsSupportedGroupInterface(riid))
            {
                return HResults.E_NOINTERFACE;
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                return HResults.E_INVALIDARG;
            }

            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(sourceServerHandle, out OpcDaGroup sourceGroup))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                if (Groups.Values.Any(existingGroup =>
                    !existingGroup.IsPublic &&
                    existingGroup.OwnerClientInstanceHandle == sourceGroup.OwnerClientInstanceHandle &&
                    string.Equals(existingGroup.Name, newName, StringComparison.OrdinalIgnoreCase)))
                {
                    return HResults.OPC_E_DUPLICATENAME;
                }

                int serverHandle = Interlocked.Increment(ref _nextServerGroupHandle);
                OpcDaGroup newGroup = new OpcDaGroup(
                    serverHandle,
                    newName,
                    sourceGroup.GetActiveState(),
                    sourceGroup.GetUpdateRate(),
                    sourceGroup.GetClientHandle(),
                    sourceGroup.GetLocaleId(),
                    sourceGroup.GetTimeBias(),
                    sourceGroup.GetPercentDeadband());
                newGroup.OwnerClientInstanceHandle = sourceGroup.OwnerClientInstanceHandle;
                // Name and public flag are overridden in the snapshot before restoring, so the
                // restored state does not carry the source's name or visibility.
                OpcGroupSnapshot snapshot = sourceGroup.CreateSnapshot();
                snapshot.Name = newName;
                snapshot.IsPublic = false;
                newGroup.RestoreSnapshot(snapshot);
                Groups[serverHandle] = newGroup;
                clonedGroup = newGroup;
                return (int)OpcResultCode.S_OK;
            }
        }

        /// <summary>
        /// Counters are read without SyncRoot and group totals under it, so the figures do not form
        /// one atomic snapshot.
        /// </summary>
        public static OpcServerStatistics GetStatistics()
        {
            OpcServerStatistics s = new OpcServerStatistics
            {
                ActiveClientInstances = Volatile.Read(ref _liveClientInstances),
                DataChangeCallbacks = Interlocked.Read(ref _statDataChangeCallbacks),
                ReadCalls = Interlocked.Read(ref _statReadCalls),
                WriteCalls = Interlocked.Read(ref _statWriteCalls),
                LastClientAddress = Volatile.Read(ref _statLastClientAddress) ?? string.Empty,
                StartedUtc = StartTime
            };

            long activityTicks = Interlocked.Read(ref _statLastActivityTicks);
            // Zero ticks mean no client call has been seen yet, and that is reported as
            // DateTime.MinValue.
            s.LastActivityUtc = activityTicks > 0 ? new DateTime(activityTicks, DateTimeKind.Utc) : DateTime.MinValue;

            lock (SyncRoot)
            {
                foreach (OpcDaGroup group in Groups.Values)
                {
                    if (group.IsPublic)
                    {
                        s.PublicGroups++;
                    }
                    else
                    {
                        s.PrivateGroups++;
                    }

                    s.Items += group.GetItemCount();
                    s.Subscriptions += group.GetSubscriberCount();
                }
            }

            return s;
        }

        private static void NoteClientActivity(int clientInstanceHandle, string clientAddress)
        {
            DateTime nowUtc = DateTime.UtcNow;

            // 全局最近客户端只登记非空的客户端标识。
            if (!string.IsNullOrWhiteSpace(clientAddress))
            {
                Volatile.Write(ref _statLastClientAddress, clientAddress);
            }
            Interlocked.Exchange(ref _statLastActivityTicks, nowUtc.Ticks);

            lock (SyncRoot)
            {
                if (LiveClientRegistry.TryGetValue(clientInstanceHandle, out ClientInstanceInfo info))
                {
                    info.LastActivityUtc = nowUtc;
                    // The per-instance address is overwritten only by text that parses as an IP
                    // address, so display text passed in updates the global last-client value but
                    // not the instance record.
                    if (!string.IsNullOrWhiteSpace(clientAddress) && IPAddress.TryParse(clientAddress.Trim(), out _))
                    {
                        info.Address = clientAddress.Trim();
                    }
                }
            }
        }

        private static void RegisterClientInstance(int handle)
        {
            lock (SyncRoot)
            {
                DateTime now = DateTime.UtcNow;
                LiveClientRegistry[handle] = new ClientInstanceInfo
                {
                    Handle = handle,
                    FirstSeenUtc = now,
                    LastActivityUtc = now
                };
            }
        }

        /// <summary>
        /// Counts calls, not returned values, and silently ignores handles that are not in the
        /// registry.
        /// </summary>
        internal static void NoteHdaRead(int clientInstanceHandle)
        {
            lock (SyncRoot)
            {
                if (LiveClientRegistry.TryGetValue(clientInstanceHandle, out ClientInstanceInfo info))
                {
                    info.HdaReads++;
                }
            }
        }

        /// <summary>
        /// HDA 订阅建立（+1）/取消（-1）登记。
        /// </summary>
        internal static void NoteHdaSubscriptionDelta(int clientInstanceHandle, int delta)
        {
            lock (SyncRoot)
            {
                if (LiveClientRegistry.TryGetValue(clientInstanceHandle, out ClientInstanceInfo info))
                {
                    // Floored at 0, so an extra -1 cannot make the count negative.
                    info.HdaSubscriptions = Math.Max(0, info.HdaSubscriptions + delta);
                }
            }
        }

        private static void UnregisterClientInstance(int handle)
        {
            lock (SyncRoot)
            {
                LiveClientRegistry.Remove(handle);
            }
        }

        /// <summary>
        /// GroupCount and Identity are written into the shared registry records themselves, so each
        /// call also updates the entries earlier callers still hold. Public admin groups are
        /// counted under owner 0, which no instance has.
        /// </summary>
        public static IList<ClientInstanceInfo> GetClientInstancesSnapshot()
        {
            lock (SyncRoot)
            {
                var groupCounts = new Dictionary<int, int>();
                foreach (OpcDaGroup group in Groups.Values)
                {
                    groupCounts.TryGetValue(group.OwnerClientInstanceHandle, out int current);
                    groupCounts[group.OwnerClientInstanceHandle] = current + 1;
                }

                var list = new List<ClientInstanceInfo>();
                foreach (KeyValuePair<int, ClientInstanceInfo> kv in LiveClientRegistry)
                {
                    ClientInstanceInfo info = kv.Value;
                    groupCounts.TryGetValue(info.Handle, out int gc);
                    info.GroupCount = gc;
                    info.Identity = ClientInstanceIdentifiers.TryGetValue(info.Handle, out string identity)
                        ? identity
                        : string.Empty;
                    list.Add(info);
                }

                list.Sort((left, right) => left.Handle.CompareTo(right.Handle));
                return list;
            }
        }

        public int GetStatus(out IntPtr ppServerStatus)
        {
            CaptureClientAddressFromCurrentCall();
            ppServerStatus = IntPtr.Zero;
            IntPtr vendorInfoPointer = IntPtr.Zero;
            try
            {
                vendorInfoPointer = Marshal.StringToCoTaskMemUni(
                    string.IsNullOrWhiteSpace(RuntimeSettings.VendorName)
                        ? "OPC DA 2.05/3.0 Server"
                        : RuntimeSettings.VendorName);

                // Offsets follow the native field order, with the vendor pointer aligned to
                // pointer size. With an 8-byte FILETIME the fixed fields end at 44 bytes, so on
                // 64-bit the pointer sits at 48 and the block is 56 bytes, and on 32-bit it sits
                // at 44 and the block is 48 bytes.
                GetOpcServerStatusNativeLayout(
                    out int startTimeOffset,
                    out int currentTimeOffset,
                    out int lastUpdateTimeOffset,
                    out int serverStateOffset,
                    out int groupCountOffset,
                    out int bandWidthOffset,
                    out int majorVersionOffset,
                    out int minorVersionOffset,
                    out int buildNumberOffset,
                    out int reservedOffset,
                    out int vendorInfoOffset);
                int nativeSize = vendorInfoOffset + IntPtr.Size;
                ppServerStatus = Marshal.AllocCoTaskMem(nativeSize);
                // Zeroing covers the alignment padding, which is never written otherwise.
                ZeroNativeMemory(ppServerStatus, nativeSize);
                Marshal.StructureToPtr(DateTimeToFileTime(StartTime), IntPtr.Add(ppServerStatus, startTimeOffset), false);
                Marshal.StructureToPtr(DateTimeToFileTime(DateTime.UtcNow), IntPtr.Add(ppServerStatus, currentTimeOffset), false);
                Marshal.StructureToPtr(DateTimeToFileTime(AddressSpace.LastUpdateUtc), IntPtr.Add(ppServerStatus, lastUpdateTimeOffset), false);
                Marshal.WriteInt32(ppServerStatus, serverStateOffset, 1); // OPC_STATUS_RUNNING
                Marshal.WriteInt32(ppServerStatus, groupCountOffset, GetGroupCount());
                Marshal.WriteInt32(ppServerStatus, bandWidthOffset, -1);
                // The DA status reports version 2.0 build 1, independent of the assembly version.
                Marshal.WriteInt16(ppServerStatus, majorVersionOffset, 2);
                Marshal.WriteInt16(ppServerStatus, minorVersionOffset, 0);
                Marshal.WriteInt16(ppServerStatus, buildNumberOffset, 1);
                Marshal.WriteInt16(ppServerStatus, reservedOffset, 0);
                Marshal.WriteIntPtr(ppServerStatus, vendorInfoOffset, vendorInfoPointer);
                // Clearing the local hands the vendor string to the caller, so the catch block
                // cannot free memory the returned block points to.
                vendorInfoPointer = IntPtr.Zero;
                return (int)OpcResultCode.S_OK;
            }
            catch (Exception ex)
            {
                if (ppServerStatus != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ppServerStatus);
                    ppServerStatus = IntPtr.Zero;
                }

                if (vendorInfoPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(vendorInfoPointer);
                }

                Log(CoreLogLevel.Error, "IOPCServer.GetStatus 失败。", ex);
                return HResults.E_FAIL;
            }
        }

        private OpcHdaDataCallbackConnectionPoint HdaCallbackConnectionPoint
        {
            get
            {
                lock (_hdaConnectionPointSyncRoot)
                {
                    if (_hdaCallbackConnectionPoint == null)
                    {
                        // The connection point receives a delegate for the client handle rather
                        // than its value.
                        _hdaCallbackConnectionPoint = new OpcHdaDataCallbackConnectionPoint(
                            this,
                            "Server",
                            () => _clientInstanceHandle);
                    }

                    return _hdaCallbackConnectionPoint;
                }
            }
        }

        public void GetConnectionPointContainer(out ComTypes.IConnectionPointContainer ppCPC)
        {
            ppCPC = this;
        }

        public void FindConnectionPoint(ref Guid riid, out ComTypes.IConnectionPoint ppCP)
        {
            // Only the HDA data callback interface is offered. Any other IID throws a
            // COMException, which COM interop turns into that HRESULT for the caller.
            if (riid != OpcHdaDataCallbackConnectionPoint.CallbackInterfaceGuid)
            {
                throw new COMException("服务器侧仅供货 IOPCHDA_DataCallback 连接点。", HResults.CONNECT_E_NOCONNECTION);
            }

            ppCP = HdaCallbackConnectionPoint;
        }

        public void EnumConnectionPoints(out ComTypes.IEnumConnectionPoints ppEnum)
        {
            // The enumerator always holds exactly one connection point, which this call creates if
            // it does not exist yet.
            ppEnum = new ConnectionPointEnumerator(new ComTypes.IConnectionPoint[] { HdaCallbackConnectionPoint });
        }

        public int RemoveGroup(int hServerGroup, int bForce)
        {
            CaptureClientAddressFromCurrentCall();
            OpcDaGroup group;
            string removedName = null;
            int removedOwner = 0;
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(hServerGroup, out group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                // Public groups have to be removed through RemovePublicGroup.
                if (group.IsPublic)
                {
                    return HResults.OPC_E_PUBLIC;
                }

                // A refusal from CanRemove becomes E_FAIL and leaves the group registered.
                if (!group.CanRemove(bForce != 0))
                {
                    return HResults.E_FAIL;
                }

                // Name and owner are copied inside the lock for the log line written after the
                // lock is released.
                removedName = group.Name;
                removedOwner = group.OwnerClientInstanceHandle;
                Groups.Remove(hServerGroup);
            }

            // MarkRemoved is called outside the lock, after the group has left the table.
            group.MarkRemoved();
            Log(CoreLogLevel.Info, string.Format(
                CultureInfo.InvariantCulture,
                "客户端 {0} 移除组: Name={1}, ServerHandle={2}, Force={3}",
                GetClientAddress(removedOwner),
                removedName,
                hServerGroup,
                bForce != 0));

            return (int)OpcResultCode.S_OK;
        }

        public int RemovePublicGroup(int hServerGroup, int bForce)
        {
            CaptureClientAddressFromCurrentCall();
            OpcDaGroup group;
            lock (SyncRoot)
            {
                // Unknown handles and private groups both report OPC_E_INVALIDHANDLE.
                if (!Groups.TryGetValue(hServerGroup, out group) || !group.IsPublic)
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                if (!group.CanRemove(bForce != 0))
                {
                    return HResults.E_FAIL;
                }

                Groups.Remove(hServerGroup);
            }

            group.MarkRemoved();
            return (int)OpcResultCode.S_OK;
        }

        public int CreateGroupEnumerator(int dwScope, ref Guid riid, out object ppUnk)
        {
            CaptureClientAddressFromCurrentCall();
            Guid enumStringGuid = typeof(ComTypes.IEnumString).GUID;
            Guid enumUnknownGuid = typeof(IOpcEnumUnknown).GUID;
            // The scope is checked before the interface. The groups are a copy sorted by name, so
            // later changes do not affect an enumerator already handed out.
            OpcDaGroup[] groups = GetGroupsForScope(dwScope);
            if (groups == null)
            {
                ppUnk = null;
                return HResults.E_INVALIDARG;
            }

            if (riid == enumStringGuid)
            {
                ppUnk = new StringEnumerator(groups.Select(group => group.Name).ToArray());
                return (int)OpcResultCode.S_OK;
            }

            // IUnknown and Guid.Empty are accepted alongside the unknown-enumerator interface, and
            // all three return the group objects.
            if (riid == enumUnknownGuid || riid == ComInterfaceSupport.IUnknownGuid || riid == Guid.Empty)
            {
                ppUnk = new UnknownEnumerator(groups.Cast<object>().ToArray());
                return (int)OpcResultCode.S_OK;
            }

            ppUnk = null;
            return HResults.E_NOINTERFACE;
        }

        internal static bool TryGetGroup(int serverHandle, out OpcDaGroup group)
        {
            lock (SyncRoot)
            {
                return Groups.TryGetValue(serverHandle, out group);
            }
        }

        internal static int RenameGroup(int serverHandle, string newName)
        {
            OpcDaGroup group;
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(serverHandle, out group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                if (group.IsPublic)
                {
                    return HResults.OPC_E_PUBLIC;
                }

                // The duplicate check skips the group itself, so renaming to a different case of
                // its own name succeeds.
                if (Groups.Values.Any(existingGroup => existingGroup.ServerHandle != serverHandle && !existingGroup.IsPublic &&
                        existingGroup.OwnerClientInstanceHandle == group.OwnerClientInstanceHandle &&
                        string.Equals(existingGroup.Name, newName, StringComparison.OrdinalIgnoreCase)))
                {
                    return HResults.OPC_E_DUPLICATENAME;
                }

                string oldName = group.Name;
                group.Name = newName;
                Log(CoreLogLevel.Info, string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端 {0} 重命名组: ServerHandle={1}, OldName={2}, NewName={3}",
                    GetClientAddress(group.OwnerClientInstanceHandle),
                    serverHandle,
                    oldName,
                    newName));
                return (int)OpcResultCode.S_OK;
            }
        }

        internal static int MoveGroupToPublic(int serverHandle)
        {
            lock (SyncRoot)
            {
                if (!Groups.TryGetValue(serverHandle, out OpcDaGroup group))
                {
                    return HResults.OPC_E_INVALIDHANDLE;
                }

                if (group.IsPublic)
                {
                    return HResults.OPC_E_PUBLIC;
                }

                if (!group.CanTransitionToPublic())
                {
                    return HResults.E_FAIL;
                }

                // The owner handle is kept, so GetClientInstancesSnapshot still counts the group
                // for its former owner.
                group.IsPublic = true;
                Log(CoreLogLevel.Info, string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端 {0} 将组转为公共组: \r\r\nName={1}, ServerHandle={2}",
                    GetClientAddress(group.OwnerClientInstanceHandle),
                    group.Name,
                    serverHandle));
                return (int)OpcResultCode.S_OK;
            }
        }

        /// <summary>
        /// Copies count native VQT records at the managed struct's marshaled stride. A null pointer
        /// or a non-positive count gives an empty array.
        /// </summary>
        internal static OpcItemVqt[] ReadItemVqtArray(IntPtr pointer, int count)
        {
            if (pointer == IntPtr.Zero || count <= 0)
            {
                return Array.Empty<OpcItemVqt>();
            }

            int stride = Marshal.SizeOf(typeof(OpcItemVqt));
            OpcItemVqt[] results = new OpcItemVqt[count];
            for (int index = 0; index < count; index++)
            {
                results[index] = (OpcItemVqt)Marshal.PtrToStructure(
                    IntPtr.Add(pointer, index * stride),
                    typeof(OpcItemVqt));
            }

            return results;
        }

        /// <summary>
        /// Clears each VARIANT, releasing any BSTR or array it holds, then frees the block and
        /// nulls the reference, so a second call is a no-op.
        /// </summary>
        internal static void FreeVariantArray(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int elementSize = GetNativeVariantSize();
            for (int index = 0; index < count; index++)
            {
                NativeMethods.VariantClear(IntPtr.Add(arrayPointer, index * elementSize));
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        private static int GetGroupCount()
        {
            lock (SyncRoot)
            {
                return Groups.Count;
            }
        }

        /// <summary>
        /// Sorted by name, case-insensitively, so group enumerators list groups alphabetically.
        /// </summary>
        private static OpcDaGroup[] GetGroupsSnapshot()
        {
            lock (SyncRoot)
            {
                return Groups.Values.OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        /// <summary>
        /// Returns null for an unknown scope, which CreateGroupEnumerator reports as E_INVALIDARG.
        /// Private groups are only this instance's own; other clients' private groups never show.
        /// </summary>
        private OpcDaGroup[] GetGroupsForScope(int scope)
        {
            var groups = GetGroupsSnapshot();
            switch (scope)
            {
                case EnumScopePrivateConnections:
                case EnumScopePrivate:
                    return groups.Where(group => !group.IsPublic && group.OwnerClientInstanceHandle == _clientInstanceHandle).ToArray();
                case EnumScopePublicConnections:
                case EnumScopePublic:
                    return groups.Where(group => group.IsPublic).ToArray();
                case EnumScopeAllConnections:
                case EnumScopeAll:
                    return groups.Where(group => group.IsPublic || group.OwnerClientInstanceHandle == _clientInstanceHandle).ToArray();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Splits the 64-bit file time into low and high 32-bit words. A time before 1601 makes
        /// ToFileTimeUtc throw.
        /// </summary>
        private static OpcFileTime DateTimeToFileTime(DateTime dateTime)
        {
            long fileTime = dateTime.ToFileTimeUtc();
            return new OpcFileTime
            {
                dwLowDateTime = (int)(fileTime & 0xFFFFFFFF),
                dwHighDateTime = (int)(fileTime >> 32)
            };
        }

        /// <summary>
        /// Returns a managed array of CoTaskMem string pointers, one per entry. A null entry
        /// becomes a null pointer, which LookupItemIDs relies on for unresolved IDs.
        /// </summary>
        internal static IntPtr[] ToCoTaskMemStringArray(string[] values)
        {
            if (values == null)
            {
                return Array.Empty<IntPtr>();
            }

            IntPtr[] pointers = new IntPtr[values.Length];
            for (int index = 0; index < values.Length; index++)
            {
                pointers[index] = Marshal.StringToCoTaskMemUni(values[index]);
            }

            return pointers;
        }

        /// <summary>
        /// Zero-fills and then overwrites every slot. Empty or null input returns a null pointer
        /// instead of a zero-length block.
        /// </summary>
        internal static IntPtr AllocateInt32Array(int[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr pointer = Marshal.AllocCoTaskMem(4 * count);
            for (int offset = 0; offset < 4 * count; offset += 4)
            {
                Marshal.WriteInt32(pointer, offset, 0);
            }

            Marshal.Copy(values, 0, pointer, count);
            return pointer;
        }

        internal static IntPtr AllocateInt16Array(short[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr pointer = Marshal.AllocCoTaskMem(2 * count);
            for (int offset = 0; offset < 2 * count; offset += 2)
            {
                Marshal.WriteInt16(pointer, offset, 0);
            }

            Marshal.Copy(values, 0, pointer, count);
            return pointer;
        }

        internal static IntPtr AllocateFloatArray(float[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr pointer = Marshal.AllocCoTaskMem(4 * count);
            Marshal.Copy(values, 0, pointer, count);
            return pointer;
        }

        /// <summary>
        /// Slots are nulled first, so the cleanup in the catch can free a partly filled array.
        /// Empty strings are stored as null pointers rather than empty strings.
        /// </summary>
        internal static IntPtr AllocateStringPointerArray(string[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.AllocCoTaskMem(IntPtr.Size * count);
                for (int offset = 0; offset < IntPtr.Size * count; offset += IntPtr.Size)
                {
                    Marshal.WriteIntPtr(pointer, offset, IntPtr.Zero);
                }

                for (int index = 0; index < count; index++)
                {
                    IntPtr value = string.IsNullOrEmpty(values[index])
                        ? IntPtr.Zero
                        : Marshal.StringToCoTaskMemUni(values[index]);
                    Marshal.WriteIntPtr(pointer, index * IntPtr.Size, value);
                }

                return pointer;
            }
            catch
            {
                FreeStringPointerArray(ref pointer, count);
                throw;
            }
        }

        /// <summary>
        /// Each object is converted by the runtime's standard VARIANT marshaling into consecutive
        /// slots of the native variant size.
        /// </summary>
        internal static IntPtr AllocateVariantArray(object[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int elementSize = GetNativeVariantSize();

            IntPtr arrayPointer = IntPtr.Zero;

            try
            {
                arrayPointer = Marshal.AllocCoTaskMem(elementSize * count);
                // The whole block is zeroed (VT_EMPTY) first, so a failure partway leaves the
                // unwritten slots safe for FreeVariantArray to clear.
                for (int offset = 0; offset < elementSize * count; offset += sizeof(int))
                {
                    Marshal.WriteInt32(arrayPointer, offset, 0);
                }

                for (int index = 0; index < count; index++)
                {
                    IntPtr variantPointer = IntPtr.Add(arrayPointer, index * elementSize);
                    Marshal.GetNativeVariantForObject(values[index], variantPointer);
                }

                return arrayPointer;
            }
            catch
            {
                FreeVariantArray(ref arrayPointer, count);
                throw;
            }
        }

        internal static IntPtr AllocateFileTimeArray(OpcFileTime[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int stride = Marshal.SizeOf(typeof(OpcFileTime));
            IntPtr pointer = Marshal.AllocCoTaskMem(stride * count);
            for (int index = 0; index < count; index++)
            {
                Marshal.StructureToPtr(values[index], IntPtr.Add(pointer, index * stride), false);
            }

            return pointer;
        }

        /// <summary>
        /// Booleans become 16-bit VARIANT_BOOL values: -1 for true, 0 for false.
        /// </summary>
        internal static IntPtr AllocateBooleanArray(bool[] values)
        {
            int count = values == null ? 0 : values.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr pointer = Marshal.AllocCoTaskMem(2 * count);
            for (int index = 0; index < count; index++)
            {
                Marshal.WriteInt16(pointer, index * 2, values[index] ? (short)-1 : (short)0);
            }

            return pointer;
        }

        /// <summary>
        /// With an 8-byte FILETIME: client handle at 0, timestamp at 4, quality at 12, reserved at
        /// 14, VARIANT at the next 8-byte boundary, 16. The stride is that plus the variant size,
        /// rounded to 8: 40 bytes on 64-bit and 32 on 32-bit.
        /// </summary>
        private static int GetOpcItemStateNativeLayout(
            out int clientHandleOffset,
            out int timestampOffset,
            out int qualityOffset,
            out int reservedWordOffset,
            out int variantOffset)
        {
            clientHandleOffset = 0;
            timestampOffset = clientHandleOffset + sizeof(int);
            qualityOffset = timestampOffset + Marshal.SizeOf(typeof(OpcFileTime));
            reservedWordOffset = qualityOffset + sizeof(short);
            variantOffset = AlignNativeOffset(reservedWordOffset + sizeof(short), 8);
            int variantSize = GetNativeVariantSize();
            return AlignNativeOffset(variantOffset + variantSize, 8);
        }

        internal static IntPtr AllocateItemStates(OpcItemState[] states)
        {
            int count = states == null ? 0 : states.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int clientHandleOffset;
            int timestampOffset;
            int qualityOffset;
            int reservedWordOffset;
            int variantOffset;
            int stride = GetOpcItemStateNativeLayout(
                out clientHandleOffset,
                out timestampOffset,
                out qualityOffset,
                out reservedWordOffset,
                out variantOffset);

            IntPtr arrayPointer = Marshal.AllocCoTaskMem(stride * count);
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);

                try
                {
                    // Each record is zeroed in 4-byte steps (the stride is a multiple of 8) before
                    // its fields are written.
                    for (int offset = 0; offset < stride; offset += sizeof(int))
                    {
                        Marshal.WriteInt32(itemPointer, offset, 0);
                    }

                    Marshal.WriteInt32(itemPointer, clientHandleOffset, states[index].hClient);
                    Marshal.WriteInt32(itemPointer, timestampOffset, states[index].ftTimeStamp.dwLowDateTime);
                    Marshal.WriteInt32(itemPointer, timestampOffset + sizeof(int), states[index].ftTimeStamp.dwHighDateTime);
                    Marshal.WriteInt16(itemPointer, qualityOffset, states[index].wQuality);
                    Marshal.WriteInt16(itemPointer, reservedWordOffset, states[index].wReserved);
                    WriteNativeVariantForObject(IntPtr.Add(itemPointer, variantOffset), states[index].vDataValue);
                }
                catch
                {
                    // If a variant write fails, the records up to and including the failing one
                    // are cleared, the block is freed, and the exception is rethrown.
                    FreeItemStates(ref arrayPointer, index + 1);
                    throw;
                }
            }

            return arrayPointer;
        }

        /// <summary>
        /// Clears only the VARIANT in each record, since no other field owns memory.
        /// </summary>
        internal static void FreeItemStates(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int clientHandleOffset;
            int timestampOffset;
            int qualityOffset;
            int reservedWordOffset;
            int variantOffset;
            int stride = GetOpcItemStateNativeLayout(
                out clientHandleOffset,
                out timestampOffset,
                out qualityOffset,
                out reservedWordOffset,
                out variantOffset);
            for (int index = 0; index < count; index++)
            {
                NativeMethods.VariantClear(IntPtr.Add(arrayPointer, index * stride + variantOffset));
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        internal static IntPtr AllocateBrowseElements(OpcBrowseElementData[] elements)
        {
            int count = elements == null ? 0 : elements.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int stride = Marshal.SizeOf(typeof(OpcBrowseElementNative));
            IntPtr arrayPointer = IntPtr.Zero;
            int index = 0;
            try
            {
                arrayPointer = Marshal.AllocCoTaskMem(stride * count);
                for (; index < count; index++)
                {
                    IntPtr elementPointer = IntPtr.Add(arrayPointer, index * stride);
                    for (int offset = 0; offset < stride; offset += sizeof(int))
                    {
                        Marshal.WriteInt32(elementPointer, offset, 0);
                    }

                    // Flags: 0x1 has children, 0x2 is an item; e.g. a leaf item gets 2 and a
                    // branch with children gets 1. Each element's properties become their own
                    // nested block, referenced from the record.
                    OpcBrowseElementNative native = new OpcBrowseElementNative
                    {
                        szName = string.IsNullOrEmpty(elements[index].Name) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(elements[index].Name),
                        szItemID = string.IsNullOrEmpty(elements[index].ItemId) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(elements[index].ItemId),
                        dwFlagValue = (elements[index].HasChildren ? 0x1 : 0) | (elements[index].IsItem ? 0x2 : 0),
                        dwReserved = 0,
                        hrErrorID = (int)OpcResultCode.S_OK,
                        dwNumProperties = elements[index].Properties == null ? 0 : elements[index].Properties.Length,
                        pItemProperties = AllocateItemProperties(elements[index].Properties),
                        dwItemPropertiesReserved = 0
                    };

                    Marshal.StructureToPtr(native, elementPointer, false);
                }

                return arrayPointer;
            }
            catch
            {
                // Records after the failing one were never zeroed, so only those up to and
                // including it are freed.
                FreeBrowseElements(ref arrayPointer, index + 1);
                throw;
            }
        }

        internal static IntPtr AllocateItemPropertiesArray(OpcItemPropertiesData[] items)
        {
            int count = items == null ? 0 : items.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int stride = Marshal.SizeOf(typeof(OpcItemPropertiesNative));
            IntPtr arrayPointer = IntPtr.Zero;
            int index = 0;
            try
            {
                arrayPointer = Marshal.AllocCoTaskMem(stride * count);
                for (; index < count; index++)
                {
                    IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                    for (int offset = 0; offset < stride; offset += sizeof(int))
                    {
                        Marshal.WriteInt32(itemPointer, offset, 0);
                    }

                    // The error code comes from the data, and a nested property block is allocated
                    // for each item.
                    OpcItemPropertiesNative native = new OpcItemPropertiesNative
                    {
                        hrErrorID = items[index].ErrorId,
                        dwNumProperties = items[index].Properties == null ? 0 : items[index].Properties.Length,
                        pItemProperties = AllocateItemProperties(items[index].Properties)
                    };

                    Marshal.StructureToPtr(native, itemPointer, false);
                }

                return arrayPointer;
            }
            catch
            {
                // Records after the failing one were never zeroed, so only those up to and
                // including it are freed.
                FreeItemPropertiesArray(ref arrayPointer, index + 1);
                throw;
            }
        }

        internal static void FreeBrowseElements(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int stride = Marshal.SizeOf(typeof(OpcBrowseElementNative));
            for (int index = 0; index < count; index++)
            {
                IntPtr elementPointer = IntPtr.Add(arrayPointer, index * stride);
                // Each record is read back to find the memory it owns: name, ItemID and the nested
                // property block, which is freed with its own count.
                OpcBrowseElementNative native = (OpcBrowseElementNative)Marshal.PtrToStructure(elementPointer, typeof(OpcBrowseElementNative));

                if (native.szName != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(native.szName);
                }

                if (native.szItemID != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(native.szItemID);
                }

                if (native.pItemProperties != IntPtr.Zero)
                {
                    IntPtr propertyPointer = native.pItemProperties;
                    FreeItemProperties(ref propertyPointer, native.dwNumProperties);
                }
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        internal static void FreeItemPropertiesArray(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int stride = Marshal.SizeOf(typeof(OpcItemPropertiesNative));
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                OpcItemPropertiesNative native = (OpcItemPropertiesNative)Marshal.PtrToStructure(itemPointer, typeof(OpcItemPropertiesNative));
                if (native.pItemProperties != IntPtr.Zero)
                {
                    IntPtr propertyPointer = native.pItemProperties;
                    FreeItemProperties(ref propertyPointer, native.dwNumProperties);
                }
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        private static IntPtr AllocateItemProperties(OpcItemPropertyData[] properties)
        {
            int count = properties == null ? 0 : properties.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int propertyIdOffset;
            int itemIdOffset;
            int descriptionOffset;
            int dataTypeOffset;
            int reservedWordOffset;
            int variantOffset;
            int errorOffset;
            int reservedOffset;
            int stride = GetOpcItemPropertyNativeLayout(
                out propertyIdOffset,
                out itemIdOffset,
                out descriptionOffset,
                out dataTypeOffset,
                out reservedWordOffset,
                out variantOffset,
                out errorOffset,
                out reservedOffset);

            IntPtr arrayPointer = Marshal.AllocCoTaskMem(stride * count);
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                try
                {
                    for (int offset = 0; offset < stride; offset += sizeof(int))
                    {
                        Marshal.WriteInt32(itemPointer, offset, 0);
                    }

                    // Writing by offset lets the VARIANT slot receive a double SAFEARRAY from
                    // WriteNativeVariantForObject. The variant is written before the string
                    // fields.
                    WriteNativeVariantForObject(IntPtr.Add(itemPointer, variantOffset), properties[index].Value);
                    Marshal.WriteInt32(itemPointer, propertyIdOffset, properties[index].PropertyId);
                    Marshal.WriteIntPtr(itemPointer, itemIdOffset, string.IsNullOrEmpty(properties[index].ItemId) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(properties[index].ItemId));
                    Marshal.WriteIntPtr(itemPointer, descriptionOffset, string.IsNullOrEmpty(properties[index].Description) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(properties[index].Description));
                    Marshal.WriteInt16(itemPointer, dataTypeOffset, properties[index].DataType);
                    Marshal.WriteInt16(itemPointer, reservedWordOffset, 0);
                    Marshal.WriteInt32(itemPointer, errorOffset, properties[index].ErrorId);
                    Marshal.WriteInt32(itemPointer, reservedOffset, 0);
                }
                catch
                {
                    // Only the records up to and including the failing one were zeroed and
                    // written, so only those are freed.
                    FreeItemProperties(ref arrayPointer, index + 1);
                    throw;
                }
            }

            return arrayPointer;
        }

        private static void FreeItemProperties(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int propertyIdOffset;
            int itemIdOffset;
            int descriptionOffset;
            int dataTypeOffset;
            int reservedWordOffset;
            int variantOffset;
            int errorOffset;
            int reservedOffset;
            int stride = GetOpcItemPropertyNativeLayout(
                out propertyIdOffset,
                out itemIdOffset,
                out descriptionOffset,
                out dataTypeOffset,
                out reservedWordOffset,
                out variantOffset,
                out errorOffset,
                out reservedOffset);

            // Frees both strings in each record and clears its VARIANT before freeing the block.
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                IntPtr itemIdPointer = Marshal.ReadIntPtr(itemPointer, itemIdOffset);
                IntPtr descriptionPointer = Marshal.ReadIntPtr(itemPointer, descriptionOffset);
                if (itemIdPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(itemIdPointer);
                }

                if (descriptionPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(descriptionPointer);
                }

                NativeMethods.VariantClear(IntPtr.Add(itemPointer, variantOffset));
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        internal static void FreeStringPointerArray(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            // Null slots are skipped, matching AllocateStringPointerArray, which stores null for
            // empty strings.
            for (int index = 0; index < count; index++)
            {
                IntPtr pointer = Marshal.ReadIntPtr(arrayPointer, index * IntPtr.Size);
                if (pointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pointer);
                }
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        internal static IntPtr AllocateItemAttributesArray(OpcItemAttributes[] items)
        {
            int count = items == null ? 0 : items.Length;
            if (count == 0)
            {
                return IntPtr.Zero;
            }

            int vEUInfoOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "vEUInfo").ToInt32();
            int variantSize = GetNativeVariantSize();
            // Field offsets come from the managed struct's marshaled layout, but the stride is
            // recomputed as the VARIANT offset plus the native variant size, rounded to 8, so each
            // record ends right after vEUInfo.
            int stride = AlignNativeOffset(vEUInfoOffset + variantSize, 8);
            int szAccessPathOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "szAccessPath").ToInt32();
            int szItemIDOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "szItemID").ToInt32();
            int bActiveOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "bActive").ToInt32();
            int hClientOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "hClient").ToInt32();
            int hServerOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "hServer").ToInt32();
            int dwAccessRightsOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "dwAccessRights").ToInt32();
            int dwBlobSizeOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "dwBlobSize").ToInt32();
            int pBlobOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "pBlob").ToInt32();
            int vtRequestedDataTypeOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "vtRequestedDataType").ToInt32();
            int vtCanonicalDataTypeOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "vtCanonicalDataType").ToInt32();
            int dwEUTypeOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "dwEUType").ToInt32();
            IntPtr arrayPointer = Marshal.AllocCoTaskMem(stride * count);
            try
            {
                // Zeroed as a whole first, so records not yet written hold no strings or VARIANTs
                // for FreeItemAttributesArray to free.
                for (int offset = 0; offset < stride * count; offset += sizeof(int))
                {
                    Marshal.WriteInt32(arrayPointer, offset, 0);
                }

                for (int index = 0; index < count; index++)
                {
                    IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                    Marshal.WriteIntPtr(itemPointer, szAccessPathOffset, string.IsNullOrEmpty(items[index].szAccessPath) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(items[index].szAccessPath));
                    Marshal.WriteIntPtr(itemPointer, szItemIDOffset, string.IsNullOrEmpty(items[index].szItemID) ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(items[index].szItemID));
                    Marshal.WriteInt32(itemPointer, bActiveOffset, items[index].bActive ? 1 : 0);
                    Marshal.WriteInt32(itemPointer, hClientOffset, items[index].hClient);
                    Marshal.WriteInt32(itemPointer, hServerOffset, items[index].hServer);
                    Marshal.WriteInt32(itemPointer, dwAccessRightsOffset, items[index].dwAccessRights);
                    Marshal.WriteInt32(itemPointer, dwBlobSizeOffset, items[index].dwBlobSize);
                    // The blob pointer is copied as given; FreeItemAttributesArray does not free
                    // it.
                    Marshal.WriteIntPtr(itemPointer, pBlobOffset, items[index].pBlob);
                    Marshal.WriteInt16(itemPointer, vtRequestedDataTypeOffset, items[index].vtRequestedDataType);
                    Marshal.WriteInt16(itemPointer, vtCanonicalDataTypeOffset, items[index].vtCanonicalDataType);
                    Marshal.WriteInt32(itemPointer, dwEUTypeOffset, items[index].dwEUType);
                    WriteNativeVariantForObject(IntPtr.Add(itemPointer, vEUInfoOffset), items[index].vEUInfo);
                }

                return arrayPointer;
            }
            catch
            {
                FreeItemAttributesArray(ref arrayPointer, count);
                throw;
            }
        }

        internal static void FreeItemAttributesArray(ref IntPtr arrayPointer, int count)
        {
            if (arrayPointer == IntPtr.Zero)
            {
                return;
            }

            int vEUInfoOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "vEUInfo").ToInt32();
            int variantSize = GetNativeVariantSize();
            int stride = AlignNativeOffset(vEUInfoOffset + variantSize, 8);
            int szAccessPathOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "szAccessPath").ToInt32();
            int szItemIDOffset = Marshal.OffsetOf(typeof(OpcItemAttributesNative), "szItemID").ToInt32();
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = IntPtr.Add(arrayPointer, index * stride);
                IntPtr accessPathPointer = Marshal.ReadIntPtr(itemPointer, szAccessPathOffset);
                IntPtr itemIdPointer = Marshal.ReadIntPtr(itemPointer, szItemIDOffset);
                if (accessPathPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(accessPathPointer);
                }

                if (itemIdPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(itemIdPointer);
                }

                NativeMethods.VariantClear(IntPtr.Add(itemPointer, vEUInfoOffset));
            }

            Marshal.FreeCoTaskMem(arrayPointer);
            arrayPointer = IntPtr.Zero;
        }

        /// <summary>
        /// null becomes VT_EMPTY by zeroing the whole VARIANT, and double[] goes through
        /// WriteDoubleArrayVariant to become VT_ARRAY|VT_R8. Everything else uses the runtime's
        /// default VARIANT conversion.
        /// </summary>
        private static void WriteNativeVariantForObject(IntPtr variantPointer, object value)
        {
            if (variantPointer == IntPtr.Zero)
            {
                return;
            }

            if (value == null)
            {
                ZeroNativeVariantMemory(variantPointer);
                return;
            }

            if (value is double[])
            {
                WriteDoubleArrayVariant(variantPointer, (double[])value);
                return;
            }

            Marshal.GetNativeVariantForObject(value, variantPointer);
        }

        /// <summary>
        /// A VARIANT is 16 bytes in a 32-bit process and 24 in a 64-bit one.
        /// </summary>
        private static int GetNativeVariantSize()
        {
            return IntPtr.Size == 8 ? 24 : 16;
        }

        /// <summary>
        /// Returns the total size. GetStatus recomputes the same size from the vendor offset plus
        /// one pointer.
        /// </summary>
        private static int GetOpcServerStatusNativeLayout(
            out int startTimeOffset,
            out int currentTimeOffset,
            out int lastUpdateTimeOffset,
            out int serverStateOffset,
            out int groupCountOffset,
            out int bandWidthOffset,
            out int majorVersionOffset,
            out int minorVersionOffset,
            out int buildNumberOffset,
            out int reservedOffset,
            out int vendorInfoOffset)
        {
            int fileTimeSize = Marshal.SizeOf(typeof(OpcFileTime));
            int pointerSize = IntPtr.Size;
            startTimeOffset = 0;
            currentTimeOffset = startTimeOffset + fileTimeSize;
            lastUpdateTimeOffset = currentTimeOffset + fileTimeSize;
            serverStateOffset = lastUpdateTimeOffset + fileTimeSize;
            groupCountOffset = serverStateOffset + sizeof(int);
            bandWidthOffset = groupCountOffset + sizeof(int);
            majorVersionOffset = bandWidthOffset + sizeof(int);
            minorVersionOffset = majorVersionOffset + sizeof(short);
            buildNumberOffset = minorVersionOffset + sizeof(short);
            reservedOffset = buildNumberOffset + sizeof(short);
            vendorInfoOffset = AlignNativeOffset(reservedOffset + sizeof(short), pointerSize);
            return vendorInfoOffset + pointerSize;
        }

        /// <summary>
        /// Type at 0, reserved at 2, property ID at 4, then two pointers, the VARIANT at the next
        /// 8-byte boundary, then error and reserved. On 64-bit the pointers are at 8 and 16, the
        /// VARIANT at 24, the error at 48, reserved at 52, stride 56. On 32-bit: 8, 12, 16, 32, 36,
        /// stride 40.
        /// </summary>
        private static int GetOpcItemPropertyNativeLayout(
            out int propertyIdOffset,
            out int itemIdOffset,
            out int descriptionOffset,
            out int dataTypeOffset,
            out int reservedWordOffset,
            out int variantOffset,
            out int errorOffset,
            out int reservedOffset)
        {
            int pointerSize = IntPtr.Size;
            int variantSize = GetNativeVariantSize();
            dataTypeOffset = 0;
            reservedWordOffset = dataTypeOffset + sizeof(short);
            propertyIdOffset = reservedWordOffset + sizeof(short);
            itemIdOffset = AlignNativeOffset(propertyIdOffset + sizeof(int), pointerSize);
            descriptionOffset = itemIdOffset + pointerSize;
            variantOffset = AlignNativeOffset(descriptionOffset + pointerSize, 8);
            errorOffset = variantOffset + variantSize;
            reservedOffset = errorOffset + sizeof(int);
            return AlignNativeOffset(reservedOffset + sizeof(int), 8);
        }

        /// <summary>
        /// Rounds up to the next multiple of a positive alignment; e.g. 44 with alignment 8 becomes
        /// 48, and 48 stays 48.
        /// </summary>
        private static int AlignNativeOffset(int offset, int alignment)
        {
            int remainder = offset % alignment;
            return remainder == 0 ? offset : offset + (alignment - remainder);
        }

        private static void ZeroNativeMemory(IntPtr pointer, int size)
        {
            if (pointer == IntPtr.Zero || size <= 0)
            {
                return;
            }

            // Clearing is done by copying a managed zero buffer of the same size, which costs one
            // allocation per call.
            byte[] buffer = new byte[size];
            Marshal.Copy(buffer, 0, pointer, buffer.Length);
        }

        /// <summary>
        /// Builds a one-dimensional, zero-based SAFEARRAY of doubles and stores it in the VARIANT
        /// at offset 8, so VariantClear on the VARIANT later destroys it. An empty input still
        /// produces a valid zero-length array.
        /// </summary>
        private static void WriteDoubleArrayVariant(IntPtr variantPointer, double[] values)
        {
            IntPtr safeArrayPointer = IntPtr.Zero;
            IntPtr dataPointer = IntPtr.Zero;
            try
            {
                double[] safeValues = values ?? Array.Empty<double>();
                safeArrayPointer = NativeMethods.SafeArrayCreateVector((ushort)VarEnum.VT_R8, 0, (uint)safeValues.Length);
                if (safeArrayPointer == IntPtr.Zero)
                {
                    throw new COMException("SafeArrayCreateVector failed.", HResults.E_FAIL);
                }

                if (safeValues.Length > 0)
                {
                    int hr = NativeMethods.SafeArrayAccessData(safeArrayPointer, out dataPointer);
                    if (hr < 0)
                    {
                        Marshal.ThrowExceptionForHR(hr);
                    }

                    Marshal.Copy(safeValues, 0, dataPointer, safeValues.Length);
                    int unaccessHr = NativeMethods.SafeArrayUnaccessData(safeArrayPointer);
                    // The pointer is cleared right after the unlock, so the catch block can never
                    // unlock twice.
                    dataPointer = IntPtr.Zero;
                    if (unaccessHr < 0)
                    {
                        Marshal.ThrowExceptionForHR(unaccessHr);
                    }
                }

                // The VARIANT is written only after the array is complete, so a failure never
                // leaves it pointing at a destroyed array.
                ZeroNativeVariantMemory(variantPointer);
                Marshal.WriteInt16(variantPointer, 0, (short)(VarEnum.VT_ARRAY | VarEnum.VT_R8));
                Marshal.WriteIntPtr(variantPointer, 8, safeArrayPointer);
            }
            catch
            {
                // On failure the data is unlocked if still locked, and the array is destroyed
                // before the exception is rethrown.
                if (dataPointer != IntPtr.Zero && safeArrayPointer != IntPtr.Zero)
                {
                    NativeMethods.SafeArrayUnaccessData(safeArrayPointer);
                }

                if (safeArrayPointer != IntPtr.Zero)
                {
                    NativeMethods.SafeArrayDestroy(safeArrayPointer);
                }

                throw;
            }
        }

        private static void ZeroNativeVariantMemory(IntPtr variantPointer)
        {
            ZeroNativeMemory(variantPointer, GetNativeVariantSize());
        }

        internal static void FreeCoTaskMem(ref IntPtr pointer)
        {
            // The reference is nulled after freeing, so calling this again on the same variable is
            // a no-op.
            if (pointer == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeCoTaskMem(pointer);
            pointer = IntPtr.Zero;
        }


        /// <summary>
        /// Display text for logs: the known address, '#', then the identifier when one exists; else
        /// the address plus '#' and the handle; else "CLIENT#" with the handle.
        /// </summary>
        internal static string GetClientAddress(int clientInstanceHandle)
        {
            lock (SyncRoot)
            {
                if (clientInstanceHandle > 0 &&
                    ClientInstanceIdentifiers.TryGetValue(clientInstanceHandle, out string identifier) &&
                    !string.IsNullOrWhiteSpace(identifier))
                {
                    return AppendClientIp(identifier, clientInstanceHandle);
                }

                if (clientInstanceHandle > 0 &&
                    ClientInstanceAddresses.TryGetValue(clientInstanceHandle, out string address) &&
                    !string.IsNullOrWhiteSpace(address))
                {
                    return address.Trim() + "#" + clientInstanceHandle.ToString(CultureInfo.InvariantCulture);
                }

                return "CLIENT#" + Math.Max(clientInstanceHandle, 0).ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string FriendlyClientIdentity(string clientIdentity, int clientInstanceHandle, string source)
        {
            // Falls back from the resolved identity to the cached address, then to a fresh host
            // lookup, then to the literal "CLIENT". The unknown-identity marker counts as missing.
            if (!string.IsNullOrWhiteSpace(clientIdentity) &&
                !string.Equals(clientIdentity.Trim(), UnknownIdentity, StringComparison.OrdinalIgnoreCase))
            {
                return clientIdentity.Trim();
            }

            string cachedAddress;
            lock (SyncRoot)
            {
                ClientInstanceAddresses.TryGetValue(clientInstanceHandle, out cachedAddress);
            }

            if (string.IsNullOrWhiteSpace(cachedAddress))
            {
                cachedAddress = ResolveClientAddressFromHost((source ?? "FriendlyClientIdentity") + ".Fallback");
            }

            if (!string.IsNullOrWhiteSpace(cachedAddress))
            {
                return cachedAddress.Trim();
            }

            return "CLIENT";
        }

        internal static void RefreshClientAddressFromCurrentCall(int clientInstanceHandle, string source)
        {
            if (clientInstanceHandle <= 0)
            {
                return;
            }

            // With no host answer, the cached address is kept and activity is recorded with
            // whatever display text is already known.
            string clientAddress = ResolveClientAddressFromHost(source);
            if (string.IsNullOrWhiteSpace(clientAddress))
            {
                NoteClientActivity(clientInstanceHandle, GetKnownClientDisplay(clientInstanceHandle));
                return;
            }

            lock (SyncRoot)
            {
                ClientInstanceAddresses[clientInstanceHandle] = clientAddress;
            }

            NoteClientActivity(clientInstanceHandle, clientAddress);
        }

        /// <summary>
        /// Prefers the cached address over the identifier and falls back to a fixed placeholder.
        /// </summary>
        private static string GetKnownClientDisplay(int clientInstanceHandle)
        {
            lock (SyncRoot)
            {
                if (ClientInstanceAddresses.TryGetValue(clientInstanceHandle, out string address) &&
                    !string.IsNullOrWhiteSpace(address))
                {
                    return address;
                }

                if (ClientInstanceIdentifiers.TryGetValue(clientInstanceHandle, out string identifier) &&
                    !string.IsNullOrWhiteSpace(identifier))
                {
                    return identifier;
                }
            }

            return "未知客户端";
        }

        internal static void RefreshClientIdentityFromCurrentCall(int clientInstanceHandle, string source)
        {
            if (clientInstanceHandle <= 0)
            {
                return;
            }

            // Host hook first, then the COM call-context account name. The result is normalized
            // and made friendly, then stored with the zero-padded handle.
            string clientIdentity = ResolveClientIdentityFromHost(source);
            if (string.IsNullOrWhiteSpace(clientIdentity))
            {
                clientIdentity = ResolveClientIdentityName();
            }

            clientIdentity = NormalizeClientIdentity(clientIdentity);
            string friendlyIdentity = FriendlyClientIdentity(clientIdentity, clientInstanceHandle, source);
            lock (SyncRoot)
            {
                ClientInstanceIdentifiers[clientInstanceHandle] = BuildClientIdentifier(friendlyIdentity, clientInstanceHandle);
            }
        }

        private void EnsureClientIdentity(string fallbackClientName = null)
        {
            // _clientName is resolved once per instance here; later calls only re-register it in
            // the identifier table.
            if (string.IsNullOrWhiteSpace(_clientName))
            {
                string clientIdentity = ResolveClientIdentityFromHost("OpcDaServerCom.EnsureClientIdentity");
                if (string.IsNullOrWhiteSpace(clientIdentity))
                {
                    clientIdentity = ResolveClientIdentityName();
                }

                _clientName = BuildClientIdentifier(
                    FriendlyClientIdentity(NormalizeClientIdentity(clientIdentity), _clientInstanceHandle, "OpcDaServerCom.EnsureClientIdentity"),
                    _clientInstanceHandle);
            }

            if (!string.IsNullOrWhiteSpace(_clientName))
            {
                lock (SyncRoot)
                {
                    ClientInstanceIdentifiers[_clientInstanceHandle] = _clientName;
                }
            }

            if (!_connectionLogged && !string.IsNullOrWhiteSpace(_clientName))
            {
                _connectionLogged = true;
                Log(CoreLogLevel.Info, string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端实例 {0} 连接: {1}",
                    _clientInstanceHandle,
                    _clientName));
            }
        }

        /// <summary>
        /// Runs at the start of most COM methods. It resolves the identity (host hook, then
        /// impersonation), refreshes the cached address and identifier, and rebuilds _clientName on
        /// every call, so the displayed identity can change between calls.
        /// </summary>
        private void CaptureClientAddressFromCurrentCall(string fallbackClientName = null)
        {
            string clientIdentity = ResolveClientIdentityFromHost("OpcDaServerCom.CaptureClientAddressFromCurrentCall");
            if (string.IsNullOrWhiteSpace(clientIdentity))
            {
                clientIdentity = ResolveClientIdentityName();
            }

            RefreshClientAddressFromCurrentCall(_clientInstanceHandle, "OpcDaServerCom.CaptureClientAddressFromCurrentCall");
            RefreshClientIdentityFromCurrentCall(_clientInstanceHandle, "OpcDaServerCom.CaptureClientAddressFromCurrentCall");

            _clientName = BuildClientIdentifier(
                FriendlyClientIdentity(NormalizeClientIdentity(clientIdentity), _clientInstanceHandle, "OpcDaServerCom.CaptureClientAddressFromCurrentCall"),
                _clientInstanceHandle);

            if (!_connectionLogged)
            {
                _connectionLogged = true;
                Log(CoreLogLevel.Info, string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端实例 {0} 连接: {1}",
                    _clientInstanceHandle,
                    _clientName));
            }

            if (!string.IsNullOrWhiteSpace(_clientName))
            {
                return;
            }

            EnsureClientIdentity(fallbackClientName);
        }

        private static string ResolveClientNameToIp(string clientName)
        {
            if (string.IsNullOrWhiteSpace(clientName))
            {
                return string.Empty;
            }

            string trimmed = clientName.Trim();
            // A literal IP is returned normalized. Otherwise a non-loopback IPv4 address is
            // preferred, then any IPv4 or IPv6 address; a DNS failure returns the trimmed name.
            if (IPAddress.TryParse(trimmed, out IPAddress parsedIpAddress))
            {
                return parsedIpAddress.ToString();
            }

            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(trimmed);
                IPAddress preferred = addresses.FirstOrDefault(address =>
                    address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address));
                if (preferred != null)
                {
                    return preferred.ToString();
                }

                IPAddress fallback = addresses.FirstOrDefault(address =>
                    address.AddressFamily == AddressFamily.InterNetwork ||
                    address.AddressFamily == AddressFamily.InterNetworkV6);
                if (fallback != null)
                {
                    return fallback.ToString();
                }
            }
            catch
            {
                // DNS 解析失败不应当影响客户端地址读取。
            }

            return trimmed;
        }

        private static string ResolveClientIdentityToIp()
        {
            string identityName = ResolveClientIdentityName();
            if (string.IsNullOrWhiteSpace(identityName))
            {
                return string.Empty;
            }

            string hostCandidate = ExtractHostCandidate(identityName);
            return ResolveClientNameToIp(hostCandidate);
        }

        private static string ResolveClientIdentityName()
        {
            Guid iidSecurity = typeof(global::ZalviLor.OPC.DA.Core.IServerSecurity).GUID;
            global::ZalviLor.OPC.DA.Core.IServerSecurity security;
            // The COM call context is used to impersonate the caller and read its Windows account
            // name. Outside a COM call the lookup fails and an empty string is returned.
            int hr = NativeMethods.CoGetCallContext(ref iidSecurity, out security);
            if (hr < 0 || security == null)
            {
                return string.Empty;
            }

            try
            {
                security.ImpersonateClient();
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return identity != null ? identity.Name : string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Warning, "ResolveClientIdentityName 失败", ex);
                return string.Empty;
            }
            finally
            {
                // RevertToSelf always runs, even if impersonation failed, and its own errors are
                // ignored.
                try
                {
                    security.RevertToSelf();
                }
                catch
                {
                    // 忽略 RevertToSelf 的清理错误。
                }
            }
        }

        private static string ExtractHostCandidate(string identityName)
        {
            if (string.IsNullOrWhiteSpace(identityName))
            {
                return string.Empty;
            }

            string trimmed = identityName.Trim();
            int slashIndex = trimmed.IndexOf('\\');
            if (slashIndex > 0)
            {
                return trimmed.Substring(0, slashIndex);
            }

            int atIndex = trimmed.IndexOf('@');
            if (atIndex > 0)
            {
                return trimmed.Substring(atIndex + 1);
            }

            return trimmed;
        }

        private static string ResolveClientAddressFromHost(string source)
        {
            // A hook exception is logged and treated as no answer, so a failing host never fails
            // the COM call.
            var hook = RuntimeHooks != null ? RuntimeHooks.ResolveClientAddress : null;
            if (hook == null)
            {
                return string.Empty;
            }

            try
            {
                return hook(source) ?? string.Empty;
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "ResolveClientAddressFromHost 异常", ex);
            }

            return string.Empty;
        }

        private static string ResolveClientIdentityFromHost(string source)
        {
            // Same contract as the address hook: null or a throw yields an empty string.
            var hook = RuntimeHooks != null ? RuntimeHooks.ResolveClientIdentity : null;
            if (hook == null)
            {
                return string.Empty;
            }

            try
            {
                return hook(source) ?? string.Empty;
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "ResolveClientIdentityFromHost 异常", ex);
            }

            return string.Empty;
        }

        private static string NormalizeClientIdentity(string clientIdentity)
        {
            // Blank identities become the unknown marker, so the result is never empty.
            if (!string.IsNullOrWhiteSpace(clientIdentity))
            {
                return clientIdentity.Trim();
            }

            return UnknownIdentity;
        }

        private static string BuildClientIdentifier(string clientIdentity, int clientInstanceHandle)
        {
            // Appends the handle padded to four digits; e.g. identity "X" with handle 7 gives
            // "X#0007", and a negative handle prints as 0000.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}#{1:D4}",
                NormalizeClientIdentity(clientIdentity),
                Math.Max(clientInstanceHandle, 0));
        }

        private static string AppendClientIp(string clientIdentifier, int clientInstanceHandle)
        {
            string ipAddress;
            if (clientInstanceHandle > 0 &&
                ClientInstanceAddresses.TryGetValue(clientInstanceHandle, out ipAddress) &&
                !string.IsNullOrWhiteSpace(ipAddress))
            {
                return ipAddress.Trim() + "#" + clientIdentifier;
            }

            return clientIdentifier;
        }

        private const string UnknownIdentity = "RPC_IDENTITY_UNKNOWN";

        public int GetProperties(
            int dwItemCount,
            string[] pszItemIDs,
            bool bReturnPropertyValues,
            int dwPropertyCount,
            int[] pdwPropertyIDs,
            out IntPtr ppItemProperties)
        {
            CaptureClientAddressFromCurrentCall();
            ppItemProperties = IntPtr.Zero;

            // Only the first dwItemCount IDs are read; the array may be longer.
            if (dwItemCount < 0 || (dwItemCount > 0 && (pszItemIDs == null || pszItemIDs.Length < dwItemCount)))
            {
                Log(CoreLogLevel.Warning, "IOPCBrowse.GetProperties 参数无效：pszItemIDs 与 dwItemCount 不匹配。");
                return HResults.E_INVALIDARG;
            }

            // A negative property count is rejected only when values are not requested.
            if (!bReturnPropertyValues && dwPropertyCount < 0)
            {
                return HResults.E_INVALIDARG;
            }

            OpcItemPropertiesData[] results = new OpcItemPropertiesData[dwItemCount];
            bool anyFailure = false;

            for (int index = 0; index < dwItemCount; index++)
            {
                string itemId = pszItemIDs[index];
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    results[index] = new OpcItemPropertiesData
                    {
                        ErrorId = HResults.E_INVALIDARG,
                        Properties = Array.Empty<OpcItemPropertyData>()
                    };
                    anyFailure = true;
                    continue;
                }

                // An empty property request means every property the item exposes, with EU info
                // included only when the item has it.
                int[] propertyIds = ResolveGetPropertiesPropertyIds(itemId, dwPropertyCount, pdwPropertyIDs);
                results[index] = BuildItemProperties(itemId, propertyIds, bReturnPropertyValues, true, out bool hasFailure);
                // Any failed property or unknown item turns the call result into S_FALSE.
                anyFailure |= hasFailure || results[index].ErrorId != (int)OpcResultCode.S_OK;
                Log(CoreLogLevel.Trace, string.Format(
                    CultureInfo.InvariantCulture,
                    "IOPCBrowse.GetProperties 项: ItemId={0}, Requested={1}, Returned={2}, ReturnValues={3}, Error=0x{4:X8}, 明细={5}",
                    itemId,
                    propertyIds.Length,
                    results[index].Properties == null ? 0 : results[index].Properties.Length,
                    bReturnPropertyValues,
                    results[index].ErrorId,
                    FormatPropertyDiagnostics(results[index].Properties)));
            }

            try
            {
                ppItemProperties = AllocateItemPropertiesArray(results);
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "IOPCBrowse.GetProperties 分配返回结构失败。", ex);
                // If allocation fails, whatever was built is freed and E_FAIL is returned with a
                // null pointer.
                FreeItemPropertiesArray(ref ppItemProperties, dwItemCount);
                return HResults.E_FAIL;
            }

            return anyFailure ? (int)OpcResultCode.S_FALSE : (int)OpcResultCode.S_OK;
        }

        public int Browse(
            string szItemID,
            ref string pszContinuationPoint,
            int dwMaxElementsReturned,
            int dwBrowseFilter,
            string szElementNameFilter,
            string szVendorFilter,
            bool bReturnAllProperties,
            bool bReturnPropertyValues,
            int dwPropertyCount,
            int[] pdwPropertyIDs,
            out bool pbMoreElements,
            out int pdwCount,
            out IntPtr ppBrowseElements)
        {
            CaptureClientAddressFromCurrentCall();
            pbMoreElements = false;
            pdwCount = 0;
            ppBrowseElements = IntPtr.Zero;

            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCBrowse.Browse 调用: ItemId={0}, BrowseFilter={1}, ReturnAllProperties={2}, ReturnValues={3}, PropertyCount={4}, ContinuationPoint={5}",
                szItemID ?? string.Empty,
                dwBrowseFilter,
                bReturnAllProperties,
                bReturnPropertyValues,
                dwPropertyCount,
                pszContinuationPoint ?? string.Empty));

            // The filter must be a defined OpcBrowseFilter value; an invalid filter also resets
            // the continuation point.
            if (!Enum.IsDefined(typeof(OpcBrowseFilter), dwBrowseFilter))
            {
                pszContinuationPoint = string.Empty;
                Log(CoreLogLevel.Warning, string.Format(
                    CultureInfo.InvariantCulture,
                    "IOPCBrowse.Browse 参数无效：未知 BrowseFilter={0}",
                    dwBrowseFilter));
                return HResults.E_INVALIDARG;
            }

            OpcBrowseFilter filter = (OpcBrowseFilter)dwBrowseFilter;
            // Blank means the root. Surrounding whitespace and dots are stripped, so ".Area."
            // browses "Area".
            string itemId = string.IsNullOrWhiteSpace(szItemID) ? string.Empty : szItemID.Trim().Trim('.');
            if (!AddressSpace.ContainsBrowseTarget(itemId))
            {
                pszContinuationPoint = string.Empty;
                Log(CoreLogLevel.Warning, string.Format(
                    CultureInfo.InvariantCulture,
                    "IOPCBrowse.Browse ItemId 未找到：{0}",
                    itemId));
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            // The complete filtered list is rebuilt on every page request before paging.
            // Properties are attached only to elements whose ItemId is a known tag.
            OpcBrowseElementData[] allElements = AddressSpace.BrowseElements(itemId, filter)
                .Where(element => string.IsNullOrWhiteSpace(szElementNameFilter) || IsMatchAllFilter(szElementNameFilter) || MatchesBrowseFilter(element.Name, szElementNameFilter))
                .Select(element =>
                {
                    int[] propertyIds = ResolveBrowsePropertyIds(element.ItemId, bReturnAllProperties, dwPropertyCount, pdwPropertyIDs);
                    element.Properties = bReturnAllProperties || propertyIds.Length > 0
                        ? (!string.IsNullOrEmpty(element.ItemId) && AddressSpace.Contains(element.ItemId)
                            ? BuildPropertyData(element.ItemId, propertyIds, bReturnPropertyValues, true, out _)
                            : Array.Empty<OpcItemPropertyData>())
                        : Array.Empty<OpcItemPropertyData>();
                    return element;
                })
                .ToArray();
            // The continuation point is a decimal index into the filtered list. Missing, invalid
            // or negative values restart at 0, and values past the end clamp to the end.
            int continuationStart = ParseContinuationPoint(pszContinuationPoint, allElements.Length);

            // A non-positive maximum means no limit. E.g. 25 elements with max 10: pages start at
            // 0, 10 and 20, and the third returns 5 elements with no more and an empty
            // continuation point.
            int maxReturned = dwMaxElementsReturned <= 0
                ? allElements.Length - continuationStart
                : Math.Min(dwMaxElementsReturned, allElements.Length - continuationStart);

            OpcBrowseElementData[] pageElements = allElements
                .Skip(continuationStart)
                .Take(maxReturned)
                .ToArray();

            pbMoreElements = continuationStart + maxReturned < allElements.Length;
            pszContinuationPoint = pbMoreElements
                ? Convert.ToString(continuationStart + maxReturned, CultureInfo.InvariantCulture)
                : string.Empty;
            pdwCount = pageElements.Length;
            string propertySummary = string.Join("; ", pageElements.Select(element =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}:{1}",
                    element.ItemId ?? element.Name ?? string.Empty,
                    element.Properties == null ? 0 : element.Properties.Length)).ToArray());
            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCBrowse.Browse 页面摘要: ReturnedCount={0}, More={1}, Properties={2}",
                pdwCount,
                pbMoreElements,
                propertySummary));

            try
            {
                ppBrowseElements = AllocateBrowseElements(pageElements);
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "IOPCBrowse.Browse 分配返回结构失败。", ex);
                // On allocation failure, partly built output is freed and all paging outputs are
                // reset.
                FreeBrowseElements(ref ppBrowseElements, pageElements.Length);
                pdwCount = 0;
                pbMoreElements = false;
                pszContinuationPoint = string.Empty;
                return HResults.E_FAIL;
            }

            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCBrowse.Browse 完成: ReturnedCount={0}, More={1}",
                pdwCount,
                pbMoreElements));

            return (int)OpcResultCode.S_OK;
        }

        public int Read(
            int Count,
            string[] pszItemIDs,
            int[] pdwMaxAge,
            out IntPtr ppvValues,
            out IntPtr ppwQualities,
            out IntPtr ppftTimeStamps,
            out IntPtr ppErrors)
        {
            CaptureClientAddressFromCurrentCall();
            Interlocked.Increment(ref _statReadCalls);
            ppvValues = IntPtr.Zero;
            ppwQualities = IntPtr.Zero;
            ppftTimeStamps = IntPtr.Zero;
            ppErrors = IntPtr.Zero;

            // pdwMaxAge is required and must cover every item.
            if (Count < 0 || (Count > 0 && (pszItemIDs == null || pszItemIDs.Length < Count)) ||
                (Count > 0 && (pdwMaxAge == null || pdwMaxAge.Length < Count)))
            {
                return HResults.E_INVALIDARG;
            }

            object[] values = new object[Count];
            short[] qualities = new short[Count];
            OpcFileTime[] timestamps = new OpcFileTime[Count];
            int[] errors = new int[Count];

            for (int index = 0; index < Count; index++)
            {
                string itemId = pszItemIDs[index];
                // Unknown items get a null value, quality 0 and the current time, so every output
                // slot is filled.
                if (!AddressSpace.Contains(itemId))
                {
                    values[index] = null;
                    qualities[index] = 0;
                    timestamps[index] = DateTimeToFileTime(DateTime.UtcNow);
                    errors[index] = HResults.OPC_E_UNKNOWNITEMID;
                    continue;
                }

                // Each item is served from cache or device according to its own max age.
                OpcItemValue itemValue = ReadItemWithMaxAge(itemId, pdwMaxAge[index]);
                values[index] = itemValue.Value;
                qualities[index] = itemValue.Quality;
                timestamps[index] = DateTimeToFileTime(itemValue.TimestampUtc);
                errors[index] = (int)OpcResultCode.S_OK;
            }

            try
            {
                ppvValues = AllocateVariantArray(values);
                ppwQualities = AllocateInt16Array(qualities);
                ppftTimeStamps = AllocateFileTimeArray(timestamps);
                ppErrors = AllocateInt32Array(errors);
            }
            catch
            {
                // Any allocation failure frees what was already allocated and returns E_FAIL with
                // all pointers null.
                FreeVariantArray(ref ppvValues, values.Length);
                FreeCoTaskMem(ref ppwQualities);
                FreeCoTaskMem(ref ppftTimeStamps);
                FreeCoTaskMem(ref ppErrors);
                return HResults.E_FAIL;
            }

            // S_FALSE signals that at least one item failed; per-item codes are in ppErrors.
            return errors.Any(code => code != (int)OpcResultCode.S_OK)
                ? (int)OpcResultCode.S_FALSE
                : (int)OpcResultCode.S_OK;
        }

        public int WriteVQT(
            int dwCount,
            string[] pszItemIDs,
            IntPtr pItemVQT,
            out IntPtr ppErrors)
        {
            CaptureClientAddressFromCurrentCall();
            Interlocked.Increment(ref _statWriteCalls);
            ppErrors = IntPtr.Zero;

            if (dwCount < 0 || (dwCount > 0 && (pszItemIDs == null || pszItemIDs.Length < dwCount)) ||
                (dwCount > 0 && pItemVQT == IntPtr.Zero))
            {
                return HResults.E_INVALIDARG;
            }

            // Native VQT records are copied into managed structs before the loop runs.
            OpcItemVqt[] itemVqts = ReadItemVqtArray(pItemVQT, dwCount);
            int[] errors = new int[dwCount];

            for (int index = 0; index < dwCount; index++)
            {
                if (!AddressSpace.Contains(pszItemIDs[index]))
                {
                    errors[index] = HResults.OPC_E_UNKNOWNITEMID;
                    continue;
                }

                OpcItemVqt vqt = index < itemVqts.Length ? itemVqts[index] : new OpcItemVqt();

                // 客户端未指定质量/时间戳时用 GOOD 与当前时间。
                short quality = vqt.bQualitySpecified ? vqt.wQuality : (short)OpcDaConstants.OPC_QUALITY_GOOD;
                // A specified timestamp that is zero or out of range falls back to now inside
                // FileTimeToDateTime.
                DateTime timestampUtc = vqt.bTimeStampSpecified
                    ? FileTimeToDateTime(vqt.ftTimeStamp)
                    : DateTime.UtcNow;

                // Each result is the address space's own write code, so one failing item does not
                // stop the others.
                errors[index] = AddressSpace.Write(pszItemIDs[index], vqt.vDataValue, quality, timestampUtc);
            }

            try
            {
                ppErrors = AllocateInt32Array(errors);
            }
            catch
            {
                FreeCoTaskMem(ref ppErrors);
                return HResults.E_FAIL;
            }

            return errors.Any(code => code != (int)OpcResultCode.S_OK)
                ? (int)OpcResultCode.S_FALSE
                : (int)OpcResultCode.S_OK;
        }

        private static int[] GetDefaultPropertyIds()
        {
            // The seven canonical properties, with EU info included unconditionally.
            return new[]
            {
                OpcCanonicalPropertyContract.DataTypePropertyId,
                OpcCanonicalPropertyContract.ValuePropertyId,
                OpcCanonicalPropertyContract.QualityPropertyId,
                OpcCanonicalPropertyContract.TimestampPropertyId,
                OpcCanonicalPropertyContract.AccessRightsPropertyId,
                OpcCanonicalPropertyContract.EuTypePropertyId,
                OpcCanonicalPropertyContract.EuInfoPropertyId
            };
        }

        /// <summary>
        /// Six properties always, plus EU info only when the address space returns S_OK for it on
        /// this item.
        /// </summary>
        private static int[] GetAvailablePropertyIds(string itemId)
        {
            var propertyIds = new List<int>
            {
                OpcCanonicalPropertyContract.DataTypePropertyId,
                OpcCanonicalPropertyContract.ValuePropertyId,
                OpcCanonicalPropertyContract.QualityPropertyId,
                OpcCanonicalPropertyContract.TimestampPropertyId,
                OpcCanonicalPropertyContract.AccessRightsPropertyId,
                OpcCanonicalPropertyContract.EuTypePropertyId
            };

            if (AddressSpace.TryGetProperty(itemId, OpcCanonicalPropertyContract.EuInfoPropertyId, out object _) == (int)OpcResultCode.S_OK)
            {
                propertyIds.Add(OpcCanonicalPropertyContract.EuInfoPropertyId);
            }

            return propertyIds.ToArray();
        }

        private static int[] ResolvePropertyIds(int dwPropertyCount, int[] pdwPropertyIDs)
        {
            // No explicit request gives the default list; otherwise the first dwPropertyCount
            // requested IDs are used.
            if (dwPropertyCount <= 0 || pdwPropertyIDs == null || pdwPropertyIDs.Length == 0)
            {
                return GetDefaultPropertyIds();
            }

            return pdwPropertyIDs.Take(dwPropertyCount).ToArray();
        }

        private static int[] ResolveGetPropertiesPropertyIds(string itemId, int dwPropertyCount, int[] pdwPropertyIDs)
        {
            if (dwPropertyCount <= 0 || pdwPropertyIDs == null || pdwPropertyIDs.Length == 0)
            {
                return GetAvailablePropertyIds(itemId);
            }

            return pdwPropertyIDs.Take(dwPropertyCount).ToArray();
        }

        /// <summary>
        /// Browse returns no properties unless asked: all available ones when bReturnAllProperties
        /// is set, otherwise exactly the requested IDs.
        /// </summary>
        private static int[] ResolveBrowsePropertyIds(string itemId, bool bReturnAllProperties, int dwPropertyCount, int[] pdwPropertyIDs)
        {
            if (bReturnAllProperties)
            {
                return GetAvailablePropertyIds(itemId);
            }

            if (dwPropertyCount <= 0 || pdwPropertyIDs == null || pdwPropertyIDs.Length == 0)
            {
                return Array.Empty<int>();
            }

            return pdwPropertyIDs.Take(dwPropertyCount).ToArray();
        }

        private static OpcItemPropertiesData BuildItemProperties(string itemId, int[] propertyIds, bool returnPropertyValues, bool includeDescriptions, out bool hasFailure)
        {
            hasFailure = false;
            // An unknown item yields no property entries and OPC_E_UNKNOWNITEMID at item level.
            if (!AddressSpace.Contains(itemId))
            {
                hasFailure = true;
                return new OpcItemPropertiesData
                {
                    ErrorId = HResults.OPC_E_UNKNOWNITEMID,
                    Properties = Array.Empty<OpcItemPropertyData>()
                };
            }

            return new OpcItemPropertiesData
            {
                ErrorId = (int)OpcResultCode.S_OK,
                Properties = BuildPropertyData(itemId, propertyIds, returnPropertyValues, includeDescriptions, out hasFailure)
            };
        }

        /// <summary>
        /// Every requested ID produces an entry; failed ones carry their error and no value. Only
        /// the Value property gets an ItemID, and that is the tag itself.
        /// </summary>
        private static OpcItemPropertyData[] BuildPropertyData(string itemId, int[] propertyIds, bool returnPropertyValues, bool includeDescriptions, out bool hasFailure)
        {
            hasFailure = false;
            var properties = new List<OpcItemPropertyData>(propertyIds.Length);
            foreach (int propertyId in propertyIds)
            {
                object value;
                int error = AddressSpace.TryGetProperty(itemId, propertyId, out value);
                short dataType = GetPropertyDataType(itemId, propertyId);
                if (error != (int)OpcResultCode.S_OK)
                {
                    hasFailure = true;
                }

                properties.Add(new OpcItemPropertyData
                {
                    PropertyId = propertyId,
                    ItemId = error == (int)OpcResultCode.S_OK ? GetPropertyItemId(itemId, propertyId) : null,
                    Description = includeDescriptions ? GetPropertyDescription(propertyId) : null,
                    DataType = dataType,
                    Value = returnPropertyValues && error == (int)OpcResultCode.S_OK
                        ? NormalizePropertyValue(itemId, propertyId, dataType, value)
                        : null,
                    ErrorId = error
                });
            }

            return properties.ToArray();
        }

        /// <summary>
        /// Coerces raw property values to the type GetPropertyDataType reports, so the VARIANT
        /// matches the declared type. A conversion failure throws from here.
        /// </summary>
        private static object NormalizePropertyValue(string itemId, int propertyId, short dataType, object value)
        {
            if (value == null)
            {
                return null;
            }

            switch (propertyId)
            {
                case OpcCanonicalPropertyContract.DataTypePropertyId:
                case OpcCanonicalPropertyContract.QualityPropertyId:
                    return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case OpcCanonicalPropertyContract.ValuePropertyId:
                    return NormalizeCanonicalValue(dataType, value);
                case OpcCanonicalPropertyContract.TimestampPropertyId:
                    return value is DateTime ? (DateTime)value : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case OpcCanonicalPropertyContract.AccessRightsPropertyId:
                case OpcCanonicalPropertyContract.EuTypePropertyId:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case OpcCanonicalPropertyContract.EuInfoPropertyId:
                    return NormalizeEuInfoValue(value);
                default:
                    return NormalizeCanonicalValue(dataType, value);
            }
        }

        /// <summary>
        /// Unlisted VARTYPEs pass the value through unchanged, and VT_EMPTY turns any value into
        /// null.
        /// </summary>
        private static object NormalizeCanonicalValue(short dataType, object value)
        {
            if (value == null)
            {
                return null;
            }

            switch ((VarEnum)dataType)
            {
                case VarEnum.VT_EMPTY:
                    return null;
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
                    return value is DateTime ? (DateTime)value : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_BSTR:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Every array form becomes double[], so WriteNativeVariantForObject writes VT_ARRAY|VT_R8;
        /// e.g. int[] {0, 100} becomes {0.0, 100.0}.
        /// </summary>
        private static object NormalizeEuInfoValue(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is double[] doubles)
            {
                return doubles;
            }

            if (value is IEnumerable<double> enumerable)
            {
                return enumerable.ToArray();
            }

            if (value is Array array)
            {
                double[] values = new double[array.Length];
                for (int index = 0; index < array.Length; index++)
                {
                    values[index] = Convert.ToDouble(array.GetValue(index), CultureInfo.InvariantCulture);
                }

                return values;
            }

            return value;
        }

        private static string FormatPropertyDiagnostics(IEnumerable<OpcItemPropertyData> properties)
        {
            if (properties == null)
            {
                return string.Empty;
            }

            return string.Join("; ", properties.Select(property => string.Format(
                CultureInfo.InvariantCulture,
                "{0}:VT={1},ValueType={2},Error=0x{3:X8}",
                property.PropertyId,
                property.DataType,
                property.Value == null ? "null" : property.Value.GetType().FullName,
                property.ErrorId)).ToArray());
        }

        /// <summary>
        /// Unknown property IDs get an empty description.
        /// </summary>
        private static string GetPropertyDescription(int propertyId)
        {
            switch (propertyId)
            {
                case OpcCanonicalPropertyContract.DataTypePropertyId:
                    return "Data Type";
                case OpcCanonicalPropertyContract.ValuePropertyId:
                    return "Value";
                case OpcCanonicalPropertyContract.QualityPropertyId:
                    return "Quality";
                case OpcCanonicalPropertyContract.TimestampPropertyId:
                    return "Timestamp";
                case OpcCanonicalPropertyContract.AccessRightsPropertyId:
                    return "Access Rights";
                case OpcCanonicalPropertyContract.EuTypePropertyId:
                    return "EU Type";
                case OpcCanonicalPropertyContract.EuInfoPropertyId:
                    return "EU Info";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only the Value property has an ItemID of its own, which is the tag.
        /// </summary>
        private static string GetPropertyItemId(string itemId, int propertyId)
        {
            return propertyId == OpcCanonicalPropertyContract.ValuePropertyId ? itemId : null;
        }

        /// <summary>
        /// Value uses the tag's canonical type and the others are fixed. Unknown IDs are VT_EMPTY,
        /// which NormalizeCanonicalValue turns into null.
        /// </summary>
        private static short GetPropertyDataType(string itemId, int propertyId)
        {
            switch (propertyId)
            {
                case OpcCanonicalPropertyContract.DataTypePropertyId:
                    return (short)VarEnum.VT_I2;
                case OpcCanonicalPropertyContract.ValuePropertyId:
                    return AddressSpace.GetCanonicalDataType(itemId);
                case OpcCanonicalPropertyContract.QualityPropertyId:
                    return (short)VarEnum.VT_I2;
                case OpcCanonicalPropertyContract.TimestampPropertyId:
                    return (short)VarEnum.VT_DATE;
                case OpcCanonicalPropertyContract.AccessRightsPropertyId:
                    return (short)VarEnum.VT_I4;
                case OpcCanonicalPropertyContract.EuTypePropertyId:
                    return (short)VarEnum.VT_I4;
                case OpcCanonicalPropertyContract.EuInfoPropertyId:
                    return unchecked((short)(VarEnum.VT_ARRAY | VarEnum.VT_R8));
                default:
                    return (short)VarEnum.VT_EMPTY;
            }
        }

        /// <summary>
        /// E.g. "7" with 5 elements gives 5, and "-3" or "abc" gives 0.
        /// </summary>
        private static int ParseContinuationPoint(string continuationPoint, int count)
        {
            int startPosition;
            if (string.IsNullOrWhiteSpace(continuationPoint) || !int.TryParse(continuationPoint, NumberStyles.Integer, CultureInfo.InvariantCulture, out startPosition))
            {
                return 0;
            }

            if (startPosition < 0)
            {
                return 0;
            }

            return startPosition <= count ? startPosition : count;
        }

        /// <summary>
        /// maxAge is in milliseconds: int.MaxValue always uses the cache, and 0 or negative always
        /// reads the device. Otherwise the cache is used when its timestamp is at most maxAge ms
        /// old; e.g. with 1000, a value stamped 400 ms ago comes from cache and one 1500 ms old
        /// from the device. The cache is read even when a device read follows.
        /// </summary>
        private static OpcItemValue ReadItemWithMaxAge(string itemId, int maxAge)
        {
            if (maxAge < 0)
            {
                maxAge = 0;
            }

            OpcItemValue cached = AddressSpace.Read(itemId, OpcDataSource.Cache);
            if (maxAge == int.MaxValue)
            {
                return cached;
            }

            if (maxAge > 0)
            {
                double age = (DateTime.UtcNow - cached.TimestampUtc).TotalMilliseconds;
                if (age <= maxAge)
                {
                    return cached;
                }
            }

            return AddressSpace.Read(itemId, OpcDataSource.Device);
        }

        /// <summary>
        /// The low word is masked to 32 bits. Zero, negative or out-of-range file times become the
        /// current time.
        /// </summary>
        private static DateTime FileTimeToDateTime(OpcFileTime fileTime)
        {
            long fileTimeValue = (((long)fileTime.dwHighDateTime) << 32) | (fileTime.dwLowDateTime & 0xFFFFFFFFL);
            if (fileTimeValue <= 0L)
            {
                return DateTime.UtcNow;
            }

            try
            {
                return DateTime.FromFileTimeUtc(fileTimeValue);
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        public int QueryOrganization(out OpcNamespaceType pNameSpaceType)
        {
            CaptureClientAddressFromCurrentCall();
            // Always reports a hierarchical namespace.
            pNameSpaceType = OpcNamespaceType.Hierarchical;
            return (int)OpcResultCode.S_OK;
        }

        public int ChangeBrowsePosition(OpcBrowseDirection dwBrowseDirection, string szString)
        {
            CaptureClientAddressFromCurrentCall();
            string currentPosition = _browsePosition ?? string.Empty;
            // The position changes only on success. Up at the root and invalid paths both return
            // OPC_E_UNKNOWNPATH.
            OpcBrowseMove move = AddressSpace.MoveBrowsePosition(currentPosition, dwBrowseDirection, szString, out string newPosition);
            if (move == OpcBrowseMove.AlreadyAtBeginning)
            {
                Log(CoreLogLevel.Trace, "IOPCBrowseServerAddressSpace.ChangeBrowsePosition: 已在目录树顶端，Up 返回 OPC_E_UNKNOWNPATH");
                return HResults.OPC_E_UNKNOWNPATH;
            }

            if (move == OpcBrowseMove.InvalidPath)
            {
                Log(CoreLogLevel.Warning, string.Format(
                    CultureInfo.InvariantCulture,
                    "IOPCBrowseServerAddressSpace.ChangeBrowsePosition 失败: 方向={0}, 目标={1}, 当前={2}",
                    dwBrowseDirection,
                    szString ?? "<null>",
                    currentPosition));
                return HResults.OPC_E_UNKNOWNPATH;
            }

            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.ChangeBrowsePosition: 方向={0}, 目标={1}, {2} -> {3}",
                dwBrowseDirection,
                szString ?? "<null>",
                currentPosition,
                newPosition));
            _browsePosition = newPosition;
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// The query is lazy: ItemIDs are resolved and filters applied only when the final ToArray
        /// runs.
        /// </summary>
        public int BrowseOPCItemIDs(
            OpcBrowseType dwBrowseFilterType,
            string szFilterCriteria,
            short vtDataTypeFilter,
            int dwAccessRightsFilter,
            out ComTypes.IEnumString ppIEnumString)
        {
            CaptureClientAddressFromCurrentCall();
            string currentPosition = _browsePosition ?? string.Empty;

            // 取当前浏览位置下的全部条目并解析完整 ItemID，再按过滤条件筛选。
            IEnumerable<BrowseCandidate> candidates = AddressSpace.Browse(currentPosition, dwBrowseFilterType)
                .Select(name => new BrowseCandidate
                {
                    BrowseName = name,
                    ResolvedItemId = ResolveBrowseCandidateItemId(currentPosition, name, dwBrowseFilterType)
                });

            if (!string.IsNullOrWhiteSpace(szFilterCriteria) && !IsMatchAllFilter(szFilterCriteria))
            {
                candidates = candidates.Where(item => MatchesBrowseFilter(item.BrowseName, szFilterCriteria));
            }

            // Type and access filters are skipped for Branch browsing. Entries whose ItemID cannot
            // be resolved drop out once either filter applies.
            if (vtDataTypeFilter != (short)VarEnum.VT_EMPTY && dwBrowseFilterType != OpcBrowseType.Branch)
            {
                candidates = candidates.Where(item =>
                    !string.IsNullOrEmpty(item.ResolvedItemId) &&
                    AddressSpace.GetCanonicalDataType(item.ResolvedItemId) == vtDataTypeFilter);
            }

            // An item passes if its access rights share any bit with the filter.
            if (dwAccessRightsFilter != 0 &&
                dwBrowseFilterType != OpcBrowseType.Branch)
            {
                candidates = candidates.Where(item =>
                    !string.IsNullOrEmpty(item.ResolvedItemId) &&
                    (AddressSpace.GetAccessRights(item.ResolvedItemId) & dwAccessRightsFilter) != 0);
            }

            // Browse names, not full ItemIDs, are returned.
            string[] names = candidates.Select(item => item.BrowseName).ToArray();
            ppIEnumString = new StringEnumerator(names);
            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCBrowseServerAddressSpace.BrowseOPCItemIDs: 位置={0}, 过滤类型={1}, 过滤器={2}, 类型过滤={3}, 权限过滤={4}, 返回={5} 项[{6}]",
                currentPosition,
                dwBrowseFilterType,
                szFilterCriteria ?? "<null>",
                vtDataTypeFilter,
                dwAccessRightsFilter,
                names.Length,
                string.Join(",", names)));
            return (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// 把浏览得到的名称解析为完整 OPC ItemID；无法解析时返回空串。
        /// </summary>
        internal static string ResolveBrowseCandidateItemId(string currentPosition, string browseName, OpcBrowseType browseType)
        {
            if (string.IsNullOrWhiteSpace(browseName))
            {
                return string.Empty;
            }

            // Flat 模式下名称本身就是 ItemID
            if (browseType == OpcBrowseType.Flat)
            {
                return browseName;
            }

            // Branch / Items 模式：需要按当前位置解析完整 ItemID。
            string resolved;
            // SharedAddressSpace is the same instance as AddressSpace.
            if (!SharedAddressSpace.TryResolveItemId(currentPosition, browseName, out resolved))
            {
                return string.Empty;
            }

            return resolved;
        }

        /// <summary>
        /// Blank, "*" and "*.*" all match everything; "*.*" does not require a dot.
        /// </summary>
        internal static bool IsMatchAllFilter(string filter)
        {
            string normalized = string.IsNullOrWhiteSpace(filter) ? string.Empty : filter.Trim();
            return normalized.Length == 0 || normalized == "*" || normalized == "*.*";
        }

        /// <summary>
        /// Only '*' is a wildcard, compared case-insensitively, and the parts must appear in order.
        /// E.g. "Tank*Level" matches "tank1.level" but not "Tank1.LevelX", and "*Temp" requires the
        /// name to end with Temp.
        /// </summary>
        internal static bool MatchesBrowseFilter(string value, string filter)
        {
            string candidate = value ?? string.Empty;
            string pattern = string.IsNullOrWhiteSpace(filter) ? string.Empty : filter.Trim();
            if (pattern.Length == 0)
            {
                return true;
            }

            string[] parts = pattern.Split(new[] { '*' });
            bool anchorStart = !pattern.StartsWith("*", StringComparison.Ordinal);
            bool anchorEnd = !pattern.EndsWith("*", StringComparison.Ordinal);
            int cursor = 0;

            for (int index = 0; index < parts.Length; index++)
            {
                string part = parts[index];
                if (part.Length == 0)
                {
                    continue;
                }

                int found = candidate.IndexOf(part, cursor, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }

                // Without a leading '*', the first part has to sit at position 0.
                if (index == 0 && anchorStart && found != 0)
                {
                    return false;
                }

                cursor = found + part.Length;
            }

            if (!anchorEnd)
            {
                return true;
            }

            string lastPart = parts.LastOrDefault(segment => segment.Length > 0);
            if (lastPart == null)
            {
                return string.Equals(candidate, pattern, StringComparison.OrdinalIgnoreCase);
            }

            // The end check is separate because the forward scan takes first occurrences; e.g.
            // "A*B" on "AB_B" finds B at 1 but still passes because the name ends with B.
            return candidate.EndsWith(lastPart, StringComparison.OrdinalIgnoreCase);
        }

        public int GetItemID(string szItemDataID, out IntPtr szItemID)
        {
            CaptureClientAddressFromCurrentCall();
            string currentPosition = _browsePosition ?? string.Empty;
            // Resolves relative to the current browse position; the returned string belongs to the
            // caller.
            if (!AddressSpace.TryResolveItemId(currentPosition, szItemDataID, out string resolvedItemId))
            {
                szItemID = IntPtr.Zero;
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            szItemID = Marshal.StringToCoTaskMemUni(resolvedItemId);
            return (int)OpcResultCode.S_OK;
        }

        public int BrowseAccessPaths(string szItemID, out ComTypes.IEnumString ppIEnumString)
        {
            CaptureClientAddressFromCurrentCall();
            // Known items have no access paths, so an empty enumerator is returned.
            if (!AddressSpace.Contains(szItemID))
            {
                ppIEnumString = null;
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            ppIEnumString = new StringEnumerator(Array.Empty<string>());
            return (int)OpcResultCode.S_OK;
        }

        public int QueryAvailableProperties(
            string szItemID,
            ref int pdwCount,
            out int[] ppPropertyIDs,
            out IntPtr[] ppDescriptions,
            out short[] ppvtDataTypes)
        {
            CaptureClientAddressFromCurrentCall();
            ppPropertyIDs = null;
            ppDescriptions = null;
            ppvtDataTypes = null;

            // The incoming pdwCount is only checked for being negative; its value does not limit
            // the output.
            if (pdwCount < 0)
            {
                pdwCount = 0;
                return HResults.E_INVALIDARG;
            }

            if (!AddressSpace.Contains(szItemID))
            {
                pdwCount = 0;
                return HResults.OPC_E_UNKNOWNITEMID;
            }

            // Distinct removes duplicate IDs, and descriptions and types are looked up in the same
            // order.
            int[] propertyIds = GetAvailablePropertyIds(szItemID).Distinct().ToArray();
            string[] descriptions = propertyIds.Select(GetPropertyDescription).ToArray();
            short[] dataTypes = propertyIds
                .Select(propertyId => GetPropertyDataType(szItemID, propertyId))
                .ToArray();

            pdwCount = 0;
            try
            {
                ppPropertyIDs = propertyIds.ToArray();
                IntPtr[] descriptionPointers = new IntPtr[descriptions.Length];
                for (int index = 0; index < descriptions.Length; index++)
                {
                    descriptionPointers[index] = Marshal.StringToCoTaskMemUni(descriptions[index] ?? string.Empty);
                }

                ppDescriptions = descriptionPointers;
                ppvtDataTypes = dataTypes.ToArray();
                pdwCount = propertyIds.Length;
            }
            catch (Exception ex)
            {
                Log(CoreLogLevel.Error, "IOPCItemProperties.QueryAvailableProperties 分配返回结构失败。", ex);
                ppPropertyIDs = null;
                ppDescriptions = null;
                ppvtDataTypes = null;
                pdwCount = 0;
                return HResults.E_FAIL;
            }

            Log(CoreLogLevel.Trace, string.Format(
                CultureInfo.InvariantCulture,
                "IOPCItemProperties.QueryAvailableProperties: ItemId={0}, Count={1}, Ids=[{2}]",
                szItemID,
                pdwCount,
                string.Join(",", propertyIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray())));

            return (int)OpcResultCode.S_OK;
        }

        public int GetItemProperties(
            string szItemID,
            int dwCount,
            int[] pdwPropertyIDs,
            out object[] ppvData,
            out int[] ppErrors)
        {
            CaptureClientAddressFromCurrentCall();
            ppvData = null;
            ppErrors = null;

            if (dwCount < 0)
            {
                Log(CoreLogLevel.Warning, "IOPCItemProperties.GetItemProperties 参数无效：dwCount 小于 0。");
                return HResults.E_INVALIDARG;
            }

            if (dwCount > 0)
            {
                if (pdwPropertyIDs == null || pdwPropertyIDs.Length < dwCount)
                {
                    Log(CoreLogLevel.Warning, "IOPCItemProperties.GetItemProperties 参数无效：pdwPropertyIDs 与 dwCount 不匹配。");
                    return HResults.E_INVALIDARG;
                }
            }

            object[] values = new object[dwCount];
            int[] errors = new int[dwCount];

            // Unknown items still return filled arrays with OPC_E_UNKNOWNITEMID per property and
            // S_FALSE, not a call failure. Values are returned raw, without the normalization
            // GetProperties applies.
            if (!AddressSpace.Contains(szItemID))
            {
                for (int index = 0; index < dwCount; index++)
                {
                    errors[index] = HResults.OPC_E_UNKNOWNITEMID;
                }

                ppvData = values;
                ppErrors = errors;
                return (int)OpcResultCode.S_FALSE;
            }

            for (int index = 0; index < dwCount; index++)
            {
                object value;
                int error = AddressSpace.TryGetProperty(szItemID, pdwPropertyIDs[index], out value);
                values[index] = value;
                errors[index] = error;
            }

            ppvData = values;
            ppErrors = errors;
            return errors.Any(error => error != (int)OpcResultCode.S_OK)
                ? (int)OpcResultCode.S_FALSE
                : (int)OpcResultCode.S_OK;
        }

        public int LookupItemIDs(
            string szItemID,
            int dwCount,
            int[] pdwPropertyIDs,
            out IntPtr[] ppszNewItemIDs,
            out int[] ppErrors)
        {
            CaptureClientAddressFromCurrentCall();
            ppszNewItemIDs = null;
            ppErrors = null;

            if (dwCount < 0)
            {
                Log(CoreLogLevel.Warning, "IOPCItemProperties.LookupItemIDs 参数无效：dwCount 小于 0。");
                return HResults.E_INVALIDARG;
            }

            if (dwCount > 0)
            {
                if (pdwPropertyIDs == null || pdwPropertyIDs.Length < dwCount)
                {
                    Log(CoreLogLevel.Warning, "IOPCItemProperties.LookupItemIDs 参数无效：pdwPropertyIDs 与 dwCount 不匹配。");
                    return HResults.E_INVALIDARG;
                }
            }

            string[] itemIds = new string[dwCount];
            int[] errors = new int[dwCount];

            if (!AddressSpace.Contains(szItemID))
            {
                for (int index = 0; index < dwCount; index++)
                {
                    errors[index] = HResults.OPC_E_UNKNOWNITEMID;
                }

                ppszNewItemIDs = ToCoTaskMemStringArray(itemIds);
                ppErrors = errors;
                return (int)OpcResultCode.S_FALSE;
            }

            for (int index = 0; index < dwCount; index++)
            {
                // Only the Value property maps to an ItemID, the tag itself; other IDs get a null
                // pointer and OPC_E_UNKNOWNPROPERTYID.
                if (pdwPropertyIDs[index] == OpcCanonicalPropertyContract.ValuePropertyId)
                {
                    itemIds[index] = szItemID;
                    errors[index] = (int)OpcResultCode.S_OK;
                }
                else
                {
                    itemIds[index] = null;
                    errors[index] = HResults.OPC_E_UNKNOWNPROPERTYID;
                }
            }

            ppszNewItemIDs = ToCoTaskMemStringArray(itemIds);
            ppErrors = errors;
            return errors.Any(error => error != (int)OpcResultCode.S_OK)
                ? (int)OpcResultCode.S_FALSE
                : (int)OpcResultCode.S_OK;
        }

        /// <summary>
        /// Data held per HDA server handle: the normalized ItemId, and the client handle echoed in
        /// every result for that handle.
        /// </summary>
        private sealed class OpcHdaHandleEntry
        {
            internal string ItemId;
            internal int ClientHandle;
        }
    }
}
