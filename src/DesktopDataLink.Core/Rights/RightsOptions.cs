using System;

namespace DesktopDataLink.Core.Rights;

/// <summary>
/// Gateway enforcement configuration, bound from <c>DataLink:Rights</c>.
/// Without a <see cref="Source"/> there is no governance and everything
/// passes.
/// </summary>
public sealed class RightsOptions
{
    // Unset means ungoverned.
    public string? Source { get; set; }

    /// <summary>
    /// The shared NxtPlatform connection.
    /// </summary>
    public string? NxtPlatformBaseUrl { get; set; }

    /// <summary>The configured source's shape.</summary>
    public RightsSourceKind Kind { get; set; }

    /// <summary>
    /// Maps the configured source text to a kind. Blank or whitespace-only means None, which
    /// matches the ungoverned default. Anything else is trimmed and matched without regard to case,
    /// so " nxtplatform " is accepted.
    /// </summary>
    internal static RightsSourceKind Resolve(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return RightsSourceKind.None;
        }

        if (!Enum.TryParse<RightsSourceKind>(source.Trim(), ignoreCase: true, out var kind))
        {
            // An unrecognised value throws rather than quietly falling back to ungoverned.
            throw new InvalidOperationException(
                $"DataLink:Rights:Source '{source}' is not one of NxtPlatform or None.");
        }

        return kind;
    }

    /// <summary>
    /// How long a successful snapshot serves requests before a fetch is
    /// attempted again.
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a snapshot may be served past <see cref="CacheDuration"/>
    /// while a refresh is failing; beyond this the source reads as
    /// unavailable.
    /// </summary>
    public TimeSpan StaleGrace { get; set; } = TimeSpan.FromMinutes(15);

    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
