/*
 * Settings for SuzClient: service hosts (defaulting to sandbox addresses), identifiers, the
 * signing certificate thumbprint and the HTTP timeout. OrganizationInn is checked only when
 * UseMchd is set.
 */
namespace SuzIntegration;

public class SuzConfig
{
    // Sandbox URLs
    public string SuzHost { get; set; } = "https://suz.sandbox.crptech.ru";
    public string TrueApiHost { get; set; } = "https://markirovka.sandbox.crptech.ru/api/v3/true-api";

    public string OmsId { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public bool UseMchd { get; set; }
    public string OrganizationInn { get; set; } = "";
    public string CertificateThumbprint { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
}
