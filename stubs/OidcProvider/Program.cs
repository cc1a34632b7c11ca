/*
 * STAND-IN, NOT PART OF THE PRODUCT: a plain OpenID Connect provider for trying and testing the web
 * admin's SSO sign-in where no real identity provider can be had. It is a console program on
 * HttpListener at a loopback port and serves the authorization-code flow for one client: the
 * discovery document, /authorize (signs in the user named by the request's login_hint, else the
 * User setting, with no password, and redirects back with code and state), /token (redeems a code
 * once, checking client id, secret and redirect URI) and /userinfo (answers for a bearer token).
 * Settings (App.config, each also as --name value on the command line): Port, ClientId,
 * ClientSecret, User.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace OidcProvider
{
    internal static class Program
    {
        private static readonly Dictionary<string, string[]> Codes = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static NameValueCollection _settings;
        private static string _issuer;

        private static int Main(string[] args)
        {
            _settings = new NameValueCollection(ConfigurationManager.AppSettings);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                _settings[args[i].TrimStart('-')] = args[i + 1];
            }
            _issuer = "http://localhost:" + _settings["Port"];
            var listener = new HttpListener();
            listener.Prefixes.Add(_issuer + "/");
            listener.Start();
            Console.WriteLine("OIDC stand-in listening on " + _issuer + " (client " + _settings["ClientId"] + ")");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception exception)
                {
                    Reply(context, 500, new Dictionary<string, object> { { "error", "server_error" }, { "error_description", exception.Message } });
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            switch (request.Url.AbsolutePath)
            {
                case "/.well-known/openid-configuration":
                    // Real OpenID Connect discovery also lists jwks_uri, subject_types_supported
                    // and id_token_signing_alg_values_supported. This stub publishes only the
                    // endpoints and types that its code flow uses.
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        { "issuer", _issuer },
                        { "authorization_endpoint", _issuer + "/authorize" },
                        { "token_endpoint", _issuer + "/token" },
                        { "userinfo_endpoint", _issuer + "/userinfo" },
                        { "response_types_supported", new[] { "code" } },
                        { "grant_types_supported", new[] { "authorization_code" } },
                    });
                    return;
                case "/authorize":
                {
                    var query = request.QueryString;
                    // Unlike a standard OpenID Connect provider, this stub neither requires openid
                    // in scope nor checks redirect_uri against a registered list. Any redirect_uri
                    // is accepted and only bound to the code.
                    if (query["response_type"] != "code" || query["client_id"] != _settings["ClientId"] || string.IsNullOrEmpty(query["redirect_uri"]))
                    {
                        Reply(context, 400, Error("invalid_request", "response_type=code, the known client_id and a redirect_uri are required"));
                        return;
                    }
                    var user = string.IsNullOrEmpty(query["login_hint"]) ? _settings["User"] : query["login_hint"];
                    var code = Guid.NewGuid().ToString("N");
                    lock (Codes)
                    {
                        Codes[code] = new[] { user, query["redirect_uri"] };
                    }
                    context.Response.StatusCode = 302;
                    context.Response.RedirectLocation = query["redirect_uri"] + (query["redirect_uri"].Contains("?") ? "&" : "?")
                        + "code=" + code + (query["state"] != null ? "&state=" + Uri.EscapeDataString(query["state"]) : string.Empty);
                    return;
                }
                case "/token":
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var form = HttpUtility.ParseQueryString(body);
                    string[] grant;
                    lock (Codes)
                    {
                        if (Codes.TryGetValue(form["code"] ?? string.Empty, out grant))
                        {
                            Codes.Remove(form["code"]);
                        }
                    }
                    if (form["grant_type"] != "authorization_code" || grant == null || grant[1] != form["redirect_uri"])
                    {
                        Reply(context, 400, Error("invalid_grant", "unknown or used code, or another redirect_uri"));
                        return;
                    }
                    if (form["client_id"] != _settings["ClientId"] || form["client_secret"] != _settings["ClientSecret"])
                    {
                        Reply(context, 401, Error("invalid_client", "wrong client id or secret"));
                        return;
                    }
                    var token = Guid.NewGuid().ToString("N");
                    lock (Tokens)
                    {
                        Tokens[token] = grant[0];
                    }
                    // A real OpenID Connect provider also returns an id_token in this reply. This
                    // stub returns only the access token, and the tokens it issues never expire,
                    // despite the expires_in value.
                    Reply(context, 200, new Dictionary<string, object> { { "access_token", token }, { "token_type", "Bearer" }, { "expires_in", 3600 } });
                    return;
                }
                case "/userinfo":
                {
                    var header = request.Headers["Authorization"] ?? string.Empty;
                    string user = null;
                    lock (Tokens)
                    {
                        if (header.StartsWith("Bearer ", StringComparison.Ordinal))
                        {
                            Tokens.TryGetValue(header.Substring(7), out user);
                        }
                    }
                    if (user == null)
                    {
                        Reply(context, 401, Error("invalid_token", "unknown bearer token"));
                        return;
                    }
                    Reply(context, 200, new Dictionary<string, object> { { "sub", user }, { "preferred_username", user }, { "name", user } });
                    return;
                }
                default:
                    Reply(context, 404, Error("not_found", request.Url.AbsolutePath));
                    return;
            }
        }

        private static Dictionary<string, object> Error(string error, string description)
        {
            return new Dictionary<string, object> { { "error", error }, { "error_description", description } };
        }

        private static void Reply(HttpListenerContext context, int status, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
