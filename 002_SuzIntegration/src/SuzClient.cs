/*
 * Talks to the order-management service over HTTP on behalf of one configuration. Authentication
 * fetches a challenge from the auth host, signs it with the configured certificate and exchanges
 * the signature for a token. The token is kept in _token with its time and sent on later requests
 * through the clientToken default header. Each API method first calls EnsureTokenAsync, reads the
 * JSON body through GetStringAsync and maps it with small tolerant helpers. GetCodesRetryAsync
 * combines the block listing with per-block retry calls to collect codes issued earlier.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace SuzIntegration;

public class SuzClient : IDisposable
{
    private readonly SuzConfig _config;
    private readonly HttpClient _http;
    private string? _token;
    private DateTime _tokenObtainedAt;

    private static readonly TimeSpan TokenTtl = TimeSpan.FromHours(10);
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public SuzClient(SuzConfig config)
    {
        _config = config;
        // The timeout is fixed for the client's lifetime; later changes to config.TimeoutSeconds
        // do not affect it.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds) };
    }

    public string? Token => _token;

    /// <summary>
    /// Treated as expired one minute before the ten-hour lifetime ends: a token obtained at 08:00
    /// UTC is refreshed by the first call at or after 17:59 UTC.
    /// </summary>
    private bool IsTokenExpired =>
        _token == null || (DateTime.UtcNow - _tokenObtainedAt) >= TokenTtl - TimeSpan.FromMinutes(1);

    private async Task EnsureTokenAsync()
    {
        if (IsTokenExpired)
            await AuthenticateAsync();
    }

    private string SuzUrl(string path) => _config.SuzHost.TrimEnd('/') + path;
    private string AuthUrl(string path) => _config.TrueApiHost.TrimEnd('/') + path;

    // ---- Аутентификация ----

    public async Task AuthenticateAsync()
    {
        // 1. Получить ключ подписи
        var keyResp = await _http.GetAsync(AuthUrl("/auth/key"));
        var keyJson = await keyResp.Content.ReadAsStringAsync();
        if (!keyResp.IsSuccessStatusCode)
            throw new SuzAuthException($"/auth/key вернул {(int)keyResp.StatusCode}: {keyJson}");

        using var keyDoc = JsonDocument.Parse(keyJson);
        // GetProperty throws KeyNotFoundException if uuid or data is missing; the ?? checks only
        // catch JSON null values.
        var uuid = keyDoc.RootElement.GetProperty("uuid").GetString()
                   ?? throw new SuzAuthException("uuid не получен от /auth/key");
        var data = keyDoc.RootElement.GetProperty("data").GetString()
                   ?? throw new SuzAuthException("data не получены от /auth/key");

        // 2. Подписать данные сертификатом
        var signature = CryptoProSigner.SignDataBase64(data, _config.CertificateThumbprint);

        // 3. Отправить подпись, получить токен
        var payload = BuildSignInPayload(_config, uuid, signature);
        var signResp = await _http.PostAsJsonAsync(AuthUrl($"/auth/simpleSignIn/{_config.ConnectionId}"), payload);
        var signJson = await signResp.Content.ReadAsStringAsync();
        if (!signResp.IsSuccessStatusCode)
            throw new SuzAuthException($"simpleSignIn вернул {(int)signResp.StatusCode}: {signJson}");

        using var signDoc = JsonDocument.Parse(signJson);
        if (!signDoc.RootElement.TryGetProperty("token", out var tokenElem))
            throw new SuzAuthException("Токен не получен. Ответ: " + signJson);

        _token = tokenElem.GetString();
        _tokenObtainedAt = DateTime.UtcNow;

        // Removing first keeps a single clientToken value when authentication repeats.
        _http.DefaultRequestHeaders.Remove("clientToken");
        _http.DefaultRequestHeaders.Add("clientToken", _token);
    }

    public static Dictionary<string, string> BuildSignInPayload(SuzConfig config, string uuid, string signature)
    {
        // Without UseMchd the payload holds only uuid and data.
        var payload = new Dictionary<string, string> { ["uuid"] = uuid, ["data"] = signature };
        if (config.UseMchd)
        {
            var inn = (config.OrganizationInn ?? "").Trim();
            // The trimmed INN must be exactly 10 or 12 digits and nothing else. A 10-digit value
            // with surrounding spaces passes after Trim, while 11 digits or any letter throws
            // before any request is sent.
            if (!Regex.IsMatch(inn, @"\A(?:[0-9]{10}|[0-9]{12})\z"))
                throw new SuzAuthException("Для МЧД укажите ИНН доверителя: 10 или 12 цифр.");
            payload["inn"] = inn;
        }
        return payload;
    }

    public async Task<bool> PingAsync()
    {
        // Token acquisition is outside the try, so authentication failures propagate; only
        // failures of the ping request itself become false.
        await EnsureTokenAsync();
        try
        {
            var resp = await _http.GetAsync(SuzUrl($"/api/v3/ping?omsId={_config.OmsId}"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ---- Заказы ----

    public async Task<List<SuzOrder>> GetOrdersAsync(string? productGroup = null)
    {
        await EnsureTokenAsync();
        var json = await GetStringAsync(SuzUrl($"/api/v3/order/list?omsId={_config.OmsId}"));
        using var doc = JsonDocument.Parse(json);

        var orders = new List<SuzOrder>();
        // A response without orderInfos yields an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("orderInfos", out var orderInfos))
            return orders;

        foreach (var item in orderInfos.EnumerateArray())
        {
            var order = new SuzOrder
            {
                OrderId          = GetStr(item, "orderId"),
                OrderStatus      = GetStr(item, "orderStatus"),
                ProductGroup     = GetStr(item, "productGroup"),
                CreatedTimestamp = item.TryGetProperty("createdTimestamp", out var ct) ? ct.GetInt64() : 0,
            };
            if (item.TryGetProperty("buffers", out var bufs))
            {
                foreach (var buf in bufs.EnumerateArray())
                {
                    order.Buffers.Add(new SuzOrderBuffer
                    {
                        Gtin         = GetStr(buf, "gtin"),
                        TotalCodes   = GetInt(buf, "totalCodes"),
                        LeftInBuffer = GetInt(buf, "leftInBuffer"),
                        BufferStatus = GetStr(buf, "bufferStatus"),
                        TemplateId   = GetInt(buf, "templateId"),
                    });
                }
            }
            orders.Add(order);
        }

        // Filtering happens after the full list is fetched and uses exact, case-sensitive
        // comparison with the group code; null or empty keeps every order.
        if (!string.IsNullOrEmpty(productGroup))
            orders = orders.Where(o => o.ProductGroup == productGroup).ToList();

        return orders;
    }

    // ---- Получение кодов маркировки ----

    public async Task<SuzCodesResult> FetchCodesAsync(string orderId, string gtin, int quantity)
    {
        await EnsureTokenAsync();
        var url = SuzUrl($"/api/v3/codes?omsId={_config.OmsId}&orderId={orderId}&gtin={gtin}&quantity={quantity}");
        var json = await GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        var codes = ReadCodesArray(doc.RootElement);
        // An empty codes array is treated as an exhausted buffer and throws, so a successful
        // result holds at least one code.
        if (codes.Count == 0) throw new SuzException("Коды не получены (буфер пуст или исчерпан).");
        return new SuzCodesResult { OrderId = orderId, Gtin = gtin, Codes = codes };
    }

    public async Task<List<string>> GetCodeBlocksAsync(string orderId, string gtin)
    {
        await EnsureTokenAsync();
        var url = SuzUrl($"/api/v3/order/codes/blocks?omsId={_config.OmsId}&orderId={orderId}&gtin={gtin}");
        var json = await GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);

        var blockIds = new List<string>();
        // A default JsonElement has ValueKind Undefined, so when neither blockIds nor blocks
        // exists the loop is skipped and an empty list returns.
        JsonElement arr = default;
        if (doc.RootElement.TryGetProperty("blockIds", out var b)) arr = b;
        else if (doc.RootElement.TryGetProperty("blocks", out var b2)) arr = b2;

        if (arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                // An entry may be a bare string or an object carrying blockId, falling back to id.
                // Other kinds, and objects with neither field, are skipped.
                if (el.ValueKind == JsonValueKind.String)
                    blockIds.Add(el.GetString()!);
                else if (el.ValueKind == JsonValueKind.Object)
                {
                    var id = GetStr(el, "blockId");
                    if (string.IsNullOrEmpty(id)) id = GetStr(el, "id");
                    if (!string.IsNullOrEmpty(id)) blockIds.Add(id);
                }
            }
        return blockIds;
    }

    public async Task<List<string>> RetryCodesAsync(string blockId)
    {
        await EnsureTokenAsync();
        var url = SuzUrl($"/api/v3/order/codes/retry?omsId={_config.OmsId}&blockId={blockId}");
        var json = await GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        return ReadCodesArray(doc.RootElement);
    }

    public async Task<SuzCodesResult> GetCodesRetryAsync(string orderId, string gtin)
    {
        var blocks = await GetCodeBlocksAsync(orderId, gtin);
        // No blocks means nothing to retry, so this throws instead of returning an empty result.
        if (blocks.Count == 0) throw new SuzException($"Для заказа {orderId} не найдено пакетов КМ. Коды ни разу не выдавались или заказ закрыт.");
        var all = new List<string>();
        // Blocks are fetched one at a time and their codes appended in block order. A failure on
        // any block aborts the whole call, and duplicates are not removed.
        foreach (var blockId in blocks)
            all.AddRange(await RetryCodesAsync(blockId));
        return new SuzCodesResult { OrderId = orderId, Gtin = gtin, Codes = all };
    }

    // ---- Вспомогательные ----

    private async Task<string> GetStringAsync(string url)
    {
        var resp = await _http.GetAsync(url);
        var body = await resp.Content.ReadAsStringAsync();
        // A 401 gets its own exception type, so callers can tell a rejected token apart from other
        // HTTP errors.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new SuzAuthException("Неверный токен — требуется повторная аутентификация.");
        if (!resp.IsSuccessStatusCode)
            throw new SuzException($"HTTP {(int)resp.StatusCode}: {body}");
        return body;
    }

    private static List<string> ReadCodesArray(JsonElement root)
    {
        var list = new List<string>();
        if (root.TryGetProperty("codes", out var codes) && codes.ValueKind == JsonValueKind.Array)
            foreach (var c in codes.EnumerateArray())
                if (c.ValueKind == JsonValueKind.String) list.Add(c.GetString()!);
        return list;
    }

    private static string GetStr(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Non-numeric values read as 0; GetInt32 throws FormatException for a number with a fraction
    /// or outside the int range.
    /// </summary>
    private static int GetInt(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    public void Dispose() => _http.Dispose();
}
