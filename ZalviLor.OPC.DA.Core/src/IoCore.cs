/*
 * Declares the plain data types shared by the server core. These are a FILETIME-layout struct that
 * converts to and from DateTime, runtime and COM identity settings, a tag reading, a tag
 * definition whose delegates supply and accept values, logging and client-lookup hooks, and the
 * CLSID/ProgID record that server enumeration fills in. Only the time conversions hold logic.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// 本机 OPC Server 元数据（OpcEnum 或 HKCR/CLSID 注册表）。
/// </summary>
namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Default sequential struct layout puts dwLowDateTime ahead of dwHighDateTime, matching the
    /// Windows FILETIME pair, so the field order must not change.
    /// </summary>
    [ComVisible(true)]
    public struct OpcFileTime
    {
        public int dwLowDateTime;
        public int dwHighDateTime;
        public DateTime ToDateTime()
        {
            // The uint cast stops sign extension of the low half: dwLowDateTime = -1 with
            // dwHighDateTime = 1 gives 0x1FFFFFFFF, not -1. DateTime.FromFileTime returns local
            // time.
            long fileTime = (((long)dwHighDateTime) << 32) | (uint)dwLowDateTime;
            return DateTime.FromFileTime(fileTime);
        }
        public static OpcFileTime FromDateTime(DateTime dateTime)
        {
            // ToFileTime converts to UTC first and treats Unspecified kind as local. The unchecked
            // casts keep the raw bit pattern of each 32-bit half, even when a half doesn't fit a
            // positive int.
            long fileTime = dateTime.ToFileTime();
            return new OpcFileTime
            {
                dwLowDateTime = unchecked((int)(fileTime & 0xffffffff)),
                dwHighDateTime = unchecked((int)(fileTime >> 32))
            };
        }
    }
    public sealed class ServerRuntimeSettings
    {
        public string InstanceName { get; set; }
        public string VendorName { get; set; }
        /// <summary>为 true 时，值历史须由 RTDB 边缘采集节点 / 持久化服务写入外部存储；</summary>
        /// <summary>本服务不将采样经 HTTP 回写 Selvirio。</summary>
        public bool ValueHistoryPersistedByWriter { get; set; }
        /// <summary>历史库后端类型（见 <see cref="V1.HistoryDb.HistoryStoreBackend"/>）</summary>
        public string HistoryStore { get; set; }
        /// <summary>历史库 HTTP 端点（如 Selvirio api-history）</summary>
        public string HistoryStoreEndpoint { get; set; }
        public int HistoryStoreTimeoutMs { get; set; }
        public string HistoryStoreApiKey { get; set; }
    }
    public sealed class ServerIdentitySettings
    {
        public string ClassId { get; set; }
        public string ProgId { get; set; }
        public string VersionIndependentProgId { get; set; }
    }
    public struct TagReading
    {
        public TagReading(object value, short quality, DateTime timestampUtc)
        {
            Value = value;
            Quality = quality;
            TimestampUtc = timestampUtc;
        }
        public object Value { get; set; }
        public short Quality { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
    public sealed class OpcTagDefinition
    {
        public string ItemId { get; set; }
        public short CanonicalDataType { get; set; }
        public int AccessRights { get; set; }
        public int EuType { get; set; }
        public double? EuLow { get; set; }
        public double? EuHigh { get; set; }
        public Func<object> Reader { get; set; }
        public Action<object> Writer { get; set; }
        public Func<TagReading> ReaderWithMetadata { get; set; }
    }
    public sealed class CoreRuntimeHooks
    {
        public Action<CoreLogLevel, string, Exception> Log { get; set; }
        public Func<string, string> ResolveClientAddress { get; set; }
        public Func<string, string> ResolveClientIdentity { get; set; }
    }
    public sealed class OpcServerInfo
    {
        /// <summary>
        /// OpcServerBrowser fills all three fields. Description is an empty string when the ProgID
        /// key has no readable default value.
        /// </summary>
        public Guid Clsid;
        public string ProgId;
        public string Description;
    }
}
