/*
 * A COM-visible IOPCEventSink used by tests. OnEvent records the count and the first event's
 * source and message, then sets a manual-reset event that WaitForEvent blocks on. Reset clears
 * that event so the same sink can wait for the next delivery.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3C1D8F5A-6B24-4E7D-9A05-58F2C7B31E66")]
    public class TestOpcEventSink : IOPCEventSink
    {
        private readonly ManualResetEvent _eventArrived = new ManualResetEvent(false);
        public string LastSource { get; private set; }
        public string LastMessage { get; private set; }
        public int LastCount { get; private set; }

        public void OnEvent(int hClientSubscription, int bRefresh, int bLastRefresh, int dwCount, OpcOneEventNative[] pEvents)
        {
            LastCount = dwCount;
            // An empty or null batch still updates LastCount and sets the event, but it leaves
            // LastSource and LastMessage as they were after the previous call.
            if (pEvents != null && pEvents.Length > 0)
            {
                LastSource = pEvents[0].szSource;
                LastMessage = pEvents[0].szMessage;
                Console.WriteLine($"OnEvent: ClientSub={hClientSubscription}, Count={dwCount}, Source={LastSource}, Severity={pEvents[0].dwSeverity}, Msg={LastMessage}");
            }
            _eventArrived.Set();
        }

        public void Reset()
        {
            _eventArrived.Reset();
        }

        public bool WaitForEvent(int timeoutMilliseconds)
        {
            return _eventArrived.WaitOne(timeoutMilliseconds);
        }
    }
}
