using System.Security.Cryptography.X509Certificates;
using DesktopDataLink.Abstractions;

namespace DesktopDataLink.Adapters.BusinessNxt.Auth;

/// <summary>
/// Finds a usable server certificate for the host of an https loopback callback URI, as set in
/// DataLink:BusinessNxt:RedirectUri. Local Business NXT logins commonly redirect their bridge page
/// through https://&lt;machine-name&gt;:&lt;port&gt;, so the assembly must run a TLS listener on that name.
/// </summary>
internal static class CallbackCertificateResolver
{
    public static X509Certificate2 Resolve(string host, string? thumbprint)
    {
        var normalized = thumbprint?.Replace(" ", string.Empty);
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            foreach (var certificate in store.Certificates)
            {
                if (!certificate.HasPrivateKey) continue;
                if (certificate.NotAfter <= DateTime.Now || certificate.NotBefore > DateTime.Now) continue;

                if (normalized is not null)
                {
                    if (!string.Equals(certificate.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase)) continue;
                    return certificate;
                }

                if (certificate.MatchesHostname(host, allowWildcards: true, allowCommonName: true))
                    return certificate;
            }
        }

        throw new ConnectorException(
            code: "unavailable",
            message: $"No usable TLS certificate with a private key was found for the callback host '{host}'. Import a certificate whose subject alternative name covers the host into the CurrentUser\\My store, or set DataLink:BusinessNxt:CallbackCertificateThumbprint.",
            retryable: false);
    }
}
