/*
 * Validates a SUZ connection request and builds a SuzConfig from the trimmed and normalized
 * fields. It then replaces any existing SuzClient with a new one, authenticates it and pings it.
 * Every outcome is reported as a ChzConnectionResult instead of an exception. The two static
 * helpers derive both the SUZ base address and the True API host from the same user-entered host.
 * Certificate listing wraps the GOST certificates from CryptoProSigner into display records,
 * sorted by subject and, within one subject, latest expiry first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SuzIntegration;

namespace GalneNo.Utilites;

/// <summary>
/// Подключение к СУЗ через SuzClient.
/// Пример: await new ChzConnectionService().ConnectAsync(request)
/// </summary>
public class ChzConnectionService : IDisposable
{
    /// <summary>
    /// Assigned before authentication runs, so after a failed ConnectAsync this still holds the
    /// new, unauthenticated client, and CurrentConfig holds its config.
    /// </summary>
    public SuzClient CurrentClient { get; private set; }
    public SuzConfig CurrentConfig { get; private set; }

    public IReadOnlyList<ChzCertificateInfo> ListCertificates() =>
        CryptoProSigner.ListGostCertificates()
            .Select(ChzCertificateInfo.FromCertificate)
            .OrderBy(c => c.SubjectName)
            .ThenByDescending(c => c.NotAfter)
            .ToList();

    public async Task<ChzConnectionResult> ConnectAsync(ChzConnectionRequest request)
    {
        // The checks run in a fixed order and each returns Fail early, so the user sees only the
        // first problem and nothing throws here.
        if (request == null)
            return ChzConnectionResult.Fail("Не заполнены параметры подключения");
        if (string.IsNullOrWhiteSpace(request.SuzHost))
            return ChzConnectionResult.Fail("Выберите адрес СУЗ");
        if (string.IsNullOrWhiteSpace(request.OmsId) || string.IsNullOrWhiteSpace(request.ConnectionId))
            return ChzConnectionResult.Fail("Заполните OMS ID и ID соединения");
        if (string.IsNullOrWhiteSpace(request.CertificateThumbprint))
            return ChzConnectionResult.Fail("Выберите сертификат");
        if (request.UseMchd)
        {
            // The INN is checked only when MCHD is used. After trimming it must be exactly 10 or
            // 12 digits: a 10-digit value passes, a 9- or 11-digit value fails. The anchors \A and
            // \z cover the whole string.
            var inn = (request.OrganizationInn ?? "").Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(inn, @"\A(?:[0-9]{10}|[0-9]{12})\z"))
                return ChzConnectionResult.Fail("Для МЧД укажите ИНН доверителя: 10 или 12 цифр.");
        }

        try
        {
            // All spaces are removed from the thumbprint, so "ab 12 cd" becomes "ab12cd".
            // BuildTrueApiHost receives the raw host because it normalizes the host itself.
            var config = new SuzConfig
            {
                SuzHost = NormalizeAddress(request.SuzHost),
                TrueApiHost = BuildTrueApiHost(request.SuzHost),
                OmsId = request.OmsId.Trim(),
                ConnectionId = request.ConnectionId.Trim(),
                UseMchd = request.UseMchd,
                OrganizationInn = request.UseMchd ? request.OrganizationInn.Trim() : "",
                CertificateThumbprint = request.CertificateThumbprint.Replace(" ", "").Trim(),
                TimeoutSeconds = request.TimeoutSeconds
            };

            // The previous client is disposed before it is replaced. If construction or
            // authentication then throws, the catch returns Fail, but the new client stays in
            // CurrentClient.
            CurrentClient?.Dispose();
            CurrentConfig = config;
            CurrentClient = new SuzClient(config);
            // Authentication must come before the ping. A false ping becomes a Fail result, not an
            // exception.
            await CurrentClient.AuthenticateAsync();
            var ping = await CurrentClient.PingAsync();
            if (!ping)
                return ChzConnectionResult.Fail("СУЗ не отвечает");

            // The token is read from the client only after both authentication and the ping have
            // succeeded.
            return ChzConnectionResult.Ok(CurrentClient.Token);
        }
        catch (SuzAuthException ex)
        {
            // Each exception type maps to its own message prefix, and any other exception falls
            // through to the general handler below.
            return ChzConnectionResult.Fail($"Ошибка авторизации: {ex.Message}");
        }
        catch (SuzException ex)
        {
            return ChzConnectionResult.Fail($"Ошибка СУЗ: {ex.Message}");
        }
        catch (Exception ex)
        {
            return ChzConnectionResult.Fail($"Ошибка подключения: {ex.Message}");
        }
    }

    public static string NormalizeAddress(string address)
    {
        address = (address ?? "").Trim();
        if (string.IsNullOrWhiteSpace(address))
            return "";
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            address = "https://" + address;
        return address.TrimEnd('/');
    }

    public static string BuildTrueApiHost(string suzHost)
    {
        var host = NormalizeAddress(suzHost);
        // The checks run in order. Any host containing "sandbox" maps to the sandbox True API, and
        // the two known production hosts map to the production one. Any other host gets
        // "/api/v3/true-api" appended to its normalized form.
        if (host.IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0)
            return "https://markirovka.sandbox.crptech.ru/api/v3/true-api";
        if (host.IndexOf("suzgrid.crpt.ru", StringComparison.OrdinalIgnoreCase) >= 0
            || host.IndexOf("suz.crpt.ru", StringComparison.OrdinalIgnoreCase) >= 0)
            return "https://markirovka.crpt.ru/api/v3/true-api";
        return host + "/api/v3/true-api";
    }

    /// <summary>
    /// Only the client is disposed here. CurrentClient and CurrentConfig keep their references.
    /// </summary>
    public void Dispose()
    {
        CurrentClient?.Dispose();
    }
}

/// <summary>
/// Input for ConnectAsync, with empty-string defaults and a 30-second timeout; ConnectAsync trims
/// and validates every field.
/// </summary>
public class ChzConnectionRequest
{
    public string SuzHost { get; set; } = "";
    public string OmsId { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public bool UseMchd { get; set; }
    public string OrganizationInn { get; set; } = "";
    public string CertificateThumbprint { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
}

/// <summary>
/// Built only through Ok or Fail. Token stays null on failure.
/// </summary>
public class ChzConnectionResult
{
    public bool Success { get; private set; }
    public string Message { get; private set; } = "";
    public string Token { get; private set; }

    public static ChzConnectionResult Ok(string token) =>
        new() { Success = true, Message = "Подключено", Token = token };

    public static ChzConnectionResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public class ChzCertificateInfo
{
    public string SubjectName { get; set; } = "";
    public string IssuerName { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public DateTime NotAfter { get; set; }
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// The subject uses the certificate's simple name and falls back to the full Subject when that
    /// is blank. DisplayName joins the subject, the expiry as dd.MM.yyyy and the shortened
    /// thumbprint.
    /// </summary>
    public static ChzCertificateInfo FromCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        var subjectName = certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(subjectName))
            subjectName = certificate.Subject;
        var issuerName = certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true);
        var thumbprint = certificate.Thumbprint?.Replace(" ", "") ?? "";
        return new ChzCertificateInfo
        {
            SubjectName = subjectName,
            IssuerName = issuerName,
            Thumbprint = thumbprint,
            NotAfter = certificate.NotAfter,
            DisplayName = $"{subjectName} · до {certificate.NotAfter:dd.MM.yyyy} · {ShortThumbprint(thumbprint)}"
        };
    }

    /// <summary>
    /// A thumbprint longer than 12 characters keeps its first and last six around "...", so a
    /// 40-character thumbprint shows as 15 characters. Shorter or blank values pass through
    /// unchanged.
    /// </summary>
    private static string ShortThumbprint(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint) || thumbprint.Length <= 12)
            return thumbprint;
        return thumbprint.Substring(0, 6) + "..." + thumbprint.Substring(thumbprint.Length - 6);
    }
}
