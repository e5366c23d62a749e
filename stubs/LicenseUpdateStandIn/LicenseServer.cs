// Stand-in for the licence server of 001_GalneNo, which can't be reached from here. A loopback HTTP
// server on 127.0.0.1 (the port given, or a free one) that takes the requests the program sends and refuses every one:
// activation (POST license/getlicense), deactivation (license/droplicense), trial (license/trial),
// all with WpfUtils.JsonMsg bodies, and the local licence service of UL_LicenseManager (POST / with
// {guid_pc,name_pc}). A refusal is {"error":"1","error_descr":…,"err":…,"license":null}, which both
// clients read as "not granted"; a body that isn't a JSON object gets 400. It issues no licence.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LicenseUpdateStandIn;

public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <summary>Number of requests answered, refused or malformed.</summary>
    public int Requests { get; private set; }

    public string BaseAddress { get; }
    public string GetLicense => BaseAddress + "license/getlicense";
    public string DropLicense => BaseAddress + "license/droplicense";
    public string Trial => BaseAddress + "license/trial";

    public LicenseServer(int port = 0)
    {
        if (port == 0)
            port = FreePort();
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>A port free on 127.0.0.1 now, for a server given port 0.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { }
            finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        Requests++;
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();

        JsonElement request;
        try { request = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { request = default; }
        if (context.Request.HttpMethod != "POST" || request.ValueKind != JsonValueKind.Object)
        {
            Write(context.Response, 400, Refusal("the request is not a JSON object sent by POST"));
            return;
        }

        string path = context.Request.Url!.AbsolutePath.Trim('/');
        string? reason = path switch
        {
            "license/getlicense" => $"activation of key '{Field(request, "clientId")}' for device '{Field(request, "id")}' refused",
            "license/droplicense" => $"deactivation for device '{Field(request, "id")}' refused",
            "license/trial" => $"trial for device '{Field(request, "id")}' ({Field(request, "email")}) refused",
            "" => $"licence for computer '{Field(request, "guid_pc")}' refused",
            _ => null
        };
        if (reason == null)
            Write(context.Response, 404, Refusal("unknown address /" + path));
        else
            Write(context.Response, 200, Refusal("licence server stand-in: " + reason));
    }

    private static string Field(JsonElement request, string name) =>
        request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static object Refusal(string reason) =>
        new Dictionary<string, object?> { ["error"] = "1", ["error_descr"] = reason, ["err"] = reason, ["license"] = null };

    private static void Write(HttpListenerResponse response, int status, object body)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
