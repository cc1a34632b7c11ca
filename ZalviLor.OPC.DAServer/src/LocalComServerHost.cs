/*
 * Publishes the class object for one server type to COM for local-server activation with multiple
 * use, and keeps the registration cookie so the registration can later be revoked. The constructor
 * registers at once. RefreshRegistration revokes and re-registers under a lock. Dispose revokes
 * once, and after that a refresh does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalviLor.OPC.DAServer
{
    public sealed class LocalComServerHost : IDisposable
    {
        private readonly object _syncRoot = new object();
        private readonly Type _serverType;
        /// <summary>
        /// The cookie returned by RegisterTypeForComClients names the live registration and is
        /// replaced on every refresh.
        /// </summary>
        private int _cookie;
        private bool _disposed;

        public LocalComServerHost(Type serverType)
        {
            _serverType = serverType ?? throw new ArgumentNullException(nameof(serverType));
            _cookie = RegisterServerType(_serverType);
        }

        public void RefreshRegistration()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                var registrationServices = new RegistrationServices();
                registrationServices.UnregisterTypeForComClients(_cookie);
                _cookie = RegisterServerType(_serverType);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                var registrationServices = new RegistrationServices();
                registrationServices.UnregisterTypeForComClients(_cookie);
                _disposed = true;
            }
        }

        private static int RegisterServerType(Type serverType)
        {
            var registrationServices = new RegistrationServices();
            var cookie = registrationServices.RegisterTypeForComClients(
                serverType,
                RegistrationClassContext.LocalServer,
                RegistrationConnectionType.MultipleUse);

            // Tells COM that registered class objects may now receive activation requests. It runs
            // after every registration, refreshes included.
            CoResumeClassObjects();
            Logger.System("CoResumeClassObjects 完成，cookie=" + cookie);

            return cookie;
        }

        [DllImport("ole32.dll")]
        private static extern int CoResumeClassObjects();
    }
}
