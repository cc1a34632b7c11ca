/*
 * Lists the OPC servers registered on this machine that implement any of a given set of component
 * categories, as CLSID, ProgID and description records. Both lookup paths skip classes with no
 * ProgID, take the description from the ProgID key's default value, and sort the result by ProgID
 * ignoring case. EnumerateServers throws only when both paths fail, and its message then joins
 * both causes. The category properties build a new array on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// 本机 OPC Server 枚举（上位机写入 OpcServerProgId 等配置时的只读浏览）。
//
// 实现策略：
//   1) 优先通过 CLSID_OpcServerList（OpcEnum.exe）+ IOPCServerList2 枚举；
//   2) 失败时回退 HKEY_CLASSES_ROOT\OPC\CLSID + Implemented Categories，做注册表交叉验证。
namespace ZalviLor.OPC.DA.Core
{
    public static class OpcServerBrowser
    {
        /// <summary>CLSID_OpcServerList —— 官方 OpcEnum.exe，OPC Foundation 维护的本机 OPC 服务器枚举组件。</summary>
        public static readonly Guid OpcServerListClsid = new Guid("39C13A72-011E-11D0-9675-0020AFD8ADB3");
        /// <summary>
        /// DaCategories and HdaCategories group these GUIDs. OpcServerCategory is in both groups,
        /// so a server registered only under it matches either query.
        /// </summary>
        public static readonly Guid Da10Category = new Guid("63D5F430-CFE4-11D1-B2C8-0060083BA1FB");
        public static readonly Guid Da20Category = new Guid("63D5F432-CFE4-11D1-B2C8-0060083BA1FB");
        public static readonly Guid Da30Category = new Guid("CC603642-66D7-48F1-B69A-B625E73652D7");
        public static readonly Guid Hda10Category = new Guid("7DE5B060-E089-11D2-A5E6-000086339399");
        public static readonly Guid OpcServerCategory = new Guid("68FCE28A-6CA3-11D3-96A1-0000F81E5653");

        /// <summary>
        /// A fresh array on each read, so a caller that edits the result changes nothing shared.
        /// </summary>
        public static Guid[] DaCategories
        {
            get { return new[] { Da10Category, Da20Category, Da30Category, OpcServerCategory }; }
        }

        public static Guid[] HdaCategories
        {
            get { return new[] { Hda10Category, OpcServerCategory }; }
        }

        public static List<OpcServerInfo> EnumerateServers(Guid[] categoryIds)
        {
            // An empty but successful COM listing is returned as is. Only an exception leads to
            // the registry scan, and the COM error is kept just for the combined message.
            Exception opcEnumError = null;
            try { return EnumerateViaCom(categoryIds); } catch (Exception e) { opcEnumError = e; }
            try { return EnumerateViaRegistry(categoryIds); }
            catch (Exception regEx) { throw new InvalidOperationException("本机 OPC 服务器枚举不可用：OpcEnum=" + opcEnumError.Message + "；注册表=" + regEx.Message, regEx); }
        }

        private static List<OpcServerInfo> EnumerateViaCom(Guid[] categoryIds)
        {
            var list = new List<OpcServerInfo>();
            // Tries the CLSID first and the ProgID second. The false argument makes both lookups
            // return null instead of throwing when nothing is registered.
            Type opcEnumType = Type.GetTypeFromCLSID(OpcServerListClsid, false) ?? Type.GetTypeFromProgID("OPC.ServerList", false);
            if (opcEnumType == null) throw new InvalidOperationException("未找到 OPC 枚举器（OpcEnum）");
            object enumObj = Activator.CreateInstance(opcEnumType);
            try
            {
                IOPCServerList2 serverList = enumObj as IOPCServerList2;
                if (serverList == null) throw new InvalidOperationException("OpcEnum 对象不支持 IOPCServerList2（E_NOINTERFACE）。");

                IOpcEnumGuid guidEnum;
                // A nonzero HRESULT or a null enumerator is turned into an exception, so
                // EnumerateServers falls back to the registry.
                int hr = serverList.EnumClassesOfCategories(categoryIds.Length, categoryIds, 0, null, out guidEnum);
                if (hr != 0 || guidEnum == null) throw new InvalidOperationException("EnumClassesOfCategories hr=0x" + hr.ToString("X8", CultureInfo.InvariantCulture));

                const int batch = 16;
                Guid[] clsids = new Guid[batch];
                // The fetched count comes back through a 4-byte unmanaged buffer. It is reset to
                // zero before each Next call, so a call that writes nothing ends the loop instead
                // of repeating the last count.
                IntPtr fetchedPtr = Marshal.AllocHGlobal(4);
                try
                {
                    int fetched;
                    // Reads up to 16 CLSIDs per call. With 20 servers, the calls return 16, then
                    // 4, then 0, and the loop stops on the 0.
                    do
                    {
                        Marshal.WriteInt32(fetchedPtr, 0);
                        guidEnum.Next(clsids.Length, clsids, fetchedPtr);
                        fetched = Marshal.ReadInt32(fetchedPtr);
                        for (int i = 0; i < fetched; i++)
                        {
                            Guid clsid = clsids[i];
                            string progId, userType, versionIndependentProgId;
                            // A class whose details can't be read, or whose ProgID is empty, is
                            // skipped instead of aborting the whole listing.
                            if (serverList.GetClassDetails(ref clsid, out progId, out userType, out versionIndependentProgId) != 0 || string.IsNullOrEmpty(progId)) continue;
                            var info = new OpcServerInfo();
                            info.Clsid = clsid;
                            info.ProgId = progId;
                            info.Description = ReadProgIdDescription(progId);
                            list.Add(info);
                        }
                    }
                    while (fetched != 0);
                }
                finally
                {
                    Marshal.FreeHGlobal(fetchedPtr);
                    if (guidEnum != null) Marshal.ReleaseComObject(guidEnum);
                }
            }
            finally { Marshal.ReleaseComObject(enumObj); }

            list.Sort(delegate(OpcServerInfo a, OpcServerInfo b) { return string.Compare(a.ProgId, b.ProgId, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        /// <summary>
        /// Any registry failure yields an empty string, so a missing description never stops
        /// enumeration.
        /// </summary>
        private static string ReadProgIdDescription(string progId)
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    object v = key == null ? null : key.GetValue(null);
                    return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
            catch { return ""; }
        }

        private static List<OpcServerInfo> EnumerateViaRegistry(Guid[] categoryIds)
        {
            var list = new List<OpcServerInfo>();
            using (RegistryKey clsidRoot = Registry.ClassesRoot.OpenSubKey("OPC\\CLSID"))
            {
                if (clsidRoot == null) throw new InvalidOperationException("无 HKCR\\OPC\\CLSID 枚举键");
                foreach (string sub in clsidRoot.GetSubKeyNames())
                {
                    Guid clsid;
                    // Subkeys of OPC\CLSID whose names don't parse as GUIDs are ignored.
                    if (!Guid.TryParse(sub, out clsid)) continue;
                    string progId = null;
                    try
                    {
                        using (RegistryKey ch = clsidRoot.OpenSubKey(sub))
                        {
                            // The subkey's default value is taken as the ProgID. A read error
                            // leaves it null, and the class is then skipped.
                            progId = ch == null ? null : ch.GetValue(null) as string;
                        }
                    }
                    catch { }
                    if (string.IsNullOrEmpty(progId)) continue;
                    // The category check runs only after a ProgID is found, which saves registry
                    // lookups for entries that would be dropped anyway.
                    if (!MatchesCategory(clsid, categoryIds)) continue;

                    var info = new OpcServerInfo();
                    info.Clsid = clsid;
                    info.ProgId = progId;
                    info.Description = ReadProgIdDescription(progId);
                    list.Add(info);
                }
            }

            // Unlike the COM path, an empty result here is an error, so EnumerateServers reports
            // failure instead of returning an empty list.
            if (list.Count == 0) throw new InvalidOperationException("HKCR\\OPC\\CLSID 无匹配类别的服务器");
            list.Sort(delegate(OpcServerInfo a, OpcServerInfo b) { return string.Compare(a.ProgId, b.ProgId, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        /// <summary>
        /// Looks for HKCR\CLSID\{clsid}\Implemented Categories\{category}, with both GUIDs in
        /// braced upper-case form. The first key found for any category counts as a match. An
        /// access error on one category only moves on to the next.
        /// </summary>
        private static bool MatchesCategory(Guid clsid, Guid[] categoryIds)
        {
            for (int i = 0; i < categoryIds.Length; i++)
            {
                try
                {
                    using (RegistryKey k = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid.ToString("B").ToUpperInvariant() + "\\Implemented Categories\\" + categoryIds[i].ToString("B").ToUpperInvariant()))
                    {
                        if (k != null) return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
