/*
 * Runs a registered process-data server end to end through COM and records each outcome as a
 * pass/fail check in a SelfTestReport. Run wraps RunCore so that an exception becomes one more
 * failed check and the summary still prints. The exit code is 1 when any check failed. RunCore
 * creates the server and adds one group with a counter item and a clock item. It then tests sync
 * and async I/O, callbacks, properties and browsing, and passes the group's sync I/O and counter
 * handle to RunAeHdaCore for the event and history tests. Last, it makes the group public and
 * removes it. The steps share the server instance, the group and the counter value they write, so
 * their order matters.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.InteropServices.ComTypes;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    internal static class OpcDaTestClient
	{
        /// <summary>
        /// 进程内 OPC DA 测试客户端。
        /// 覆盖：实例化 → 添加组 → 读/写位号 → 连接点回调 → 属性/浏览/公共组/枚举 → AE/HDA 全套。
        /// </summary>
        internal static int Run()
		{
            // The report collects every check, and its Failed count decides the exit code below.
            var report = new SelfTestReport();
            Console.WriteLine("开始 OPC DA 测试客户端联调...");
            try
            {
                // Any exception that escapes the test sequence is caught below and recorded as a
                // failed check instead of ending the process. This includes a COMException thrown
                // by a connection-point call. The summary still prints afterwards.
                RunCore(report);
            }
            catch (Exception error)
            {
                report.Check("自测过程中抛出异常", false, error.GetType().Name + ": " + error.Message);
            }
            Console.WriteLine(report.Summary);
            // Returns 1 when at least one check failed, otherwise 0. For example, 20 passes and 1
            // failure gives 1.
            return report.Failed != 0 ? 1 : 0;
        }

        private static void RunCore(SelfTestReport report)
        {
            // The ProgID comes from the server's own identity settings, so the client creates
            // whichever server this build is configured to register.
            var identity = OpcDaServerCom.CurrentIdentitySettings;
            // throwOnError is false, so an unregistered ProgID yields null instead of an
            // exception. The check records this and the method stops, since no later step can run
            // without a server.
            Type serverType = Type.GetTypeFromProgID(identity.ProgId, false);
            report.Check("ProgID 已注册: " + identity.ProgId, serverType != null);
            if (serverType == null)
            {
                return;
            }

            // The raw object is kept because many later interfaces are obtained from it by cast,
            // and each cast performs a QueryInterface.
            object rawServer = Activator.CreateInstance(serverType);
            var server = rawServer as IOPCServer;
            report.Check("CoCreateInstance + QI IOPCServer", server != null);
            if (server == null)
            {
                return;
            }

            int groupHandle = 0;
            int revisedRate = 0;
            object groupObject = null;
            Guid groupInterface = typeof(IOPCAsyncIO2).GUID;
            // groupInterface requests IOPCAsyncIO2, and groupObject receives the new group.
            // groupHandle is the server handle that is reused at the end by RemoveGroup and
            // RemovePublicGroup.
            int hr = server.AddGroup("SelfTestGroup", 1, 1000, 100, IntPtr.Zero, IntPtr.Zero,
                CultureInfo.InvariantCulture.LCID,
                out groupHandle, out revisedRate, ref groupInterface, out groupObject);
            report.Check("IOPCServer.AddGroup", hr == OpcHr.OK,
                "HRESULT=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));
            if (hr != OpcHr.OK)
            {
                return;
            }

            // All group interfaces are taken from the one group object. Each cast yields null when
            // the group does not implement that interface.
            var groupMgt = groupObject as IOPCItemMgt;
            var syncIo = groupObject as IOPCSyncIO;
            var asyncIo = groupObject as IOPCAsyncIO2;
            var publicState = groupObject as IOPCPublicGroupStateMgt;
            var groupConnectionPoints = groupObject as System.Runtime.InteropServices.ComTypes.IConnectionPointContainer;
            // Public-group management lives on the server object, not on the group.
            var publicGroups = server as IOPCServerPublicGroups;
            report.Check("组对象提供预期接口",
                groupMgt != null && syncIo != null && asyncIo != null && publicState != null
                && groupConnectionPoints != null && publicGroups != null);
            // A missing interface stops RunCore, because every later block calls at least one of
            // these interfaces without a null check.
            if (groupMgt == null || syncIo == null || asyncIo == null || publicState == null
                || groupConnectionPoints == null || publicGroups == null)
            {
                return;
            }

            // 添加位号：一个可写整数，一个时钟。
            var itemDefs = new[]
            {
                new OpcItemDef { szAccessPath = string.Empty, szItemID = "Simulation.Counter", bActive = 1, hClient = 2001, vtRequestedDataType = (short)VarEnum.VT_I4, wReserved = 0, dwBlobSize = 0, pBlob = IntPtr.Zero },
                new OpcItemDef { szAccessPath = string.Empty, szItemID = "Simulation.Clock.UtcNow", bActive = 1, hClient = 2002, vtRequestedDataType = (short)VarEnum.VT_DATE, wReserved = 0, dwBlobSize = 0, pBlob = IntPtr.Zero }
            };
            OpcItemResult[] itemResults;
            int[] itemErrors;
            // The counter is requested as VT_I4 with client handle 2001, and the clock as VT_DATE
            // with 2002. Per-item errors come back in the same order as itemDefs.
            int addHr = groupMgt.AddItems(itemDefs.Length, itemDefs, out itemResults, out itemErrors);
            // The check fails if either item failed. Only a failed counter stops the run; a failed
            // clock only skips the clock test through clockHandle.
            report.Check("IOPCItemMgt.AddItems", addHr == OpcHr.OK && itemErrors[0] == OpcHr.OK && itemErrors[1] == OpcHr.OK,
                "HRESULT=0x" + addHr.ToString("X8", CultureInfo.InvariantCulture)
                + ", item=0x" + itemErrors[0].ToString("X8", CultureInfo.InvariantCulture));
            if (itemErrors[0] != OpcHr.OK)
            {
                return;
            }

            int[] serverHandles = { itemResults[0].hServer };
            // Zero marks a clock item that was not added, and the branch below then records a
            // failure instead of polling.
            int clockHandle = itemErrors[1] == OpcHr.OK ? itemResults[1].hServer : 0;

            // 同步写 + 设备读回。
            object[] values = { 123 };
            int[] errors;
            // Writes 123 to the counter. The device read below and GetItemProperties later both
            // expect this same value, so nothing in between may write the counter.
            int writeHr = syncIo.Write(1, serverHandles, values, out errors);
            report.Check("IOPCSyncIO.Write", writeHr == OpcHr.OK && errors[0] == OpcHr.OK,
                "HRESULT=0x" + writeHr.ToString("X8", CultureInfo.InvariantCulture)
                + ", item=0x" + errors[0].ToString("X8", CultureInfo.InvariantCulture));

            OpcItemState[] states;
            int[] itemErrorsOut;
            // OPC_DS_DEVICE reads from the device rather than the cache, so reading back 123 shows
            // that the write reached the source.
            int readHr = syncIo.Read(OpcDataSource.OPC_DS_DEVICE, 1, serverHandles, out states, out itemErrorsOut);
            // Convert.ToInt32 accepts whatever numeric variant type the server returned, so the
            // comparison does not depend on VT_I4 being kept.
            bool readOk = readHr == OpcHr.OK
                && itemErrorsOut[0] == OpcHr.OK
                && states != null
                && states.Length == 1
                && Convert.ToInt32(states[0].vDataValue, CultureInfo.InvariantCulture) == 123;
            // The value text is built separately so that the message still works when states is
            // null or empty.
            report.Check("IOPCSyncIO.Read 回读写入值", readOk,
                "HRESULT=0x" + readHr.ToString("X8", CultureInfo.InvariantCulture)
                + ", value=" + (states != null && states.Length > 0
                    ? Convert.ToString(states[0].vDataValue, CultureInfo.InvariantCulture)
                    : "<none>"));

            // 时钟项：轮询缓存，直到质量 Good 且时间戳与当前时间相差不超过 5 秒。
            if (clockHandle != 0)
            {
                OpcItemState[] clockStates = null;
                int[] clockErrors = null;
                int clockReadHr = 1;
                bool clockReady = false;
                // Makes up to 24 cache reads spaced 250 ms apart, which gives the item about six
                // seconds to become ready before the check fails.
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    clockReadHr = syncIo.Read(OpcDataSource.OPC_DS_CACHE, 1, new[] { clockHandle }, out clockStates, out clockErrors);
                    // A reading counts only when all of these hold: the call and the item succeed,
                    // both bits of 0xC0 are set in the quality, the timestamp is within 5 seconds
                    // of now, and a value exists. The FILETIME is rebuilt from its halves, with
                    // the low half cast to uint. Without that cast, a low word such as 0x80000000
                    // (int -2147483648) would be sign-extended and would overwrite the high word
                    // during the OR.
                    if (clockReadHr == OpcHr.OK && clockErrors != null && clockErrors[0] == OpcHr.OK && clockStates != null && clockStates.Length == 1
                        && (clockStates[0].wQuality & 0xC0) == 0xC0
                        && Math.Abs((DateTime.UtcNow - DateTime.FromFileTimeUtc(
                            ((long)clockStates[0].ftTimeStamp.dwHighDateTime << 32) | (uint)clockStates[0].ftTimeStamp.dwLowDateTime).ToUniversalTime()).TotalSeconds) <= 5
                        && clockStates[0].vDataValue != null)
                    {
                        clockReady = true;
                        break;
                    }
                    // Pauses between attempts so the cache can update; no pause follows a success,
                    // because of the break.
                    Thread.Sleep(250);
                }
                // The message shows the last attempt's HRESULT, quality and value, which explains
                // why the polling never succeeded.
                report.Check("Simulation.Clock.UtcNow 由 OPC 内部供货（质量 Good、时间戳 ≤5s，不经引擎）",
                    clockReady,
                    "HRESULT=0x" + clockReadHr.ToString("X8", CultureInfo.InvariantCulture)
                    + ", quality=" + (clockStates != null && clockStates.Length > 0 ? clockStates[0].wQuality.ToString(CultureInfo.InvariantCulture) : "<none>")
                    + ", value=" + (clockStates != null && clockStates.Length > 0 ? Convert.ToString(clockStates[0].vDataValue, CultureInfo.InvariantCulture) : "<none>"));
            }
            else
            {
                report.Check("Simulation.Clock.UtcNow 由 OPC 内部供货（质量 Good、时间戳 ≤5s，不经引擎）",
                    false, "Clock 项未加入组");
            }

            // 连接点回调（自定义接口 IOPCDataCallback）。
            var testCallback = new TestOpcDataCallback();
            // The data connection point is found by the IID of IOPCDataCallback.
            // FindConnectionPoint and Advise throw COMException on failure, and Run records that
            // as a failed check.
            Guid callbackIid = typeof(IOPCDataCallback).GUID;
            IConnectionPoint callbackConnectionPoint;
            groupConnectionPoints.FindConnectionPoint(ref callbackIid, out callbackConnectionPoint);
            int cookie;
            // The cookie identifies this advise and must be passed to Unadvise once the async
            // tests are done.
            callbackConnectionPoint.Advise(testCallback, out cookie);

            // 服务器与组都应提供 IOPCHDA_DataCallback 连接点。
            Guid hdaCallbackIid = typeof(IOPCHDA_DataCallback).GUID;
            // The cookies stay 0 and the flags stay false if any call in the blocks below throws.
            // The check then fails without stopping the run.
            int serverHdaCookie = 0, groupHdaCookie = 0;
            bool serverHdaPoint = false, groupHdaPoint = false;
            try
            {
                // The server's container is reached through the raw object. If that object is not
                // a container, serverHdaPoint stays false.
                var serverConnectionPoints = rawServer as System.Runtime.InteropServices.ComTypes.IConnectionPointContainer;
                if (serverConnectionPoints != null)
                {
                    IConnectionPoint serverHdaConnectionPoint;
                    serverConnectionPoints.FindConnectionPoint(ref hdaCallbackIid, out serverHdaConnectionPoint);
                    // Each HDA point is advised with a fresh TestHdaDataCallback and then
                    // unadvised at once. Only a positive cookie counts as proof that the point
                    // works.
                    serverHdaConnectionPoint.Advise(new TestHdaDataCallback(), out serverHdaCookie);
                    serverHdaPoint = serverHdaCookie > 0;
                    serverHdaConnectionPoint.Unadvise(serverHdaCookie);
                }
            }
            catch (COMException)
            {
            }
            try
            {
                IConnectionPoint groupHdaConnectionPoint;
                // The group is probed the same way, using the container obtained earlier.
                groupConnectionPoints.FindConnectionPoint(ref hdaCallbackIid, out groupHdaConnectionPoint);
                groupHdaConnectionPoint.Advise(new TestHdaDataCallback(), out groupHdaCookie);
                groupHdaPoint = groupHdaCookie > 0;
                groupHdaConnectionPoint.Unadvise(groupHdaCookie);
            }
            catch (COMException)
            {
            }

            report.Check("IConnectionPointContainer + IOPCHDA_DataCallback 连接点（HDA 规范必须项，服务器与组两处）",
                serverHdaPoint && groupHdaPoint,
                "server cookie=" + serverHdaCookie.ToString(CultureInfo.InvariantCulture)
                + ", group cookie=" + groupHdaCookie.ToString(CultureInfo.InvariantCulture));

            // 异步读取 + 刷新。
            int transactionId = 0;
            int[] asyncErrors = null;
            // Requests an asynchronous read of the counter with transaction id 9001. transactionId
            // receives the server's cancel id, and the data arrives through the advised callback.
            int asyncReadHr = asyncIo.Read(1, serverHandles, 9001, out transactionId, out asyncErrors);
            report.Check("IOPCAsyncIO2.Read", asyncReadHr == OpcHr.OK,
                "HRESULT=0x" + asyncReadHr.ToString("X8", CultureInfo.InvariantCulture));

            int refreshCancelId = 0;
            // Refresh2 from the device uses transaction id 9002 and also completes through the
            // callback.
            int refreshHr = asyncIo.Refresh2(OpcDataSource.OPC_DS_DEVICE, 9002, out refreshCancelId);
            report.Check("IOPCAsyncIO2.Refresh2", refreshHr == OpcHr.OK,
                "HRESULT=0x" + refreshHr.ToString("X8", CultureInfo.InvariantCulture));

            // Waits up to 3000 ms for the callback object to report a read completion. Unadvise
            // follows this wait so that a late completion can still reach the callback.
            bool callbackReceived = testCallback.WaitForReadComplete(3000);
            report.Check("IOPCDataCallback.OnReadComplete 回调到达", callbackReceived);

            callbackConnectionPoint.Unadvise(cookie);

            // 属性接口。
            var itemProps = rawServer as IOPCItemProperties;
            // Property access is queried from the server object, not from the group.
            report.Check("QI IOPCItemProperties", itemProps != null);
            if (itemProps != null)
            {
                int propCount = 0;
                int[] propIds = null;
                IntPtr[] descriptions = null;
                short[] dataTypes = null;
                // Requests the counter's property list. Each of the three arrays must have exactly
                // propCount entries.
                int qapHr = itemProps.QueryAvailableProperties("Simulation.Counter", ref propCount, out propIds, out descriptions, out dataTypes);
                bool qapOk = qapHr == OpcHr.OK && propCount > 0
                    && propIds != null && propIds.Length == propCount
                    && descriptions != null && descriptions.Length == propCount
                    && dataTypes != null && dataTypes.Length == propCount;
                report.Check("IOPCItemProperties.QueryAvailableProperties 计数与数组一致", qapOk,
                    "HRESULT=0x" + qapHr.ToString("X8", CultureInfo.InvariantCulture)
                    + ", count=" + propCount.ToString(CultureInfo.InvariantCulture));
                // Using an empty array when propIds is null makes IndexOf return -1, so the check
                // fails instead of throwing.
                int valueIndex = Array.IndexOf(propIds ?? new int[0], 2);
                report.Check("QueryAvailableProperties 含 PROPERTY_VALUE(2)", valueIndex >= 0);

                object[] propValues = null;
                int[] propErrors = null;
                // Reads property id 2 of the counter. S_FALSE is accepted for the whole call as
                // long as the single item error is OK, and the value must still be the 123 written
                // earlier.
                int getPropHr = itemProps.GetItemProperties("Simulation.Counter", 1, new[] { 2 }, out propValues, out propErrors);
                bool valueOk = (getPropHr == OpcHr.OK || getPropHr == OpcHr.S_FALSE)
                    && propErrors != null && propErrors[0] == OpcHr.OK
                    && propValues != null && propValues[0] != null
                    && Convert.ToInt32(propValues[0], CultureInfo.InvariantCulture) == 123;
                report.Check("IOPCItemProperties.GetItemProperties 返回写入值", valueOk,
                    "HRESULT=0x" + getPropHr.ToString("X8", CultureInfo.InvariantCulture));

                int unknownCount = 0;
                int[] unknownIds = null;
                IntPtr[] unknownDescriptions = null;
                short[] unknownDataTypes = null;
                // An unknown item must give HRESULT 0xC0040007 and leave the count at 0.
                int unknownHr = itemProps.QueryAvailableProperties("No.Such.Item", ref unknownCount, out unknownIds, out unknownDescriptions, out unknownDataTypes);
                report.Check("QueryAvailableProperties 未知位号返回 OPC_E_UNKNOWNITEMID",
                    unknownHr == HResults.OPC_E_UNKNOWNITEMID && unknownCount == 0,
                    "HRESULT=0x" + unknownHr.ToString("X8", CultureInfo.InvariantCulture));
            }

            // 浏览器。
            var browse = rawServer as IOPCBrowse;
            report.Check("QI IOPCBrowse", browse != null);

            // GetProperties：已知位号返回属性列表，未知位号记错误。
            if (browse != null)
            {
                IntPtr propertyListPtr = IntPtr.Zero;
                // The returned block is read as two ints: the item error at offset 0 and the
                // property count at offset 4.
                int getPropByIdHr = browse.GetProperties(1, new[] { "Simulation.Counter" }, true, 0, new int[0], out propertyListPtr);
                // -1 is used when no block came back, so the error test fails and the message
                // prints FFFFFFFF.
                int getPropItemError = propertyListPtr == IntPtr.Zero ? -1 : Marshal.ReadInt32(propertyListPtr);
                int propListCount = propertyListPtr == IntPtr.Zero ? 0 : Marshal.ReadInt32(propertyListPtr, 4);
                report.Check("IOPCBrowse.GetProperties 返回属性列表", getPropByIdHr == OpcHr.OK && getPropItemError == OpcHr.OK && propListCount > 0,
                    "HRESULT=0x" + getPropByIdHr.ToString("X8", CultureInfo.InvariantCulture)
                    + ", itemError=0x" + getPropItemError.ToString("X8", CultureInfo.InvariantCulture)
                    + ", count=" + propListCount.ToString(CultureInfo.InvariantCulture));
                IntPtr unknownListPtr = IntPtr.Zero;
                // For an unknown ID, the whole call must return S_FALSE while the item error in
                // the block is 0xC0040007.
                int unknownHr = browse.GetProperties(1, new[] { "No.Such.Item" }, false, 0, new int[0], out unknownListPtr);
                int unknownItemError = unknownListPtr == IntPtr.Zero ? -1 : Marshal.ReadInt32(unknownListPtr);
                report.Check("IOPCBrowse.GetProperties 未知位号记为 S_FALSE + OPC_E_UNKNOWNITEMID",
                    unknownHr == OpcHr.S_FALSE && unknownItemError == HResults.OPC_E_UNKNOWNITEMID,
                    "HRESULT=0x" + unknownHr.ToString("X8", CultureInfo.InvariantCulture));
            }

            // 事件服务器与历史访问。
            RunAeHdaCore(report, rawServer, syncIo, serverHandles);

            // 公共化 + 公共组接口 + 枚举器。
            int isPublic = 0;
            // The group was created by AddGroup, so it must report private (0) before
            // MoveToPublic. RunAeHdaCore has already written 456 to the counter by this point,
            // which is why it runs after the property check that expects 123.
            int stateHr = publicState.GetState(out isPublic);
            report.Check("IOPCPublicGroupStateMgt.GetState(私有组)", stateHr == OpcHr.OK && isPublic == 0,
                "isPublic=" + isPublic.ToString(CultureInfo.InvariantCulture));

            // Every step below expects public-group behaviour, so they must all come after this
            // call.
            int moveHr = publicState.MoveToPublic();
            report.Check("IOPCPublicGroupStateMgt.MoveToPublic", moveHr == OpcHr.OK,
                "HRESULT=0x" + moveHr.ToString("X8", CultureInfo.InvariantCulture));

            // A private lookup by name must now fail with OPC_E_PUBLIC. No later step reads
            // groupObject.
            int publicLookupHr = server.GetGroupByName("SelfTestGroup", ref groupInterface, out groupObject);
            report.Check("公共化后 GetGroupByName 返回 OPC_E_PUBLIC", publicLookupHr == OpcHr.OPC_E_PUBLIC,
                "HRESULT=0x" + publicLookupHr.ToString("X8", CultureInfo.InvariantCulture));

            object publicGroupObject = null;
            // The same name must be found through the public-group interface, using the same
            // requested IID.
            int publicGetHr = publicGroups.GetPublicGroupByName("SelfTestGroup", ref groupInterface, out publicGroupObject);
            report.Check("IOPCServerPublicGroups.GetPublicGroupByName", publicGetHr == OpcHr.OK,
                "HRESULT=0x" + publicGetHr.ToString("X8", CultureInfo.InvariantCulture));

            // Both enumerators request IEnumString, and only their HRESULTs are checked.
            Guid enumIid = typeof(System.Runtime.InteropServices.ComTypes.IEnumString).GUID;
            object privateEnum = null;
            int privateEnumHr = server.CreateGroupEnumerator((int)OpcEnumScope.OPC_ENUM_PRIVATE, ref enumIid, out privateEnum);
            report.Check("CreateGroupEnumerator(私有)", privateEnumHr == OpcHr.OK,
                "HRESULT=0x" + privateEnumHr.ToString("X8", CultureInfo.InvariantCulture));

            object publicEnum = null;
            int publicEnumHr = server.CreateGroupEnumerator((int)OpcEnumScope.OPC_ENUM_PUBLIC, ref enumIid, out publicEnum);
            report.Check("CreateGroupEnumerator(公共)", publicEnumHr == OpcHr.OK,
                "HRESULT=0x" + publicEnumHr.ToString("X8", CultureInfo.InvariantCulture));

            // Removing the now-public group through the private RemoveGroup must fail with
            // OPC_E_PUBLIC. The groupHandle from AddGroup still identifies the group.
            int removePublicHr = server.RemoveGroup(groupHandle, 1);
            report.Check("公共组上的 RemoveGroup 返回 OPC_E_PUBLIC", removePublicHr == OpcHr.OPC_E_PUBLIC,
                "HRESULT=0x" + removePublicHr.ToString("X8", CultureInfo.InvariantCulture));

            // Public removal must then succeed. This is the last step, so the group no longer
            // exists when RunCore returns.
            int removePublicGroupHr = publicGroups.RemovePublicGroup(groupHandle, 1);
            report.Check("IOPCServerPublicGroups.RemovePublicGroup", removePublicGroupHr == OpcHr.OK,
                "HRESULT=0x" + removePublicGroupHr.ToString("X8", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 事件服务器与历史访问的进程内深测。
        /// </summary>
        private static void RunAeHdaCore(SelfTestReport report, object serverInstance, IOPCSyncIO syncIo, int[] serverHandles)
        {
            // The event and history interfaces come from the same server object as the DA
            // interfaces. If any is missing, the four checks show which one, and the method
            // returns.
            var eventServer = serverInstance as IOPCEventServer;
            var hdaServer = serverInstance as IOPCHDA_Server;
            var hdaSyncRead = serverInstance as IOPCHDA_SyncRead;
            var hdaSyncUpdate = serverInstance as IOPCHDA_SyncUpdate;
            report.Check("QI IOPCEventServer", eventServer != null);
            report.Check("QI IOPCHDA_Server", hdaServer != null);
            report.Check("QI IOPCHDA_SyncRead", hdaSyncRead != null);
            report.Check("QI IOPCHDA_SyncUpdate", hdaSyncUpdate != null);
            if (eventServer == null || hdaServer == null || hdaSyncRead == null || hdaSyncUpdate == null)
            {
                return;
            }

            // GetStatus：偏移 24 处为服务器状态，1=RUNNING。
            IntPtr statusPointer;
            // The status block is CoTaskMem memory owned by the caller. It is freed below after
            // the state is read.
            int statusHr = eventServer.GetStatus(out statusPointer);
            // -1 is used for a null pointer so that the RUNNING test fails.
            int serverState = statusPointer == IntPtr.Zero ? -1 : Marshal.ReadInt32(statusPointer, 24);
            report.Check("IOPCEventServer.GetStatus(RUNNING)", statusHr == OpcHr.OK && serverState == 1,
                "state=" + serverState.ToString());
            if (statusPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(statusPointer);
            }

            // 全事件类别（7 = 全部事件类型），至少两类。
            int categoryCount = 0;
            int[] categoryIds = null;
            IntPtr[] categoryDescPointers = null;
            // Only the length of the IDs array is compared with the count, and at least two
            // categories are required. The description pointers are not read.
            int categoriesHr = eventServer.QueryEventCategories(7, ref categoryCount,
                out categoryIds, out categoryDescPointers);
            report.Check("QueryEventCategories(ALL)", categoriesHr == OpcHr.OK && categoryCount >= 2
                && categoryIds != null && categoryIds.Length == categoryCount,
                "count=" + categoryCount.ToString());

            // 创建事件订阅：riid=IOPCEventSubscriptionMgt。
            Guid subscriptionIid = typeof(IOPCEventSubscriptionMgt).GUID;
            object subscriptionObject = null;
            int revisedBufferTime = 0;
            int revisedMaxSize = 0;
            // Creates an active subscription (1) with client handle 4321, passing 1000 and 0 as
            // buffer time and maximum size. GetState below must return the same active flag and
            // handle.
            int createSubHr = eventServer.CreateEventSubscription(1, 1000, 0,
                4321, ref subscriptionIid, out subscriptionObject,
                out revisedBufferTime, out revisedMaxSize);
            report.Check("CreateEventSubscription", createSubHr == OpcHr.OK && subscriptionObject != null,
                "HRESULT=0x" + createSubHr.ToString("X8", CultureInfo.InvariantCulture));

            // The subscription must also be a connection-point container, because events are
            // delivered through its IOPCEventSink point.
            var subscriptionMgt = subscriptionObject as IOPCEventSubscriptionMgt;
            var subConnectionPoints = subscriptionObject as System.Runtime.InteropServices.ComTypes.IConnectionPointContainer;
            report.Check("订阅对象提供 IOPCEventSubscriptionMgt + IConnectionPointContainer",
                subscriptionMgt != null && subConnectionPoints != null);
            if (subscriptionMgt == null || subConnectionPoints == null)
            {
                return;
            }

            // 过滤器：全类别、严重度 1..1000、无类别/区域/源过滤。
            int setFilterHr = subscriptionMgt.SetFilter(7, 0,
                new int[0], 1, 1000, 0,
                new string[0], 0, new string[0]);
            // GetFilter below reads back the 1 and 1000 severity bounds set here, so the two calls
            // check each other.
            report.Check("IOPCEventSubscriptionMgt.SetFilter", setFilterHr == OpcHr.OK,
                "HRESULT=0x" + setFilterHr.ToString("X8", CultureInfo.InvariantCulture));

            int active, bufferTime, maxSize, clientSub;
            // active and clientSub must echo the 1 and 4321 passed at creation. Buffer time and
            // maximum size are returned but not compared.
            int getStateHr = subscriptionMgt.GetState(out active, out bufferTime, out maxSize, out clientSub);
            report.Check("IOPCEventSubscriptionMgt.GetState", getStateHr == OpcHr.OK && active == 1
                && clientSub == 4321,
                "active=" + active.ToString() + ", hClientSub=" + clientSub.ToString());

            int eventTypes = 0, filterCategoryCount = 0, lowFilter = 0, highFilter = 0, filterAreaCount = 0, filterSourceCount = 0;
            int[] filterCatIds = null;
            IntPtr[] filterAreaPtrs = null, filterSourcePtrs = null;
            // Only the severity range is compared; the returned area and source pointer arrays are
            // not read.
            int getFilterHr = subscriptionMgt.GetFilter(out eventTypes, ref filterCategoryCount, out filterCatIds,
                out lowFilter, out highFilter, ref filterAreaCount, out filterAreaPtrs,
                ref filterSourceCount, out filterSourcePtrs);
            report.Check("GetFilter 回读严重度区间", getFilterHr == OpcHr.OK && lowFilter == 1 && highFilter == 1000,
                "range=" + lowFilter.ToString() + ".." + highFilter.ToString());

            // 事件投递：接上订阅连接点，再向 DA 位号写入新值，等待事件到达。
            var sink = new TestOpcEventSink();
            // The sink is advised before the write below, so the event caused by that write can
            // reach it.
            Guid sinkIid = typeof(IOPCEventSink).GUID;
            IConnectionPoint eventConnectionPoint;
            subConnectionPoints.FindConnectionPoint(ref sinkIid, out eventConnectionPoint);
            int eventCookie;
            eventConnectionPoint.Advise(sink, out eventCookie);

            object[] conditionValues = { 456 };
            int[] writeErrors;
            // Writes 456, which differs from the 123 written in RunCore, so the counter value
            // changes. The write's result is not checked. WaitForEvent then waits up to 5000 ms.
            syncIo.Write(1, serverHandles, conditionValues, out writeErrors);
            bool eventReceived = sink.WaitForEvent(5000);
            report.Check("IOPCEventSink.OnEvent 投递（值变化事件）", eventReceived,
                "source=" + sink.LastSource + ", message=" + sink.LastMessage);

            // 可用过滤器 + 区域浏览器。
            int availableFilters;
            // Any nonzero filter mask passes.
            int filtersHr = eventServer.QueryAvailableFilters(out availableFilters);
            report.Check("QueryAvailableFilters 非零", filtersHr == OpcHr.OK && availableFilters != 0,
                "mask=0x" + availableFilters.ToString("X", CultureInfo.InvariantCulture));

            Guid areaBrowserIid = typeof(IOPCEventAreaBrowser).GUID;
            object areaBrowserObject = null;
            // Requests an area browser by its IID. A null result or an object of another type
            // leaves areaBrowser null and skips the browser checks.
            int areaBrowserHr = eventServer.CreateAreaBrowser(ref areaBrowserIid, out areaBrowserObject);
            var areaBrowser = areaBrowserObject as IOPCEventAreaBrowser;
            report.Check("CreateAreaBrowser", areaBrowserHr == OpcHr.OK && areaBrowser != null,
                "HRESULT=0x" + areaBrowserHr.ToString("X8", CultureInfo.InvariantCulture));

            if (areaBrowser != null)
            {
                // 3 = 定位到（TO），2 = 枚举源。
                int toPosHr = areaBrowser.ChangeBrowsePosition(3, "ZalviLor");
                System.Runtime.InteropServices.ComTypes.IEnumString areaEnum = null;
                // Enumerates with filter "*" from the position set above and fetches only the
                // first name. IntPtr.Zero for the fetched count is allowed because one element is
                // requested.
                int areasHr = areaBrowser.BrowseOPCAreas(2, "*", out areaEnum);
                string[] oneName = new string[1];
                // -1 is used when no enumerator came back, so the check fails.
                int nextHr = areaEnum == null ? -1 : areaEnum.Next(1, oneName, IntPtr.Zero);
                report.Check("区域浏览器 ChangeBrowsePosition(TO)+BrowseOPCAreas 枚举源", toPosHr == OpcHr.OK && areasHr == OpcHr.OK && nextHr == OpcHr.OK && !string.IsNullOrEmpty(oneName[0]),
                    "first=" + oneName[0]);

                IntPtr qualifiedPointer = IntPtr.Zero;
                // The returned name is CoTaskMem memory. It is freed below after being copied into
                // a managed string.
                int qualifiedHr = areaBrowser.GetQualifiedAreaName("ZalviLor", out qualifiedPointer);
                string qualifiedName = qualifiedPointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(qualifiedPointer);
                report.Check("GetQualifiedAreaName 返回根区域名", qualifiedHr == OpcHr.OK && qualifiedName == "ZalviLor",
                    "qualified=" + qualifiedName);
                if (qualifiedPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(qualifiedPointer);
                }
            }

            // The sink stays advised through the browser tests and is released here, before the
            // history tests begin.
            eventConnectionPoint.Unadvise(eventCookie);

            // 历史访问：状态。
            IntPtr startTimePtr, currentTimePtr, maxInterval, versionPtr;
            int historianState;
            ushort minInterval, maxIntervalValue, supportsExtraData;
            int maxReturnValues;
            // Status must be 1, a start time must exist, and maxReturnValues must be positive. All
            // pointer outputs are CoTaskMem blocks owned by the caller and are freed right after
            // the check.
            int historianHr = hdaServer.GetHistorianStatus(
                out historianState, out startTimePtr, out currentTimePtr,
                out minInterval, out maxIntervalValue, out supportsExtraData,
                out maxReturnValues, out maxInterval, out versionPtr);
            report.Check("GetHistorianStatus(UP)", historianHr == OpcHr.OK && historianState == 1
                && startTimePtr != IntPtr.Zero && maxReturnValues > 0,
                "status=" + historianState.ToString() + ", maxReturnValues=" + maxReturnValues.ToString());
            if (startTimePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(startTimePtr);
            if (currentTimePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(currentTimePtr);
            if (maxInterval != IntPtr.Zero) Marshal.FreeCoTaskMem(maxInterval);
            if (versionPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(versionPtr);

            // 属性接口。
            int attrCount;
            IntPtr attrIdsPointer, attrNamePointers, attrDescPointers, attrTypesPointer;
            // The count and four arrays come back as raw pointers. The helpers below copy them
            // into managed arrays before FreeStringArray and FreeCoTaskMem release them.
            int attrsHr = hdaServer.GetItemAttributes(out attrCount, out attrIdsPointer, out attrNamePointers, out attrDescPointers, out attrTypesPointer);
            int[] attrIds = CopyInt32Array(attrIdsPointer, attrCount);
            short[] attrTypes = CopyInt16Array(attrTypesPointer, attrCount);
            string[] attrNames = CopyStringArray(attrNamePointers, attrCount);
            CopyStringArray(attrDescPointers, attrCount);
            // At least two attributes are required, and the first name must be "Data Type". The
            // names are joined with "/" for the message.
            report.Check("IOPCHDA_Server.GetItemAttributes", attrsHr == OpcHr.OK && attrCount >= 2
                && attrIdsPointer != IntPtr.Zero && attrIds.Length == attrCount && attrTypes.Length == attrCount
                && attrNames.Length == attrCount
                && attrNames[0] == "Data Type",
                "count=" + attrCount.ToString() + ", names=" + string.Join("/", attrNames));

            // Each string array is freed element by element and then as a whole, so this must
            // happen after CopyStringArray has read it.
            FreeStringArray(attrNamePointers, attrCount);
            FreeStringArray(attrDescPointers, attrCount);
            Marshal.FreeCoTaskMem(attrIdsPointer);
            Marshal.FreeCoTaskMem(attrTypesPointer);

            // 聚合函数目录。
            int aggregateCount = 0;
            IntPtr aggregateIdsPointer = IntPtr.Zero, aggregateNamesPointer = IntPtr.Zero, aggregateDescPointers = IntPtr.Zero;
            // Aggregate ID 1 must be in the copied list. The names and descriptions are freed
            // without being read.
            int aggregatesHr = hdaServer.GetAggregates(out aggregateCount, out aggregateIdsPointer, out aggregateNamesPointer, out aggregateDescPointers);
            int[] aggregateIds = CopyInt32Array(aggregateIdsPointer, aggregateCount);
            report.Check("GetAggregates 含 Interpolative", aggregatesHr == OpcHr.OK && aggregateIdsPointer != IntPtr.Zero
                && Array.IndexOf(aggregateIds, 1) >= 0,
                "count=" + aggregateCount.ToString());

            FreeStringArray(aggregateNamesPointer, aggregateCount);
            FreeStringArray(aggregateDescPointers, aggregateCount);
            Marshal.FreeCoTaskMem(aggregateIdsPointer);

            // 同步读取 + 句柄管理（用写入值的变量句柄）。
            int[] clientHandles = new[] { 3001 };
            int[] hdaServerHandles = null;
            int[] hdaErrors = null;
            // Gets an HDA handle for the same counter with client handle 3001. The raw read below
            // must return 3001 in hClient.
            int itemsHr = hdaServer.GetItemHandles(1, new[] { "Simulation.Counter" }, clientHandles,
                out hdaServerHandles, out hdaErrors);
            report.Check("GetItemHandles", itemsHr == OpcHr.OK && hdaErrors != null && hdaErrors[0] == OpcHr.OK && hdaServerHandles[0] != 0,
                "handle=" + (hdaServerHandles != null && hdaServerHandles.Length > 0 ? hdaServerHandles[0] : 0).ToString());

            // No history read can run without an HDA handle, so the method ends here.
            if (hdaServerHandles == null || hdaServerHandles.Length == 0 || hdaServerHandles[0] == 0)
            {
                return;
            }

            // 原始历史读取：字符串时间 "-24h" 到现在。
            DateTime hdaTestStart = DateTime.UtcNow;
            // bString = 1 selects the text form of the time, so szTime is used instead of ftTime.
            var readStartTime = new OpcHdaTimeNative { bString = 1, szTime = "-24h" };
            var readEndTime = new OpcHdaTimeNative { bString = 1, szTime = string.Empty };
            OpcHdaItemNative[] readItemPointers = null;
            int[] readHdaErrors = null;
            // The check requires at least one raw value in the window and the 3001 client handle
            // echoed back.
            int readRawHr = hdaSyncRead.ReadRaw(ref readStartTime, ref readEndTime, 0, 0, 1,
                hdaServerHandles, out readItemPointers, out readHdaErrors);
            // Only the first returned item is inspected. A count and handle of -1 mark a missing
            // result and fail the check.
            OpcHdaItemNative? readItem = DecodeHdaItem(readItemPointers);
            int readCount = readItem.HasValue ? readItem.Value.dwCount : -1;
            int readItemHandle = readItem.HasValue ? readItem.Value.hClient : -1;
            report.Check("ReadRaw(字符串时间 -24h) 返回历史", readRawHr == OpcHr.OK && readHdaErrors != null
                && readHdaErrors[0] == OpcHr.OK && readCount >= 1 && readItemHandle == 3001,
                "count=" + readCount.ToString() + ", hClient=" + readItemHandle.ToString()
                + ", err=" + (readHdaErrors != null && readHdaErrors.Length > 0
                    ? "0x" + readHdaErrors[0].ToString("X8", CultureInfo.InvariantCulture) : "<null>")
                + ", items=" + (readItemPointers == null ? "<null>" : readItemPointers.Length.ToString(CultureInfo.InvariantCulture)));

            // 历史序列 VM.Probe.OK 的句柄，用于插入测试；取不到时退回 DA 位号句柄。
            int[] hdaWriteHandles = null;
            int[] hdaWriteErrors = null;
            // Requests a handle for the history series VM.Probe.OK, which is separate from the DA
            // counter, with client handle 3002.
            int getWriteHandlesHr = hdaServer.GetItemHandles(1, new[] { "VM.Probe.OK" }, new[] { 3002 },
                out hdaWriteHandles, out hdaWriteErrors);
            bool writableHandleOk = getWriteHandlesHr == OpcHr.OK && hdaWriteErrors != null
                && hdaWriteErrors.Length != 0 && hdaWriteErrors[0] == OpcHr.OK
                && hdaWriteHandles != null && hdaWriteHandles.Length != 0 && hdaWriteHandles[0] != 0;
            report.Check("GetItemHandles 历史序列（VM.Probe.OK，非 DA 位号）", writableHandleOk,
                "HRESULT=0x" + getWriteHandlesHr.ToString("X8", CultureInfo.InvariantCulture)
                + (hdaWriteErrors != null && hdaWriteErrors.Length != 0
                    ? ", item=0x" + hdaWriteErrors[0].ToString("X8", CultureInfo.InvariantCulture) : ", item=<null>"));

            // Falls back to the DA handle when the series handle is missing, so the reads below
            // still run. The Insert check also requires writableHandleOk, so it fails in that
            // case.
            int[] insertHandles = writableHandleOk ? hdaWriteHandles : hdaServerHandles;
            DateTime testStart = hdaTestStart;
            // The point is placed 60 s after the history test began. For example, a start at
            // 10:00:00 gives an insert at 10:01:00, and both reads around Insert use the window
            // 10:00:59 to 10:01:00.
            DateTime insertTime = testStart.AddSeconds(60);
            // Splits the 64-bit FILETIME into halves, the same way ToFileTimeStruct does.
            var nativeInsertTime = new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(insertTime.ToFileTimeUtc() & 0xffffffff)),
                dwHighDateTime = unchecked((int)(insertTime.ToFileTimeUtc() >> 32))
            };

            int insertCapabilities = 0;
            // Capability bit 0x0001 must be set. The call's HRESULT is not checked.
            hdaSyncUpdate.QueryCapabilities(out insertCapabilities);
            report.Check("QueryCapabilities 含 Insert 能力", (insertCapabilities & 0x0001) != 0,
                "cap=0x" + insertCapabilities.ToString("X", CultureInfo.InvariantCulture));

            // 插入前在 [插入时刻-1s, 插入时刻] 读取原始点数。
            var innerStart = new OpcHdaTimeNative
            {
                bString = 0, ftTime = ToFileTimeStruct(insertTime.AddSeconds(-1))
            };
            // bString = 0 selects ftTime, so szTime is ignored.
            var innerEnd = new OpcHdaTimeNative { bString = 0, ftTime = ToFileTimeStruct(insertTime) };
            OpcHdaItemNative[] beforeItemPointers = null;
            int[] beforeErrors = null;
            // countBefore becomes -1 if this read returns no item.
            hdaSyncRead.ReadRaw(ref innerStart, ref innerEnd, 0, 0, 1,
                insertHandles, out beforeItemPointers, out beforeErrors);
            OpcHdaItemNative? beforeItem = DecodeHdaItem(beforeItemPointers);
            int countBefore = beforeItem.HasValue ? beforeItem.Value.dwCount : -1;

            // 插入一个数据点（质量 0xC0）。
            const double insertedValue = 987.0;
            int[] insertErrors = null;
            // Inserts 987.0 with quality 0xc0 at insertTime for one handle. Every array has
            // exactly one entry.
            int insertHr = hdaSyncUpdate.Insert(
                1, insertHandles, new[] { nativeInsertTime }, new object[] { insertedValue },
                new[] { 0xc0 }, out insertErrors);
            report.Check("IOPCHDA_SyncUpdate.Insert", writableHandleOk && insertHr == OpcHr.OK
                && insertErrors != null && insertErrors[0] == OpcHr.OK,
                "HRESULT=0x" + insertHr.ToString("X8", CultureInfo.InvariantCulture)
                + (insertErrors != null && insertErrors.Length > 0
                    ? ", item=0x" + insertErrors[0].ToString("X8", CultureInfo.InvariantCulture) : ", item=<null>"));

            // The processed window runs from 24 hours before the test start to 10 minutes after
            // it, so the point inserted at +60 s falls inside it. Both ReadProcessed calls reuse
            // these two structs.
            var processedStart = new OpcHdaTimeNative { bString = 0, ftTime = ToFileTimeStruct(hdaTestStart.AddHours(-24)) };
            var processedEnd = new OpcHdaTimeNative { bString = 0, ftTime = ToFileTimeStruct(hdaTestStart.AddMinutes(10)) };

            // 插入后在同一窗口再次 ReadRaw，点数应加一。
            var afterStart = new OpcHdaTimeNative
            {
                bString = 0, ftTime = ToFileTimeStruct(insertTime.AddSeconds(-1))
            };
            var afterEnd = new OpcHdaTimeNative { bString = 0, ftTime = ToFileTimeStruct(insertTime) };
            OpcHdaItemNative[] afterItemPointers = null;
            int[] afterErrors = null;
            int readAfterHr = hdaSyncRead.ReadRaw(ref afterStart, ref afterEnd, 0, 0, 1,
                insertHandles, out afterItemPointers, out afterErrors);
            OpcHdaItemNative? afterItem = DecodeHdaItem(afterItemPointers);
            int countAfter = afterItem.HasValue ? afterItem.Value.dwCount : -1;
            // Requires exactly one more raw point, for example 0 before and 1 after. If both reads
            // failed, -1 is compared with -1 + 1 = 0, and the check fails.
            report.Check("Insert 后 ReadRaw 条数 +1", readAfterHr == OpcHr.OK && countAfter == countBefore + 1,
                "before=" + countBefore.ToString() + ", after=" + countAfter.ToString());

            // 聚合读取（ReadProcessed）：间隔 1 分钟 Average。
            long secondFileTime = TimeSpan.FromMinutes(1).Ticks;
            // Ticks and FILETIME both count 100 ns units, so one minute is 600,000,000. That fits
            // in the low half, giving low 600000000 and high 0.
            var processedResultInterval = new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(secondFileTime & 0xffffffff)),
                dwHighDateTime = unchecked((int)(secondFileTime >> 32))
            };
            OpcHdaItemNative[] processedItemPointers = null;
            int[] processedHdaErrors = null;
            // Reads the counter handle, not insertHandles, with aggregate ID 3 for one item. At
            // least one value must be produced.
            int readProcessedHr = hdaSyncRead.ReadProcessed(
                ref processedStart, ref processedEnd,
                processedResultInterval, 1, hdaServerHandles, new[] { 3 },
                out processedItemPointers, out processedHdaErrors);
            OpcHdaItemNative? processedItem = DecodeHdaItem(processedItemPointers);
            int processedCount = processedItem.HasValue ? processedItem.Value.dwCount : -1;
            report.Check("ReadProcessed(Average,1m) 产出聚合点", readProcessedHr == OpcHr.OK && processedHdaErrors != null
                && processedHdaErrors[0] == OpcHr.OK && processedCount >= 1,
                "count=" + processedCount.ToString());

            // 间隔 0、无聚合：应返回原始数据点（至少 1 个）。
            var zeroIntervalTime = new OpcFileTime { dwLowDateTime = 0, dwHighDateTime = 0 };
            OpcHdaItemNative[] zeroItemPointers = null;
            int[] zeroErrors = null;
            // A zero interval with aggregate ID 0 must still return at least one value for the
            // counter over the same window.
            int zeroHr = hdaSyncRead.ReadProcessed(
                ref processedStart, ref processedEnd,
                zeroIntervalTime, 1, hdaServerHandles, new[] { 0 },
                out zeroItemPointers, out zeroErrors);
            OpcHdaItemNative? zeroItem = DecodeHdaItem(zeroItemPointers);
            int zeroCount = zeroItem.HasValue ? zeroItem.Value.dwCount : -1;
            report.Check("ReadProcessed(间隔 0=不重采样, aggregate=NONE) 返回原始点（HDA 规范语义）",
                zeroHr == OpcHr.OK && zeroErrors != null && zeroErrors[0] == OpcHr.OK && zeroCount >= 1,
                "count=" + zeroCount.ToString());

            // 句柄释放。
            int[] hdaReleaseErrors = null;
            // Releases the counter's HDA handle. The series handle is released separately, and
            // only if it was obtained.
            int releaseHr = hdaServer.ReleaseItemHandles(1, hdaServerHandles, out hdaReleaseErrors);
            report.Check("ReleaseItemHandles", releaseHr == OpcHr.OK && hdaReleaseErrors != null && hdaReleaseErrors[0] == OpcHr.OK,
                "HRESULT=0x" + releaseHr.ToString("X8", CultureInfo.InvariantCulture));

            int[] hdaWriteReleaseErrors = null;
            if (writableHandleOk)
            {
                int releaseWriteHr = hdaServer.ReleaseItemHandles(1, hdaWriteHandles, out hdaWriteReleaseErrors);
                report.Check("ReleaseItemHandles（历史序列句柄）", releaseWriteHr == OpcHr.OK
                    && hdaWriteReleaseErrors != null && hdaWriteReleaseErrors[0] == OpcHr.OK,
                    "HRESULT=0x" + releaseWriteHr.ToString("X8", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Copies count 32-bit ints from unmanaged memory without freeing that memory. A negative
        /// count becomes 0, and a null pointer gives a zeroed array; for example, count 3 with a
        /// null pointer returns {0,0,0}.
        /// </summary>
        private static int[] CopyInt32Array(IntPtr pointer, int count)
        {
            var values = new int[Math.Max(count, 0)];
            if (pointer != IntPtr.Zero && values.Length != 0)
            {
                Marshal.Copy(pointer, values, 0, values.Length);
            }
            return values;
        }

        /// <summary>
        /// Works like CopyInt32Array but for 16-bit values, with the same handling of negative
        /// counts and null pointers.
        /// </summary>
        private static short[] CopyInt16Array(IntPtr pointer, int count)
        {
            var values = new short[Math.Max(count, 0)];
            if (pointer != IntPtr.Zero && values.Length != 0)
            {
                Marshal.Copy(pointer, values, 0, values.Length);
            }
            return values;
        }

        /// <summary>
        /// The pointer addresses an array of string pointers, each read at index * IntPtr.Size; in
        /// a 64-bit process, entry 2 is at offset 16. A null array or a null entry gives null
        /// strings. Nothing is freed here.
        /// </summary>
        private static string[] CopyStringArray(IntPtr pointer, int count)
        {
            var values = new string[Math.Max(count, 0)];
            for (int index = 0; index < values.Length; index++)
            {
                IntPtr stringPointer = pointer == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(pointer, index * IntPtr.Size);
                values[index] = stringPointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(stringPointer);
            }
            return values;
        }

        /// <summary>
        /// Frees count string pointers and then the array itself, skipping null entries. It must
        /// run after the strings are copied, because the memory is invalid afterwards.
        /// </summary>
        private static void FreeStringArray(IntPtr pointer, int count)
        {
            if (pointer == IntPtr.Zero)
            {
                return;
            }
            for (int index = 0; index < count; index++)
            {
                IntPtr stringPointer = Marshal.ReadIntPtr(pointer, index * IntPtr.Size);
                if (stringPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(stringPointer);
                }
            }
            Marshal.FreeCoTaskMem(pointer);
        }

        /// <summary>
        /// Returns the first item, or null for a null or empty array, so callers can use -1 for
        /// missing values.
        /// </summary>
        private static OpcHdaItemNative? DecodeHdaItem(OpcHdaItemNative[] itemPointers)
        {
            if (itemPointers == null || itemPointers.Length == 0)
            {
                return null;
            }
            return itemPointers[0];
        }

        /// <summary>
        /// Splits a UTC DateTime into FILETIME halves. For example, a FILETIME of 0x180000000 gives
        /// low 0x80000000 (int -2147483648) and high 1. ToFileTimeUtc throws for times before 1601.
        /// </summary>
        private static OpcFileTime ToFileTimeStruct(DateTime utc)
        {
            long fileTime = utc.ToFileTimeUtc();
            return new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(fileTime & 0xffffffff)),
                dwHighDateTime = unchecked((int)(fileTime >> 32))
            };
        }
    }
}
