/*
 * Declares the OPC records, enumerations and codes that the COM interfaces and the server core
 * exchange, in OPC IDL field order and with the OPC specification's values, plus the OLE
 * automation P/Invokes the core calls. The *Native records are the raw layouts the core writes
 * itself; the others are marshaled by COM interop. Some enumerations carry both the core's names
 * and the OPC_* names that the host and the testers use for the same values.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Each OPC_* member is an alias with the same value as the core name above it. Enum.ToString
    /// on such a value may return either name, so compare or switch on the value, never on the name
    /// text.
    /// </summary>
    public enum OpcDataSource
    {
        Cache = 1,
        Device = 2,
        OPC_DS_CACHE = Cache,
        OPC_DS_DEVICE = Device
    }

    public enum OpcBrowseType
    {
        Branch = 1,
        Leaf = 2,
        Flat = 3,
        OPC_BRANCH = Branch,
        OPC_LEAF = Leaf
    }

    /// <summary>
    /// Only Down and To have OPC_* aliases; Up is reached under its core name or by its value.
    /// </summary>
    public enum OpcBrowseDirection
    {
        Up = 1,
        Down = 2,
        To = 3,
        OPC_BROWSE_DOWN = Down,
        OPC_BROWSE_TO = To
    }

    public enum OpcNamespaceType
    {
        Hierarchical = 1
    }

    internal enum OpcBrowseFilter
    {
        All = 1,
        Branches = 2,
        Items = 3
    }

    /// <summary>
    /// Ok gets the implicit value 0, so a default(OpcBrowseMove) or an unassigned field reads as
    /// Ok. AlreadyAtBeginning is 1 and InvalidPath is 2.
    /// </summary>
    internal enum OpcBrowseMove
    {
        Ok,
        AlreadyAtBeginning,
        InvalidPath
    }

    /// <summary>
    /// These names are declared inside their own enum, so they do not clash with the OPC_BRANCH and
    /// OPC_LEAF aliases in OpcBrowseType. The two enums give those names the same values, 1 and 2.
    /// </summary>
    internal enum OPCHDA_BROWSERTYPE
    {
        OPC_BRANCH = 1,
        OPC_LEAF = 2,
        OPC_FLAT = 3,
        OPC_ITEMS = 4
    }

    internal enum OPCBROWSEDIRECTION
    {
        OPC_BROWSE_UP = 1,
        OPC_BROWSE_DOWN = 2,
        OPC_BROWSE_TO = 3
    }

    internal enum OpcEuType
    {
        OpcNoEuInfo = 0,
        OpcAnalog = 1
    }

    public enum OpcEnumScope
    {
        OPC_ENUM_PRIVATE = 4,
        OPC_ENUM_PUBLIC = 5
    }

    public enum OpcAccessRights
    {
        OPC_WRITEABLE = 2
    }

    public static class OpcDefinitions
    {
        /// <summary>
        /// The access right is exposed as an int constant so it can be or-ed into
        /// OpcItemResult.dwAccessRights or OpcItemAttributes.dwAccessRights without a cast.
        /// </summary>
        public const int OPC_WRITEABLE = (int)OpcAccessRights.OPC_WRITEABLE;
    }

    /// <summary>
    /// Both result enums take their int values from HResults. A method's int return can be compared
    /// with a member after casting it with (int), as in hr == (int)OpcResultCodes.S_OK.
    /// </summary>
    internal enum OpcResultCodes
    {
        S_OK = HResults.S_OK,
        S_FALSE = HResults.S_FALSE,
        E_INVALIDARG = HResults.E_INVALIDARG,
        UnknownItemId = HResults.OPC_E_UNKNOWNITEMID,
        BadType = HResults.OPC_E_BADTYPE
    }

    internal enum OpcResultCode
    {
        S_OK = HResults.S_OK,
        S_FALSE = HResults.S_FALSE
    }

    internal static class COMErrors
    {
        public const int S_OK = HResults.S_OK;
    }

    public static class OpcHr
    {
        public const int OK = HResults.S_OK;
        public const int S_FALSE = HResults.S_FALSE;
        public const int OPC_E_PUBLIC = HResults.OPC_E_PUBLIC;
    }

    internal static class OpcDaConstants
    {
        public const int S_OK = HResults.S_OK;
        public const int E_INVALIDARG = HResults.E_INVALIDARG;
        public const int CONNECT_E_NOCONNECTION = HResults.CONNECT_E_NOCONNECTION;
        /// <summary>
        /// The mask and the good value are the same, so (wQuality &amp; OPC_QUALITY_MASK) ==
        /// OPC_QUALITY_GOOD holds only when both masked bits are set. For example, 0xC0 &amp; 0xC0
        /// gives 0xC0, which counts as good, while 0x1C &amp; 0xC0 gives 0x00, which does not.
        /// </summary>
        public const int OPC_QUALITY_MASK = 0xC0;
        public const int OPC_QUALITY_GOOD = 0xC0;
    }

    /// <summary>
    /// OPC DA item property ids. Id 6 (item description) has no use here.
    /// </summary>
    internal static class OpcCanonicalPropertyContract
    {
        public const int DataTypePropertyId = 1;
        public const int ValuePropertyId = 2;
        public const int QualityPropertyId = 3;
        public const int TimestampPropertyId = 4;
        public const int AccessRightsPropertyId = 5;
        public const int EuTypePropertyId = 7;
        public const int EuInfoPropertyId = 8;
    }

    /// <summary>
    /// With sequential layout, the order and widths of the fields must match the native record.
    /// Reordering them or changing an int to bool breaks every caller that reads the native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpcItemDef
    {
        /// <summary>
        /// LPWStr fields are marshaled as pointers to null-terminated UTF-16 strings.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string szAccessPath;
        [MarshalAs(UnmanagedType.LPWStr)] public string szItemID;
        /// <summary>
        /// The native BOOL is four bytes, so it is kept as an int here; zero means false.
        /// </summary>
        public int bActive;
        public int hClient;
        public int dwBlobSize;
        public IntPtr pBlob;
        /// <summary>
        /// The VARTYPE is 16 bits, and wReserved fills the other 16 bits of the four-byte slot.
        /// </summary>
        public short vtRequestedDataType;
        public short wReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcItemResult
    {
        public int hServer;
        public short vtCanonicalDataType;
        public short wReserved;
        public int dwAccessRights;
        public int dwBlobSize;
        public IntPtr pBlob;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcItemState
    {
        public int hClient;
        public OpcFileTime ftTimeStamp;
        public short wQuality;
        public short wReserved;
        /// <summary>
        /// UnmanagedType.Struct marshals the object as a full VARIANT, not as an interface pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)] public object vDataValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcItemVqt
    {
        [MarshalAs(UnmanagedType.Struct)] public object vDataValue;
        /// <summary>
        /// UnmanagedType.Bool marshals this bool as a four-byte BOOL, the same native width as the
        /// int fields used elsewhere.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bQualitySpecified;
        public short wQuality;
        public short wReserved;
        [MarshalAs(UnmanagedType.Bool)] public bool bTimeStampSpecified;
        public int dwReserved;
        public OpcFileTime ftTimeStamp;
    }

    /// <summary>
    /// Managed view of OPCITEMATTRIBUTES; the core writes the native records itself at the offsets
    /// of <see cref="OpcItemAttributesNative"/>.
    /// </summary>
    public struct OpcItemAttributes
    {
        public string szAccessPath;
        public string szItemID;
        public bool bActive;
        public int hClient;
        public int hServer;
        public int dwAccessRights;
        public int dwBlobSize;
        public IntPtr pBlob;
        public short vtRequestedDataType;
        public short vtCanonicalDataType;
        public int dwEUType;
        public object vEUInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OpcItemAttributesNative
    {
        /// <summary>
        /// The strings are kept as raw pointers, so marshaling this record copies only the pointer
        /// values. Whoever fills them allocates the text and decides how it is freed.
        /// </summary>
        public IntPtr szAccessPath;
        public IntPtr szItemID;
        public int bActive;
        public int hClient;
        public int hServer;
        public int dwAccessRights;
        public int dwBlobSize;
        public IntPtr pBlob;
        public short vtRequestedDataType;
        public short vtCanonicalDataType;
        public int dwEUType;
        /// <summary>
        /// vEUInfo is the only field that the marshaler converts, and it is converted to a VARIANT.
        /// All other fields are copied bit for bit.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)] public object vEUInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcServerStatus
    {
        public OpcFileTime ftStartTime;
        public OpcFileTime ftCurrentTime;
        public OpcFileTime ftLastUpdateTime;
        public int dwServerState;
        public int dwGroupCount;
        public int dwBandWidth;
        public short wMajorVersion;
        public short wMinorVersion;
        public short wBuildNumber;
        public short wReserved;
        [MarshalAs(UnmanagedType.LPWStr)] public string szVendorInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcHdaTimeNative
    {
        /// <summary>
        /// A nonzero bString means szTime holds the time as text. Zero means ftTime holds the time.
        /// </summary>
        public int bString;
        [MarshalAs(UnmanagedType.LPWStr)] public string szTime;
        public OpcFileTime ftTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcHdaItemNative
    {
        public int hClient;
        public int haAggregate;
        /// <summary>
        /// pftTimeStamps, pdwQualities and pvDataValues each point to an array of dwCount elements.
        /// Index i in one array belongs to index i in the other two.
        /// </summary>
        public int dwCount;
        public IntPtr pftTimeStamps;
        public IntPtr pdwQualities;
        public IntPtr pvDataValues;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcHdaAttributeNative
    {
        public int hClient;
        public int dwNumValues;
        public int dwAttributeID;
        public IntPtr ftTimeStamps;
        public IntPtr vAttributeValues;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OpcOneEventNative
    {
        /// <summary>
        /// wChangeMask, wNewState and wQuality are 16-bit unsigned values, as in the native record,
        /// so flag bits never sign-extend when widened.
        /// </summary>
        public ushort wChangeMask;
        public ushort wNewState;
        [MarshalAs(UnmanagedType.LPWStr)] public string szSource;
        public OpcFileTime ftTime;
        [MarshalAs(UnmanagedType.LPWStr)] public string szMessage;
        public int dwEventType;
        public int dwEventCategory;
        public int dwSeverity;
        [MarshalAs(UnmanagedType.LPWStr)] public string szConditionName;
        [MarshalAs(UnmanagedType.LPWStr)] public string szSubconditionName;
        public ushort wQuality;
        public ushort wReserved;
        public int bAckRequired;
        public OpcFileTime ftActiveTime;
        public int dwCookie;
        public int dwNumEventAttrs;
        public IntPtr pEventAttributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string szActorID;
    }

    /// <summary>
    /// This record has the same leading fields as OpcServerStatus but lacks dwGroupCount and
    /// dwBandWidth. Its vendor string is a raw pointer, not a marshaled LPWStr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OpcEventServerStatusNative
    {
        public OpcFileTime ftStartTime;
        public OpcFileTime ftCurrentTime;
        public OpcFileTime ftLastUpdateTime;
        public int dwServerState;
        public short wMajorVersion;
        public short wMinorVersion;
        public short wBuildNumber;
        public short wReserved;
        public IntPtr szVendorInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OpcConditionStateNative
    {
        public ushort wState;
        public ushort wReserved1;
        public IntPtr szActiveSubCondition;
        public IntPtr szASCDefinition;
        public int dwASCSeverity;
        public IntPtr szASCDescription;
        public ushort wQuality;
        public ushort wReserved2;
        public OpcFileTime ftLastAckTime;
        public OpcFileTime ftSubCondLastActive;
        public OpcFileTime ftCondLastActive;
        public OpcFileTime ftCondLastInactive;
        public IntPtr szAcknowledgerID;
        public IntPtr szComment;
        /// <summary>
        /// pszSCNames, pszSCDefinitions, pdwSCSeverities and pszSCDescriptions are parallel arrays,
        /// each dwNumSCs long.
        /// </summary>
        public int dwNumSCs;
        public IntPtr pszSCNames;
        public IntPtr pszSCDefinitions;
        public IntPtr pdwSCSeverities;
        public IntPtr pszSCDescriptions;
        /// <summary>
        /// pErrors is read alongside pEventAttributes, with one entry for each of the
        /// dwNumEventAttrs attributes.
        /// </summary>
        public int dwNumEventAttrs;
        public IntPtr pEventAttributes;
        public IntPtr pErrors;
    }

    /// <summary>
    /// OPCBROWSEELEMENT with its OPCITEMPROPERTIES member laid out inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OpcBrowseElementNative
    {
        public IntPtr szName;
        public IntPtr szItemID;
        public int dwFlagValue;
        public int dwReserved;
        /// <summary>
        /// From hrErrorID through dwItemPropertiesReserved, the fields repeat the layout of
        /// OpcItemPropertiesNative. A change to either struct must be made in both.
        /// </summary>
        public int hrErrorID;
        public int dwNumProperties;
        public IntPtr pItemProperties;
        public int dwItemPropertiesReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OpcItemPropertiesNative
    {
        public int hrErrorID;
        public int dwNumProperties;
        public IntPtr pItemProperties;
        public int dwReserved;
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// VariantClear releases whatever the VARIANT at pvarg owns and leaves it empty. It returns
        /// an HRESULT.
        /// </summary>
        [DllImport("oleaut32.dll")]
        public static extern int VariantClear(IntPtr pvarg);

        /// <summary>
        /// SafeArrayCreateVector returns IntPtr.Zero if the array cannot be created. Check for that
        /// before calling SafeArrayAccessData.
        /// </summary>
        [DllImport("oleaut32.dll")]
        public static extern IntPtr SafeArrayCreateVector(ushort vt, int lowerBound, uint elementCount);

        /// <summary>
        /// SafeArrayAccessData locks the array and yields a pointer to its elements. Every
        /// successful call needs a matching SafeArrayUnaccessData, because a locked array cannot be
        /// destroyed.
        /// </summary>
        [DllImport("oleaut32.dll")]
        public static extern int SafeArrayAccessData(IntPtr psa, out IntPtr ppvData);

        [DllImport("oleaut32.dll")]
        public static extern int SafeArrayUnaccessData(IntPtr psa);

        [DllImport("oleaut32.dll")]
        public static extern int SafeArrayDestroy(IntPtr psa);

        /// <summary>
        /// SysAllocString returns a BSTR that the receiver owns. It must eventually be freed with
        /// SysFreeString or Marshal.FreeBSTR.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SysAllocString(string psz);

        /// <summary>
        /// CoGetCallContext succeeds only while a COM call is being served on the current thread.
        /// Outside a call it returns a failure HRESULT and leaves ppInterface unset.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoGetCallContext(ref Guid riid, out IServerSecurity ppInterface);
    }
}
