// Runs the key-vault stand-in on its own, for 003_nordavik run by hand: on 127.0.0.1:8443, the vault
// that 003's setting azure_vault_url names unless it is changed, signing in the one client it is
// given (the AZURE_* variables 003 is started with). Writes its certificate as keyvault-standin.pem
// into the current folder, for Mono to trust (cert-sync --user keyvault-standin.pem).
// Usage: KeyVaultStandIn <tenant id> <client id> <client secret> [port]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace KeyVaultStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: KeyVaultStandIn <tenant id> <client id> <client secret> [port]");
                return 2;
            }
            using (var vault = new KeyVaultServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 8443))
            {
                File.WriteAllText("keyvault-standin.pem", "-----BEGIN CERTIFICATE-----\n"
                    + Convert.ToBase64String(vault.Certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
                Console.WriteLine("key vault and sign-in at " + vault.Url + "; certificate keyvault-standin.pem; Ctrl+C ends");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
