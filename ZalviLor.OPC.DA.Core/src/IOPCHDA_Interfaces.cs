/*
 * Declares the historical-data COM contracts: browsing the item space, server-wide queries and
 * item handle management, synchronous reads, synchronous inserts, replacements and deletions, and
 * the callback sink for asynchronous results. A client first turns item IDs into server handles
 * with GetItemHandles, then passes those handles to the read and update calls. Per-item results
 * come back in ppErrors arrays alongside the call's own HRESULT. Most array lengths come from a
 * count parameter named by SizeParamIndex, so each array must hold exactly that many entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ZalviLor.OPC.DA.Core
{
    [ComVisible(true), Guid("1F1217B1-DEE0-11D2-A5E5-000086339399"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCHDA_Browser
    {
        /// <summary>
        /// The enumerator that comes back lists names at the browser's current position, filtered
        /// by dwBrowseType.
        /// </summary>
        [PreserveSig]
        int GetEnum(
            int dwBrowseType,
            [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IEnumString ppIEnumString);

        [PreserveSig]
        int ChangeBrowsePosition(
            int dwBrowseDirection,
            [MarshalAs(UnmanagedType.LPWStr)] string szString);

        /// <summary>
        /// The item ID comes back as a raw string pointer that the caller converts and releases.
        /// </summary>
        [PreserveSig]
        int GetItemID(
            [MarshalAs(UnmanagedType.LPWStr)] string szNode,
            out IntPtr pszItemID);

        [PreserveSig]
        int GetBranchPosition(out IntPtr pszBranchPos);
    }

    /// <summary>
    /// ComImport marks this as an existing COM interface that a client implements to receive
    /// asynchronous results. Each callback's dwTransactionID identifies the request it answers, and
    /// hrStatus carries that request's overall outcome.
    /// </summary>
    [Guid("1F1217B9-DEE0-11D2-A5E5-000086339399"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
    public interface IOPCHDA_DataCallback
    {
        /// <summary>
        /// pItemValues and phrErrors are unmarshaled pointers to dwNumItems entries each, so the
        /// implementation reads them through Marshal. They belong to the caller for the duration of
        /// the call.
        /// </summary>
        [PreserveSig]
        int OnDataChange(
            int dwTransactionID,
            int hrStatus,
            int dwNumItems,
            IntPtr pItemValues,
            IntPtr phrErrors);

        [PreserveSig]
        int OnReadComplete(
            int dwTransactionID,
            int hrStatus,
            int dwNumItems,
            IntPtr pItemValues,
            IntPtr phrErrors);

        [PreserveSig]
        int OnReadModifiedComplete(
            int dwTransactionID,
            int hrStatus,
            int dwNumItems,
            IntPtr pItemValues,
            IntPtr phrErrors);

        /// <summary>
        /// This call reports on a single item identified by hClient, and dwNumItems counts the
        /// attributes it carries.
        /// </summary>
        [PreserveSig]
        int OnReadAttributeComplete(
            int dwTransactionID,
            int hrStatus,
            int hClient,
            int dwNumItems,
            IntPtr pAttributeValues,
            IntPtr phrErrors);

        [PreserveSig]
        int OnReadAnnotations(
            int dwTransactionID,
            int hrStatus,
            int dwNumItems,
            IntPtr pAnnotationValues,
            IntPtr phrErrors);

        /// <summary>
        /// The insert-annotation and update completions report on client handles, with dwCount
        /// entries in both phClients and phrErrors.
        /// </summary>
        [PreserveSig]
        int OnInsertAnnotations(
            int dwTransactionID,
            int hrStatus,
            int dwCount,
            IntPtr phClients,
            IntPtr phrErrors);

        [PreserveSig]
        int OnPlayback(
            int dwTransactionID,
            int hrStatus,
            int dwNumItems,
            IntPtr ppItemValues,
            IntPtr phrErrors);

        [PreserveSig]
        int OnUpdateComplete(
            int dwTransactionID,
            int hrStatus,
            int dwCount,
            IntPtr phClients,
            IntPtr phrErrors);

        [PreserveSig]
        int OnCancelComplete(int dwCancelID);
    }

    /// <summary>
    /// Server-wide historical queries return parallel unmarshaled arrays of pdwCount entries, so
    /// entry i of each array describes the same attribute or aggregate.
    /// </summary>
    [ComVisible(true), Guid("1F1217B0-DEE0-11D2-A5E5-000086339399"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCHDA_Server
    {
        [PreserveSig]
        int GetItemAttributes(
            out int pdwCount,
            out IntPtr ppdwAttrID,
            out IntPtr ppszAttrName,
            out IntPtr ppszAttrDesc,
            out IntPtr ppvtAttrDataType);

        [PreserveSig]
        int GetAggregates(
            out int pdwCount,
            out IntPtr ppdwAggrID,
            out IntPtr ppszAggrName,
            out IntPtr ppszAggrDesc);

        /// <summary>
        /// The times and strings come back as pointers that the caller reads and releases. The
        /// three ushort values are the server's version parts.
        /// </summary>
        [PreserveSig]
        int GetHistorianStatus(
            out int pwStatus,
            out IntPtr pftCurrentTime,
            out IntPtr pftStartTime,
            out ushort pwMajorVersion,
            out ushort pwMinorVersion,
            out ushort pwBuildNumber,
            out int pdwMaxReturnValues,
            out IntPtr ppszStatusString,
            out IntPtr ppszVendorInfo);

        /// <summary>
        /// Entry i of pszItemID pairs with phClient[i], and the server handle and error for that
        /// item land at index i of the two outputs, all sized by dwCount.
        /// </summary>
        [PreserveSig]
        int GetItemHandles(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] pszItemID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phClient,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] pphServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        [PreserveSig]
        int ReleaseItemHandles(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        [PreserveSig]
        int ValidateItemIDs(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] pszItemID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        /// <summary>
        /// The filter is given as dwCount parallel entries of attribute ID, operator and VARIANT
        /// value. Each entry has its own error, and the browser object comes back through
        /// pphBrowser.
        /// </summary>
        [PreserveSig]
        int CreateBrowse(
            int dwCount,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] pdwAttrID,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] pOperator,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] vFilter,
            [MarshalAs(UnmanagedType.Interface)] out IOPCHDA_Browser pphBrowser,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);
    }

    /// <summary>
    /// The synchronous update methods are keyed by server handles taken from GetItemHandles.
    /// </summary>
    [ComVisible(true), Guid("1F1217B3-DEE0-11D2-A5E5-000086339399"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCHDA_SyncUpdate
    {
        [PreserveSig]
        int QueryCapabilities(out int pCapabilities);

        /// <summary>
        /// The four input arrays are parallel. Entry i gives one value for handle phServer[i] at
        /// ftTimeStamps[i] with quality pdwQualities[i], and every array must hold dwNumItems
        /// entries.
        /// </summary>
        [PreserveSig]
        int Insert(
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] ftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] vDataValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] pdwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        [PreserveSig]
        int Replace(
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] ftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] vDataValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] pdwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        /// <summary>
        /// Insert, Replace and InsertReplace share one signature and differ only in how the server
        /// treats a value that already exists at a timestamp.
        /// </summary>
        [PreserveSig]
        int InsertReplace(
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] ftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] vDataValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] pdwQualities,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);

        /// <summary>
        /// SizeParamIndex is 2 because the item count is the third parameter, after the start and
        /// end times of the range to delete.
        /// </summary>
        [PreserveSig]
        int DeleteRaw(
            [In] ref OpcHdaTimeNative htStartTime,
            [In] ref OpcHdaTimeNative htEndTime,
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out int[] ppErrors);

        [PreserveSig]
        int DeleteAtTime(
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] ftTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] out int[] ppErrors);
    }

    [ComVisible(true), Guid("1F1217B2-DEE0-11D2-A5E5-000086339399"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCHDA_SyncRead
    {
        /// <summary>
        /// dwNumValues caps the values returned per item, and bBounds is a numeric BOOL. The item
        /// count is the fifth parameter, so SizeParamIndex is 4 for both the handles and the
        /// outputs.
        /// </summary>
        [PreserveSig]
        int ReadRaw(
            [In] ref OpcHdaTimeNative htStartTime,
            [In] ref OpcHdaTimeNative htEndTime,
            int dwNumValues,
            int bBounds,
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out OpcHdaItemNative[] ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] out int[] ppErrors);

        /// <summary>
        /// haAggregate supplies one aggregate per handle, and ftResampleInterval is passed by value
        /// as the width of each processed interval.
        /// </summary>
        [PreserveSig]
        int ReadProcessed(
            [In] ref OpcHdaTimeNative htStartTime,
            [In] ref OpcHdaTimeNative htEndTime,
            OpcFileTime ftResampleInterval,
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] haAggregate,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out OpcHdaItemNative[] ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out int[] ppErrors);

        /// <summary>
        /// Two counts size different arrays here. For example, with dwNumTimeStamps of 3 and
        /// dwNumItems of 2, ftTimeStamps holds three entries while phServer, ppItemValues and
        /// ppErrors hold two.
        /// </summary>
        [PreserveSig]
        int ReadAtTime(
            int dwNumTimeStamps,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] OpcFileTime[] ftTimeStamps,
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] phServer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out OpcHdaItemNative[] ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out int[] ppErrors);

        /// <summary>
        /// Modified values come back as one pointer to the array of dwNumItems modified-item
        /// records, so the caller marshals the records itself.
        /// </summary>
        [PreserveSig]
        int ReadModified(
            [In] ref OpcHdaTimeNative htStartTime,
            [In] ref OpcHdaTimeNative htEndTime,
            int dwNumValues,
            int dwNumItems,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] phServer,
            out IntPtr ppItemValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out int[] ppErrors);

        /// <summary>
        /// All attributes are read for the single handle hServer, and dwNumAttributes sizes the
        /// IDs, values and errors.
        /// </summary>
        [PreserveSig]
        int ReadAttribute(
            [In] ref OpcHdaTimeNative htStartTime,
            [In] ref OpcHdaTimeNative htEndTime,
            int hServer,
            int dwNumAttributes,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] int[] pdwAttributeIDs,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out OpcHdaAttributeNative[] ppAttributeValues,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] out int[] ppErrors);
    }
}
