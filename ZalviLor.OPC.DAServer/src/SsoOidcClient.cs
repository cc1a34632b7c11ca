/*
 * Signs web console users in through an OpenID Connect provider with the authorization-code flow.
 * The provider's endpoints come from the discovery document under SsoIssuer. BuildAuthorizeUrl
 * returns the authorize URL with a fresh random state; ExchangeCode redeems the code with the
 * client secret at the token endpoint and takes the user name from the userinfo endpoint
 * (preferred_username, then name, then sub). Every failure is logged and answers null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class SsoOidcClient
    {
        private readonly string _issuer;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        /// <summary>
        /// Each request is cut off after 10 seconds; the timeout surfaces as an exception, which
        /// the catch blocks of BuildAuthorizeUrl and ExchangeCode log and turn into null.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        internal SsoOidcClient(string issuer, string clientId, string clientSecret, string redirectUri)
        {
            // Null becomes empty, so Configured is false. Trailing slashes are dropped so the path
            // that Discover appends gets exactly one slash: an issuer ending in "/" and the same
            // issuer without it reach the same discovery URL.
            _issuer = (issuer ?? string.Empty).Trim().TrimEnd('/');
            _clientId = clientId;
            _clientSecret = clientSecret;
            _redirectUri = redirectUri;
        }

        internal bool Configured
        {
            get
            {
                return _issuer.Length > 0 && !string.IsNullOrWhiteSpace(_clientId)
                    && !string.IsNullOrWhiteSpace(_clientSecret) && !string.IsNullOrWhiteSpace(_redirectUri);
            }
        }

        /// <summary>
        /// state is written before discovery runs, so when discovery fails the method answers null
        /// while state already holds the new value. Callers should test the returned URL for null,
        /// not state.
        /// </summary>
        internal string BuildAuthorizeUrl(out string state)
        {
            state = null;
            try
            {
                // Sixteen random bytes become 32 uppercase hex characters, which need no URL
                // escaping. That is why state is appended raw, while client_id and redirect_uri
                // are escaped.
                var bytes = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }
                state = BitConverter.ToString(bytes).Replace("-", string.Empty);
                // A discovery document without authorization_endpoint makes the dictionary indexer
                // throw KeyNotFoundException, which lands in the catch below.
                return Convert.ToString(Discover()["authorization_endpoint"])
                    + "?response_type=code&scope=openid%20profile"
                    + "&client_id=" + Uri.EscapeDataString(_clientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(_redirectUri)
                    + "&state=" + state;
            }
            catch (Exception exception)
            {
                Logger.Warning("SSO discovery 失败（" + _issuer + "）: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs three requests in order: discovery, then redeeming the code at token_endpoint, then
        /// userinfo with the access token that redemption returned. redirect_uri comes from the
        /// same field as in BuildAuthorizeUrl, since the token endpoint compares it with the one
        /// the code was issued for.
        /// </summary>
        internal string ExchangeCode(string code)
        {
            try
            {
                // The client authenticates with its secret in the form body, not with an HTTP
                // Basic header.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", _redirectUri },
                    { "client_id", _clientId },
                    { "client_secret", _clientSecret },
                });
                var provider = Discover();
                var token = Json(_http.PostAsync(Convert.ToString(provider["token_endpoint"]), form).GetAwaiter().GetResult());
                var request = new HttpRequestMessage(HttpMethod.Get, Convert.ToString(provider["userinfo_endpoint"]));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Convert.ToString(token["access_token"]));
                var user = Json(_http.SendAsync(request).GetAwaiter().GetResult());
                // Example: a userinfo answer {"sub":"42","name":" "} has no preferred_username and
                // a blank name, so it returns "42". Values pass through Convert.ToString first, so
                // a numeric sub also counts.
                foreach (var claim in new[] { "preferred_username", "name", "sub" })
                {
                    object value;
                    if (user.TryGetValue(claim, out value) && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
                    {
                        return Convert.ToString(value);
                    }
                }
                Logger.Warning("SSO userinfo 没有可用的用户名。");
                return null;
            }
            catch (Exception exception)
            {
                Logger.Warning("SSO 授权码换取失败: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The provider's discovery document, read once per sign-in step.
        /// </summary>
        private Dictionary<string, object> Discover()
        {
            return Json(_http.GetAsync(_issuer + "/.well-known/openid-configuration").GetAwaiter().GetResult());
        }

        /// <summary>
        /// Reads the body before checking the status, so a failure message carries the provider's
        /// error text, e.g. "400 Bad Request" followed by the JSON body. The using block disposes
        /// the response on both paths.
        /// </summary>
        private Dictionary<string, object> Json(HttpResponseMessage response)
        {
            using (response)
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException((int)response.StatusCode + " " + response.ReasonPhrase + " " + body);
                }
                return _serializer.Deserialize<Dictionary<string, object>>(body);
            }
        }
    }
}
