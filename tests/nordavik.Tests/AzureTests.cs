/*
 * Runs the static azure helper against a local KeyVaultServer. The constructor points the AZURE_*
 * environment variables, the certificate check and the azure_vault_url setting at that server. One
 * test stores a password with azure.add and reads it back through a separate SecretClient. The
 * other shows that a wrong secret or a stopped vault makes test_connection return false.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using KeyVaultStandIn;
using Xunit;

namespace nordavik.Tests
{
    /// <summary>
    /// The key vault of the production test (check_azure, write_password_vault), against the
    /// loopback stand-in that the setting azure_vault_url and the AZURE_* sign-in variables name.
    /// </summary>
    public class AzureTests : IDisposable
    {
        private readonly KeyVaultServer vault = new KeyVaultServer("tenant-6", "station-6", "station-secret");

        public AzureTests()
        {
            SignInTo(vault, "tenant-6", "station-6", "station-secret");
        }

        /// <summary>Points azure at the stand-in vault, signing in as this client.</summary>
        internal static void SignInTo(KeyVaultServer vault, string tenant, string client, string secret)
        {
            // Only a certificate whose hash matches the local vault's passes. The callback is
            // process-wide and stays set after the test.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => certificate.GetCertHashString() == vault.Certificate.GetCertHashString();
            Environment.SetEnvironmentVariable("AZURE_TENANT_ID", tenant);
            Environment.SetEnvironmentVariable("AZURE_CLIENT_ID", client);
            Environment.SetEnvironmentVariable("AZURE_CLIENT_SECRET", secret);
            // The authority host is the vault's own URL, so the token request goes to the same
            // local server.
            Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", vault.Url);
            Properties.Settings.Default.azure_vault_url = vault.Url;
        }

        public void Dispose() => vault.Dispose();

        [Fact]
        public async Task Password_is_stored_under_the_serial_and_read_back()
        {
            Assert.True(await azure.add("10042", "mqtt-pass-1"));

            // The reader signs in on its own credential. Instance discovery and the challenge
            // resource check are turned off so that the local address is accepted.
            var reader = new SecretClient(new Uri(vault.Url),
                new ClientSecretCredential("tenant-6", "station-6", "station-secret",
                    new ClientSecretCredentialOptions { AuthorityHost = new Uri(vault.Url), DisableInstanceDiscovery = true }),
                new SecretClientOptions { DisableChallengeResourceVerification = true });
            Assert.Equal("mqtt-pass-1", (await reader.GetSecretAsync("10042")).Value.Value);
            Assert.True(await azure.test_connection("test", "test"));
        }

        [Fact]
        public async Task Unreachable_vault_or_refused_sign_in_is_a_failed_connection()
        {
            Environment.SetEnvironmentVariable("AZURE_CLIENT_SECRET", "wrong");
            Assert.False(await azure.test_connection("test", "test"));

            Environment.SetEnvironmentVariable("AZURE_CLIENT_SECRET", "station-secret");
            // Disposing the server makes the vault unreachable. Dispose on the test class then
            // disposes it a second time.
            vault.Dispose();
            Assert.False(await azure.test_connection("test", "test"));
        }
    }
}
