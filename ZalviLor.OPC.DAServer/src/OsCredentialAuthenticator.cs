/*
 * Checks a name and password against the server's Windows accounts with a network logon, which
 * verifies the credentials without loading a profile. "DOMAIN\user" and "user@domain" name a
 * domain account, a plain name a local one. Where the logon API is absent the check answers false
 * with an error text that says so, and the caller goes on.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DAServer
{
    internal static class OsCredentialAuthenticator
    {
        private const int Logon32LogonNetwork = 3;
        private const int Logon32ProviderDefault = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        internal static bool Validate(string user, string password, out string error)
        {
            string domain = ".";
            string name = user;
            int slash = user.IndexOf('\\');
            if (slash > 0)
            {
                domain = user.Substring(0, slash);
                name = user.Substring(slash + 1);
            }
            else if (user.IndexOf('@') > 0)
            {
                domain = null;
            }
            try
            {
                IntPtr token;
                if (!LogonUser(name, domain, password, Logon32LogonNetwork, Logon32ProviderDefault, out token))
                {
                    error = "账号或口令错误（" + new Win32Exception(Marshal.GetLastWin32Error()).Message + "）";
                    return false;
                }
                CloseHandle(token);
                error = null;
                return true;
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException)
            {
                error = "本机没有 Windows 账号校验接口（" + exception.GetType().Name + "），无法以操作系统账号登录；请改用 SSO 登录。";
                Logger.Warning("操作系统账号登录不可用: " + exception.Message);
                return false;
            }
        }
    }
}
