/*
 * Runs SuzClient against a local SuzServer set up for oms-1 and conn-1. The GOST signature can't
 * be made here, so SignInAsync signs in by hand with BuildSignInPayload. It then puts the token
 * into the client by reflection. After that, listing orders, fetching codes, fetching again by
 * blocks and the mapping of HTTP errors to exceptions are checked through the public methods. Each
 * test gets its own server and client, and Dispose releases the client before the server.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using SuzIntegration;
using SuzStandIn;
using Xunit;

namespace SuzIntegration.Tests;

public class SuzClientTests : IDisposable
{
    private readonly SuzServer _suz = new("oms-1", "conn-1");
    private readonly SuzConfig _config;
    private readonly SuzClient _client;

    public SuzClientTests()
    {
        _config = new SuzConfig
        {
            SuzHost = _suz.SuzHost, TrueApiHost = _suz.TrueApiHost, OmsId = "oms-1",
            ConnectionId = "conn-1", CertificateThumbprint = "00 11 22 33",
        };
        _client = new SuzClient(_config);
    }

    public void Dispose()
    {
        _client.Dispose();
        _suz.Dispose();
    }

    /// <summary>
    /// Signs in at the stand-in as AuthenticateAsync does, with BuildSignInPayload, except for the
    /// CryptoPro signature (Crypt32 with a GOST key, which this machine lacks). The client takes a
    /// token only from its own sign-in, so the issued token is set the way AuthenticateAsync's last
    /// lines set it: the _token field, its time, and the clientToken header.
    /// </summary>
    private async Task<string> SignInAsync(string? token = null)
    {
        using var http = new HttpClient();
        // The key endpoint answers a flat JSON object. Its uuid and data feed the payload, and the
        // server accepts the made-up signature built from data.
        var key = await http.GetFromJsonAsync<Dictionary<string, string>>(_config.TrueApiHost + "/auth/key");
        var payload = SuzClient.BuildSignInPayload(_config, key!["uuid"], "signature-of-" + key["data"]);
        var resp = await http.PostAsJsonAsync($"{_config.TrueApiHost}/auth/simpleSignIn/{_config.ConnectionId}", payload);
        resp.EnsureSuccessStatusCode();
        // A token passed in replaces the issued one, so a test can make the client carry a token
        // the server never issued.
        token ??= (await resp.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["token"];

        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(SuzClient).GetField("_token", flags)!.SetValue(_client, token);
        typeof(SuzClient).GetField("_tokenObtainedAt", flags)!.SetValue(_client, DateTime.UtcNow);
        ((HttpClient)typeof(SuzClient).GetField("_http", flags)!.GetValue(_client)!)
            .DefaultRequestHeaders.Add("clientToken", token);
        return token;
    }

    [Fact]
    public async Task SignIn_FetchesKeyThenCertificateLookupRefusesHere()
    {
        // A failed key fetch would end in SuzAuthException; only a fetched and parsed key reaches the
        // signer, whose certificate lookup opens LocalMachine\My, which Linux refuses.
        await Assert.ThrowsAsync<CryptographicException>(_client.AuthenticateAsync);
        // A failed sign-in leaves Token null.
        Assert.Null(_client.Token);
    }

    [Fact]
    public async Task SignInPayload_GivesTokenThatPingCarries()
    {
        var token = await SignInAsync();
        Assert.Equal(token, _client.Token);
        // Ping succeeds here because the header carries an issued token. The 401 test shows the
        // opposite case.
        Assert.True(await _client.PingAsync());
    }

    [Fact]
    public async Task GetOrders_FiltersByProductGroup()
    {
        _suz.AddOrder("o-milk", "milk", "04600000000011", 6, "m1", "m2");
        _suz.AddOrder("o-shoes", "shoes", "04600000000028", 13, "s1");
        await SignInAsync();

        // With no group given, both orders are listed. Filtering by milk leaves only o-milk.
        Assert.Equal(2, (await _client.GetOrdersAsync()).Count);
        var milk = Assert.Single(await _client.GetOrdersAsync("milk"));
        Assert.Equal("o-milk", milk.OrderId);
        var buffer = Assert.Single(milk.Buffers);
        // Two codes were loaded and both are still left. The 6 is the template id passed to
        // AddOrder.
        Assert.Equal(("04600000000011", 2, 2, 6), (buffer.Gtin, buffer.TotalCodes, buffer.LeftInBuffer, buffer.TemplateId));
    }

    [Fact]
    public async Task FetchCodes_ThenFetchAgainByBlocks()
    {
        _suz.AddOrder("o1", "milk", "04600000000011", 6, "c1", "c2", "c3", "c4", "c5");
        await SignInAsync();

        // Each fetch of 2 takes the next codes from the buffer. GetCodesRetryAsync then returns
        // every code fetched so far, c1 to c4; c5 was never fetched.
        Assert.Equal(new[] { "c1", "c2" }, (await _client.FetchCodesAsync("o1", "04600000000011", 2)).Codes);
        Assert.Equal(new[] { "c3", "c4" }, (await _client.FetchCodesAsync("o1", "04600000000011", 2)).Codes);
        var again = await _client.GetCodesRetryAsync("o1", "04600000000011");
        Assert.Equal(new[] { "c1", "c2", "c3", "c4" }, again.Codes);
    }

    [Fact]
    public async Task TokenNotIssued_401IsSuzAuthException()
    {
        // The server answers 401 to a token it never issued. GetOrdersAsync turns that into
        // SuzAuthException, while PingAsync returns false instead of throwing.
        await SignInAsync(token: "never-issued");
        await Assert.ThrowsAsync<SuzAuthException>(() => _client.GetOrdersAsync());
        Assert.False(await _client.PingAsync());
    }

    [Fact]
    public async Task OtherStatus_IsSuzExceptionWithStatus()
    {
        await SignInAsync();
        // An unknown order gets 404, which becomes a plain SuzException whose message starts with
        // the status.
        var e = await Assert.ThrowsAsync<SuzException>(() => _client.FetchCodesAsync("no-such-order", "0", 1));
        Assert.StartsWith("HTTP 404", e.Message);
    }

    [Fact]
    public async Task NoCodes_IsSuzException()
    {
        _suz.AddOrder("o1", "milk", "04600000000011", 6, "c1");
        await SignInAsync();
        // Never fetched: no blocks to fetch again.
        await Assert.ThrowsAsync<SuzException>(() => _client.GetCodesRetryAsync("o1", "04600000000011"));
        // Asking for 5 takes the only code and empties the buffer.
        await _client.FetchCodesAsync("o1", "04600000000011", 5);
        // Buffer exhausted: the station answers with an empty code list.
        await Assert.ThrowsAsync<SuzException>(() => _client.FetchCodesAsync("o1", "04600000000011", 5));
    }

    [Theory]
    [InlineData(false, "", null)]
    [InlineData(true, " 7701234567 ", "7701234567")]
    [InlineData(true, "770123456789", "770123456789")]
    [InlineData(true, "77012345678", "error")]
    [InlineData(true, "77012345ab", "error")]
    [InlineData(true, "", "error")]
    public void SignInPayload_InnRuleUnderMchd(bool useMchd, string inn, string? expected)
    {
        // Without MCHD no inn key is sent. With it, the INN is trimmed and must be 10 or 12
        // digits, so 11 digits, letters or an empty value throw SuzAuthException.
        var config = new SuzConfig { UseMchd = useMchd, OrganizationInn = inn };
        if (expected == "error")
        {
            Assert.Throws<SuzAuthException>(() => SuzClient.BuildSignInPayload(config, "u", "s"));
            return;
        }
        var payload = SuzClient.BuildSignInPayload(config, "u", "s");
        Assert.Equal(("u", "s"), (payload["uuid"], payload["data"]));
        Assert.Equal(expected, payload.GetValueOrDefault("inn"));
    }
}
