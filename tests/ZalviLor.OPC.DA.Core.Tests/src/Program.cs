/*
 * Runs a console test suite that checks itself. Main calls each Run*Tests method in a fixed order.
 * Each of those methods builds its own OpcAddressSpace, history store or connection point,
 * exercises it, and reports each expectation through Check. Check is the only writer of the shared
 * _passed and _failed counters, which Main turns into a summary line and an exit code of 0 or 1.
 * Assert ends the whole run by throwing, and is used for setup steps that later checks depend on.
 * The engine history-store tests talk to FakeRtdb, an in-process HttpListener that records each
 * request and returns canned JSON, while FlakyCallbackSink stands in for a callback client whose
 * calls fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZalviLor.OPC.DA.Core.Tests
{
    /// <summary>
    /// ZalviLor.OPC.DA.Core 的单元测试（控制台程序，自带断言）。
    /// 不依赖测试框架包：在本机装了 .NET Framework 4.8 的环境里
    ///   dotnet build ZalviLor.OPC.DA.Core.Tests.csproj -c Debug
    ///   dotnet run --project ZalviLor.OPC.DA.Core.Tests.csproj -c Debug --no-build
    /// 失败时以非零退出码结束，便于接入构建脚本。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Running totals written only by Check. They are static and never reset, so they cover
        /// every section of one run.
        /// </summary>
        private static int _passed;
        private static int _failed;

        /// <summary>
        /// Returns 1 when any check failed and 0 otherwise. An Assert failure escapes as an
        /// unhandled exception, which ends the process before the summary is printed.
        /// </summary>
        private static int Main()
        {
            Console.WriteLine("ZalviLor.OPC.DA.Core 单元测试");
            Console.WriteLine();

            // Each section creates its own objects and shares only the counters, so changing the
            // order changes the output order but not the results.
            RunDeadbandTests();
            RunAddressSpaceReadTests();
            RunAddressSpaceWriteTests();
            RunPropertyTests();
            RunBrowseTests();
            RunMutationTests();
            RunAccessPathTests();
            RunAeHdaLayoutTests();
            RunHdaHistoryTests();
            RunEngineHistoryStoreTests();
            RunCallbackFailureTests();
            RunServerObjectTests();

            Console.WriteLine();
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "TESTS {0}: passed={1}, failed={2}",
                _failed == 0 ? "PASS" : "FAIL",
                _passed,
                _failed));
            return _failed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------
        // 百分比死区（OPC DA IOPCGroupStateMgt / IOPCItemDeadbandMgt 入参）
        // ------------------------------------------------------------------
        private static void RunDeadbandTests()
        {
            Section("百分比死区校验（IOPCGroupStateMgt / IOPCItemDeadbandMgt 入参）");

            // The accepted range includes both ends, 0 through 100. The checks expect values
            // outside it, NaN and positive infinity to be rejected.
            Check("0 合法", OpcDaGroup.IsValidPercentDeadband(0f));
            Check("50 合法", OpcDaGroup.IsValidPercentDeadband(50f));
            Check("100 合法", OpcDaGroup.IsValidPercentDeadband(100f));
            Check("-1 非法", !OpcDaGroup.IsValidPercentDeadband(-1f));
            Check("100.5 非法", !OpcDaGroup.IsValidPercentDeadband(100.5f));
            Check("NaN 非法", !OpcDaGroup.IsValidPercentDeadband(float.NaN));
            Check("Infinity 非法", !OpcDaGroup.IsValidPercentDeadband(float.PositiveInfinity));
            // NormalizePercentDeadband maps an invalid input to 0 and returns a valid one
            // unchanged, so -5 becomes 0 while 12.5 stays 12.5.
            Check("非法值归一化为 0", OpcDaGroup.NormalizePercentDeadband(-5f) == 0f);
            Check("合法值原样保留", OpcDaGroup.NormalizePercentDeadband(12.5f) == 12.5f);
        }

        // ------------------------------------------------------------------
        // DA 同步读取（质量与时间戳来自数据源）
        // ------------------------------------------------------------------
        private static void RunAddressSpaceReadTests()
        {
            Section("地址空间读取（带质量/时间戳通道）");

            var expectedTimestamp = new DateTime(2026, 11, 3, 12, 0, 0, DateTimeKind.Utc);
            // The tag has both a plain Reader and ReaderWithMetadata, which return the same value
            // 12.5. Only ReaderWithMetadata carries quality 0x40 and a fixed timestamp, so the
            // quality and timestamp checks show which reader Read used.
            var tag = new OpcTagDefinition
            {
                ItemId = "Test.Analog",
                CanonicalDataType = 5, // VT_R8
                AccessRights = 3,
                EuType = 1,
                EuLow = 0d,
                EuHigh = 100d,
                Reader = () => 12.5,
                ReaderWithMetadata = () => new TagReading(12.5, 0x40 /* BAD */, expectedTimestamp),
            };
            var space = new OpcAddressSpace(new[] { tag });

            OpcItemValue cached = space.Read("Test.Analog", OpcDataSource.Device);
            Check(
                "值正确",
                Convert.ToDouble(cached.Value, CultureInfo.InvariantCulture) == 12.5);
            Check(
                "质量来自 ReaderWithMetadata",
                cached.Quality == 0x40);
            Check(
                "时间戳来自 ReaderWithMetadata",
                cached.TimestampUtc == expectedTimestamp);

            // Reading an item id that is not defined is expected to return a value with quality 0
            // rather than throw.
            OpcItemValue unknown = space.Read("Test.Missing", OpcDataSource.Device);
            Check(
                "未知位号返回 BAD 质量",
                unknown.Quality == 0x00);

            // TryGetEuRange fills both out values from EuLow and EuHigh. The check passes only
            // when the call returns true and the range is exactly 0 to 100.
            double low, high;
            Check(
                "TryGetEuRange 返回工程量程",
                space.TryGetEuRange("Test.Analog", out low, out high) && low == 0d && high == 100d);
            Check(
                "GetCanonicalDataType",
                space.GetCanonicalDataType("Test.Analog") == 5);
            Check(
                "GetAccessRights",
                space.GetAccessRights("Test.Analog") == 3);
        }

        // ------------------------------------------------------------------
        // DA 同步写入（IOPCSyncIO.Write 的数据接收链路）
        // ------------------------------------------------------------------
        private static void RunAddressSpaceWriteTests()
        {
            Section("地址空间写入");

            object stored = 1;
            // Reader and Writer close over the same local variable stored, so a write through the
            // address space shows up both in stored and in the next Read, even one from the cache
            // source.
            var tag = new OpcTagDefinition
            {
                ItemId = "Test.Counter",
                CanonicalDataType = 3, // VT_I4
                AccessRights = 3,
                Reader = () => stored,
                Writer = candidate => { stored = candidate; },
            };
            var space = new OpcAddressSpace(new[] { tag });

            // Write returns an HRESULT as an int, 0 for success; errors are compared with the
            // HResults codes.
            int hr = space.Write("Test.Counter", 123);
            Check("写入返回 S_OK", hr == 0);
            Check("写入值被数据源接收", Convert.ToInt32(stored, CultureInfo.InvariantCulture) == 123);
            Check(
                "回读等于写入值",
                Convert.ToInt32(space.Read("Test.Counter", OpcDataSource.Cache).Value, CultureInfo.InvariantCulture) == 123);

            int unknownHr = space.Write("Test.Missing", 1);
            Check(
                "写入未知位号返回 OPC_E_UNKNOWNITEMID",
                unknownHr == HResults.OPC_E_UNKNOWNITEMID);

            // 客户端写回的历史记录默认由 OPC 层记账；
            // ValueHistoryPersistedByWriter 为 true 时不再记账，AE 事件仍然发布
            Check(
                "默认：客户端写回即记账（值源不入库）",
                space.GetHistoryCount("Test.Counter") == 1 && space.ValueHistoryPersistedByWriter == false,
                $"count={space.GetHistoryCount("Test.Counter")}");

            // 值源自主入库
            var tag2 = new OpcTagDefinition
            {
                ItemId = "Test.Counter",
                CanonicalDataType = 3, // VT_I4
                AccessRights = 3,
                Reader = () => stored,
                Writer = candidate => { stored = candidate; },
            };
            var space2 = new OpcAddressSpace(new[] { tag2 });
            // tag2 reuses the same stored variable, so after the two writes below stored ends at
            // 457. With ValueHistoryPersistedByWriter set, the checks expect the address space to
            // record no history entries. HistoryChanged should still run once per write, so two
            // writes give two hook calls.
            space2.ValueHistoryPersistedByWriter = true;
            int aeHooks = 0;
            // The hook only counts calls and ignores its arguments.
            space2.HistoryChanged = (id, entry) => { aeHooks++; };

            space2.Write("Test.Counter", 456);
            space2.Write("Test.Counter", 457);
            Check(
                "值源已入库：写回不再历史记账（同一次写入只一条）",
                space2.GetHistoryCount("Test.Counter") == 0 && Convert.ToInt32(stored, CultureInfo.InvariantCulture) == 457,
                $"count={space2.GetHistoryCount("Test.Counter")}, stored={stored}");
            Check("抑制不影响 AE 事件发布", aeHooks == 2, $"hooks={aeHooks}");
        }

        // ------------------------------------------------------------------
        // 属性通道：DA 2.05 元数据属性 = 数据类型 / 当前值 / 品质 / 时间戳 / 访问权限
        // / EU 类型 / EU 信息的真实来源（QueryAvailableProperties /
        // GetItemProperties 均以此为单一数据源）
        // ------------------------------------------------------------------
        private static void RunPropertyTests()
        {
            Section("DA 2.05 属性通道（QueryAvailableProperties / GetItemProperties 的数据来源）");

            DateTime timestamp = new DateTime(2026, 11, 3, 12, 30, 0, DateTimeKind.Utc);
            var tag = new OpcTagDefinition
            {
                ItemId = "Properties.Analog",
                CanonicalDataType = 5, // VT_R8
                AccessRights = 3,
                EuType = 1, // analog
                EuLow = -10d,
                EuHigh = 10d,
                Reader = () => 1.5d,
                ReaderWithMetadata = () => new TagReading(1.5d, 0xC0 /* GOOD */, timestamp),
            };
            var space = new OpcAddressSpace(new[] { tag });

            // 规范 DA 2.05 属性 ID：1 数据类型 / 2 当前值 / 3 品质 / 4 时间戳 / 5 访问权限
            CheckProperty(space, "Properties.Analog", 1, (short)5);
            // CheckProperty compares with object.Equals, so the boxed type must match as well as
            // the value. Properties 1 and 3 are expected as short, 5 and 7 as int, 2 as double,
            // and 4 as DateTime.
            CheckProperty(space, "Properties.Analog", 2, 1.5d);
            CheckProperty(space, "Properties.Analog", 3, (short)0xC0);
            CheckProperty(space, "Properties.Analog", 4, timestamp);
            CheckProperty(space, "Properties.Analog", 5, 3);

            // 7 EU 类型 / 8 EUINFO (low, high)
            CheckProperty(space, "Properties.Analog", 7, 1);

            // EUINFO is checked separately because object.Equals on two double arrays compares
            // references, not contents. The expected result is HRESULT 0 and a two-element array
            // [-10, 10].
            object euInfo;
            int hr = space.TryGetProperty("Properties.Analog", 8, out euInfo);
            double[] euPair = euInfo as double[];
            Check(
                "EUINFO 返回 [low, high]",
                hr == 0 && euPair != null && euPair.Length == 2
                && euPair[0] == -10d && euPair[1] == 10d);

            object missing;
            Check(
                "未知位号属性返回 OPC_E_UNKNOWNITEMID",
                space.TryGetProperty("Properties.Missing", 2, out missing) == HResults.OPC_E_UNKNOWNITEMID);
        }

        /// <summary>
        /// Reads one property through TryGetProperty and passes only when the HRESULT is 0 and the
        /// value equals expected. The failure detail prints the actual value in invariant culture
        /// so it reads the same on every locale.
        /// </summary>
        private static void CheckProperty(OpcAddressSpace addressSpace, string itemId, int propertyId, object expected)
        {
            object actual;
            bool ok = addressSpace.TryGetProperty(itemId, propertyId, out actual) == 0
                && object.Equals(actual, expected);
            Check(
                $"属性 {propertyId.ToString(CultureInfo.InvariantCulture)} = "
                + Convert.ToString(expected, CultureInfo.InvariantCulture),
                ok,
                $"actual={Convert.ToString(actual, CultureInfo.InvariantCulture)}");
        }

        // ------------------------------------------------------------------
        // 地址空间浏览（分层/平铺）
        // ------------------------------------------------------------------
        private static void RunBrowseTests()
        {
            Section("浏览地址空间（分层/平铺）");

            // The three dotted item ids are expected to give two root branches, Plant and
            // Simulation. Simulation.Random holds two leaves, and flat browsing lists all three
            // ids.
            var space = new OpcAddressSpace(new[]
            {
                new OpcTagDefinition { ItemId = "Simulation.Random.Int32", CanonicalDataType = 3, Reader = () => 1 },
                new OpcTagDefinition { ItemId = "Simulation.Random.Double", CanonicalDataType = 5, Reader = () => 1.0 },
                new OpcTagDefinition { ItemId = "Plant.Line1.Temp", CanonicalDataType = 5, Reader = () => 1.0 },
            });

            // Browse results are copied into arrays so they can be searched and joined into the
            // failure detail.
            string[] root = space.Browse(string.Empty, OpcBrowseType.Branch).ToArray();
            Check("根分支含 Plant/Simulation", root.Contains("Plant") && root.Contains("Simulation"), string.Join(",", root));

            string[] leafs = space.Browse("Simulation.Random", OpcBrowseType.Leaf).ToArray();
            Check("Simulation.Random 下有两个叶子", leafs.Length == 2, string.Join(",", leafs));

            string[] flat = space.Browse(string.Empty, OpcBrowseType.Flat).ToArray();
            Check("平铺模式返回全部 3 个位号", flat.Length == 3, string.Join(",", flat));

            Check("ContainsBrowseTarget(分支)", space.ContainsBrowseTarget("Simulation"));

            // 结构化浏览枚举路径
            OpcBrowseElementData[] branches = space.BrowseElements("Simulation", OpcBrowseFilter.All);
            // BrowseElements with the All filter is expected to include the child branch Random.
            // The name comparison ignores case.
            Check(
                "BrowseElements 返回 Simulation 的子分支",
                branches.Any(element => string.Equals(element.Name, "Random", StringComparison.OrdinalIgnoreCase)),
                string.Join(",", branches.Select(element => element.Name)));

            // An item id defined with surrounding spaces is kept trimmed, as every lookup trims.
            var padded = new OpcAddressSpace(new[]
            {
                new OpcTagDefinition { ItemId = " Plant.Pad.Level ", CanonicalDataType = 5, Reader = () => 2.5 },
            });
            Check(
                "定义时带首尾空格的位号按去空格的 ID 可查、可读、可浏览",
                padded.Contains("Plant.Pad.Level")
                && Convert.ToDouble(padded.Read("Plant.Pad.Level", OpcDataSource.Device).Value, CultureInfo.InvariantCulture) == 2.5
                && padded.Browse("Plant.Pad", OpcBrowseType.Leaf).Contains("Level"),
                string.Join(",", padded.Browse(string.Empty, OpcBrowseType.Flat).Select(id => "[" + id + "]")));
        }

        // ------------------------------------------------------------------
        // 运行时增删位号（TryAddTag / TryRemoveTag）
        // ------------------------------------------------------------------
        private static void RunMutationTests()
        {
            Section("运行时增删位号");

            var space = new OpcAddressSpace(new[]
            {
                new OpcTagDefinition { ItemId = "Runtime.A", CanonicalDataType = 3, Reader = () => 1 },
            });

            var added = new OpcTagDefinition { ItemId = "Runtime.B", CanonicalDataType = 3, Reader = () => 2 };
            // Adding the same definition a second time must fail because Runtime.B is already
            // present. The removal afterwards makes Contains false again.
            Check("TryAddTag 成功", space.TryAddTag(added));
            Check("新位号可读", space.Contains("Runtime.B"));
            Check("重复添加返回 false", !space.TryAddTag(added));
            Check("TryRemoveTag 成功", space.TryRemoveTag("Runtime.B"));
            Check("删除后不再包含", !space.Contains("Runtime.B"));
        }

        // ------------------------------------------------------------------
        // 访问路径校验（OPCITEMDEF.szAccessPath）
        // ------------------------------------------------------------------
        private static void RunAccessPathTests()
        {
            Section("访问路径校验");

            var space = new OpcAddressSpace(new[]
            {
                new OpcTagDefinition { ItemId = "Path.A", CanonicalDataType = 3, Reader = () => 1 },
            });

            // Only an empty access path is accepted for a known item, and a non-empty one gives
            // the unknown-path code. An unknown item with an empty path still returns the
            // unknown-item code.
            Check("空访问路径合法", space.ValidateAccessPath("Path.A", string.Empty) == 0);
            Check(
                "非空访问路径报 OPC_E_UNKNOWNPATH",
                space.ValidateAccessPath("Path.A", "device") == HResults.OPC_E_UNKNOWNPATH);
            Check(
                "未知位号报 OPC_E_UNKNOWNITEMID",
                space.ValidateAccessPath("Path.Missing", string.Empty) == HResults.OPC_E_UNKNOWNITEMID);
        }

        // ------------------------------------------------------------------
        // AE/HDA 编组结构断言
        // 这些结构用于 COM 跨进程编组，OPC 客户端按官方 IDL 解读，
        // 字段偏移与结构大小必须与官方定义一致，x86 与 x64 都要逐项断言。
        // ------------------------------------------------------------------
        private static void RunAeHdaLayoutTests()
        {
            Section("AE/HDA 原生结构布局（跨进程编组依赖，x86/x64 分别断言）");

            // Pointer-sized fields grow from 4 to 8 bytes and are aligned to their size, so the
            // layouts differ between 32-bit and 64-bit processes. Every expected size and offset
            // is therefore chosen from IntPtr.Size at run time, and a run checks only the layout
            // of its own process.
            bool x64 = IntPtr.Size == 8;

            // ONEVENTSTRUCT（官方 IDL 排布）
            Check(
                "OpcOneEventNative 大小",
                Marshal.SizeOf(typeof(OpcOneEventNative)) == (x64 ? 104 : 72),
                $"size={Marshal.SizeOf(typeof(OpcOneEventNative))}");
            // The two 16-bit fields must open the structure at offsets 0 and 2 in both modes.
            Check(
                "OpcOneEventNative.wChangeMask 偏移 0",
                FieldOffset<OpcOneEventNative>("wChangeMask") == 0 && FieldOffset<OpcOneEventNative>("wNewState") == 2);
            // From ftTime on, each expected offset differs between modes because pointer-sized
            // data comes before it. For example, ftTime is at 8 on x86 and at 16 on x64.
            Check("OpcOneEventNative.ftTime 偏移", FieldOffset<OpcOneEventNative>("ftTime") == (x64 ? 16 : 8));
            Check("OpcOneEventNative.szMessage 偏移", FieldOffset<OpcOneEventNative>("szMessage") == (x64 ? 24 : 16));
            Check("OpcOneEventNative.dwEventType 偏移", FieldOffset<OpcOneEventNative>("dwEventType") == (x64 ? 32 : 20));
            Check("OpcOneEventNative.szConditionName 偏移", FieldOffset<OpcOneEventNative>("szConditionName") == (x64 ? 48 : 32));
            Check("OpcOneEventNative.wQuality 偏移", FieldOffset<OpcOneEventNative>("wQuality") == (x64 ? 64 : 40));
            Check("OpcOneEventNative.ftActiveTime 偏移", FieldOffset<OpcOneEventNative>("ftActiveTime") == (x64 ? 72 : 48));
            Check("OpcOneEventNative.pEventAttributes 偏移", FieldOffset<OpcOneEventNative>("pEventAttributes") == (x64 ? 88 : 64));
            Check("OpcOneEventNative.szActorID 偏移", FieldOffset<OpcOneEventNative>("szActorID") == (x64 ? 96 : 68));

            // EVENTSERVERSTATUS（vendorInfo 是指针、置于 serverState 之后）
            Check(
                "OpcEventServerStatusNative.szVendorInfo 在末尾",
                FieldOffset<OpcEventServerStatusNative>("szVendorInfo")
                == Marshal.SizeOf(typeof(OpcEventServerStatusNative)) - IntPtr.Size);
            // szVendorInfo must be the last field: its offset plus one pointer must equal the
            // structure size, so not even padding may follow it. dwServerState is at 24 in both
            // modes.
            Check("OpcEventServerStatusNative.dwServerState 偏移", FieldOffset<OpcEventServerStatusNative>("dwServerState") == 24);

            // OPCHDA_TIME（szTime 指针按指针大小对齐）
            Check("OpcHdaTimeNative.szTime 偏移", FieldOffset<OpcHdaTimeNative>("szTime") == IntPtr.Size);

            // OPCHDA_ITEM（官方 IDL 六字段：hClient/haAggregate/dwCount 之后是三个指针）
            Check(
                "OpcHdaItemNative 大小（官方 HDA 1.1 六字段）",
                Marshal.SizeOf(typeof(OpcHdaItemNative)) == (x64 ? 40 : 24),
                $"size={Marshal.SizeOf(typeof(OpcHdaItemNative))}");
            // Worked through for x64: haAggregate is at 4 and dwCount at 8, then 4 bytes of
            // padding, then three 8-byte pointers from 16, for a size of 40. On x86 the pointers
            // start at 12 with no padding, so the size is 12 + 3 * 4 = 24.
            Check("OpcHdaItemNative.haAggregate 偏移", FieldOffset<OpcHdaItemNative>("haAggregate") == 4);
            Check("OpcHdaItemNative.dwCount 偏移", FieldOffset<OpcHdaItemNative>("dwCount") == 8);
            Check("OpcHdaItemNative.pftTimeStamps 偏移", FieldOffset<OpcHdaItemNative>("pftTimeStamps") == 12 + (x64 ? 4 : 0));

            // OPCHDA_ATTRIBUTE：官方把 dwNumValues 声明在 dwAttributeID 之前
            Check(
                "OpcHdaAttributeNative.dwNumValues 偏移（数量在 ID 前）",
                FieldOffset<OpcHdaAttributeNative>("dwNumValues") == 4 && FieldOffset<OpcHdaAttributeNative>("dwAttributeID") == 8);
            // Only the relative order is checked here: vAttributeValues must come after
            // ftTimeStamps.
            Check(
                "OpcHdaAttributeNative.pdwQualities 后继",
                FieldOffset<OpcHdaAttributeNative>("vAttributeValues") > FieldOffset<OpcHdaAttributeNative>("ftTimeStamps"));
        }

        // ------------------------------------------------------------------
        // HDA 历史环形缓冲的查询/维护语义（ReadRaw/ReadAtTime/Insert/Replace/Delete
        // 的数据来源）
        // ------------------------------------------------------------------
        private static void RunHdaHistoryTests()
        {
            Section("HDA 历史环形缓冲（范围查询/插入/删除/步进采样）");

            var space = new OpcAddressSpace(new[]
            {
                new OpcTagDefinition
                {
                    ItemId = "Hist.Tag",
                    CanonicalDataType = 4, // VT_R4
                    Reader = () => 1,
                },
            });

            var baseline = new DateTime(2026, 11, 6, 0, 0, 0, DateTimeKind.Utc);

            // 乱序插入：Insert 必须按时间落到正确位置（官方 UpdateInsert 语义）
            Assert(space.InsertHistoryEntry("Hist.Tag", 1.0, 192, baseline.AddMinutes(1), false), "插入 1 失败");
            // Assert is used instead of Check because every later range check depends on these
            // inserts, so a failed insert stops the run.
            Assert(space.InsertHistoryEntry("Hist.Tag", 3.0, 192, baseline.AddMinutes(3), false), "插入 3 失败");
            // This entry at 2 minutes is inserted after the one at 3 minutes, so it must be placed
            // between existing entries rather than appended.
            Assert(space.InsertHistoryEntry("Hist.Tag", 2.0, 192, baseline.AddMinutes(2), false), "插入 2（乱序时间）失败");
            // An item id made only of spaces is expected to be refused.
            Assert(!space.InsertHistoryEntry("  ", 1.0, 192, baseline, false), "空 ID 插入应失败");
            // 任意位号字符串可插入（序列可不属于地址空间），且不串到其他序列
            Assert(space.InsertHistoryEntry("Hist.Missing", 1.0, 192, baseline.AddMinutes(1), false), "非地址空间序列插入应建序列");
            // Hist.Missing is not a defined tag, yet it gets its own series. The counts 1 and 3
            // show that its entry did not land in Hist.Tag.
            Check("非地址空间序列可回读", space.GetValueHistoryRange("Hist.Missing", null, null, false, 0).Count == 1
                && space.GetValueHistoryRange("Hist.Tag", null, null, false, 0).Count == 3, "Insert 不得串位号");

            // ReadRaw：全量范围，必须按 timestamp 升序
            IList<TagValueHistoryEntry> all = space.GetValueHistoryRange("Hist.Tag", null, null, false, 0);
            // Entries are ordered by timestamp, not by insertion. The inserts arrived as 1, 3 and
            // 2 minutes and must read back as 1.0, 2.0 and 3.0. RawValue is cast straight to
            // double, so the inserted doubles must come back unconverted.
            Check(
                "乱序插入保持时间升序",
                all.Count == 3 && (double)all[0].RawValue == 1.0
                && (double)all[1].RawValue == 2.0 && (double)all[2].RawValue == 3.0);
            Check("GetHistoryCount", space.GetHistoryCount("Hist.Tag") == 3);

            // ReadRaw：[start, end) 半开区间
            IList<TagValueHistoryEntry> ranged = space.GetValueHistoryRange(
                "Hist.Tag",
                baseline.AddMinutes(1.5),
                baseline.AddMinutes(2.5),
                false,
                0);
            // With start at 1.5 minutes and end at 2.5 minutes, only the entry at 2 minutes falls
            // inside, so exactly one value, 2.0, is expected.
            Check("范围查询过滤", ranged.Count == 1 && (double)ranged[0].RawValue == 2.0);

            // ReadRaw bounds=true：前后各扩一条（客户端的插值游标）
            IList<TagValueHistoryEntry> bounded = space.GetValueHistoryRange(
                "Hist.Tag",
                baseline.AddMinutes(1.5),
                baseline.AddMinutes(2.5),
                true,
                0);
            // With bounds set, the nearest entry before the window (1.0 at 1 minute) and after it
            // (3.0 at 3 minutes) are added, giving three entries in ascending order.
            Check(
                "bBounds 附带前后各一条",
                bounded.Count == 3 && (double)bounded[0].RawValue == 1.0 && (double)bounded[2].RawValue == 3.0);

            // dwNumValues：保留最近 N 条（时间升序返回）
            IList<TagValueHistoryEntry> limited = space.GetValueHistoryRange("Hist.Tag", null, null, false, 2);
            // A maxCount of 2 keeps the two newest of the three entries, 2.0 and 3.0, still in
            // ascending order. The earlier calls pass 0, meaning no limit.
            Check("dwNumValues 保留最新", limited.Count == 2 && (double)limited[0].RawValue == 2.0 && (double)limited[1].RawValue == 3.0);

            // ReadAtTime：每个时刻单独返回一条；跳过早于首条的时刻
            IList<TagValueHistoryEntry> atTimes = space.GetStepSamplesAtTimes(
                "Hist.Tag",
                new[] { baseline.AddMinutes(2.5), baseline.AddMinutes(10), baseline });
            // Trace: 2.5 minutes takes the last value at or before it, 2.0. 10 minutes takes 3.0.
            // The baseline is before the first entry at 1 minute, so it gives nothing, leaving two
            // samples in request order.
            Check(
                "ReadAtTime 步进采样",
                atTimes.Count == 2 && (double)atTimes[0].RawValue == 2.0 && (double)atTimes[1].RawValue == 3.0,
                "早于首条的时刻应跳过");

            // Insert(bReplace=1) 同时间戳替换
            space.InsertHistoryEntry("Hist.Tag", 9.0, 192, baseline.AddMinutes(2), true);
            // Inserting 9.0 at 2 minutes with replace set overwrites the 2.0 entry, so the count
            // stays 3.
            IList<TagValueHistoryEntry> replaced = space.GetValueHistoryRange("Hist.Tag", null, null, false, 0);
            Check(
                "Replace 同刻替换",
                replaced.Count == 3 && replaced.Any(entry => (double)entry.RawValue == 9.0)
                && !replaced.Any(entry => (double)entry.RawValue == 2.0));

            // DeleteAtTime / DeleteRange
            Check("DeleteAtTime", space.DeleteHistoryAtTime("Hist.Tag", baseline.AddMinutes(2)) == 1 && space.GetHistoryCount("Hist.Tag") == 2);
            // Deleting at 2 minutes leaves the entries at 1 and 3 minutes. Deleting from 1.5
            // minutes with no end then removes the 3-minute entry, leaving only 1 minute.
            Check(
                "DeleteRange",
                space.DeleteHistoryRange("Hist.Tag", baseline.AddMinutes(1.5), null) == 1 && space.GetHistoryCount("Hist.Tag") == 1);
            // The oldest time is taken across the whole space. Hist.Missing also holds an entry at
            // 1 minute, so the answer is 1 minute either way.
            Check("GetOldestHistoryUtc", space.GetOldestHistoryUtc() == baseline.AddMinutes(1));

            // GetValueHistory：最近 N 条、最新在前
            IList<TagValueHistoryEntry> recent = space.GetValueHistory("Hist.Tag", 10);
            // GetValueHistory returns newest first, and only the 1.0 entry is left.
            Check("GetValueHistory 最新在前", recent.Count == 1 && (double)recent[0].RawValue == 1.0);

            // ===== ITagHistoryStore 内存实现的环形裁剪与序列查询 =====
            var memory = new MemoryHistoryStore(30);
            // A capacity of 30 is kept as given, while a requested 5 is expected to be raised to
            // 20.
            Check("ITagHistoryStore 内存实现 Kind=memory 与容量", memory.Kind == "memory" && memory.Capacity == 30
                && new MemoryHistoryStore(5).Capacity == 20);   // 容量下限 20
            for (int i = 0; i < 35; i++)   // 35 次入库 > 容量 30 → 最旧 5 条被剔除
            {
                memory.Append("Ring.Tag", new TagValueHistoryEntry
                {
                    Value = i.ToString(),
                    RawValue = i,
                    Quality = 192,
                    TimestampUtc = baseline.AddSeconds(i),
                });
            }
            // After 35 appends for seconds 0 to 34 into 30 slots, seconds 0 to 4 are gone. The
            // count is therefore 30 and the oldest entry is at second 5.
            Check(
                "ITagHistoryStore 环形裁剪最旧前移",
                memory.Count("Ring.Tag") == 30 && memory.OldestUtc == baseline.AddSeconds(5));
            Check(
                "QuerySeriesIds(memory) → 含已记录位号",
                memory.QuerySeriesIds().Contains("Ring.Tag"),
                string.Join(",", memory.QuerySeriesIds()));
        }

        // ------------------------------------------------------------------
        // 数据回调死 sink 的连续发送失败计数与自动清理
        // 单元测试无真实 OPC 客户端 RPC 链路，用假 sink 抛与远端死亡同语义的失败
        // ------------------------------------------------------------------
        private static void RunCallbackFailureTests()
        {
            Section("数据回调 sink 连续失败自动清理（客户端未取消订阅即退出）");

            var point = new OpcDataCallbackConnectionPoint(null);
            var sink = new FlakyCallbackSink { Fail = true };
            int cookie;
            // Advise returns the cookie through out. The first two scenarios reuse the same
            // variable because they never unadvise by cookie.
            point.Advise(sink, out cookie);
            Check("Advise 后有订阅", point.SubscriberCount == 1);

            // 前 4 次失败继续保留订阅
            for (int i = 0; i < 4; i++)
            {
                // Each call sends one item with client handle 1, value 1.0 and quality 0xC0. The
                // sink throws every time, so four calls leave four consecutive failures, one short
                // of the removal threshold.
                point.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            }
            Check("连续失败 4 次仍保留 sink", point.SubscriberCount == 1);

            // 第 5 次失败达阈值 → 自动 Unadvise
            point.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            // The fifth consecutive failure removes the sink, so both SubscriberCount and
            // HasSubscribers report no subscriber.
            Check("连续失败达 5 次自动移除 sink", point.SubscriberCount == 0);
            Check("移除后无订阅", point.HasSubscribers == false);
            point.Dispose();

            // 成功发送会清零计数（偶发失败不会被误杀）
            var point2 = new OpcDataCallbackConnectionPoint(null);
            var sink2 = new FlakyCallbackSink();
            point2.Advise(sink2, out cookie);
            // Trace of the reset rule: one failure gives 1, a success resets to 0, and four more
            // failures reach 4, still under 5. The next failure, the fifth in a row, removes the
            // sink.
            sink2.Fail = true;
            point2.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            sink2.Fail = false;
            point2.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            sink2.Fail = true;
            for (int i = 0; i < 4; i++)
            {
                point2.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            }
            Check("成功一次后计数清零：失败1+成功+失败4 仍保留", point2.SubscriberCount == 1);
            point2.NotifyDataChange(0, 1, new[] { 1 }, new object[] { 1.0 }, new short[] { 0xC0 }, new OpcFileTime[1], new int[1]);
            Check("其后连续第 5 次失败才清理", point2.SubscriberCount == 0);
            point2.Dispose();

            // 官方语义（Unadvise 未知 cookie → CONNECT_E_NOCONNECTION）
            var point3 = new OpcDataCallbackConnectionPoint(null);
            int cookie2;
            point3.Advise(new FlakyCallbackSink(), out cookie2);
            point3.Unadvise(cookie2);
            bool noConnection = false;
            try
            {
                // The first Unadvise already released this cookie, so the second is expected to
                // throw COMException. Any other exception type would escape and end the run.
                point3.Unadvise(cookie2);
            }
            catch (COMException)
            {
                noConnection = true;
            }
            Check("Unadvise 后重复 Unadvise 抛 CONNECT_E_NOCONNECTION", noConnection);
            point3.Dispose();
        }

        // ------------------------------------------------------------------
        // 历史存储 engine 实现（TsFileHistoryStore）的 HTTP 合约测试
        // 起本地假 RTDB（HttpListener 127.0.0.1 动态端口，无真实网络依赖），
        // 逐端点校验请求编码与响应解码
        // ------------------------------------------------------------------
        private static void RunEngineHistoryStoreTests()
        {
            Section("历史存储 engine 实现（TsFileHistoryStore → RTDB v1 契约，fake 回环）");

            var baseline = new DateTime(2026, 11, 7, 8, 0, 0, DateTimeKind.Utc);

            // ===== 工厂装配与降级 =====
            Check(
                "工厂：engine+endpoint 生效；缺 endpoint 回退 memory",
                HistoryStoreFactory.Create("engine", "http://127.0.0.1:1", 5000).Kind == "engine"
                && HistoryStoreFactory.Create("engine", null, 0).Kind == "memory"
                && HistoryStoreFactory.Create(null).Kind == "memory");

            // The using block disposes the fake listener at its end, which also ends the
            // listener's accept thread.
            using (var fake = new FakeRtdb())
            {
                var store = new TsFileHistoryStore(fake.BaseUrl, 5000, null);

                // ----- Append → POST /v1/write（首点切 device/measurement、原生 JSON 值、status 直出）-----
                store.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "12.5", RawValue = 12.5, Quality = 192, TimestampUtc = baseline
                });
                // Last is taken right after Append returns, so the check expects Append to have
                // sent its request before returning. Requests hands back a copy, so later traffic
                // does not change this string.
                string write = fake.Requests.Last();
                // The item id is split at its first dot: Plant1 becomes the device and TI101.PV
                // the measurement. timeUs comes from TimeUs, and the body must end with sync
                // false.
                Check(
                    "Append → POST /v1/write（首点切 device/measurement、原生 JSON 值、sync=false、状态字直出）",
                    write.StartsWith("POST /v1/write|")
                    && write.Contains("\"device\":\"Plant1\"") && write.Contains("\"measurement\":\"TI101.PV\"")
                    && write.Contains("\"value\":12.5") && write.Contains("\"status\":192")
                    && write.Contains("\"timeUs\":" + TimeUs(baseline).ToString(CultureInfo.InvariantCulture))
                    && write.EndsWith("\"sync\":false}"), write);

                store.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "987", RawValue = 987.0, Quality = 192, TimestampUtc = baseline.AddSeconds(2)
                });
                // 987.0 is a double with a whole value. The expected JSON keeps the decimal point
                // so the value stays floating point, while the Int64 value 7 below must appear as
                // a bare 7.
                string floatWrite = fake.Requests.Last();
                Check(
                    "整数值浮点保型成浮点 token（987.0 而非 987）",
                    floatWrite.Contains("\"value\":987.0}"), floatWrite);

                // Int64 原始值保持整数 token（无小数点 → Int64，Double 值则带 .0，见上）
                store.Append("Plant1.DI01.ST", new TagValueHistoryEntry
                {
                    Value = "7", RawValue = 7L, Quality = 192, TimestampUtc = baseline.AddSeconds(3)
                });
                string longWrite = fake.Requests.Last();
                Check(
                    "整数值不附加小数点（Int64 序列不被判成 Double）",
                    longWrite.Contains("\"value\":7}"), longWrite);

                // ----- 同刻去重语义（同 tag 同时间只记一条）-----
                var dedup = new TsFileHistoryStore(fake.BaseUrl, 5000, null);
                // A separate store instance is used and the log is cleared, so only these three
                // appends count. The second append repeats the first timestamp and is expected to
                // send nothing, leaving two requests, for 1.0 and 3.0.
                fake.ClearRequests();
                dedup.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "1", RawValue = 1.0, Quality = 192, TimestampUtc = baseline
                });
                dedup.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "2", RawValue = 2.0, Quality = 192, TimestampUtc = baseline  // 同刻：静默丢弃
                });
                dedup.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "3", RawValue = 3.0, Quality = 192, TimestampUtc = baseline.AddSeconds(1)  // 换时刻：照记
                });
                var dedupRequests = fake.Requests;
                Check(
                    "同刻重复 Append 丢弃、换时刻照记（同 tag 同时间只一条）",
                    dedupRequests.Count == 2
                    && dedupRequests[0].Contains("\"value\":1.0}")
                    && dedupRequests[1].Contains("\"value\":3.0}"),
                    string.Join(" ;; ", dedupRequests));

                // DeleteRange 释放该时刻的去重槽位
                fake.RangeBody = "{\"before\":null,\"points\":[{\"timeUs\":"
                                 + TimeUs(baseline.AddSeconds(1)) + ",\"status\":192,\"value\":3.5}],\"after\":null}";
                // The canned range reply holds one point at the deleted second, and the returned
                // count is compared with 1. After the delete, an append at that same second is
                // expected to be sent again.
                int deletedDedup = dedup.DeleteRange("Plant1.TI101.PV", baseline.AddSeconds(1), baseline.AddSeconds(1));
                Check(
                    "DeleteRange 释放该时刻的去重槽位", deletedDedup == 1, "count=1");
                fake.ClearRequests();
                dedup.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "4", RawValue = 4.0, Quality = 192, TimestampUtc = baseline.AddSeconds(1)
                });
                Check(
                    "删除后同刻可再记",
                    fake.Requests.Any(r => r.StartsWith("POST /v1/write")),
                    string.Join(" ;; ", fake.Requests));

                // ----- SyncUpdate（bReplace=true 替换同刻 → 先 DELETE 同 (tag,timeUs) 再 sync=true 写）-----
                fake.ClearRequests();
                // Upsert with replace set is expected to send exactly two requests in this order:
                // a DELETE whose from and to are both the entry's microsecond time, then a write
                // with sync true.
                store.Upsert("Plant1.TI101.PV",
                    new TagValueHistoryEntry
                    {
                        Value = "13.5", RawValue = 13.5, Quality = 192, TimestampUtc = baseline
                    },
                    true);
                var upsertRequests = fake.Requests;
                Check(
                    "Upsert replace → 先 DELETE 同时间戳再 sync=true 写（HDA SyncUpdate 同步语义）",
                    upsertRequests.Count == 2
                    && upsertRequests[0].StartsWith(
                        $"DELETE /v1/series/Plant1.TI101.PV/range?from={TimeUs(baseline)}&to={TimeUs(baseline)}")
                    && upsertRequests[1].Contains("\"sync\":true}"),
                    string.Join(" ;; ", upsertRequests));

                // ----- 降级语义：RTDB 不可达 → 记账类吞异常不抛（OPC 链路不崩）/
                //                读端抛异常（无法报告真实历史）-----
                fake.Forced(
                    503,
                    "{\"code\":\"storage_off\",\"message\":\"x\"}");
                // Forced covers only the next request, so this Append uses up the 503 and it must
                // be forced again before the query. Reaching the next line without an exception is
                // the whole test, which is why that check passes a constant true.
                store.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "x", Quality = 192, TimestampUtc = baseline
                });
                Check("RTDB 不可达：Append（AE 记账）吞异常不抛出", true);

                fake.Forced(
                    503,
                    "{\"code\":\"storage_off\",\"message\":\"x\"}");
                // The query must throw InvalidOperationException. A normal return records a
                // failure, and any other exception type would end the run.
                try
                {
                    store.QueryRange("Plant1.TI101.PV", null, null, false, 0);
                    Check("RTDB 不可达：查询抛异常（HDA 层转 OPC 错误）", false);
                }
                catch (InvalidOperationException)
                {
                    Check("RTDB 不可达：查询抛异常（HDA 层转 OPC 错误）", true);
                }

                // ----- 响应样本驱动解码（RTDB range 形状）-----
                long t0 = TimeUs(baseline);
                // One second later is 1,000,000 microseconds larger, which is why the before and
                // after points sit at t0 - 1_000_000 and t2 + 1_000_000.
                long t1 = TimeUs(baseline.AddSeconds(1));
                long t2 = TimeUs(baseline.AddSeconds(2));
                // Kept for later use: the before point at -1 s, points at 0, 1 and 2 s with a text
                // value at 1 s and status 0 at 2 s, and the after point at +3 s.
                string boundedBody =
                    "{\"device\":\"Plant1\",\"measurement\":\"TI101.PV\",\"dataType\":\"Double\","
                    + "\"before\":{\"timeUs\":" + (t0 - 1_000_000) + ",\"status\":192,\"value\":0.5},"
                    + "\"points\":[{\"timeUs\":" + t0 + ",\"status\":192,\"value\":1.5},"
                    + "{\"timeUs\":" + t1 + ",\"status\":192,\"value\":\"text\"},"
                    + "{\"timeUs\":" + t2 + ",\"status\":0,\"value\":3.5}],"
                    + "\"after\":{\"timeUs\":" + (t2 + 1_000_000) + ",\"status\":192,\"value\":4.5}}";
                // The range reply for Latest lists three points, newest first. The fake ignores
                // limit, so the store receives all three.
                fake.RangeBody =
                    "{\"before\":null,\"after\":null,\"points\":[{\"timeUs\":" + t2 + ",\"status\":192,\"value\":3.5},"
                    + "{\"timeUs\":" + t1 + ",\"status\":192,\"value\":\"text\"},"
                    + "{\"timeUs\":" + t0 + ",\"status\":192,\"value\":1.5}]}";

                // Latest → range?from=0&to=max&limit=N&desc=true（最新在前）
                fake.ClearRequests();
                var latest = store.Latest("Plant1.TI101.PV", 2);
                // The request must cover all time, from 0 to long.MaxValue, with limit 2 and
                // descending order. The check expects all three returned points in the order
                // received: 3.5 at 2 s first and the baseline last.
                Check(
                    "Latest → range?from=0&to=max&limit=N&desc=true（最新在前）",
                    fake.Requests[0].Contains("from=0&to=9223372036854775807&limit=2&desc=true")
                    && latest.Count == 3
                    && latest[0].TimestampUtc == baseline.AddSeconds(2)
                    && Convert.ToDouble(latest[0].RawValue, CultureInfo.InvariantCulture) == 3.5
                    && latest[0].Quality == 192
                    && latest[2].TimestampUtc == baseline,
                    fake.Requests.FirstOrDefault());

                // QueryRange bounds=true → 起止各扩一条原始值（before 头插 / after 尾接，升序）
                fake.RangeBody = boundedBody;
                var bounded = store.QueryRange("Plant1.TI101.PV", baseline, baseline.AddSeconds(2), true, 0);
                // The before point is placed first and the after point last, giving five entries
                // from -1 s to +3 s. The text value comes through as Value "text", and status 0 at
                // 2 s comes through as quality 0.
                Check(
                    "QueryRange bounds 拼接与内存实现对齐（before 头插 / after 尾接，升序）",
                    bounded.Count == 5
                    && bounded[0].TimestampUtc == baseline.AddSeconds(-1)
                    && bounded[4].TimestampUtc == baseline.AddSeconds(3)
                    && bounded[1].Value == "1.5" && bounded[2].Value == "text"
                    && bounded[3].Quality == 0,  // Bad(0x00) 质量直出
                    string.Join(",", bounded.Select(r => r.TimestampUtc.ToString("HHmmss", CultureInfo.InvariantCulture))));

                // maxCount 尾截取保留最新
                var capped = store.QueryRange("Plant1.TI101.PV", baseline, baseline.AddSeconds(2), true, 4);
                // With maxCount 4 the same five entries are cut from the front. The before point
                // at -1 s is dropped, leaving the baseline through +3 s.
                Check(
                    "QueryRange maxCount 保留最新（before 被挤出）",
                    capped.Count == 4 && capped[0].TimestampUtc == baseline
                    && capped[3].TimestampUtc == baseline.AddSeconds(3));

                // ReadAtTime → POST sample（LastAt 语义）；时刻无值跳过
                long s0 = TimeUs(baseline.AddSeconds(10));
                // The sample for 10 s holds a point recorded at t0, but the result is stamped with
                // the requested time, 10 s. The sample for 20 s has a null point and is dropped,
                // leaving one entry with value 9.5.
                long s1 = TimeUs(baseline.AddSeconds(20));
                fake.SampleBody =
                    "{\"device\":\"d\",\"measurement\":\"m\",\"dataType\":\"Double\",\"samples\":[" +
                    "{\"timeUs\":" + s0 + ",\"point\":{\"timeUs\":" + t0 + ",\"status\":192,\"value\":9.5}}," +
                    "{\"timeUs\":" + s1 + ",\"point\":null}]}";
                fake.ClearRequests();
                var sampled = store.SampleAt("Plant1.TI101.PV",
                    new List<DateTime> { baseline.AddSeconds(10), baseline.AddSeconds(20) });
                // The request must list both requested times in microseconds, in order. The
                // failure detail prints the RawValue type to show how the JSON number was decoded.
                Check(
                    "SampleAt → POST sample（LastAt 语义；输出时间戳=请求时刻；无值时刻跳过）",
                    fake.Requests[0].StartsWith("POST /v1/series/Plant1.TI101.PV/sample|")
                    && fake.Requests[0].Contains($"\"timesUs\":[{s0},{s1}]")
                    && sampled.Count == 1
                    && sampled[0].TimestampUtc == baseline.AddSeconds(10)
                    && Convert.ToDouble(sampled[0].RawValue, CultureInfo.InvariantCulture) == 9.5,
                    $"RawValue={(sampled.Count > 0 && sampled[0].RawValue != null ? sampled[0].RawValue.GetType().Name : "null")}");

                // ----- Count → POST aggregate count 桶求和 -----
                fake.AggregateBody =
                    "{\"device\":\"d\",\"measurement\":\"m\",\"dataType\":\"Double\",\"buckets\":[{\"count\":5},{\"count\":null}]}";
                // The bucket counts 5 and null add up to 5 + 0 = 5.
                Check("Count → aggregate count 桶求和（null 桶计 0）", store.Count("Plant1.TI101.PV") == 5);

                // ----- OldestUtc → /v1/series.firstTimeUs 取全局最小 -----
                fake.SeriesBody =
                    "{\"series\":[{\"device\":\"a\",\"measurement\":\"x\",\"dataType\":\"Double\",\"firstTimeUs\":" + t1 + ",\"lastTimeUs\":" + t2 + "}," +
                    "{\"device\":\"b\",\"measurement\":\"y\",\"dataType\":\"Double\",\"firstTimeUs\":" + t0 + ",\"lastTimeUs\":" + t2 + "}]," +
                    "\"truncated\":false}";
                // The two series start at t1 and t0. The minimum, t0, converts back to the
                // baseline.
                Check("OldestUtc → /v1/series firstTimeUs 取最小", store.OldestUtc == baseline);

                // ----- QuerySeriesIds → /v1/series path 列（HDA Browser engine 序列）-----
                fake.SeriesBody =
                    "{\"series\":[" +
                    "{\"device\":\"Simulation\",\"measurement\":\"LongRun\",\"dataType\":\"Int64\",\"path\":\"Simulation.LongRun\",\"firstTimeUs\":" + t0 + ",\"lastTimeUs\":" + t2 + "}," +
                    "{\"device\":\"VM\",\"measurement\":\"Probe.OK\",\"dataType\":\"Double\",\"path\":\"VM.Probe.OK\",\"firstTimeUs\":" + t1 + ",\"lastTimeUs\":" + t1 + "}]," +
                    "\"truncated\":false}";
                // The path values are expected back in the order of the response.
                var namespaces = store.QuerySeriesIds();
                Check(
                    "QuerySeriesIds → /v1/series path 列（HDA Browser engine 序列）",
                    namespaces.Count == 2 && namespaces[0] == "Simulation.LongRun" && namespaces[1] == "VM.Probe.OK",
                    string.Join(",", namespaces));
                // The forced 500 is used up by the next QuerySeriesIds call, which is expected to
                // return an empty list instead of throwing.
                fake.Forced(500, "boom");
                Check(
                    "QuerySeriesIds → 引擎异常降级空表（非关键路径）",
                    store.QuerySeriesIds().Count == 0);

                // unknown_series 约定 → 空表（非异常）
                fake.Forced(404, "{\"code\":\"unknown_series\",\"message\":\"未知序列\"}");
                // A 404 with code unknown_series must be read as an empty series rather than an
                // error. It is forced again before Count because each forced reply is used only
                // once.
                Check(
                    "unknown_series → QueryRange 空列表",
                    store.QueryRange("No.Such.Series", null, null, false, 0).Count == 0);
                fake.Forced(404, "{\"code\":\"unknown_series\",\"message\":\"未知序列\"}");
                Check(
                    "unknown_series → Count=0",
                    store.Count("No.Such.Series") == 0);

                // ----- DeleteAtTime → range 计数 + DELETE（v1 无删后条数字段 → 先查后删）-----
                fake.ClearRequests();
                int deleted = store.DeleteAtTime("Plant1.TI101.PV", baseline);
                // RangeBody still holds boundedBody, whose points array has three entries, so the
                // deleted count is 3. The first logged request is the range read and the second is
                // the DELETE with from and to both t0.
                Check(
                    "DeleteAtTime → range 计数 + DELETE（v1 无条数字段，先查后删）",
                    deleted == 3  // 响应 points 数组长度
                    && fake.Requests.Count == 2
                    && fake.Requests[1].StartsWith(
                        $"DELETE /v1/series/Plant1.TI101.PV/range?from={t0}&to={t0}"),
                    string.Join(" ;; ", fake.Requests));
                // The deleted instant was the last one recorded; a new Append there is written.
                fake.ClearRequests();
                store.Append("Plant1.TI101.PV", new TagValueHistoryEntry
                {
                    Value = "5", RawValue = 5.0, Quality = 192, TimestampUtc = baseline
                });
                Check(
                    "DeleteAtTime 后同刻可再记",
                    fake.Requests.Any(r => r.StartsWith("POST /v1/write")),
                    string.Join(" ;; ", fake.Requests));
            }
        }

        // ------------------------------------------------------------------
        // 进程内 OPC 服务器对象：私有组枚举范围、类型转换失败、AE 订阅释放、HDA Delta 聚合
        // ------------------------------------------------------------------
        private static void RunServerObjectTests()
        {
            Section("进程内服务器对象（组枚举范围、类型转换失败、AE 订阅释放、HDA Delta）");

            OpcDaServerCom.Configure(
                new ServerRuntimeSettings(),
                new[]
                {
                    new OpcTagDefinition { ItemId = "Obj.Text", CanonicalDataType = 8, AccessRights = 1, Reader = () => "abc" }, // VT_BSTR
                    new OpcTagDefinition { ItemId = "Obj.Number", CanonicalDataType = 5, AccessRights = 1, Reader = () => 7.0 },
                },
                new CoreRuntimeHooks { ResolveClientIdentity = source => "tests" });

            // 客户端释放 AE 订阅后（未调内部 Dispose），订阅随 GC 回收并离开管理器。先于组的
            // 读写与回调做：Mono 保守扫描栈，事件流动时投递线程可能短暂留着旧引用。
            var first = new OpcDaServerCom();
            int before = OpcDaEventManager.SubscriptionCount;
            CreateReleasedSubscription(first);
            Check("创建 AE 订阅后订阅数 +1", OpcDaEventManager.SubscriptionCount == before + 1);
            for (int attempt = 0; attempt < 20 && OpcDaEventManager.SubscriptionCount != before; attempt++)
            {
                Thread.Sleep(200);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            Check("释放的 AE 订阅被回收、离开管理器", OpcDaEventManager.SubscriptionCount == before,
                "count=" + OpcDaEventManager.SubscriptionCount);

            // 两个客户端各建一个私有组：枚举只列自己的私有组
            var second = new OpcDaServerCom();
            OpcDaGroup group = AddTestGroup(first, "Obj.First");
            AddTestGroup(second, "Obj.Second");
            Guid enumString = typeof(System.Runtime.InteropServices.ComTypes.IEnumString).GUID;
            object privateEnum, allEnum;
            first.CreateGroupEnumerator((int)OpcEnumScope.OPC_ENUM_PRIVATE, ref enumString, out privateEnum);
            first.CreateGroupEnumerator(6, ref enumString, out allEnum); // OPC_ENUM_ALL
            string[] privateNames = EnumNames(privateEnum), allNames = EnumNames(allEnum);
            Check(
                "私有/全部范围的组枚举不含其他客户端的私有组",
                privateNames.SequenceEqual(new[] { "Obj.First" }) && allNames.SequenceEqual(new[] { "Obj.First" }),
                string.Join(",", privateNames) + " | " + string.Join(",", allNames));

            // 文本位号以 VT_I4 请求、值不可转换：异步读与刷新回调报 OPC_E_BADTYPE，进程不崩
            OpcItemResult[] results;
            int[] addErrors;
            group.AddItems(2, new[]
            {
                new OpcItemDef { szItemID = "Obj.Text", bActive = 1, hClient = 11, vtRequestedDataType = 3 },
                new OpcItemDef { szItemID = "Obj.Number", bActive = 1, hClient = 12, vtRequestedDataType = 3 },
            }, out results, out addErrors);
            var sink = new RecordingCallbackSink();
            Guid callbackIid = typeof(IOPCDataCallback).GUID;
            System.Runtime.InteropServices.ComTypes.IConnectionPoint point;
            group.FindConnectionPoint(ref callbackIid, out point);
            int cookie;
            point.Advise(sink, out cookie);
            int cancelId;
            int[] readErrors;
            group.Read(2, new[] { results[0].hServer, results[1].hServer }, 5, out cancelId, out readErrors);
            Check(
                "异步读：不可转换的项报 OPC_E_BADTYPE，其余项照常",
                sink.ReadDone.WaitOne(5000) && sink.ReadErrors.SequenceEqual(new[] { HResults.OPC_E_BADTYPE, HResults.S_OK })
                && Convert.ToInt32(sink.ReadValues[1], CultureInfo.InvariantCulture) == 7,
                sink.ReadErrors == null ? "无回调" : string.Join(",", sink.ReadErrors.Select(code => code.ToString("X8", CultureInfo.InvariantCulture))));
            group.Refresh2(OpcDataSource.Device, 6, out cancelId);
            Check(
                "刷新回调：不可转换的项报 OPC_E_BADTYPE",
                sink.ChangeDone.WaitOne(5000) && sink.ChangeErrors.SequenceEqual(new[] { HResults.OPC_E_BADTYPE, HResults.S_OK }),
                sink.ChangeErrors == null ? "无回调" : string.Join(",", sink.ChangeErrors.Select(code => code.ToString("X8", CultureInfo.InvariantCulture))));

            // Delta 聚合 = 桶内末值 - 首值：5、2、4 → -1
            var baseline = new DateTime(2026, 11, 8, 0, 0, 0, DateTimeKind.Utc);
            OpcDaServerCom.SharedAddressSpace.InsertHistoryEntry("Obj.Number", 5.0, 192, baseline.AddSeconds(10), false);
            OpcDaServerCom.SharedAddressSpace.InsertHistoryEntry("Obj.Number", 2.0, 192, baseline.AddSeconds(20), false);
            OpcDaServerCom.SharedAddressSpace.InsertHistoryEntry("Obj.Number", 4.0, 192, baseline.AddSeconds(30), false);
            int[] hdaHandles, hdaErrors;
            first.GetItemHandles(1, new[] { "Obj.Number" }, new[] { 21 }, out hdaHandles, out hdaErrors);
            var start = new OpcHdaTimeNative { ftTime = OpcDaEventManager.DateTimeToFileTime(baseline) };
            var end = new OpcHdaTimeNative { ftTime = OpcDaEventManager.DateTimeToFileTime(baseline.AddMinutes(1)) };
            OpcHdaItemNative[] processed;
            int[] processedErrors;
            first.ReadProcessed(ref start, ref end, new OpcFileTime { dwLowDateTime = 600000000 }, 1, hdaHandles, new[] { 13 }, out processed, out processedErrors);
            double delta = processed != null && processed[0].dwCount == 1
                ? BitConverter.Int64BitsToDouble(Marshal.ReadInt64(processed[0].pvDataValues, 8))
                : double.NaN;
            Check("ReadProcessed Delta = 末值 - 首值（5,2,4 → -1）", delta == -1.0, "delta=" + delta.ToString(CultureInfo.InvariantCulture));
            GC.KeepAlive(second);
        }

        private static OpcDaGroup AddTestGroup(OpcDaServerCom server, string name)
        {
            Guid itemMgt = typeof(IOPCItemMgt).GUID;
            int handle, revised;
            object unknown;
            server.AddGroup(name, 1, 1000, 1, IntPtr.Zero, IntPtr.Zero, 0, out handle, out revised, ref itemMgt, out unknown);
            return (OpcDaGroup)unknown;
        }

        private static string[] EnumNames(object enumerator)
        {
            var names = new string[16];
            IntPtr fetched = Marshal.AllocHGlobal(4);
            ((System.Runtime.InteropServices.ComTypes.IEnumString)enumerator).Next(names.Length, names, fetched);
            int count = Marshal.ReadInt32(fetched);
            Marshal.FreeHGlobal(fetched);
            return names.Take(count).ToArray();
        }

        /// <summary>
        /// Creates the subscription on a thread of its own that then ends, so no stack of this
        /// program still refers to it.
        /// </summary>
        private static void CreateReleasedSubscription(OpcDaServerCom server)
        {
            var thread = new Thread(() =>
            {
                Guid iid = typeof(IOPCEventSubscriptionMgt).GUID;
                object subscription;
                int revisedBufferTime, revisedMaxSize;
                server.CreateEventSubscription(1, 0, 0, 1, ref iid, out subscription, out revisedBufferTime, out revisedMaxSize);
            });
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// Ticks are units of 100 ns, so dividing by 10 gives microseconds since the Unix epoch.
        /// For example, one second after the epoch is 10,000,000 ticks, or 1,000,000 microseconds.
        /// Local times are converted to UTC first.
        /// </summary>
        private static long TimeUs(DateTime value)
        {
            return (value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10L;
        }

        /// <summary>
        /// Unlike Check, a false condition here throws and skips every remaining section, because
        /// Main does not catch it.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Returns the marshaled offset rather than the managed one. Marshal.OffsetOf throws
        /// ArgumentException when the name is not a field of T, so a renamed field ends the run
        /// instead of failing one check.
        /// </summary>
        private static int FieldOffset<T>(string fieldName)
        {
            return Marshal.OffsetOf(typeof(T), fieldName).ToInt32();
        }

        private static void Section(string title)
        {
            Console.WriteLine("== " + title);
        }

        /// <summary>
        /// Counts the outcome and prints one line. The detail appears only on a failure, and only
        /// when it is not empty.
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

        // ------------------------------------------------------------------
        // 本地假 RTDB（HttpListener 回环，动态端口，无真实网络依赖）：
        // 记录请求行 + body，返回预设响应；支持强制下一次返回错误（降级测试）
        // ------------------------------------------------------------------
        private sealed class FakeRtdb : IDisposable
        {
            /// <summary>
            /// Guards the request log and the forced reply, which both the test thread and the
            /// accept thread touch.
            /// </summary>
            private readonly object _sync = new object();
            private readonly List<string> _requests = new List<string>();
            private HttpListener _listener;
            /// <summary>
            /// A nonzero _forcedStatus means the next request gets _forcedStatus and _forcedBody
            /// instead of a routed reply. Handle clears both after one use.
            /// </summary>
            private int _forcedStatus;
            private string _forcedBody;

            public string BaseUrl { get; private set; }

            /// <summary>
            /// Canned replies that Route picks from. The tests replace them between calls to script
            /// each response.
            /// </summary>
            public string RangeBody = "{\"before\":null,\"points\":[],\"after\":null}";
            public string SampleBody = "{\"samples\":[]}";
            public string AggregateBody = "{\"buckets\":[]}";
            public string SeriesBody = "{\"series\":[],\"truncated\":false}";

            public FakeRtdb()
            {
                // 动态端口探测（18790-18839，取第一个可用端口）
                for (int port = 18790; port < 18840 && BaseUrl == null; port++)
                {
                    var candidate = new HttpListener();
                    candidate.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
                    try
                    {
                        candidate.Start();
                        _listener = candidate;
                        BaseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
                    }
                    catch (HttpListenerException)
                    {
                        candidate.Close();
                    }
                }
                if (BaseUrl == null)
                {
                    throw new InvalidOperationException("FakeRtdb 无可用监听端口");
                }
                new Thread(AcceptLoop) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Returns a copy made under the lock, so callers can index or enumerate it while the
            /// accept thread keeps adding requests.
            /// </summary>
            public List<string> Requests
            {
                get
                {
                    lock (_sync)
                    {
                        return new List<string>(_requests);
                    }
                }
            }

            public void ClearRequests()
            {
                lock (_sync)
                {
                    _requests.Clear();
                }
            }

            public void Forced(int status, string body)
            {
                lock (_sync)
                {
                    _forcedStatus = status;
                    _forcedBody = body;
                }
            }

            /// <summary>
            /// Handles one request at a time on the background thread. GetContext blocks until a
            /// request arrives and throws once the listener is stopped, which ends the loop.
            /// </summary>
            private void AcceptLoop()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        break;  // Stop() 触发
                    }
                    Handle(context);
                }
            }

            /// <summary>
            /// Logs each request as the method, a space, the path and query, a bar, then the body.
            /// A request without a body has nothing after the bar. The tests match these strings
            /// with StartsWith, EndsWith and Contains.
            /// </summary>
            private void Handle(HttpListenerContext context)
            {
                string method = context.Request.HttpMethod;
                string url = context.Request.Url.PathAndQuery;
                string body = null;
                if (context.Request.HasEntityBody)
                {
                    using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                lock (_sync)
                {
                    _requests.Add(method + " " + url + "|" + body);
                }
                int status;
                string responseBody;
                // A forced reply takes priority over routing and is cleared in the same locked
                // step, so exactly one request receives it.
                lock (_sync)
                {
                    if (_forcedStatus != 0)
                    {
                        status = _forcedStatus;
                        responseBody = _forcedBody;
                        _forcedStatus = 0;
                        _forcedBody = null;
                    }
                    else
                    {
                        status = 200;
                        responseBody = Route(method, url);
                    }
                }

                // A null reply body is sent as an empty body. ContentLength64 is set before
                // writing, and closing the response completes the exchange for the client.
                byte[] buffer = Encoding.UTF8.GetBytes(responseBody ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }

            /// <summary>
            /// The order of the checks matters. Write paths match first, then paths ending in
            /// /sample or /aggregate, then series paths containing /range, where DELETE gets an
            /// acknowledgement and any other method gets RangeBody. Everything else gets
            /// SeriesBody. The url includes the query string, so the suffix checks match only when
            /// no query follows.
            /// </summary>
            private string Route(string method, string url)
            {
                if (url.StartsWith("/v1/write", StringComparison.Ordinal))
                {
                    return "{\"accepted\":1,\"rejected\":[],\"queueDropped\":0}";
                }
                if (url.EndsWith("/sample", StringComparison.Ordinal))
                {
                    return SampleBody;
                }
                if (url.EndsWith("/aggregate", StringComparison.Ordinal))
                {
                    return AggregateBody;
                }
                if (url.StartsWith("/v1/series", StringComparison.Ordinal) && url.Contains("/range"))
                {
                    return method == "DELETE"
                        ? "{\"ack\":true,\"device\":\"d\",\"measurement\":\"m\",\"fromUs\":0,\"toUs\":0}"
                        : RangeBody;
                }
                // 目录 /v1/series
                return SeriesBody;
            }

            /// <summary>
            /// Stopping the listener makes the blocked GetContext throw, which ends AcceptLoop. Any
            /// error during shutdown is ignored.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    _listener.Stop();
                    _listener.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keeps the errors and values of the last data-change and read-complete callbacks and
        /// signals each arrival.
        /// </summary>
        private sealed class RecordingCallbackSink : IOPCDataCallback
        {
            public readonly ManualResetEvent ChangeDone = new ManualResetEvent(false);
            public readonly ManualResetEvent ReadDone = new ManualResetEvent(false);
            public int[] ChangeErrors;
            public int[] ReadErrors;
            public object[] ReadValues;

            public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities,
                OpcFileTime[] pftTimeStamps, int[] pErrors)
            {
                ChangeErrors = pErrors;
                ChangeDone.Set();
            }

            public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities,
                OpcFileTime[] pftTimeStamps, int[] pErrors)
            {
                ReadValues = pvValues;
                ReadErrors = pErrors;
                ReadDone.Set();
            }

            public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount,
                int[] pClienthandles, int[] pErrors)
            {
            }

            public void OnCancelComplete(int dwTransid, int hGroup)
            {
            }
        }

        /// <summary>
        /// 测试用假数据回调 sink：Fail=true 时抛 COMException（远端死亡在发送端的体现）。
        /// 用于覆盖连接点「连续失败达阈值 → 自动 Unadvise」的死亡 sink 自动清理，
        /// 以及「成功一次即清零计数」与「重复 Unadvise 抛 CONNECT_E_NOCONNECTION」。
        /// </summary>
        private sealed class FlakyCallbackSink : IOPCDataCallback
        {
            /// <summary>
            /// Read on every OnDataChange call. The tests flip it between sends to script a
            /// sequence of failures and successes.
            /// </summary>
            public bool Fail;

            /// <summary>
            /// Throws a COMException with a fixed HRESULT when Fail is set, and returns normally
            /// otherwise. The other callback methods never fail.
            /// </summary>
            public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities,
                OpcFileTime[] pftTimeStamps, int[] pErrors)
            {
                if (Fail)
                {
                    throw new COMException("RPC 服务器不可用。（模拟）", unchecked((int)0x800706BA));
                }
            }

            public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror,
                int dwCount, int[] phClientItems, object[] pvValues, short[] pwQualities,
                OpcFileTime[] pftTimeStamps, int[] pErrors)
            {
            }

            public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount,
                int[] pClienthandles, int[] pErrors)
            {
            }

            public void OnCancelComplete(int dwTransid, int hGroup)
            {
            }
        }
    }
}
