/*
 * Declares a contract for storing timestamped value history per tag, plus more COM interfaces: a
 * GUID enumerator, server discovery by component category and ProgID, COM call security, the older
 * sync I/O interface and public-group management. Server discovery runs through
 * EnumClassesOfCategories, which hands back an IOpcEnumGuid that the caller walks with Next. The
 * ComImport interfaces here are bound to existing COM objects and declared in native vtable order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalviLor.OPC.DA.Core {
    /// <summary>
    /// Only the contract is declared here, so the meaning of counts, bounds and return values comes
    /// from each implementation. Every operation except QuerySeriesIds and OldestUtc is keyed by a
    /// tag string.
    /// </summary>
    public interface ITagHistoryStore {
        string Kind { get; }
        int Capacity { get; }
        void Append(string tag, TagValueHistoryEntry entry);
        void Upsert(string tag, TagValueHistoryEntry entry, bool replace);
        IList<TagValueHistoryEntry> Latest(string tag, int count);
        /// <summary>
        /// Both bounds are nullable, so the signature lets a caller leave out either end. What a
        /// null bound means, and whether includeBounds covers both ends, is left to the
        /// implementation.
        /// </summary>
        IList<TagValueHistoryEntry> QueryRange(string tag, DateTime? startUtc, DateTime? endUtc, bool includeBounds, int maxCount);
        /// <summary>
        /// The caller supplies the list of sample timestamps, and the result is a concrete List
        /// rather than the IList that the other queries return.
        /// </summary>
        List<TagValueHistoryEntry> SampleAt(string tag, IList<DateTime> timestampsUtc);
        int DeleteAtTime(string tag, DateTime timestampUtc);
        int DeleteRange(string tag, DateTime? startUtc, DateTime? endUtc);
        IList<string> QuerySeriesIds();
        int Count(string tag);
        DateTime? OldestUtc { get; }
    }

    /// <summary>
    /// No method here is PreserveSig, so a failing HRESULT surfaces as a COMException while success
    /// codes return normally. pceltFetched is therefore the way to learn how many GUIDs Next really
    /// filled.
    /// </summary>
    [ComImport, Guid("55C382C8-21C7-4E88-96C1-BECFB1E3F483"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOpcEnumGuid {
        void Next(
            [In] int celt,
            [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] Guid[] rgelt,
            IntPtr pceltFetched);

        void Skip(int celt);

        void Reset();

        void Clone(out IOpcEnumGuid ppenum);
    }

    [ComImport, Guid("9DD0B56C-AD9E-43EE-8305-487F3188BF7A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServerList2 {

        /// <summary>
        /// cCatids sets the length of rgCatids (SizeParamIndex = 0) and cExCatids sets the length
        /// of rgExCatids (SizeParamIndex = 2). The returned enumerator yields the CLSIDs that
        /// match.
        /// </summary>
        [PreserveSig]
        int EnumClassesOfCategories(
            [In] int cCatids,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] Guid[] rgCatids,
            [In] int cExCatids,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 2)] Guid[] rgExCatids,
            [MarshalAs(UnmanagedType.Interface), Out] out IOpcEnumGuid ppEnumClasses
        );

        /// <summary>
        /// The native slot order is enumerate, class details, then CLSIDFromProgID. The three out
        /// strings are the ProgID, the user type and the version-independent ProgID.
        /// </summary>
        [PreserveSig]
        int GetClassDetails(
            [In] ref Guid clsid,
            [MarshalAs(UnmanagedType.LPWStr), Out] out string szProgID,
            [MarshalAs(UnmanagedType.LPWStr), Out] out string szUDProgID,
            [MarshalAs(UnmanagedType.LPWStr), Out] out string szVerIndProgID
        );

        [PreserveSig]
        int CLSIDFromProgID(
            [In] [MarshalAs(UnmanagedType.LPWStr)]  string szProgID,
            out Guid pClsid
        );

        /// <summary>
        /// The out string is marshalled from a wide-character pointer into a managed string, so no
        /// manual pointer handling is needed here. The native interface ends with CLSIDFromProgID,
        /// so this method and StringFromCLSID have no slot there, and nothing calls them.
        /// </summary>
        [PreserveSig]
        int ProgIDFromCLSID(
            [In] ref Guid clsid,
            [MarshalAs(UnmanagedType.LPWStr), Out] out string szProgID
        );

        [PreserveSig]
        int StringFromCLSID(
            [In] ref Guid clsid,
            [MarshalAs(UnmanagedType.LPWStr), Out] out string szClsid
        );
    }

    /// <summary>
    /// Not PreserveSig but for IsImpersonating, so failures throw COMException. QueryBlanket
    /// returns every value as a raw pointer for the caller to interpret.
    /// </summary>
    [ComImport, Guid("0000013E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IServerSecurity {
        void QueryBlanket(
            out IntPtr pAuthnSvc,
            out IntPtr pAuthzSvc,
            out IntPtr pServerPrincName,
            out IntPtr pAuthnLevel,
            out IntPtr pImpLevel,
            out IntPtr pPrivs,
            out IntPtr pCapabilities
        );
        /// <summary>
        /// Calls made after ImpersonateClient run as the calling client until RevertToSelf is
        /// called, so the two must be paired on every path.
        /// </summary>
        void ImpersonateClient();
        void RevertToSelf();
        /// <summary>
        /// Returns the BOOL itself, not an HRESULT.
        /// </summary>
        [PreserveSig]
        bool IsImpersonating();
    }

    [ComVisible(true), Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCSyncIO {
        /// <summary>
        /// Read and Write keep the same order and signatures as the first two methods of
        /// IOPCSyncIO2, so both interfaces map the same vtable slots.
        /// </summary>
        [PreserveSig]
        int Read(
            [In] OpcDataSource dwSource,
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out OpcItemState[] ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out int[] ppErrors
        );

        [PreserveSig]
        int Write(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0), In] object[] pItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );
    }

    [ComVisible(true), Guid("39C13A4E-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServerPublicGroups {
        /// <summary>
        /// The ppUnk out parameter must be cast to the interface named by riid. bForce in
        /// RemovePublicGroup is an int used as a BOOL.
        /// </summary>
        [PreserveSig]
        int GetPublicGroupByName(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown), Out] out object ppUnk
        );

        [PreserveSig]
        int RemovePublicGroup(
            [In] int hServerGroup,
            [In] int bForce
        );
    }
}
