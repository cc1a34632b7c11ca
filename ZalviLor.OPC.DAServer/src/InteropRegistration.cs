/*
 * Checks and repairs the local-machine ProxyStubClsid32 entry of each interface listed in
 * Interfaces. LogDiagnostics only reads: FindProblems walks the table, ReadProxyStub fetches each
 * entry, and any mismatches are reported in one warning that names the /register command.
 * EnsureRegistered opens the same Classes key for writing and rewrites just the entries whose
 * value differs. Both pick the registry view from CurrentView, and both catch and log their own
 * exceptions so callers never see them.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// OPC 接口的代理/存根（编组）注册诊断与自修复。
    /// 跨进程调用依赖 HKLM\SOFTWARE\Classes\Interface\{iid}\ProxyStubClsid32 指向正确的 Proxy/Stub。
    /// 修复只改这批接口的 ProxyStubClsid32，重复执行等效。
    /// </summary>
    internal static class InteropRegistration
    {
        /// <summary>
        /// Expected proxy/stub CLSIDs; each row in Interfaces points at one of these four.
        /// </summary>
        private const string OpcDaProxyStubClsid = "{39227004-A18F-4B57-8B0A-5235670F4468}";
        private const string OpcCommonProxyStubClsid = "{13486D50-4821-11D2-A494-3CB306C10000}";
        private const string OpcAeProxyStubClsid = "{58E13251-AC87-11D1-84D5-00608CB8A7E9}";
        private const string OpcHdaProxyStubClsid = "{7DE5B060-E089-11D2-A5E6-000086339399}";

        /// <summary>
        /// 按当前进程位数选择注册表视图。
        /// </summary>
        private static RegistryView CurrentView
        {
            // A 32-bit process reads and writes the 32-bit registry view and a 64-bit process the
            // 64-bit view, so scan and repair always look at the same entries for a given build.
            get { return Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32; }
        }

        /// <summary>扫描并记录（只读，不修改系统）</summary>
        internal static void LogDiagnostics()
        {
            try
            {
                var problems = FindProblems();
                // A registry with no mismatches logs nothing at all.
                if (problems.Count == 0)
                {
                    return;
                }
                // The hint takes the executable's file name from the command line, so it matches
                // whatever the program is called on disk.
                Logger.Warning("OPC 接口的代理/存根注册异常（" + CurrentView + " 视图），跨进程回调可能只拿到第 1 个位号或直接崩溃。" +
                    "请执行 \"" + System.IO.Path.GetFileName(Environment.GetCommandLineArgs()[0]) + " /register\" 自动修复。" +
                    "异常接口: " + string.Join(", ", problems.ToArray()));
            }
            catch (Exception ex)
            {
                Logger.Warning("检查 OPC 接口代理/存根注册时失败。", ex);
            }
        }

        /// <summary>仅在接口未指向预期 Proxy/Stub 时才写入注册表</summary>
        internal static void EnsureRegistered()
        {
            try
            {
                // CreateSubKey opens or creates the Classes key with write access. When write
                // access is denied this throws, and the whole repair falls through to the warning
                // below.
                using (var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, CurrentView)
                    .CreateSubKey(@"SOFTWARE\Classes"))
                {
                    foreach (var registration in Interfaces)
                    {
                        var expected = registration.ProxyStubClsid;
                        var actual = ReadProxyStub(classesRoot, registration.Iid);
                        // The match ignores case, so a lower-case copy of the same GUID is left
                        // alone. Only differing or missing values are written, which keeps
                        // repeated runs from changing anything.
                        if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Creates any missing Interface, IID or ProxyStubClsid32 level, then sets
                        // the key's default value.
                        using (var key = classesRoot.CreateSubKey(@"Interface\" + registration.Iid + @"\ProxyStubClsid32"))
                        {
                            key.SetValue(null, expected);
                        }
                        // Each repaired interface gets its own log line with the old and new
                        // value, showing (未注册) when nothing was there before.
                        Logger.System(string.Format(CultureInfo.InvariantCulture,
                            "修复接口编组注册: {0} {1} ProxyStubClsid32 {2} -> {3}",
                            registration.Name, registration.Iid, string.IsNullOrEmpty(actual) ? "(未注册)" : actual, expected));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("修复 OPC 接口代理/存根注册失败，跨进程回调可能异常。", ex);
            }
        }

        private static System.Collections.Generic.List<string> FindProblems()
        {
            var problems = new System.Collections.Generic.List<string>();
            // Opened read-only, unlike in EnsureRegistered, so diagnosis never creates keys.
            using (var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, CurrentView)
                .OpenSubKey(@"SOFTWARE\Classes"))
            {
                // A missing Classes key yields an empty list, which LogDiagnostics treats as no
                // problem.
                if (classesRoot == null)
                {
                    return problems;
                }
                foreach (var registration in Interfaces)
                {
                    var actual = ReadProxyStub(classesRoot, registration.Iid);
                    if (!string.Equals(actual, registration.ProxyStubClsid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Entries read "Name=(未注册)" for an absent value, or "Name=" followed by
                        // the GUID actually found.
                        problems.Add(registration.Name + "=" + (string.IsNullOrEmpty(actual) ? "(未注册)" : actual));
                    }
                }
            }
            return problems;
        }

        private static string ReadProxyStub(RegistryKey classesRoot, string iid)
        {
            using (var key = classesRoot.OpenSubKey(@"Interface\" + iid + @"\ProxyStubClsid32"))
            {
                // Null when the key is absent or its default value is not a string; both callers
                // count that as a mismatch.
                return key == null ? null : key.GetValue(null) as string;
            }
        }

        /// <summary>
        /// Each row pairs an interface IID with the name used in log messages and its expected
        /// proxy/stub CLSID. Scan and repair both walk this table in order, so covering another
        /// interface means adding one row.
        /// </summary>
        private static readonly OpcInterface[] Interfaces =
        {
            new OpcInterface("{F31DFDE2-07B6-11D2-B2D8-0060083BA1FB}", "IOPCCommon", OpcCommonProxyStubClsid),
            new OpcInterface("{39C13A4D-011E-11D0-9675-0020AFD8ADB3}", "IOPCServer", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A4E-011E-11D0-9675-0020AFD8ADB3}", "IOPCServerPublicGroups", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A4F-011E-11D0-9675-0020AFD8ADB3}", "IOPCBrowseServerAddressSpace", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A50-011E-11D0-9675-0020AFD8ADB3}", "IOPCGroupStateMgt", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A51-011E-11D0-9675-0020AFD8ADB3}", "IOPCPublicGroupStateMgt", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A52-011E-11D0-9675-0020AFD8ADB3}", "IOPCSyncIO", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A54-011E-11D0-9675-0020AFD8ADB3}", "IOPCItemMgt", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A55-011E-11D0-9675-0020AFD8ADB3}", "IEnumOPCItemAttributes", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A70-011E-11D0-9675-0020AFD8ADB3}", "IOPCDataCallback", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A71-011E-11D0-9675-0020AFD8ADB3}", "IOPCAsyncIO2", OpcDaProxyStubClsid),
            new OpcInterface("{39C13A72-011E-11D0-9675-0020AFD8ADB3}", "IOPCItemProperties", OpcDaProxyStubClsid),
            new OpcInterface("{0967B97B-36EF-423E-B6F8-6BFF1E40D39D}", "IOPCAsyncIO3", OpcDaProxyStubClsid),
            new OpcInterface("{5946DA93-8B39-4EC8-AB3D-AA73DF5BC86F}", "IOPCItemDeadbandMgt", OpcDaProxyStubClsid),
            new OpcInterface("{3E22D313-F08B-41A5-86C8-95E95CB49FFC}", "IOPCItemSamplingMgt", OpcDaProxyStubClsid),
            new OpcInterface("{730F5F0F-55B1-4C81-9E18-FF8A0904E1FA}", "IOPCSyncIO2", OpcDaProxyStubClsid),
            new OpcInterface("{85C0B427-2893-4CBC-BD78-E5FC5146F08F}", "IOPCItemIO", OpcDaProxyStubClsid),
            new OpcInterface("{8E368666-D72E-4F78-87ED-647611C61C9F}", "IOPCGroupStateMgt2", OpcDaProxyStubClsid),
            new OpcInterface("{39227004-A18F-4B57-8B0A-5235670F4468}", "IOPCBrowse", OpcDaProxyStubClsid),
            new OpcInterface("{65168851-5783-11D1-84A0-00608CB8A7E9}", "IOPCEventServer", OpcAeProxyStubClsid),
            new OpcInterface("{65168855-5783-11D1-84A0-00608CB8A7E9}", "IOPCEventSubscriptionMgt", OpcAeProxyStubClsid),
            new OpcInterface("{65168857-5783-11D1-84A0-00608CB8A7E9}", "IOPCEventAreaBrowser", OpcAeProxyStubClsid),
            new OpcInterface("{6516885F-5783-11D1-84A0-00608CB8A7E9}", "IOPCEventSink", OpcAeProxyStubClsid),
            new OpcInterface("{1F1217B0-DEE0-11D2-A5E5-000086339399}", "IOPCHDA_Server", OpcHdaProxyStubClsid),
            new OpcInterface("{1F1217B1-DEE0-11D2-A5E5-000086339399}", "IOPCHDA_Browser", OpcHdaProxyStubClsid),
            new OpcInterface("{1F1217B2-DEE0-11D2-A5E5-000086339399}", "IOPCHDA_SyncRead", OpcHdaProxyStubClsid),
            new OpcInterface("{1F1217B3-DEE0-11D2-A5E5-000086339399}", "IOPCHDA_SyncUpdate", OpcHdaProxyStubClsid),
            new OpcInterface("{1F1217B9-DEE0-11D2-A5E5-000086339399}", "IOPCHDA_DataCallback", OpcHdaProxyStubClsid),
        };

        /// <summary>
        /// Immutable record: values are set only in the constructor.
        /// </summary>
        private sealed class OpcInterface
        {
            internal OpcInterface(string iid, string name, string proxyStubClsid)
            {
                Iid = iid;
                Name = name;
                ProxyStubClsid = proxyStubClsid;
            }

            internal string Iid { get; private set; }

            internal string Name { get; private set; }

            internal string ProxyStubClsid { get; private set; }
        }
    }
}
