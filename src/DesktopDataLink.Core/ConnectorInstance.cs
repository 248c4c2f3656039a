using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace DesktopDataLink.Core;

/// <summary>
/// This run of the connector: its identity and the key clients must present, both fresh at each start.
/// </summary>
public sealed class ConnectorInstance
{
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    public string ApiKey { get; } = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;

    /// <summary>Compares in constant time, so the key cannot be guessed a character at a time.</summary>
    public bool MatchesKey(string candidate) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(ApiKey));
}
