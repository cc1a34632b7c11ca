/*
 * Remembers every account that has signed in to the web console and its role. The first account
 * ever registered becomes "admin", every later one "user". The list lives in an XML file beside
 * the executable, kept the way WebGroupStore keeps the shared groups, so the rule holds across
 * restarts. A file that can't be read or written is logged and the store carries on in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class WebUserStore
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "opc-da-server-users.xml");
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, string> _roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal WebUserStore()
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            try
            {
                foreach (var user in XDocument.Load(FilePath).Root.Elements("user"))
                {
                    var name = (string)user.Attribute("name");
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        _roles[name] = (string)user.Attribute("role") == "admin" ? "admin" : "user";
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Warning("WEB 账号文件读取失败: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the account's role, registering it first when it is new.
        /// </summary>
        internal string RegisterOrGet(string user)
        {
            lock (_syncRoot)
            {
                string role;
                if (_roles.TryGetValue(user, out role))
                {
                    return role;
                }
                role = _roles.Count == 0 ? "admin" : "user";
                _roles[user] = role;
                Logger.System("WEB 账号首次登录: " + user + " → " + (role == "admin" ? "系统管理员" : "普通用户"));
                try
                {
                    new XDocument(new XElement("webUsers", _roles.Select(pair => new XElement("user", new XAttribute("name", pair.Key), new XAttribute("role", pair.Value))))).Save(FilePath);
                }
                catch (Exception exception)
                {
                    Logger.Warning("WEB 账号文件写入失败: " + exception.Message);
                }
                return role;
            }
        }
    }
}
