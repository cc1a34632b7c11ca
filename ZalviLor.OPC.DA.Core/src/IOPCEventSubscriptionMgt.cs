/*
 * Declares the COM contract for an alarm-and-event subscription: its filter, the attributes each
 * event category returns, refresh and buffering state. PreserveSig makes every method return its
 * HRESULT as an int, so callers check that value rather than catching exceptions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true), Guid("65168855-5783-11D1-84A0-00608CB8A7E9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCEventSubscriptionMgt
    {
        /// <summary>
        /// Each list's length comes from the count just before it. For example, with dwNumAreas of
        /// 2 the marshaler sends pszAreaList as two wide-string pointers, and dwNumCategories sizes
        /// pdwEventCategories the same way.
        /// </summary>
        [PreserveSig]
        int SetFilter(
            int dwEventType,
            int dwNumCategories,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwEventCategories,
            int dwLowSeverity,
            int dwHighSeverity,
            int dwNumAreas,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 5)] string[] pszAreaList,
            int dwNumSources,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 7)] string[] pszSourceList);

        /// <summary>
        /// The counts are ref so the server can write how many entries it returns. Area and source
        /// names come back as raw string pointers that the caller converts and releases.
        /// </summary>
        [PreserveSig]
        int GetFilter(
            out int pdwEventType,
            ref int pdwNumCategories,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out int[] ppdwEventCategories,
            out int pdwLowSeverity,
            out int pdwHighSeverity,
            ref int pdwNumAreas,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] out IntPtr[] ppszAreaList,
            ref int pdwNumSources,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] out IntPtr[] ppszSourceList);

        [PreserveSig]
        int SelectReturnedAttributes(
            int dwEventCategory,
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] pdwAttributeIDs);

        [PreserveSig]
        int GetReturnedAttributes(
            int dwEventCategory,
            ref int pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out int[] ppdwAttributeIDs);

        [PreserveSig]
        int Refresh(int dwConnection);

        [PreserveSig]
        int CancelRefresh(int dwConnection);

        [PreserveSig]
        int GetState(
            out int pbActive,
            out int pdwBufferTime,
            out int pdwMaxSize,
            out int phClientSubscription);

        /// <summary>
        /// Each IntPtr input points at one value, and IntPtr.Zero leaves that setting unchanged.
        /// The buffer time and maximum size the server actually applied come back in the revised
        /// outputs.
        /// </summary>
        [PreserveSig]
        int SetState(
            IntPtr pbActive,
            IntPtr pdwBufferTime,
            IntPtr pdwMaxSize,
            int hClientSubscription,
            out int pdwRevisedBufferTime,
            out int pdwRevisedMaxSize);
    }
}
