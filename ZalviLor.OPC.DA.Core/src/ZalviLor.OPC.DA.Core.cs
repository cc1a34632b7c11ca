/*
 * Declares managed views of COM interfaces for talking to OPC Data Access and Alarms and Events
 * servers, plus two callback interfaces the client implements so servers can call back. Outgoing
 * calls mostly return the HRESULT as an Int32 through PreserveSig, so callers must test it rather
 * than catch exceptions. Asynchronous reads, writes, refreshes and cancels come back through
 * IOPCDataCallback, tagged with the transaction ID passed at the call. Arrays cross the boundary
 * sized by the count parameter that SizeParamIndex names. Every interface derives only from
 * IUnknown, so declaration order fixes the vtable slot each call reaches.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Implemented by the client and handed to the server, which calls these methods on its own
    /// threads. No method uses PreserveSig, so an exception thrown by an implementation reaches the
    /// server as a failed HRESULT.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("39C13A70-011E-11D0-9675-0020AFD8ADB3")]
    public interface IOPCDataCallback
    {
        /// <summary>
        /// SizeParamIndex 4 is the zero-based position of dwCount, so with dwCount = 3 each of the
        /// five arrays is marshaled as 3 elements. Index i of every array describes the same item.
        /// pvValues elements arrive as VARIANTs converted to objects.
        /// </summary>
        void OnDataChange(
            int dwTransid,
            int hGroup,
            int hrMasterquality,
            int hrMastererror,
            int dwCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] phClientItems,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4, ArraySubType = UnmanagedType.Struct)] object[] pvValues,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] short[] pwQualities,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] OpcFileTime[] pftTimeStamps,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] pErrors);

        /// <summary>
        /// Has the same shape as OnDataChange, but is called when an asynchronous Read finishes.
        /// dwTransid matches the dwTransactionID the client passed to Read or ReadMaxAge.
        /// </summary>
        void OnReadComplete(
            int dwTransid,
            int hGroup,
            int hrMasterquality,
            int hrMastererror,
            int dwCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] phClientItems,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4, ArraySubType = UnmanagedType.Struct)] object[] pvValues,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] short[] pwQualities,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] OpcFileTime[] pftTimeStamps,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] pErrors);

        /// <summary>
        /// Here the count is the fourth parameter, so SizeParamIndex is 3. pErrors[i] is the
        /// per-item result for pClienthandles[i].
        /// </summary>
        void OnWriteComplete(
            int dwTransid,
            int hGroup,
            int hrMastererr,
            int dwCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] pClienthandles,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] pErrors);

        /// <summary>
        /// Reports that a Cancel2 on the transaction with this ID has been carried out.
        /// </summary>
        void OnCancelComplete(
            int dwTransid,
            int hGroup);
    }

    /// <summary>
    /// GetProperties fills one result block per item ID, and Browse returns an element block. Both
    /// come back as raw pointers the caller must unpack, and per COM convention the caller frees
    /// them.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("39227004-A18F-4B57-8B0A-5235670F4468")]
    public interface IOPCBrowse
    {
        [PreserveSig]
        Int32 GetProperties(
            Int32 dwItemCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszItemIDs,
            [MarshalAs(UnmanagedType.Bool)] Boolean bReturnPropertyValues,
            Int32 dwPropertyCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] Int32[] pdwPropertyIDs,
            out IntPtr ppItemProperties);

        /// <summary>
        /// Pass the continuation point returned by one call into the next to resume a paged browse;
        /// pbMoreElements says whether another page remains. pdwPropertyIDs is sized by
        /// dwPropertyCount, at zero-based position 8.
        /// </summary>
        [PreserveSig]
        Int32 Browse(
            [MarshalAs(UnmanagedType.LPWStr)] String szItemID,
            [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref String pszContinuationPoint,
            Int32 dwMaxElementsReturned,
            Int32 dwBrowseFilter,
            [MarshalAs(UnmanagedType.LPWStr)] String szElementNameFilter,
            [MarshalAs(UnmanagedType.LPWStr)] String szVendorFilter,
            [MarshalAs(UnmanagedType.Bool)] Boolean bReturnAllProperties,
            [MarshalAs(UnmanagedType.Bool)] Boolean bReturnPropertyValues,
            Int32 dwPropertyCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] Int32[] pdwPropertyIDs,
            [MarshalAs(UnmanagedType.Bool)] out Boolean pbMoreElements,
            out Int32 pdwCount,
            out IntPtr ppBrowseElements);
    }

    /// <summary>
    /// Server-wide settings: the locale used for text the server returns, error-text lookup, and a
    /// client name the server can display.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("F31DFDE2-07B6-11D2-B2D8-0060083BA1FB")]
    public interface IOPCCommon
    {
        [PreserveSig]
        Int32 SetLocaleID(
            Int32 dwLcid);

        [PreserveSig]
        Int32 GetLocaleID(
            out Int32 pdwLcid);

        /// <summary>
        /// The marshaler sizes the returned array from pdwCount after the call, so the count must
        /// be written before the array is read.
        /// </summary>
        [PreserveSig]
        Int32 QueryAvailableLocaleIDs(
            out Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] pdwLcid);

        /// <summary>
        /// The text arrives as an unmanaged wide-string pointer; the caller converts it and, per
        /// COM convention, frees it.
        /// </summary>
        [PreserveSig]
        Int32 GetErrorString(
            Int32 dwError,
            out IntPtr ppString);

        [PreserveSig]
        Int32 SetClientName(
            [MarshalAs(UnmanagedType.LPWStr)] String szName);
    }

    /// <summary>
    /// Entry point to an Alarms and Events server. It creates subscriptions and area browsers,
    /// answers catalogue queries, enables or disables conditions, and acknowledges them.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("65168851-5783-11D1-84A0-00608CB8A7E9")]
    public interface IOPCEventServer
    {
        [PreserveSig]
        Int32 GetStatus(
            out IntPtr ppEventServerStatus);

        /// <summary>
        /// bActive is a four-byte BOOL. The server may change the requested buffer time and maximum
        /// size and reports the values it applied in the two revised outputs. riid selects the
        /// interface returned in ppUnk.
        /// </summary>
        [PreserveSig]
        Int32 CreateEventSubscription(
            Int32 bActive,
            Int32 dwBufferTime,
            Int32 dwMaxSize,
            Int32 hClientSubscription,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out Object ppUnk,
            out Int32 pdwRevisedBufferTime,
            out Int32 pdwRevisedMaxSize);

        [PreserveSig]
        Int32 QueryAvailableFilters(
            out Int32 pdwFilterMask);

        /// <summary>
        /// pdwCount is by ref because the server writes back how many entries it returns, and both
        /// arrays are sized from that value. The description array holds raw string pointers the
        /// caller must convert and free.
        /// </summary>
        [PreserveSig]
        Int32 QueryEventCategories(
            Int32 dwEventType,
            ref Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out Int32[] ppdwEventCategories,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out IntPtr[] ppszEventCategoryDescs);

        [PreserveSig]
        Int32 QueryConditionNames(
            Int32 dwEventCategory,
            ref Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out IntPtr[] ppszConditionNames);

        [PreserveSig]
        Int32 QuerySubConditionNames(
            [MarshalAs(UnmanagedType.LPWStr)] String szConditionName,
            ref Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out IntPtr[] ppszSubConditionNames);

        [PreserveSig]
        Int32 QuerySourceConditions(
            [MarshalAs(UnmanagedType.LPWStr)] String szSource,
            ref Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out IntPtr[] ppszConditionNames);

        [PreserveSig]
        Int32 QueryEventAttributes(
            Int32 dwEventCategory,
            ref Int32 pdwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out Int32[] ppdwAttrIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] out IntPtr[] ppszAttrDescs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1, ArraySubType = UnmanagedType.I2)] out Int16[] ppvtAttrTypes);

        /// <summary>
        /// Every array is sized by dwCount at position 4. Entry i of the three outputs gives the
        /// item ID, node name and class ID for attribute pdwAssocAttrIDs[i].
        /// </summary>
        [PreserveSig]
        Int32 TranslateToItemIDs(
            [MarshalAs(UnmanagedType.LPWStr)] String szSource,
            Int32 dwEventCategory,
            [MarshalAs(UnmanagedType.LPWStr)] String szConditionName,
            [MarshalAs(UnmanagedType.LPWStr)] String szSubconditionName,
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] Int32[] pdwAssocAttrIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out IntPtr[] ppszAttrItemIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out IntPtr[] ppszNodeNames,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out Guid[] ppCLSIDs);

        /// <summary>
        /// Only the attributes listed in pdwAttributeIDs are requested. The state block comes back
        /// as a raw pointer for the caller to unpack and free.
        /// </summary>
        [PreserveSig]
        Int32 GetConditionState(
            [MarshalAs(UnmanagedType.LPWStr)] String szSource,
            [MarshalAs(UnmanagedType.LPWStr)] String szConditionName,
            Int32 dwNumEventAttrs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Int32[] pdwAttributeIDs,
            out IntPtr ppConditionState);

        [PreserveSig]
        Int32 EnableConditionByArea(
            Int32 dwNumAreas,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszAreas);

        [PreserveSig]
        Int32 EnableConditionBySource(
            Int32 dwNumSources,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszSources);

        [PreserveSig]
        Int32 DisableConditionByArea(
            Int32 dwNumAreas,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszAreas);

        [PreserveSig]
        Int32 DisableConditionBySource(
            Int32 dwNumSources,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszSources);

        /// <summary>
        /// All seven input and output arrays are parallel and sized by dwCount. Entry i of source,
        /// condition name, active time and cookie together identify one condition to acknowledge.
        /// ppErrors[i] gives that entry's own result even when the call as a whole succeeds.
        /// </summary>
        [PreserveSig]
        Int32 AckCondition(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPWStr)] string szAcknowledgerID,
            [MarshalAs(UnmanagedType.LPWStr)] string szComment,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszSource,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] String[] pszConditionName,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] pftActiveTime,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] pdwCookie,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        /// <summary>
        /// riid selects the interface returned; the result is normally cast to
        /// IOPCEventAreaBrowser.
        /// </summary>
        [PreserveSig]
        Int32 CreateAreaBrowser(
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out Object ppUnk);
    }

    /// <summary>
    /// Implemented by the client and registered with a subscription, so the server can push batches
    /// of events to it.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("6516885F-5783-11D1-84A0-00608CB8A7E9")]
    public interface IOPCEventSink
    {
        /// <summary>
        /// hClientSubscription is the handle given to CreateEventSubscription, which lets one sink
        /// serve several subscriptions. bRefresh marks events resent during a refresh, and
        /// bLastRefresh marks the final batch of that refresh.
        /// </summary>
        void OnEvent(
            int hClientSubscription,
            int bRefresh,
            int bLastRefresh,
            int dwCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] OpcOneEventNative[] pEvents);
    }

    /// <summary>
    /// Walks the server's area tree. Browse calls act on the current position, which
    /// ChangeBrowsePosition moves, so the same instance should not be shared by concurrent walks.
    /// </summary>
    [ComVisible(true),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("65168857-5783-11D1-84A0-00608CB8A7E9")]
    public interface IOPCEventAreaBrowser
    {
        [PreserveSig]
        Int32 ChangeBrowsePosition(
            int dwBrowseDirection,
            [MarshalAs(UnmanagedType.LPWStr)] string szString);

        /// <summary>
        /// Names are enumerated through IEnumString, and the caller keeps pulling from it until it
        /// returns no more.
        /// </summary>
        [PreserveSig]
        Int32 BrowseOPCAreas(
            int dwBrowseFilterType,
            [MarshalAs(UnmanagedType.LPWStr)] string szFilterCriteria,
            [MarshalAs(UnmanagedType.Interface)] out IEnumString ppIEnumString);

        [PreserveSig]
        Int32 GetQualifiedAreaName(
            [MarshalAs(UnmanagedType.LPWStr)] string szAreaName,
            out IntPtr pszQualifiedAreaName);

        [PreserveSig]
        Int32 GetQualifiedSourceName(
            [MarshalAs(UnmanagedType.LPWStr)] String szSourceName,
            out IntPtr pszQualifiedSourceName);
    }

    /// <summary>
    /// Browses a Data Access namespace relative to a current position. QueryOrganization tells
    /// whether the namespace is flat or hierarchical, which decides whether ChangeBrowsePosition
    /// has any effect.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("39C13A4F-011E-11D0-9675-0020AFD8ADB3")]
    public interface IOPCBrowseServerAddressSpace
    {
        [PreserveSig]
        Int32 QueryOrganization(
            out OpcNamespaceType pNameSpaceType);

        [PreserveSig]
        Int32 ChangeBrowsePosition(
            OpcBrowseDirection dwBrowseDirection,
            [MarshalAs(UnmanagedType.LPWStr)] String szString);

        /// <summary>
        /// The filters combine: an empty type code and zero access rights usually mean "any". The
        /// results come back as an IEnumString.
        /// </summary>
        [PreserveSig]
        Int32 BrowseOPCItemIDs(
            OpcBrowseType dwBrowseFilterType,
            [MarshalAs(UnmanagedType.LPWStr)] String szFilterCriteria,
            Int16 vtDataTypeFilter,
            Int32 dwAccessRightsFilter,
            [MarshalAs(UnmanagedType.Interface)] out IEnumString ppIEnumString);

        /// <summary>
        /// Turns a browse name at the current position into a full item ID, returned as an
        /// unmanaged string the caller frees.
        /// </summary>
        [PreserveSig]
        Int32 GetItemID(
            [MarshalAs(UnmanagedType.LPWStr)] String szItemDataID,
            out IntPtr szItemID);

        [PreserveSig]
        Int32 BrowseAccessPaths(
            [MarshalAs(UnmanagedType.LPWStr)] String szItemID,
            [MarshalAs(UnmanagedType.Interface)] out IEnumString ppIEnumString);
    }

    /// <summary>
    /// Group-level asynchronous I/O. Each call returns a cancel ID at once, while its results
    /// arrive later on the IOPCDataCallback registered for the group.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("39C13A71-011E-11D0-9675-0020AFD8ADB3")]
    public interface IOPCAsyncIO2
    {
        /// <summary>
        /// ppErrors reports only which handles were accepted. The values arrive in OnReadComplete,
        /// tagged with dwTransactionID.
        /// </summary>
        [PreserveSig]
        Int32 Read(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        /// <summary>
        /// pItemValues[i] is marshaled as a VARIANT and written to phServer[i]. Completion arrives
        /// in OnWriteComplete.
        /// </summary>
        [PreserveSig]
        Int32 Write(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] object[] pItemValues,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        /// <summary>
        /// Refresh results come back through OnDataChange carrying this transaction ID, not through
        /// OnReadComplete.
        /// </summary>
        [PreserveSig]
        Int32 Refresh2(
            OpcDataSource dwSource,
            Int32 dwTransactionID,
            out Int32 pdwCancelID);

        /// <summary>
        /// Takes the cancel ID returned by Read, Write or Refresh2, not the transaction ID.
        /// </summary>
        [PreserveSig]
        Int32 Cancel2(
            Int32 dwCancelID);

        /// <summary>
        /// Turns OnDataChange delivery on or off. The Int32 here and the Bool in IOPCAsyncIO3 both
        /// cross as a four-byte value.
        /// </summary>
        [PreserveSig]
        Int32 SetEnable(
            Int32 bEnable);

        [PreserveSig]
        Int32 GetEnable(
            out Int32 pbEnable);
    }

    /// <summary>
    /// Repeats the IOPCAsyncIO2 methods in the same order, because vtable slots must line up, then
    /// adds age-bounded reads and value-quality-timestamp writes.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0967B97B-36EF-423E-B6F8-6BFF1E40D39D")]
    public interface IOPCAsyncIO3
    {
        [PreserveSig]
        Int32 Read(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        [PreserveSig]
        Int32 Write(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] object[] pItemValues,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        [PreserveSig]
        Int32 Refresh2(
            OpcDataSource dwSource,
            Int32 dwTransactionID,
            out Int32 pdwCancelID);

        [PreserveSig]
        Int32 Cancel2(
            Int32 dwCancelID);

        [PreserveSig]
        Int32 SetEnable(
            [MarshalAs(UnmanagedType.Bool)] bool bEnable);

        [PreserveSig]
        Int32 GetEnable(
            [MarshalAs(UnmanagedType.Bool)] out bool pbEnable);

        /// <summary>
        /// pdwMaxAge[i] is the greatest age accepted for the value of item phServer[i]. The server
        /// may answer from its cache when the cached value is young enough, and otherwise reads
        /// from the device.
        /// </summary>
        [PreserveSig]
        Int32 ReadMaxAge(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] pdwMaxAge,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        /// <summary>
        /// Each OpcItemVqt element carries a value and may also carry quality and timestamp. The
        /// marshaler sends the array by value, sized by dwCount.
        /// </summary>
        [PreserveSig]
        Int32 WriteVQT(
            Int32 dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Int32[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] OpcItemVqt[] pItemValues,
            Int32 dwTransactionID,
            out Int32 pdwCancelID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out Int32[] ppErrors);

        /// <summary>
        /// Applies one maximum age to every item in the group. Results arrive in OnDataChange with
        /// this transaction ID, as for Refresh2.
        /// </summary>
        [PreserveSig]
        Int32 RefreshMaxAge(
            Int32 dwMaxAge,
            Int32 dwTransactionID,
            out Int32 pdwCancelID);
    }
}
