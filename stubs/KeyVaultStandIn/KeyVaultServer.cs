// Stand-in for the key vault (Azure Key Vault, secrets) and its sign-in (Microsoft Entra ID), cloud
// services that can't be reached from here. A loopback HTTPS server on 127.0.0.1 (a free port; the
// self-signed certificate loopback.pfx, made for 127.0.0.1 only, no password) that serves only what
// 003's `azure` class calls through the Azure SDK: the token endpoint {Url}{tenant}/oauth2/v2.0/token
// (client-credentials grant, for the EnvironmentCredential that azure signs in with when
// AZURE_AUTHORITY_HOST names this server), and the vault calls set secret (PUT secrets/{name}) and
// get secret (GET secrets/{name}[/{version}]). A vault call without a token it issued gets 401 with
// the Bearer challenge the SDK answers by signing in. Secrets are kept in memory, a new version on
// each set; the latest is returned unless a version is named.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace KeyVaultStandIn
{
    public sealed class KeyVaultServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly object _lock = new object();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, List<(string Version, string Value, long Created)>> _secrets =
            new Dictionary<string, List<(string, string, long)>>();

        /// <summary>Serves on 127.0.0.1 at port, or at a free port when it is 0.</summary>
        public KeyVaultServer(string tenantId, string clientId, string clientSecret, int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;
            using (Stream pfx = typeof(KeyVaultServer).Assembly.GetManifestResourceStream("KeyVaultStandIn.loopback.pfx"))
            using (var bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                Certificate = new X509Certificate2(bytes.ToArray(), "");
            }
            _listener.Start();
            Url = "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            Task.Run(AcceptAsync);
        }

        /// <summary>The vault and the sign-in authority, with a trailing slash.</summary>
        public string Url { get; }

        /// <summary>The server's self-signed certificate; a client must be told to trust it.</summary>
        public X509Certificate2 Certificate { get; }

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    await tls.AuthenticateAsServerAsync(Certificate, false, SslProtocols.Tls12, false);
                    // Head: request line and headers up to the blank line.
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = tls.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] first = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        await Write(tls, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
                    for (int read = 0; read < body.Length;)
                    {
                        int n = await tls.ReadAsync(body, read, body.Length - read);
                        if (n == 0) return;
                        read += n;
                    }
                    var (status, extra, json) = Handle(first[0], new Uri(new Uri(Url), first[1]), headers, Encoding.UTF8.GetString(body));
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    string response = "HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\n" + extra +
                        "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
                    await Write(tls, Encoding.ASCII.GetBytes(response));
                    await Write(tls, content);
                }
                catch (Exception)
                {
                    // A connection that breaks (or is refused by the client's TLS) ends here.
                }
            }
        }

        private static Task Write(Stream stream, byte[] bytes) => stream.WriteAsync(bytes, 0, bytes.Length);

        private (int, string, string) Handle(string method, Uri uri, Dictionary<string, string> headers, string body)
        {
            string[] path = uri.AbsolutePath.Trim('/').Split('/');

            // Sign-in: {tenant}/oauth2/v2.0/token with the client-credentials grant.
            if (method == "POST" && uri.AbsolutePath == "/" + _tenantId + "/oauth2/v2.0/token")
            {
                var form = new Dictionary<string, string>();
                foreach (string pair in body.Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) form[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                form.TryGetValue("client_id", out string id);
                form.TryGetValue("client_secret", out string secret);
                if (!form.TryGetValue("grant_type", out string grant) || grant != "client_credentials" || id != _clientId || secret != _clientSecret)
                    return (401, "", Json(new Dictionary<string, object> { ["error"] = "invalid_client", ["error_description"] = "The client or its secret is not known." }));
                string token = Guid.NewGuid().ToString("N");
                lock (_lock) _tokens.Add(token);
                return (200, "", Json(new Dictionary<string, object> { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = token }));
            }

            if (path[0] != "secrets" || path.Length < 2 || path.Length > 3)
                return Error(404, "NotFound", "No such operation.");

            // The vault: a call without a token this server issued is answered with the challenge.
            bool signed_in = headers.TryGetValue("Authorization", out string authorization) && authorization.StartsWith("Bearer ");
            lock (_lock) signed_in = signed_in && _tokens.Contains(authorization.Substring(7));
            if (!signed_in)
                return (401, "WWW-Authenticate: Bearer authorization=\"" + Url + _tenantId + "\", resource=\"" + Url.TrimEnd('/') + "\"\r\n",
                    Json(new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = "Unauthorized", ["message"] = "AKV10000: Request is missing a Bearer or PoP token." } }));

            string name = path[1];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (_lock)
            {
                if (method == "PUT" && path.Length == 2)
                {
                    string value;
                    try
                    {
                        using (JsonDocument doc = JsonDocument.Parse(body))
                            value = doc.RootElement.GetProperty("value").GetString();
                    }
                    catch (Exception)
                    {
                        return Error(400, "BadParameter", "The request body has no secret value.");
                    }
                    if (!_secrets.TryGetValue(name, out var versions))
                        _secrets[name] = versions = new List<(string, string, long)>();
                    versions.Add((Guid.NewGuid().ToString("N"), value, now));
                    return (200, "", Bundle(name, versions[versions.Count - 1]));
                }
                if (method == "GET")
                {
                    if (_secrets.TryGetValue(name, out var versions))
                    {
                        string version = path.Length == 3 ? path[2] : "";
                        for (int i = versions.Count - 1; i >= 0; i--)
                            if (version == "" || versions[i].Version == version)
                                return (200, "", Bundle(name, versions[i]));
                    }
                    return Error(404, "SecretNotFound", "A secret with (name/id) " + name + " was not found in this key vault.");
                }
            }
            return Error(405, "MethodNotAllowed", "No such operation.");
        }

        private string Bundle(string name, (string Version, string Value, long Created) secret) =>
            Json(new Dictionary<string, object>
            {
                ["value"] = secret.Value,
                ["id"] = Url + "secrets/" + name + "/" + secret.Version,
                ["attributes"] = new Dictionary<string, object> { ["enabled"] = true, ["created"] = secret.Created, ["updated"] = secret.Created, ["recoveryLevel"] = "Purgeable" },
            });

        private static (int, string, string) Error(int status, string code, string message) =>
            (status, "", Json(new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message } }));

        private static string Json(object value) => JsonSerializer.Serialize(value);
    }
}
