// Stand-in for the update server of 001_GalneNo, which can't be reached from here. A loopback HTTPS
// server (Kestrel) on 127.0.0.1 (the port given, or a free one) with a self-signed certificate for 127.0.0.1 made at
// start. It serves what it was given, a version, a release note and an installer file:
// POST update/version with {"id":…} answers UpdateService.CheckForUpdateAsync
// ({"error":"0","upd_ready":"1","ver":…,"release_note":…}; upd_ready "0" when it has no installer),
// POST update/getupdate with {"id":…} answers DownloadUpdateAsync with the installer's bytes.
// A body without a device id gets 400 with {"error":"1","error_descr":…}.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LicenseUpdateStandIn;

public sealed class UpdateServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _version;
    private readonly string _releaseNote;
    private readonly byte[]? _installer;

    public string BaseAddress { get; }
    public string Version => BaseAddress + "update/version";
    public string Download => BaseAddress + "update/getupdate";

    /// <summary>The server's certificate; the client machine has to trust it (DER, for a .cer file).</summary>
    public byte[] Certificate { get; }

    public UpdateServer(string version, string releaseNote, byte[]? installer, int port = 0)
    {
        _version = version;
        _releaseNote = releaseNote;
        _installer = installer;

        if (port == 0)
            port = LicenseServer.FreePort();
        BaseAddress = $"https://127.0.0.1:{port}/";

        X509Certificate2 certificate = MakeCertificate();
        Certificate = certificate.Export(X509ContentType.Cert);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        _app = builder.Build();
        _app.MapPost("/update/version", CheckAsync);
        _app.MapPost("/update/getupdate", DownloadAsync);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    private static async Task<string?> ReadDeviceIdAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<IResult> CheckAsync(HttpRequest request)
    {
        if (await ReadDeviceIdAsync(request) == null)
            return Results.Json(new { error = "1", error_descr = "no device id in the request" }, statusCode: 400);
        return Results.Json(new { error = "0", upd_ready = _installer != null ? "1" : "0", ver = _version, release_note = _releaseNote });
    }

    private async Task<IResult> DownloadAsync(HttpRequest request)
    {
        if (await ReadDeviceIdAsync(request) == null)
            return Results.Json(new { error = "1", error_descr = "no device id in the request" }, statusCode: 400);
        if (_installer == null)
            return Results.Json(new { error = "1", error_descr = "no update is available" }, statusCode: 404);
        return Results.Bytes(_installer, "application/octet-stream");
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
