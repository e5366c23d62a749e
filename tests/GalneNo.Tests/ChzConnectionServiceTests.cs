/*
 * Checks ChzConnectionService.ConnectAsync and its address helpers without a real station. The
 * form from Form is spoiled one field at a time to show that each gap fails with its message
 * before any client exists. A full form pointed at a local SuzServer shows how the stored config
 * is normalized and that sign-in stops at the signature with no token. The static NormalizeAddress
 * and BuildTrueApiHost are checked against typed addresses.
 */
using GalneNo.Utilites;
using SuzStandIn;
using Xunit;

namespace GalneNo.Tests;

public class ChzConnectionServiceTests
{
    /// <summary>
    /// Every field is valid by default. OmsId has spaces around it and the thumbprint has spaces
    /// inside, so the connect test can check that both are cleaned.
    /// </summary>
    private static ChzConnectionRequest Form(string host = "suz.example") => new()
    {
        SuzHost = host, OmsId = " oms-1 ", ConnectionId = "conn-1", CertificateThumbprint = "AB CD EF",
    };

    [Theory]
    [InlineData("host", "Выберите адрес СУЗ")]
    [InlineData("oms", "Заполните OMS ID и ID соединения")]
    [InlineData("connection", "Заполните OMS ID и ID соединения")]
    [InlineData("certificate", "Выберите сертификат")]
    [InlineData("inn", "Для МЧД укажите ИНН доверителя: 10 или 12 цифр.")]
    public async Task IncompleteFormFailsBeforeAnyClientIsMade(string missing, string message)
    {
        var form = Form();
        switch (missing)
        {
            case "host": form.SuzHost = " "; break;
            case "oms": form.OmsId = ""; break;
            case "connection": form.ConnectionId = ""; break;
            case "certificate": form.CertificateThumbprint = ""; break;
            // Under UseMchd the INN must be 10 or 12 digits. This one has 11 digits and a trailing
            // newline, so it is refused.
            case "inn": form.UseMchd = true; form.OrganizationInn = "77012345678\n"; break;
        }
        using var service = new ChzConnectionService();

        var result = await service.ConnectAsync(form);

        Assert.Equal((false, message), (result.Success, result.Message));
        Assert.Null(service.CurrentClient);
    }

    [Fact]
    public async Task SignInAtTheStandInGetsTheKeyAndStopsAtTheSignatureWithoutToken()
    {
        using var suz = new SuzServer("oms-1", "conn-1");
        using var service = new ChzConnectionService();
        // The trailing slash checks that CurrentConfig holds the address normalized back to
        // suz.SuzHost.
        var form = Form(suz.SuzHost + "/");
        form.UseMchd = true;
        form.OrganizationInn = " 7701234567 ";

        var result = await service.ConnectAsync(form);

        // The sign-in API is found under the station's address and gives its key; the GOST signature
        // can't be made here (the certificate lookup opens LocalMachine\My, which Linux refuses).
        Assert.False(result.Success);
        Assert.StartsWith("Ошибка подключения: ", result.Message);
        Assert.Null(result.Token);
        var config = service.CurrentConfig;
        Assert.Equal((suz.SuzHost, suz.SuzHost + "/api/v3/true-api"), (config.SuzHost, config.TrueApiHost));
        // The OMS ID and INN come back trimmed, and the thumbprint comes back with its spaces
        // removed.
        Assert.Equal(("oms-1", "7701234567", "ABCDEF"), (config.OmsId, config.OrganizationInn, config.CertificateThumbprint));
        // A client was made for the sign-in, but it holds no token.
        Assert.Null(service.CurrentClient.Token);
    }

    [Theory]
    [InlineData("suz.example/", "https://suz.example", "https://suz.example/api/v3/true-api")]
    [InlineData("https://suz-sandbox.example", "https://suz-sandbox.example", "https://markirovka.sandbox.crptech.ru/api/v3/true-api")]
    [InlineData("suzgrid.crpt.ru", "https://suzgrid.crpt.ru", "https://markirovka.crpt.ru/api/v3/true-api")]
    public void StationAddressGivesTheSignInAddress(string entered, string suz, string trueApi)
    {
        // The first case only gains https and loses its slash, and its sign-in address is the API
        // path under it. The other two entered hosts map to the fixed sign-in hosts shown.
        Assert.Equal(suz, ChzConnectionService.NormalizeAddress(entered));
        Assert.Equal(trueApi, ChzConnectionService.BuildTrueApiHost(entered));
    }
}
