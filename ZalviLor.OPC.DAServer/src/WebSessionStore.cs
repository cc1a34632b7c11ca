/*
 * Keeps the web console's signed-in sessions in memory. Each session has a random id, carried in
 * the selvirio_web_session cookie, and ends Timeout after it was created; an ended or revoked id
 * resolves to null. Cookies are appended with Headers.Add so that a response may carry further
 * Set-Cookie lines after this one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class WebSessionStore
    {
        internal const string CookieName = "selvirio_web_session";

        /// <summary>
        /// ExpiresUtc is set once in Create and Resolve never moves it, so using a session does not
        /// lengthen it.
        /// </summary>
        internal sealed class SessionInfo
        {
            public string User { get; set; }
            public string Role { get; set; }
            internal DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Keys compare ordinally, so only the exact uppercase hex id from Create resolves. Every
        /// read and write goes through _syncRoot.
        /// </summary>
        private readonly Dictionary<string, SessionInfo> _sessions = new Dictionary<string, SessionInfo>(StringComparer.Ordinal);
        private readonly object _syncRoot = new object();

        internal WebSessionStore(TimeSpan timeout)
        {
            Timeout = timeout;
        }

        internal TimeSpan Timeout { get; private set; }

        internal string Create(string user, string role)
        {
            // 24 random bytes give a 48-character hex id that needs no escaping in the cookie
            // value.
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            var id = BitConverter.ToString(bytes).Replace("-", string.Empty);
            lock (_syncRoot)
            {
                _sessions[id] = new SessionInfo { User = user, Role = role, ExpiresUtc = DateTime.UtcNow + Timeout };
            }
            return id;
        }

        /// <summary>
        /// Expiry is checked only here. An ended entry is removed by the lookup that finds it, and
        /// an id whose ExpiresUtc equals the current time already counts as ended.
        /// </summary>
        internal SessionInfo Resolve(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            lock (_syncRoot)
            {
                SessionInfo session;
                if (!_sessions.TryGetValue(id, out session))
                {
                    return null;
                }
                if (session.ExpiresUtc <= DateTime.UtcNow)
                {
                    _sessions.Remove(id);
                    return null;
                }
                return session;
            }
        }

        /// <summary>
        /// Removing an unknown id does nothing, so revoking twice is harmless.
        /// </summary>
        internal void Revoke(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            lock (_syncRoot)
            {
                _sessions.Remove(id);
            }
        }

        /// <summary>
        /// Gives null when the request has no such cookie, and Resolve answers a null id with null.
        /// </summary>
        internal static string ReadCookie(HttpListenerRequest request)
        {
            var cookie = request.Cookies[CookieName];
            return cookie != null ? cookie.Value : null;
        }

        /// <summary>
        /// Max-Age comes from the caller and is not tied to Timeout. If the browser keeps the
        /// cookie longer than the session lasts, Resolve just returns null for it.
        /// </summary>
        internal static void SetCookie(HttpListenerResponse response, string id, int maxAgeSeconds)
        {
            response.Headers.Add("Set-Cookie", CookieName + "=" + id + "; Path=/; HttpOnly; Max-Age=" + maxAgeSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Max-Age=0 tells the browser to drop the cookie at once. Path=/ must match the one
        /// SetCookie uses, so that the same cookie is replaced.
        /// </summary>
        internal static void ClearCookie(HttpListenerResponse response)
        {
            response.Headers.Add("Set-Cookie", CookieName + "=; Path=/; HttpOnly; Max-Age=0");
        }
    }
}
