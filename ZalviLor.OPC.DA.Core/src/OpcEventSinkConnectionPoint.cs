/*
 * Keeps the IOPCEventSink callbacks registered for one event subscription, acting as that
 * subscription's COM connection point. Advise stores a sink under a new cookie and Unadvise
 * removes it by cookie. GetSinks returns a snapshot array, so callers can deliver notifications
 * outside the lock. One lock guards both the cookie counter and the dictionary.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalviLor.OPC.DA.Core
{
    internal sealed class OpcEventSinkConnectionPoint : IConnectionPoint
    {
        internal static readonly Guid SinkInterfaceGuid = typeof(IOPCEventSink).GUID;

        private readonly OpcDaEventSubscription _subscription;
        /// <summary>
        /// Maps each cookie to its sink. A sink advised twice gets two entries under two cookies.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, IOPCEventSink> _sinks =
            new System.Collections.Generic.Dictionary<int, IOPCEventSink>();
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Holds the last cookie handed out. It starts at 0, so the first Advise returns 1.
        /// </summary>
        private int _nextCookie;

        public OpcEventSinkConnectionPoint(OpcDaEventSubscription subscription)
        {
            _subscription = subscription;
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = SinkInterfaceGuid;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            // The owning subscription serves as the container.
            ppCPC = _subscription;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            var sink = pUnkSink as IOPCEventSink;
            // Objects that don't implement the sink interface are rejected with an error HRESULT
            // before any cookie is used.
            if (sink == null)
            {
                throw new COMException("Sink does not implement IOPCEventSink.", HResults.CONNECT_E_CANNOTCONNECT);
            }

            lock (_syncRoot)
            {
                pdwCookie = ++_nextCookie;
                _sinks[pdwCookie] = sink;
            }

            // The subscription count comes from the event manager, not from this dictionary.
            OpcDaServerCom.Log(
                CoreLogLevel.Info,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "客户端订阅 AE 事件: ClientSubscription={0}, Cookie={1}, 当前订阅数={2}",
                    _subscription.ClientSubscriptionHandle,
                    pdwCookie,
                    OpcDaEventManager.SubscriptionCount),
                null);
        }

        public void Unadvise(int dwCookie)
        {
            lock (_syncRoot)
            {
                // An unknown or already removed cookie fails instead of being ignored.
                if (!_sinks.Remove(dwCookie))
                {
                    throw new COMException("Connection cookie was not found.", HResults.CONNECT_E_NOCONNECTION);
                }
            }
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            ppEnum = new ConnectionEnumerator(new System.Runtime.InteropServices.ComTypes.CONNECTDATA[0]);
        }

        internal IOPCEventSink[] GetSinks()
        {
            lock (_syncRoot)
            {
                return _sinks.Values.ToArray();
            }
        }

        internal void RemoveSink(IOPCEventSink sink)
        {
            lock (_syncRoot)
            {
                // Cookies matching the sink by reference are collected into a list first, because
                // the dictionary can't be changed while it is being enumerated.
                foreach (var cookie in _sinks.Where(pair => ReferenceEquals(pair.Value, sink)).Select(pair => pair.Key).ToList())
                {
                    _sinks.Remove(cookie);
                }
            }
        }
    }
}
