/*
 * Writes and removes the machine-wide COM registration for the server's class ID, ProgIDs and
 * AppID under HKLM\SOFTWARE\Classes, using the registry view that matches the process bitness.
 * Register creates the ProgID, version-independent ProgID, CLSID, OPC\CLSID and AppID keys with
 * the local-server path and category IDs, then turns service routing off. SetServiceRouting adds
 * or removes the two values that link the CLSID to the AppID and the AppID to a service.
 * Unregister deletes every tree that Register made. All three read the same identity settings, so
 * they agree on the GUID.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    public static class ComRegistration
    {
        // 组件类别 CATID
        private const string Da10CategoryId = "63D5F430-CFE4-11D1-B2C8-0060083BA1FB";
        private const string Da20CategoryId = "63D5F432-CFE4-11D1-B2C8-0060083BA1FB";
        private const string Da30CategoryId = "CC603642-66D7-48F1-B69A-B625E73652D7";
        private const string Ae10CategoryId = "58E13251-AC87-11D1-84D5-00608CB8A7E9";
        private const string Hda10CategoryId = "7DE5B060-E089-11D2-A5E6-000086339399";
        private const string OpcServerCategoryId = "68FCE28A-6CA3-11D3-96A1-0000F81E5653";
        private const string CatidImplementedCategories = "Implemented Categories";
        private const string LegacyCatidImplementedCategory = "Implemented Category";

        public static void Register()
        {
            var executablePath = typeof(Program).Assembly.Location;

            var identity = OpcDaServerCom.CurrentIdentitySettings;
            var clsid = identity.ClassId;
            var progId = identity.ProgId;
            var versionIndependentProgId = identity.VersionIndependentProgId;

            var is64BitProcess = Environment.Is64BitProcess;
            // A 32-bit process writes to the 32-bit view and a 64-bit process to the 64-bit view,
            // so the other view is left untouched.
            var registryView = is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
            var machineHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            // CreateSubKey opens or creates each key with write access, so registering twice
            // overwrites values instead of failing. Without rights to write HKLM it throws.
            using (var classesRoot = machineHive.CreateSubKey("SOFTWARE\\Classes"))
            {
                Logger.System(string.Format(
                    CultureInfo.InvariantCulture,
                    "注册 COM 组件: 位序={0}, 视图={1}, 可执行文件={2}",
                    is64BitProcess ? "x64" : "x86",
                    registryView,
                    executablePath));

                using (var progIdKey = classesRoot.CreateSubKey(progId))
                {
                    progIdKey.SetValue(null, "Selvirio OPC DA 2.05/3.0 Server");
                    // The CLSID subkey's default value is the GUID wrapped in braces.
                    progIdKey.CreateSubKey("CLSID").SetValue(null, "{" + clsid + "}");
                }

                using (var clsidKey = classesRoot.CreateSubKey($"CLSID\\{{{clsid}}}"))
                {
                    clsidKey.SetValue(null, "Selvirio OPC DA 2.05/3.0 Server");
                    clsidKey.CreateSubKey("ProgID").SetValue(null, progId);
                    clsidKey.CreateSubKey("VersionIndependentProgID").SetValue(null, versionIndependentProgId);
                    // The path is quoted so that a folder containing spaces is not split into an
                    // executable and arguments when COM starts the server.
                    clsidKey.CreateSubKey("LocalServer32").SetValue(null, "\"" + executablePath + "\"");

                    // Each category ID gets an empty subkey under Implemented Categories; the
                    // presence of the key alone marks the category.
                    var implementedCategoryIds = new[]
                    {
                        Da10CategoryId,
                        Da20CategoryId,
                        Da30CategoryId,
                        Ae10CategoryId,
                        Hda10CategoryId,
                        OpcServerCategoryId
                    };

                    foreach (var implementedCategoryId in implementedCategoryIds)
                    {
                        clsidKey.CreateSubKey($"{CatidImplementedCategories}\\{{{implementedCategoryId}}}");
                    }

                    // Removes the singular-named subtree if one exists; passing false keeps a
                    // missing key from throwing.
                    clsidKey.DeleteSubKeyTree(LegacyCatidImplementedCategory, false);
                }

                // Maps the CLSID back to the ProgID under the OPC subtree.
                classesRoot.CreateSubKey($"OPC\\CLSID\\{{{clsid}}}").SetValue(null, progId);

                using (var versionIndependentKey = classesRoot.CreateSubKey(versionIndependentProgId))
                {
                    versionIndependentKey.SetValue(null, "Selvirio OPC DA 2.05/3.0 Server");
                    versionIndependentKey.CreateSubKey("CLSID").SetValue(null, "{" + clsid + "}");
                    // CurVer points the version-independent ProgID at the versioned one.
                    versionIndependentKey.CreateSubKey("CurVer").SetValue(null, progId);
                }

                // The AppID uses the same GUID as the CLSID, which is why SetServiceRouting can
                // write both from one value.
                using (var appIdKey = classesRoot.CreateSubKey($"AppID\\{{{clsid}}}"))
                {
                    appIdKey.SetValue(null, "Selvirio OPC DA 2.05/3.0 Server");
                }
            }

            // 默认不启用服务路由：CLSID 的 AppID 引用与 AppID\Service 值同开关。
            SetServiceRouting(false);
        }

        // 服务路由开关：启用时写入 CLSID\AppID 与 AppID\Service，关闭时移除二者。
        public static void SetServiceRouting(bool enabled)
        {
            var identity = OpcDaServerCom.CurrentIdentitySettings;
            var clsid = identity.ClassId;
            var registryView = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
            var machineHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            // Opens existing keys only. If the server was never registered, this returns null, and
            // the method then changes nothing and logs nothing.
            using (var classesRoot = machineHive.OpenSubKey("SOFTWARE\\Classes", true))
            {
                if (classesRoot == null)
                {
                    return;
                }

                using (var clsidKey = classesRoot.OpenSubKey($"CLSID\\{{{clsid}}}", true))
                {
                    // A missing CLSID key skips only this half; the AppID half and the log line
                    // still run.
                    if (clsidKey != null)
                    {
                        if (enabled)
                        {
                            clsidKey.SetValue("AppID", "{" + clsid + "}");
                        }
                        else
                        {
                            // Passing false makes removing an absent value a no-op, so turning
                            // routing off twice does not throw.
                            clsidKey.DeleteValue("AppID", false);
                        }
                    }
                }

                using (var appIdKey = classesRoot.OpenSubKey($"AppID\\{{{clsid}}}", true))
                {
                    if (appIdKey != null)
                    {
                        if (enabled)
                        {
                            appIdKey.SetValue("Service", "ZalviLor.DAServer");
                        }
                        else
                        {
                            appIdKey.DeleteValue("Service", false);
                        }
                    }
                }
            }

            // The log line reports the requested state whether or not the keys existed.
            Logger.System(
                "COM 服务路由" + (enabled ? "已启用" : "已移除") + "（AppID\\Service=" +
                (enabled ? "ZalviLor.DAServer" : "（无）") + "）。");
        }

        public static void Unregister()
        {
            var identity = OpcDaServerCom.CurrentIdentitySettings;
            var clsid = identity.ClassId;
            var registryView = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
            var machineHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using (var classesRoot = machineHive.OpenSubKey("SOFTWARE\\Classes", true))
            {
                if (classesRoot == null)
                {
                    return;
                }

                // Each delete passes false, so keys that are already gone are skipped. The calls
                // are independent of each other, so their order does not matter.
                classesRoot.DeleteSubKeyTree(identity.ProgId, false);
                classesRoot.DeleteSubKeyTree(identity.VersionIndependentProgId, false);
                classesRoot.DeleteSubKeyTree($"CLSID\\{{{clsid}}}", false);
                classesRoot.DeleteSubKeyTree($"AppID\\{{{clsid}}}", false);
                classesRoot.DeleteSubKeyTree($"OPC\\CLSID\\{{{clsid}}}", false);
            }
        }
    }
}
