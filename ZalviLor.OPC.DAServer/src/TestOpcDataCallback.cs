/*
 * A COM-visible IOPCDataCallback sink that a test hands to the server so it can see asynchronous
 * group callbacks arrive. Each of the four callbacks prints its transaction ID, group handle and
 * item count to the console and sets one shared manual-reset event. A read completion also sets a
 * second event, so WaitForReadComplete can tell a read apart from any other callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("AE68AD28-2580-4631-83BF-062B88DE3A9F")]
    public class TestOpcDataCallback : IOPCDataCallback
    {
        /// <summary>
        /// Manual-reset and never reset in this class: after the first callback of any kind, every
        /// later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent _callbackArrived = new ManualResetEvent(false);
        private readonly ManualResetEvent _readCompleteArrived = new ManualResetEvent(false);

        public void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, System.Object[] pvValues, short[] pwQualities, OpcFileTime[] pftTimeStamps, int[] pErrors)
        {
            // Only the first value is printed, and only when dwCount is above zero, so an empty
            // batch prints an empty value instead of indexing into the array.
            Console.WriteLine($"OnDataChange: Tx={dwTransid}, Group={hGroup}, Count={dwCount}, Value={(dwCount > 0 ? pvValues[0] : null)}");
            _callbackArrived.Set();
        }

        public void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount, int[] phClientItems, System.Object[] pvValues, short[] pwQualities, OpcFileTime[] pftTimeStamps, int[] pErrors)
        {
            Console.WriteLine($"OnReadComplete: Tx={dwTransid}, Group={hGroup}, Count={dwCount}, Value={(dwCount > 0 ? pvValues[0] : null)}");
            _callbackArrived.Set();
            _readCompleteArrived.Set();
        }

        public void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, int[] pClienthandles, int[] pErrors)
        {
            Console.WriteLine($"OnWriteComplete: Tx={dwTransid}, Group={hGroup}, Count={dwCount}");
            _callbackArrived.Set();
        }

        public void OnCancelComplete(int dwTransid, int hGroup)
        {
            Console.WriteLine($"OnCancelComplete: Tx={dwTransid}, Group={hGroup}");
            _callbackArrived.Set();
        }

        /// <summary>
        /// Returns after any callback or after the timeout, whichever comes first, and does not
        /// report which one happened.
        /// </summary>
        public void WaitForCallbacks(int timeoutMilliseconds)
        {
            _callbackArrived.WaitOne(timeoutMilliseconds);
        }

        public bool WaitForReadComplete(int timeoutMilliseconds)
        {
            return _readCompleteArrived.WaitOne(timeoutMilliseconds);
        }
    }
}
