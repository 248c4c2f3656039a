using System.Security.Cryptography;
using System.Text;

namespace DesktopDataLink.Host;

/// SHA-256 plus release-signing public keys embedded in the host: a package is only accepted when its hash, id and
/// version are signed by one of the trusted keys. The trusted keys live in an embedded resource — deliberately not in
/// appsettings, so no runtime configuration can swap the trust anchor.
public sealed class UpdatePackageVerifier
{
    // Manifest name of the embedded SPKI public keys
    private const string EmbeddedKeysResource = "DesktopDataLink.Host.update-signing-keys.pem";

    private readonly IReadOnlyList<byte[]> _trustedKeys;

    public UpdatePackageVerifier(string publicKeysPem)
    {
        _trustedKeys = ReadPublicKeys(publicKeysPem);
        // An empty key list would make every Verify throw. Rejecting it here surfaces the mistake
        // at construction instead.
        if (_trustedKeys.Count == 0)
            throw new ArgumentException("No trusted update-signing public key found.", nameof(publicKeysPem));
    }

    /// The host's production verifier, trusting the public keys embedded in the host. Fails when the resource is
    /// missing or holds no key, so there is no way to trust an unsigned update.
    public static UpdatePackageVerifier FromEmbeddedKeys()
    {
        using var stream = typeof(UpdatePackageVerifier).Assembly.GetManifestResourceStream(EmbeddedKeysResource)
            ?? throw new InvalidOperationException(
                $"Missing embedded resource {EmbeddedKeysResource}.");
        using var reader = new StreamReader(stream);
        return new UpdatePackageVerifier(reader.ReadToEnd());
    }

    public int TrustedKeyCount => _trustedKeys.Count;

    /// <summary>
    /// The signed statement is UTF-8 of "id|version|hash" with the hash lowercased, so hex case
    /// never changes the bytes. For example, ("app", "1.2.0", "AB12") gives "app|1.2.0|ab12".
    /// </summary>
    public static byte[] Statement(string packageId, string version, string sha256Hex) =>
        Encoding.UTF8.GetBytes($"{packageId}|{version}|{sha256Hex.ToLowerInvariant()}");

    public void Verify(string packagePath, string packageId, string version, string signature)
    {
        byte[] signatureBytes;
        try
        {
            // Surrounding whitespace or newlines are tolerated. Bad base64 becomes an
            // UpdateSignatureException, so callers only need to handle one failure type.
            signatureBytes = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            throw new UpdateSignatureException($"The signature for {packageId} {version} is not valid base64.");
        }

        string sha256Hex;
        // Hash the exact file Velopack will install, not an extracted manifest or relative path string
        using (var stream = File.OpenRead(packagePath))
            sha256Hex = Convert.ToHexStringLower(SHA256.HashData(stream));

        var statement = Statement(packageId, version, sha256Hex);
        // Any trusted key may verify, which allows key rotation; the signature is an r||s value
        foreach (var key in _trustedKeys)
        using (var ecdsa = ECDsa.Create())
        {
            // Keys were already imported once in ReadPublicKeys, so this import is not expected to
            // fail.
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            if (ecdsa.VerifyData(statement, signatureBytes, HashAlgorithmName.SHA256))
                return;
        }

        // Reached only after every trusted key has rejected the signature.
        throw new UpdateSignatureException($"{packageId} {version} is not signed by a trusted update key.");
    }

    // Every PEM block with the PUBLIC KEY label is loaded as an SPKI public key and imported once, so a malformed key
    // fails early. Other PEM labels are skipped.
    private static List<byte[]> ReadPublicKeys(string pem)
    {
        var keys = new List<byte[]>();
        var remaining = pem.AsSpan();
        while (PemEncoding.TryFind(remaining, out var fields))
        {
            if (remaining[fields.Label].SequenceEqual("PUBLIC KEY".AsSpan()))
            {
                var der = Convert.FromBase64String(remaining[fields.Base64Data].ToString());
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(der, out _);
                keys.Add(der);
            }

            // Continue after the current block; without this the same block would be found again
            // forever.
            remaining = remaining[fields.Location.End..];
        }

        return keys;
    }
}

public sealed class UpdateSignatureException : Exception
{
    public UpdateSignatureException(string message) : base(message)
    {
    }
}
