// Stand-in for the order station (SUZ, API v3) and its sign-in API (True API), servers that can't be
// reached from here. A loopback HTTP server on 127.0.0.1 (a free port) that serves only what
// SuzIntegration.SuzClient calls: True API auth/key and auth/simpleSignIn/{connectionId} under
// TrueApiHost, and api/v3/ping, order/list, codes, order/codes/blocks, order/codes/retry under SuzHost.
// Sign-in takes back a key it issued and gives a token; a SUZ call without a token it issued gets 401.
// It cannot check a GOST signature, so any non-empty signature is taken. The orders and codes it
// serves are the ones its caller adds with AddOrder; codes are handed out once, in blocks that can be
// fetched again.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SuzStandIn;

public sealed class SuzServer : IDisposable
{
    private sealed class Buffer
    {
        public string Gtin = "";
        public int TemplateId;
        public int Total;
        public Queue<string> Left = new();
        public List<(string Id, List<string> Codes)> Blocks = new();
    }

    private sealed record Order(string Id, string ProductGroup, long Created, Buffer Buffer);

    private readonly HttpListener _listener = new();
    private readonly string _omsId;
    private readonly string _connectionId;
    private readonly object _lock = new();
    private readonly List<Order> _orders = new();
    private readonly Dictionary<string, string> _keys = new();
    private readonly HashSet<string> _tokens = new();

    public SuzServer(string omsId, string connectionId)
    {
        _omsId = omsId;
        _connectionId = connectionId;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        SuzHost = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(SuzHost + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string SuzHost { get; }
    public string TrueApiHost => SuzHost + "/api/v3/true-api";

    /// <summary>Adds an order of one product group with one buffer holding the given codes.</summary>
    public void AddOrder(string orderId, string productGroup, string gtin, int templateId, params string[] codes)
    {
        var buffer = new Buffer { Gtin = gtin, TemplateId = templateId, Total = codes.Length, Left = new(codes) };
        lock (_lock)
            _orders.Add(new Order(orderId, productGroup, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), buffer));
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, body) = Handle(ctx.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private (int, object) Handle(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath;
        var q = req.QueryString;
        lock (_lock)
        {
            if (path == "/api/v3/true-api/auth/key" && req.HttpMethod == "GET")
            {
                var uuid = Guid.NewGuid().ToString();
                _keys[uuid] = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                return (200, new { uuid, data = _keys[uuid] });
            }
            if (path == "/api/v3/true-api/auth/simpleSignIn/" + _connectionId && req.HttpMethod == "POST")
            {
                using var doc = JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd());
                var uuid = doc.RootElement.TryGetProperty("uuid", out var u) ? u.GetString() ?? "" : "";
                var signature = doc.RootElement.TryGetProperty("data", out var d) ? d.GetString() : null;
                if (!_keys.Remove(uuid) || string.IsNullOrEmpty(signature))
                    return (401, new { error_message = "unknown key or empty signature" });
                var token = Guid.NewGuid().ToString();
                _tokens.Add(token);
                return (200, new { token });
            }
            if (!path.StartsWith("/api/v3/"))
                return (404, new { error = "no such endpoint" });
            if (!_tokens.Contains(req.Headers["clientToken"] ?? ""))
                return (401, new { error = "clientToken missing or not issued" });
            if (q["omsId"] != _omsId)
                return (400, new { error = "unknown omsId" });

            switch (path)
            {
                case "/api/v3/ping":
                    return (200, new { omsId = _omsId });
                case "/api/v3/order/list":
                    return (200, new { omsId = _omsId, orderInfos = _orders.Select(OrderInfo).ToList() });
                case "/api/v3/codes":
                {
                    var buffer = FindBuffer(q["orderId"], q["gtin"]);
                    if (buffer == null || !int.TryParse(q["quantity"], out var quantity) || quantity <= 0)
                        return (404, new { error = "no such order buffer or bad quantity" });
                    var codes = new List<string>();
                    while (codes.Count < quantity && buffer.Left.Count > 0)
                        codes.Add(buffer.Left.Dequeue());
                    if (codes.Count == 0)
                        return (200, new { omsId = _omsId, codes });
                    var blockId = Guid.NewGuid().ToString();
                    buffer.Blocks.Add((blockId, codes));
                    return (200, new { omsId = _omsId, codes, blockId });
                }
                case "/api/v3/order/codes/blocks":
                {
                    var buffer = FindBuffer(q["orderId"], q["gtin"]);
                    if (buffer == null)
                        return (404, new { error = "no such order buffer" });
                    var blocks = buffer.Blocks.Select(b => new { blockId = b.Id, quantity = b.Codes.Count }).ToList();
                    return (200, new { orderId = q["orderId"], gtin = q["gtin"], blocks });
                }
                case "/api/v3/order/codes/retry":
                {
                    var block = _orders.SelectMany(o => o.Buffer.Blocks).FirstOrDefault(b => b.Id == q["blockId"]);
                    if (block.Id == null)
                        return (404, new { error = "no such block" });
                    return (200, new { omsId = _omsId, codes = block.Codes, blockId = block.Id });
                }
            }
            return (404, new { error = "no such endpoint" });
        }
    }

    private Buffer? FindBuffer(string? orderId, string? gtin) =>
        _orders.FirstOrDefault(o => o.Id == orderId && o.Buffer.Gtin == gtin)?.Buffer;

    private static object OrderInfo(Order o) => new
    {
        orderId = o.Id,
        orderStatus = "READY",
        productGroup = o.ProductGroup,
        createdTimestamp = o.Created,
        buffers = new[]
        {
            new
            {
                gtin = o.Buffer.Gtin,
                totalCodes = o.Buffer.Total,
                leftInBuffer = o.Buffer.Left.Count,
                bufferStatus = o.Buffer.Left.Count > 0 ? "ACTIVE" : "EXHAUSTED",
                templateId = o.Buffer.TemplateId,
            }
        },
    };

    public void Dispose() => _listener.Close();
}
