/*
 * Holds log severity levels, named COM and OPC status codes as ints, and plain snapshot records of
 * a group and its items. The unchecked casts reinterpret codes that have the high bit set, so
 * failure codes are negative ints, while S_FALSE and the OPC_S codes stay positive. The snapshot
 * classes are simple settable property bags.
 */
namespace ZalviLor.OPC.DA.Core
{
    public enum CoreLogLevel
    {
        /// <summary>
        /// Values rise with severity, from Trace at -1 up to Error at 2.
        /// </summary>
        Trace = -1,
        Info = 0,
        Warning = 1,
        Error = 2
    }

    public static class HResults
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
        public const int CONNECT_E_CANNOTCONNECT = unchecked((int)0x80040202);
        public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        public const int OPC_E_BADTYPE = unchecked((int)0xC0040004);
        public const int OPC_E_PUBLIC = unchecked((int)0xC0040005);
        public const int OPC_E_BADRIGHTS = unchecked((int)0xC0040006);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);
        public const int OPC_E_INVALIDITEMID = unchecked((int)0xC0040008);
        public const int OPC_E_UNKNOWNPATH = unchecked((int)0xC004000A);
        /// <summary>
        /// This constant has no unchecked cast; its high bit is clear, so the int is positive like
        /// the success codes.
        /// </summary>
        public const int OPC_E_S_ALREADYATBEGINNING = 0x400C014A;
        public const int OPC_E_DUPLICATENAME = unchecked((int)0xC004000C);
        public const int OPC_E_INVALIDFILTER = unchecked((int)0xC0040009);
        public const int OPC_E_RANGE = unchecked((int)0xC004000B);
        public const int OPC_S_UNSUPPORTEDRATE = 0x0004000D;
        public const int OPC_S_CLAMP = 0x0004000E;
        public const int OPC_E_UNKNOWNPROPERTYID = unchecked((int)0xC0040203);
        public const int OPC_S_NODATA = 0x40041002;
    }

    internal sealed class OpcGroupItemSnapshot
    {
        public int ServerHandle { get; set; }
        public int ClientHandle { get; set; }
        public string ItemId { get; set; }
        public bool Active { get; set; }
        /// <summary>客户端添加项时请求的数据类型（vtRequestedDataType）。</summary>
        public short RequestedDataType { get; set; }
    }

    /// <summary>
    /// Captures a group's settings together with an array of its item snapshots.
    /// </summary>
    internal sealed class OpcGroupSnapshot
    {
        public string Name { get; set; }
        public bool IsPublic { get; set; }
        public bool Active { get; set; }
        public int UpdateRate { get; set; }
        public int ClientHandle { get; set; }
        public int LocaleId { get; set; }
        public int TimeBias { get; set; }
        public float PercentDeadband { get; set; }
        public int KeepAliveTime { get; set; }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public OpcGroupItemSnapshot[] Items { get; set; }
    }
}
