using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using System;
using System.Threading.Tasks;

namespace nordavik
{
    /// <summary>
    /// The key vault that keeps each device's MQTT password as a secret named by its serial
    /// number. The setting azure_vault_url names the vault. The sign-in is the service principal
    /// that the environment names (AZURE_TENANT_ID, AZURE_CLIENT_ID, AZURE_CLIENT_SECRET and
    /// optionally AZURE_AUTHORITY_HOST); without it every call fails.
    /// </summary>
    static class azure
    {
        private static SecretClient client()
        {
            // The setting may name a vault outside the cloud's vault domain, so the sign-in
            // challenge's resource is not held against the vault's host name; the sign-in goes to
            // the authority the environment names and no other (no instance discovery).
            return new SecretClient(new Uri(Properties.Settings.Default.azure_vault_url),
                new EnvironmentCredential(new EnvironmentCredentialOptions { DisableInstanceDiscovery = true }),
                new SecretClientOptions { DisableChallengeResourceVerification = true });
        }

        /// <summary>
        /// Stores password under serial. False when the vault can't be reached or refuses it.
        /// </summary>
        public static async Task<bool> add(string serial, string password)
        {
            try
            {
                await client().SetSecretAsync(serial, password);
                return true;
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("azure.cs", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes value under name and reads it back. True only when the vault returns the same
        /// value; an unreachable vault, a failed sign-in or a refusal give false.
        /// </summary>
        public static async Task<bool> test_connection(string name, string value)
        {
            try
            {
                SecretClient vault = client();
                await vault.SetSecretAsync(name, value);
                KeyVaultSecret secret = await vault.GetSecretAsync(name);
                return secret.Value == value;
            }
            catch (Exception ex)
            {
                new app_logger("application", true).exception("azure.cs", ex);
                return false;
            }
        }

        /// <summary>
        /// The hidden test button: stores value under name, reads it back and logs the result.
        /// </summary>
        public static async Task test(string name, string value)
        {
            bool result = await test_connection(name, value);
            new app_logger("application", true).info("Azure vault test " + (result ? "OK" : "NOT ok"));
        }
    }
}
