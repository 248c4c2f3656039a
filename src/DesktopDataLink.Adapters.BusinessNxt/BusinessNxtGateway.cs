/*
 * Exposes a Visma.Connect sign-in session and a GraphQL client as one gateway. Auth status is read
 * straight from the session's IsAuthenticated flag. Company discovery sends one fixed query
 * through ExecuteAsync and turns each returned item into a CompanyRef. Raw request bodies pass
 * straight to ForwardAsync. Login runs the interactive flow and raises SignedIn only if the
 * session reports authenticated afterwards.
 */
using System.Globalization;
using DesktopDataLink.Abstractions;
using DesktopDataLink.Adapters.BusinessNxt.Auth;
using Microsoft.Extensions.Logging;

namespace DesktopDataLink.Adapters.BusinessNxt;

/// <summary>
/// <see cref="INxtGateway"/> implementation that drives Business NXT's multi-tenant GraphQL API through
/// an interactive <see cref="VismaConnectClient">Visma.Connect session</see>, forwarding client GraphQL
/// documents unchanged with the per-user bearer token.
/// </summary>
public sealed class BusinessNxtGateway : INxtGateway, IInteractiveLoginProvider
{
    /// <summary>Lists the companies available to the signed-in user.</summary>
    private const string AvailableCompaniesQuery =
        "query AvailableCompanies { availableCompanies { totalCount items { name vismaNetCompanyId vismaNetCustomerId } } }";

    private readonly VismaConnectClient _auth;
    private readonly BusinessNxtGraphQLClient _graph;
    private readonly ILogger<BusinessNxtGateway> _logger;

    /// <summary>Wires the interactive client, the GraphQL client, and this adapter's log sink.</summary>
    public BusinessNxtGateway(VismaConnectClient auth, BusinessNxtGraphQLClient graph, ILogger<BusinessNxtGateway> logger)
    {
        _auth = auth;
        _graph = graph;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler? SignedIn;

    /// <inheritdoc />
    public Task<AuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new AuthStatus(_auth.IsAuthenticated));

    /// <inheritdoc />
    public async Task<IReadOnlyList<CompanyRef>> GetCompaniesAsync(CancellationToken cancellationToken = default)
    {
        var data = await _graph.ExecuteAsync(AvailableCompaniesQuery, variables: null, cancellationToken);
        // ExecuteAsync has already turned transport and GraphQL errors into exceptions, so this
        // catches a data payload that lacks the availableCompanies.items array.
        if (!data.TryGetProperty("availableCompanies", out var payload) ||
            !payload.TryGetProperty("items", out var items) ||
            items.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw new ConnectorException("internal_error",
                "Business NXT returned no availableCompanies list for the signed-in user.");
        }

        // The capacity is only a hint, because items without a usable id are dropped and the list
        // can end up shorter.
        var companies = new List<CompanyRef>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            var id = ReadId(item, "vismaNetCompanyId");
            var customerId = ReadId(item, "vismaNetCustomerId");
            string? name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            // An item whose company id is missing, or is neither a string nor a number, is skipped
            // instead of failing the whole list.
            if (id is null)
            {
                continue;
            }

            // A blank or missing name falls back to the id, so an item with vismaNetCompanyId 1234
            // and name "" becomes Name "1234". VismaNetCustomerId may stay null.
            companies.Add(new CompanyRef(VismaNetCompanyId: id, Name: string.IsNullOrWhiteSpace(name) ? id : name, VismaNetCustomerId: customerId));
        }

        _logger.LogInformation("Discovered {Count} Business NXT companies for the signed-in user.", companies.Count);
        return companies;
    }

    /// <inheritdoc />
    public Task<NxtResponse> ForwardAsync(ReadOnlyMemory<byte> requestBody, CancellationToken cancellationToken = default) =>
        _graph.ForwardAsync(requestBody, cancellationToken);

    /// <summary>Runs the interactive <see cref="VismaConnectClient">sign-in flow</see> and raises
    /// <see cref="SignedIn"/> on success.</summary>
    public async Task<AuthStatus> LoginAsync(CancellationToken cancellationToken = default)
    {
        // The result is read back from the client instead of being assumed, so a flow that ends
        // without a session returns false and raises no SignedIn.
        await _auth.LoginInteractiveAsync(cancellationToken);
        var status = new AuthStatus(_auth.IsAuthenticated);
        if (status.Authenticated)
        {
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        return status;
    }

    /// <inheritdoc />
    public Task<AuthStatus> LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Always reports signed out, without reading _auth again.
        _auth.Logout();
        return Task.FromResult(new AuthStatus(Authenticated: false));
    }

    /// <summary>
    /// Normalises an id to text. A string is returned unchanged, and the number 1234 becomes "1234"
    /// in invariant culture. A number that does not fit a long, such as 12.5, keeps its raw JSON
    /// text "12.5". Null, booleans, objects and arrays give null.
    /// </summary>
    private static string? ReadId(System.Text.Json.JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var el))
        {
            return null;
        }

        return el.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => el.GetString(),
            System.Text.Json.JsonValueKind.Number =>
                el.TryGetInt64(out var i) ? i.ToString(CultureInfo.InvariantCulture) : el.GetRawText(),
            _ => null
        };
    }
}
