/*
 * A COM-visible IOPCHDA_DataCallback that accepts every historical-data callback and does nothing
 * with it. Each method returns 0, S_OK, so the server sees the call as handled. The IntPtr
 * arguments point to buffers laid out by the caller and are never read here, so dwNumItems and
 * dwCount have no effect.
 */
using System;
using System.Runtime.InteropServices;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8D4C6E21-0F5B-4C3A-9E77-2A5C1B6D4F30")]
    public class TestHdaDataCallback : IOPCHDA_DataCallback
    {
        /// <summary>
        /// A non-zero HRESULT here would report a failure back to the server, and none of the
        /// methods return one.
        /// </summary>
        public int OnDataChange(int dwTransactionID, int hrStatus, int dwNumItems, IntPtr pItemValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnReadComplete(int dwTransactionID, int hrStatus, int dwNumItems, IntPtr pItemValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnReadModifiedComplete(int dwTransactionID, int hrStatus, int dwNumItems, IntPtr pItemValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnReadAttributeComplete(int dwTransactionID, int hrStatus, int hClient, int dwNumItems, IntPtr pAttributeValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnReadAnnotations(int dwTransactionID, int hrStatus, int dwNumItems, IntPtr pAnnotationValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnInsertAnnotations(int dwTransactionID, int hrStatus, int dwCount, IntPtr phClients, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnPlayback(int dwTransactionID, int hrStatus, int dwNumItems, IntPtr ppItemValues, IntPtr phrErrors)
        {
            return 0;
        }

        public int OnUpdateComplete(int dwTransactionID, int hrStatus, int dwCount, IntPtr phClients, IntPtr phrErrors)
        {
            return 0;
        }

        /// <summary>
        /// Cancel notifications carry only the cancel ID and are acknowledged the same way.
        /// </summary>
        public int OnCancelComplete(int dwCancelID)
        {
            return 0;
        }
    }
}
