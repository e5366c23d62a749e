/*
 * Asks an update server whether a newer version exists and downloads the installer into the temp
 * folder. Both calls check that the address is absolute HTTPS, post the device id as JSON through
 * one shared HttpClient, and turn a non-success status into an HttpRequestException. The usual
 * order is CheckForUpdateAsync, which returns info only for a newer version, then
 * DownloadUpdateAsync, which returns the file path, then StartInstaller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalneNo;

/// <summary>
/// The error code and ready flag stay strings and are compared against the exact texts "0" and "1".
/// </summary>
public sealed class UpdateInfo
{
    [JsonProperty("upd_ready")]
    public string UpdateReady { get; set; }

    [JsonProperty("ver")]
    public string Version { get; set; }

    [JsonProperty("price")]
    public string Price { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("error_descr")]
    public string ErrorDescription { get; set; }

    [JsonProperty("release_note")]
    public string ReleaseNote { get; set; }
}

public sealed class UpdateDownloadProgress
{
    public long BytesReceived { get; set; }

    public long? TotalBytes { get; set; }

    /// <summary>
    /// Null when the total is unknown or zero. It is capped at 100 in case more bytes arrive than
    /// the header declared. For example, 512 of 2048 bytes gives 25.
    /// </summary>
    public int? Percentage
        => TotalBytes is > 0 ? (int)Math.Min(100, BytesReceived * 100 / TotalBytes.Value) : null;
}

public static class UpdateService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public static async Task<UpdateInfo> CheckForUpdateAsync(
        string deviceId,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        ValidateAddress(WpfUtils.GET_VERSION, "проверки обновления");
        using var response = await PostDeviceIdAsync(
            WpfUtils.GET_VERSION,
            deviceId,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);
        await EnsureSuccessResponseAsync(response, cancellationToken);

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(json);
        if (updateInfo == null)
            throw new InvalidOperationException("Сервер обновлений вернул пустой ответ.");

        // Only an exact "0" passes. A missing error field is null and also throws, using the
        // server's description when there is one.
        if (!string.Equals(updateInfo.Error, "0", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(updateInfo.ErrorDescription)
                    ? "Сервер обновлений вернул ошибку."
                    : updateInfo.ErrorDescription);
        }

        // Any flag other than "1" means no update, and the version is then not checked.
        if (!string.Equals(updateInfo.UpdateReady, "1", StringComparison.Ordinal))
            return null;

        if (!TryNormalizeVersion(currentVersion, out var currentVersionNumber)
            || !TryNormalizeVersion(updateInfo.Version, out var availableVersionNumber))
        {
            throw new InvalidOperationException("Сервер обновлений вернул некорректный номер версии.");
        }

        // Only a strictly higher version is returned; an equal or older one gives null.
        return availableVersionNumber > currentVersionNumber ? updateInfo : null;
    }

    public static async Task<string> DownloadUpdateAsync(
        string deviceId,
        string version,
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken = default)
    {
        ValidateAddress(WpfUtils.LOAD_VERSION, "скачивания обновления");
        // With headers-only completion the body is streamed to disk instead of being buffered in
        // memory.
        using var response = await PostDeviceIdAsync(
            WpfUtils.LOAD_VERSION,
            deviceId,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        await EnsureSuccessResponseAsync(response, cancellationToken);

        var safeVersion = MakeSafeFileName(version);
        // FileMode.Create replaces a leftover file with the same version name.
        var installerPath = Path.Combine(Path.GetTempPath(), $"InstUnionLabel_{safeVersion}.exe");
        var totalBytes = response.Content.Headers.ContentLength;

        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var destination = new FileStream(
                installerPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true);

            var buffer = new byte[81920];
            long received = 0;
            var hasExecutableHeader = false;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read <= 0)
                    break;

                // Only the first chunk is inspected, and only when it holds at least two bytes,
                // for the "MZ" signature of Windows executables.
                if (received == 0 && read >= 2)
                    hasExecutableHeader = buffer[0] == (byte)'M' && buffer[1] == (byte)'Z';

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report(new UpdateDownloadProgress
                {
                    BytesReceived = received,
                    TotalBytes = totalBytes
                });
            }

            // Both checks throw inside the try block, so the catch deletes the rejected file.
            if (received == 0)
                throw new InvalidOperationException("Сервер вернул пустой файл обновления.");
            if (!hasExecutableHeader)
                throw new InvalidOperationException("Сервер вернул данные, которые не являются установочным EXE-файлом.");

            return installerPath;
        }
        catch
        {
            // The streams are declared inside the try block and are closed before this runs, so
            // the file can be deleted. Cancellation takes the same path, and the original
            // exception is rethrown.
            TryDelete(installerPath);
            throw;
        }
    }

    public static void StartInstaller(string installerPath)
    {
        // Shell execution lets the operating system launch the file the same way as opening it
        // from Explorer.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true
        });
    }

    private static async Task<HttpResponseMessage> PostDeviceIdAsync(
        string address,
        string deviceId,
        HttpCompletionOption completionOption,
        CancellationToken cancellationToken)
    {
        // The body is {"id": ...}, and a null id is sent as an empty string.
        var json = JsonConvert.SerializeObject(new { id = deviceId ?? string.Empty });
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // The request is disposed here, but the response is not; callers own it and dispose it
        // with using.
        return await HttpClient.SendAsync(request, completionOption, cancellationToken);
    }

    private static async Task<HttpResponseMessage> GetDeviceIdAsync(
        string address,
        string deviceId,
        HttpCompletionOption completionOption,
        CancellationToken cancellationToken)
    {
        var json = JsonConvert.SerializeObject(new { id = deviceId ?? string.Empty });
        using var request = new HttpRequestMessage(HttpMethod.Get, address)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        return await HttpClient.SendAsync(request, completionOption, cancellationToken);
    }

    private static async Task EnsureSuccessResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The server's error_descr is preferred. A plain-text body is used instead, cut to 500
        // characters.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        string serverMessage = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                serverMessage = JsonConvert.DeserializeObject<UpdateInfo>(body)?.ErrorDescription;
            }
            catch (JsonException)
            {
                // The endpoint may still return plain text; keep its first portion below.
            }

            if (string.IsNullOrWhiteSpace(serverMessage))
                serverMessage = body.Length > 500 ? body.Substring(0, 500) : body;
        }

        var message = $"Сервер обновлений вернул HTTP {(int)response.StatusCode} ({response.StatusCode}).";
        if (!string.IsNullOrWhiteSpace(serverMessage))
            message += $"\n{serverMessage}";

        // The status code goes on the exception so callers can branch on it.
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    private static bool TryNormalizeVersion(string value, out Version version)
    {
        version = null;
        if (!Version.TryParse(value, out var parsed))
            return false;

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    private static string MakeSafeFileName(string value)
    {
        var result = value ?? "latest";
        // Every invalid file-name character becomes '_', so "1/2" gives "1_2", and a null version
        // gives "latest".
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
            result = result.Replace(invalidChar, '_');
        return result;
    }

    private static void ValidateAddress(string address, string purpose)
    {
        // Relative addresses, malformed text and plain http addresses are all rejected before any
        // request is sent.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException($"Не задан HTTPS-адрес для {purpose}.");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Cleanup failure must not hide the original update error.
        }
    }
}
