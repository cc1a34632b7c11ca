/*
 * Defines data records shared by the history store, server status and administration views:
 * history entries, tag snapshots, server counters, group and item listings, client details, item
 * properties, browse elements, item values and cache entries. Most are mutable property bags.
 * OpcItemValue and SubscriptionCacheEntry are set only through their constructors, and
 * ClientInstanceInfo can be changed only from inside its assembly.
 */
using System;
using System.Collections.Generic;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// 历史存储中的一条记录：Value 为字符串形式的值，RawValue 为原始值，
    /// Quality 为 OPC DA 质量码。
    /// </summary>
    public sealed class TagValueHistoryEntry
    {
        /// <summary>
        /// When read from the history store, this is the invariant-culture string of RawValue; when
        /// written, it is used only if RawValue is null.
        /// </summary>
        public string Value { get; set; }
        public object RawValue { get; set; }
        /// <summary>
        /// The history store clamps a negative quality to 0 when writing.
        /// </summary>
        public short Quality { get; set; }
        /// <summary>
        /// The history store truncates this to whole microseconds, treats an Unspecified kind as
        /// local time, and always returns Utc-kind values.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
    }

    /// <summary>位号快照：最近一次记录的 Value/Quality/Timestamp。</summary>
    public sealed class TagSnapshot
    {
        public string ItemId { get; set; }
        public string Value { get; set; }
        public string CanonicalDataType { get; set; }
        public short Quality { get; set; }
        public DateTime TimestampUtc { get; set; }
        /// <summary>访问权限，对应 OPC DA OPCACCESSRIGHTS 位掩码（1 可读，2 可写）。</summary>
        public int AccessRights { get; set; }
    }

    public sealed class OpcServerStatistics
    {
        public int ActiveClientInstances { get; set; }
        public int PrivateGroups { get; set; }
        public int PublicGroups { get; set; }
        public int Items { get; set; }
        public int Subscriptions { get; set; }
        public long DataChangeCallbacks { get; set; }
        public long ReadCalls { get; set; }
        public long WriteCalls { get; set; }
        public string LastClientAddress { get; set; }
        public DateTime LastActivityUtc { get; set; }
        public DateTime StartedUtc { get; set; }
    }

    public sealed class OpcAdminGroupInfo
    {
        public int ServerHandle { get; set; }
        public string Name { get; set; }
        public bool IsPublic { get; set; }
        public bool Active { get; set; }
        public int UpdateRate { get; set; }
        public int ClientHandle { get; set; }
        public int OwnerClientInstanceHandle { get; set; }
        public int Subscribers { get; set; }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public List<OpcAdminItemInfo> Items { get; set; }
    }

    public sealed class OpcAdminItemInfo
    {
        public int ServerHandle { get; set; }
        public int ClientHandle { get; set; }
        public string ItemId { get; set; }
        public bool Active { get; set; }
        public string Value { get; set; }
        public string DataType { get; set; }
        public short Quality { get; set; }
        public DateTime TimestampUtc { get; set; }
        public int AccessRights { get; set; }
    }

    public sealed class ClientInstanceInfo
    {
        /// <summary>
        /// The setters are internal, so code outside the assembly sees this record as read-only.
        /// </summary>
        public int Handle { get; internal set; }
        public string Address { get; internal set; }
        public string Identity { get; internal set; }
        public string ClientName { get; internal set; }
        public DateTime FirstSeenUtc { get; internal set; }
        public DateTime LastActivityUtc { get; internal set; }
        public int GroupCount { get; internal set; }
        public long HdaReads { get; internal set; }
        public int HdaSubscriptions { get; internal set; }
    }

    internal sealed class OpcItemPropertyData
    {
        public int PropertyId { get; set; }
        public string ItemId { get; set; }
        public string Description { get; set; }
        public short DataType { get; set; }
        public object Value { get; set; }
        public int ErrorId { get; set; }
    }

    internal sealed class OpcItemPropertiesData
    {
        /// <summary>
        /// An error for the whole property request; each property also carries its own ErrorId.
        /// </summary>
        public int ErrorId { get; set; }
        public OpcItemPropertyData[] Properties { get; set; }
    }

    internal sealed class OpcBrowseElementData
    {
        public string Name { get; set; }
        public string ItemId { get; set; }
        public bool HasChildren { get; set; }
        public bool IsItem { get; set; }
        public OpcItemPropertyData[] Properties { get; set; }
    }

    /// <summary>
    /// Immutable after construction. A default instance has a null Value, quality 0 and
    /// DateTime.MinValue.
    /// </summary>
    internal struct OpcItemValue
    {
        public OpcItemValue(object value, short quality, DateTime timestampUtc)
        {
            Value = value;
            Quality = quality;
            TimestampUtc = timestampUtc;
        }
        public object Value { get; private set; }
        public short Quality { get; private set; }
        public DateTime TimestampUtc { get; private set; }
    }


    internal sealed class BrowseCandidate
    {
        public string BrowseName { get; set; }
        public string ResolvedItemId { get; set; }
    }

    internal sealed class SubscriptionCacheEntry
    {
        /// <summary>
        /// The value is kept as a string, unlike OpcItemValue, which keeps the raw object.
        /// </summary>
        public SubscriptionCacheEntry(string value, short quality, DateTime timestampUtc)
        {
            Value = value;
            Quality = quality;
            TimestampUtc = timestampUtc;
        }
        public string Value { get; private set; }
        public short Quality { get; private set; }
        public DateTime TimestampUtc { get; private set; }
    }
}
