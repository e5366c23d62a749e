/*
 * Points the static local_license.GET_LICENSE_FROM_ZALTAFEN at a local LicenseServer or at a
 * closed port, and checks GetLicFromZaltaFenServer. A refusal comes back as an answer with no
 * license, an err that names the PC, and an empty ref err. An unreachable service gives null and a
 * non-empty err.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using LicenseUpdateStandIn;
using UL_LicenseManager;

namespace GalneNo.Tests;

// local_license.GET_LICENSE_FROM_ZALTAFEN is static, so these run one after the other.
[Collection("local licence service")]
public class LocalLicenseClientTests
{
    [Fact]
    public void LicenceServerRefusesTheLocalLicenceRequest()
    {
        using var server = new LicenseServer();
        local_license.GET_LICENSE_FROM_ZALTAFEN = server.BaseAddress;
        string err = "";

        var answer = local_license.GetLicFromZaltaFenServer(new JsonToZaltaFenServer { guid_pc = "PC-1", name_pc = "desk" }, ref err);

        Assert.NotNull(answer);
        Assert.Null(answer!.license);
        Assert.Contains("PC-1", answer.err);
        Assert.Equal("", err);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public void UnreachableServiceGivesNoAnswerAndTheError()
    {
        // Port 0 lets the system pick a free port. Stopping the listener leaves that port closed,
        // so the connection is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        local_license.GET_LICENSE_FROM_ZALTAFEN = $"http://127.0.0.1:{port}/";
        string err = "";

        var answer = local_license.GetLicFromZaltaFenServer(new JsonToZaltaFenServer { guid_pc = "PC-1" }, ref err);

        Assert.Null(answer);
        Assert.NotEqual("", err);
    }
}
