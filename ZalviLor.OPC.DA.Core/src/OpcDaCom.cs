/*
 * Declares the COM interfaces a client uses to talk to a data-access server: batched reads and
 * writes of items by server handle or by item ID, adding and removing items, item properties,
 * per-item sampling rates, public groups, and the server object that creates groups. The usual
 * flow is that AddGroup on IOPCServer returns a group object, AddItems on that group returns
 * server handles, and those handles drive the read, write, state and sampling calls. In every
 * interface the method order must match the native vtable, so reordering, inserting or removing a
 * method breaks every call after it. Methods marked PreserveSig return the raw HRESULT as an int
 * instead of throwing, so callers must check it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalviLor.OPC.DA.Core {
    [Guid("00000100-0000-0000-C000-000000000046"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOpcEnumUnknown {
        /// <summary>
        /// Next asks for up to celt objects, and SizeParamIndex = 0 ties the length of rgelt to
        /// celt. pceltFetched is a raw pointer, so the caller either passes IntPtr.Zero or a
        /// pointer to an int that receives the count actually returned.
        /// </summary>
        [PreserveSig]
        int Next(int celt, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] object[] rgelt, IntPtr pceltFetched);

        [PreserveSig]
        int Skip(int celt);

        void Reset();

        void Clone(out IOpcEnumUnknown ppEnum);
    }

    /// <summary>
    /// Because C# interface inheritance adds no vtable slots, this interface repeats Read and Write
    /// in front of its own methods so that the slots line up with a native interface that extends
    /// the older sync interface.
    /// </summary>
    [Guid("730F5F0F-55B1-4C81-9E18-FF8A0904E1FA"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCSyncIO2 {
        /// <summary>
        /// Entry i of ppItemValues and ppErrors belongs to phServer[i], and all three arrays are
        /// sized from dwCount through SizeParamIndex = 1.
        /// </summary>
        [PreserveSig]
        int Read(
            [In] OpcDataSource dwSource,
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out OpcItemState[] ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out int[] ppErrors
        );

        /// <summary>
        /// Each value in pItemValues is marshalled as a VARIANT struct and paired by index with
        /// phServer, and ppErrors reports one result per item alongside the HRESULT for the whole
        /// call.
        /// </summary>
        [PreserveSig]
        int Write(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0), In] object[] pItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// Values, qualities, timestamps and errors come back as four parallel arrays, where entry
        /// i of each describes phServer[i] read under the age limit pdwMaxAge[i].
        /// </summary>
        [PreserveSig]
        int ReadMaxAge(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] pdwMaxAge,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0), Out] out object[] ppValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out short[] ppwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out OpcFileTime[] ppftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// Each OpcItemVqt carries the value, quality and timestamp to write together for the
        /// handle at the same index.
        /// </summary>
        [PreserveSig]
        int WriteVQT(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0), In] OpcItemVqt[] pItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );
    }

    /// <summary>
    /// Reads and writes items by item ID string rather than by group handle, so no group or
    /// AddItems call is needed first.
    /// </summary>
    [ComVisible(true), Guid("85C0B427-2893-4CBC-BD78-E5FC5146F08F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemIO {
        /// <summary>
        /// All four results come back as raw pointers to unmanaged arrays of Count entries, and the
        /// caller must marshal each one itself.
        /// </summary>
        [PreserveSig]
        int Read(
            [In] int Count,
            [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] pszItemIDs,
            [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 0)] int[] pdwMaxAge,
            out IntPtr ppvValues,
            out IntPtr ppwQualities,
            out IntPtr ppftTimeStamps,
            out IntPtr ppErrors
        );

        /// <summary>
        /// pItemVQT is a raw pointer, so the caller lays out dwCount VQT structures in unmanaged
        /// memory before the call. The error array likewise comes back as a pointer to dwCount
        /// ints.
        /// </summary>
        [PreserveSig]
        int WriteVQT(
            [In] int dwCount,
            [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] pszItemIDs,
            [In] IntPtr pItemVQT,
            out IntPtr ppErrors
        );
    }

    [Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IOPCItemMgt {
        /// <summary>
        /// The server handles returned in ppAddResults are the phServer values that the sync I/O,
        /// state, sampling and RemoveItems calls take later. ppErrors shows which of the dwCount
        /// definitions failed.
        /// </summary>
        [PreserveSig]
        int AddItems(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] OpcItemDef[] pItemArray,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out OpcItemResult[] ppAddResults,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// bBlobUpdate is an int used as a COM BOOL, so 0 means false and any other value means
        /// true.
        /// </summary>
        [PreserveSig]
        int ValidateItems(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] OpcItemDef[] pItemArray,
            [In] int bBlobUpdate,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out OpcItemResult[] ppValidationResults,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        [PreserveSig]
        int RemoveItems(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// One bActive flag applies to every handle in the batch, so setting some items active and
        /// others inactive takes two calls.
        /// </summary>
        [PreserveSig]
        int SetActiveState(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [In] int bActive,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// phServer[i] is paired with phClient[i], so both arrays must hold dwCount entries in the
        /// same order.
        /// </summary>
        [PreserveSig]
        int SetClientHandles(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phClient,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// pRequestedDatatypes holds one 16-bit type code per handle, at matching indices.
        /// </summary>
        [PreserveSig]
        int SetDatatypes(
            [In] int dwCount,
            [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] short[] pRequestedDatatypes,
            [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors
        );

        /// <summary>
        /// ppUnk is marshalled as a bare IUnknown, so the caller casts it to the interface whose
        /// IID was passed in riid.
        /// </summary>
        [PreserveSig]
        int CreateEnumerator(
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown), Out] out object ppUnk
        );
    }

    [Guid("39C13A72-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IOPCItemProperties {
        /// <summary>
        /// pdwCount is passed by reference and, through SizeParamIndex = 1, sets the length of the
        /// three out arrays. Descriptions stay as raw string pointers that the caller must marshal.
        /// </summary>
        [PreserveSig]
        int QueryAvailableProperties(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szItemID,
            [In, Out] ref int pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out int[] ppPropertyIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out IntPtr[] ppDescriptions,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I2, SizeParamIndex = 1), Out] out short[] ppvtDataTypes
        );

        /// <summary>
        /// Each requested property ID yields a VARIANT in ppvData and an error code in ppErrors, at
        /// the same index as in pdwPropertyIDs.
        /// </summary>
        [PreserveSig]
        int GetItemProperties(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szItemID,
            [In] int dwCount,
            [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwPropertyIDs,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 1), Out] out object[] ppvData,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out int[] ppErrors
        );

        /// <summary>
        /// The new item IDs come back as raw string pointers, one per property ID, so the caller
        /// reads them with pointer marshalling.
        /// </summary>
        [PreserveSig]
        int LookupItemIDs(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szItemID,
            [In] int dwCount,
            [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwPropertyIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out IntPtr[] ppszNewItemIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] out int[] ppErrors
        );
    }

    [ComVisible(true), Guid("3E22D313-F08B-41A5-86C8-95E95CB49FFC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemSamplingMgt {
        /// <summary>
        /// The server may change a requested rate, so the rate actually in force for handle i is
        /// ppdwRevisedSamplingRate[i], not the requested value.
        /// </summary>
        [PreserveSig]
        int SetItemSamplingRate(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] pdwRequestedSamplingRate,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppdwRevisedSamplingRate,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        [PreserveSig]
        int GetItemSamplingRate(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppdwSamplingRate,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        [PreserveSig]
        int ClearItemSamplingRate(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        /// <summary>
        /// UnmanagedType.Bool marshals each flag as a 4-byte BOOL, so the native side sees the same
        /// layout as an int array.
        /// </summary>
        [PreserveSig]
        int SetItemBufferEnable(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Bool, SizeParamIndex = 0)] bool[] pbEnable,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );

        [PreserveSig]
        int GetItemBufferEnable(
            [In] int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), In] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Bool, SizeParamIndex = 0), Out] out bool[] ppbEnable,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] out int[] ppErrors
        );
    }

    [ComVisible(true), Guid("39C13A51-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCPublicGroupStateMgt {
        /// <summary>
        /// pPublic receives a BOOL as an int, where any value other than zero means the group is
        /// public.
        /// </summary>
        [PreserveSig]
        int GetState(out int pPublic);

        [PreserveSig]
        int MoveToPublic();
    }

    [ComVisible(true), Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCServer {
        /// <summary>
        /// pTimeBias and pPercentDeadband are raw pointers, so IntPtr.Zero passes a null pointer
        /// and a real value must first be written to unmanaged memory. phServerGroup is the handle
        /// that RemoveGroup takes later, and ppUnk must be cast to the interface named by riid.
        /// </summary>
        [PreserveSig]
        int AddGroup(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] int bActive,
            [In] int dwRequestedUpdateRate,
            [In] int hClientGroup,
            [In] IntPtr pTimeBias,
            [In] IntPtr pPercentDeadband,
            [In] int dwLCID,
            out int phServerGroup,
            out int pRevisedUpdateRate,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown), Out] out object ppUnk
        );

        /// <summary>
        /// The message comes back as a raw pointer to a wide string, which the caller converts
        /// itself.
        /// </summary>
        [PreserveSig]
        int GetErrorString(
            [In] int dwError,
            [In] int dwLocale,
            out IntPtr ppString
        );

        [PreserveSig]
        int GetGroupByName(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown), Out] out object ppUnk
        );

        /// <summary>
        /// The status structure comes back as a raw pointer, so the caller marshals it and reads
        /// its fields.
        /// </summary>
        [PreserveSig]
        int GetStatus(out IntPtr ppServerStatus);

        /// <summary>
        /// bForce is an int used as a BOOL.
        /// </summary>
        [PreserveSig]
        int RemoveGroup(
            [In] int hServerGroup,
            [In] int bForce
        );

        [PreserveSig]
        int CreateGroupEnumerator(
            [In] int dwScope,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown), Out] out object ppUnk
        );
    }
}
