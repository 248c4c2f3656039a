namespace DesktopDataLink.Adapters.BusinessNxt;

/// <summary>
/// Configuration for the Business NXT adapter. Provider configuration lives in the host's
/// <c>DataLink:BusinessNxt</c> section and is bound in
/// <see cref="BusinessNxtGatewayExtensions.AddBusinessNxtGateway"/>.
/// </summary>
public sealed class BusinessNxtOptions
{
    /// <summary>Default public Visma.Connect authority used when <see cref="Authority"/> is unset.</summary>
    public const string DefaultAuthority = "https://connect.visma.com";

    /// <summary>Default Business NXT multi-tenant GraphQL endpoint used when <see cref="GraphQlEndpoint"/> is unset.</summary>
    public const string DefaultGraphQlEndpoint = "https://business.visma.net/api/graphql";

    /// <summary>Read+write Business NXT GraphQL API scope, part of <see cref="DefaultScopes"/>.</summary>
    public const string ReadWriteGraphQlScope = "business-graphql-api:access-group-based";

    /// <summary>Read-only Business NXT GraphQL API scope — configure it via <see cref="Scopes"/> instead of <see cref="ReadWriteGraphQlScope"/> for read-only access.</summary>
    public const string ReadOnlyGraphQlScope = "business-graphql-api:access-group-based-readonly";

    /// <summary>Business NXT GraphQL endpoint override; <see cref="EffectiveGraphQlEndpoint"/> falls back to <see cref="DefaultGraphQlEndpoint"/>.</summary>
    public string? GraphQlEndpoint { get; set; }

    /// <summary>Visma.Connect authority the <see cref="VismaConnectClient">interactive login</see> signs the user in against. Defaults to the public <c>https://connect.visma.com</c>.</summary>
    public string? Authority { get; set; }

    /// <summary>The Visma.Connect client id of this app.</summary>
    public string? ClientId { get; set; }

    /// <summary>Optional client secret of this app.</summary>
    public string? ClientSecret { get; set; }

    /// <summary>The interactive login's loopback callback addresses.</summary>
    public IList<string> RedirectUris { get; } = new List<string>();

    /// <summary>Single-address form of <see cref="RedirectUris"/>, used when that list is empty.</summary>
    public string? RedirectUri { get; set; }

    /// <summary>Thumbprint of the certificate used by the loopback callback listener.</summary>
    public string? CallbackCertificateThumbprint { get; set; }

    /// <summary>Optional default company.</summary>
    public string? DefaultCompany { get; set; }

    /// <summary>Scope set the login requests; when empty, <see cref="EffectiveScopes"/> falls back to <see cref="DefaultScopes"/>.</summary>
    public IList<string> Scopes { get; } = new List<string>();

    /// <summary>Resolved authority (trailing slash trimmed), defaulting to <see cref="DefaultAuthority"/> when <see cref="Authority"/> is blank.</summary>
    public string EffectiveAuthority =>
        string.IsNullOrWhiteSpace(Authority) ? DefaultAuthority : Authority.TrimEnd('/');

    /// <summary>Resolved GraphQL endpoint, defaulting to <see cref="DefaultGraphQlEndpoint"/> when <see cref="GraphQlEndpoint"/> is blank.</summary>
    public string EffectiveGraphQlEndpoint =>
        string.IsNullOrWhiteSpace(GraphQlEndpoint) ? DefaultGraphQlEndpoint : GraphQlEndpoint;

    /// <summary>The configured <see cref="RedirectUris"/>, otherwise <see cref="RedirectUri"/> alone, otherwise none.</summary>
    public IReadOnlyList<string> CandidateRedirectUris =>
        RedirectUris.Count > 0
            ? (IReadOnlyList<string>)RedirectUris
            : (string.IsNullOrWhiteSpace(RedirectUri) ? [] : [RedirectUri]);

    /// <summary>Authorization-code requests target this Visma.Connect authority endpoint.</summary>
    public string AuthorizeEndpoint => EffectiveAuthority + "/connect/authorize";

    /// <summary>The Visma.Connect token endpoint of the effective authority.</summary>
    public string TokenEndpoint => EffectiveAuthority + "/connect/token";

    /// <summary>Default scope set: <c>openid</c>, <c>profile</c>, <c>email</c>, the read+write Business NXT GraphQL API scope, and the offline scope that makes Visma.Connect issue a durable refresh token.</summary>
    public static readonly IReadOnlyList<string> DefaultScopes =
        ["openid", "profile", "email", ReadWriteGraphQlScope, "offline_access"];

    /// <summary>Scopes to request; defaults to <see cref="DefaultScopes"/> when nothing is configured.</summary>
    public IReadOnlyList<string> EffectiveScopes =>
        Scopes.Count > 0 ? (IReadOnlyList<string>)Scopes : DefaultScopes;
}
