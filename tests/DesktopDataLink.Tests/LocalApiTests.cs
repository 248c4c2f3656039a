/*
 * Starts Program through WebApplicationFactory on Kestrel, with the tray turned off and
 * INxtGateway replaced by FakeGateway, and talks to it over loopback HTTP. The constructor points
 * XDG_DATA_HOME at a fresh temp directory and Dispose restores it, so endpoint.json, logs and
 * settings land in that tree. Start reads the port and key the running host published in
 * endpoint.json and returns a client that sends the key on every request. The tests cover writing
 * and removing that file, the request guard, and sign-in, companies, /v1/nxt and sign-out passing
 * through the gateway.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DesktopDataLink.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopDataLink.Tests;

/// <summary>The connector as Program starts it, on a real loopback port, with a test gateway behind it.</summary>
public sealed class LocalApiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty home.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("dl-home").FullName;
    /// <summary>
    /// Kept so Dispose can put the variable back; a null value removes it again.
    /// </summary>
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly FakeGateway _gateway = new();
    private readonly WebApplicationFactory<Program> _factory;

    public LocalApiTests()
    {
        // Must be set before the server starts, so the host resolves its data directory inside the
        // temp home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(web =>
        {
            web.UseSetting("DataLink:Tray:Enabled", "false");
            // ConfigureTestServices runs after Program's own registrations, so this singleton is
            // the INxtGateway the host resolves.
            web.ConfigureTestServices(services => services.AddSingleton<INxtGateway>(_gateway));
        });
        // Listening on a real port lets a plain HttpClient reach the address the host writes to
        // endpoint.json.
        _factory.UseKestrel();
    }

    private string DataDirectory => Path.Combine(_home, "Dortania", "DataLink");

    private (HttpClient Client, JsonElement Endpoint) Start()
    {
        _factory.StartServer();
        // The host writes this file on start. Clone lets the root outlive the disposed document.
        using var endpoint = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataDirectory, "endpoint.json")));
        var root = endpoint.RootElement.Clone();
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{root.GetProperty("port").GetInt32()}") };
        client.DefaultRequestHeaders.Add("X-DataLink-Key", root.GetProperty("key").GetString());
        return (client, root);
    }

    [Fact]
    public async Task Start_publishes_the_endpoint_answers_status_and_removes_the_file_on_stop()
    {
        // A ui-settings.json placed in this sibling folder is expected to appear in the data
        // directory once the host has started.
        var legacy = Directory.CreateDirectory(Path.Combine(_home, "Dortania", "ExcelConnector")).FullName;
        File.WriteAllText(Path.Combine(legacy, "ui-settings.json"), "{}");

        var (client, endpoint) = Start();
        var response = await client.GetAsync("/v1/status");
        var status = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(endpoint.GetProperty("instanceId").GetString(), response.Headers.GetValues("X-DataLink-Instance").Single());
        Assert.Equal("ok", status.GetProperty("status").GetString());
        Assert.Equal(endpoint.GetProperty("instanceId").GetString(), status.GetProperty("instanceId").GetString());
        // Nothing has signed in yet, so the provider reports not authenticated.
        Assert.False(status.GetProperty("provider").GetProperty("authenticated").GetBoolean());
        Assert.True(File.Exists(Path.Combine(DataDirectory, "ui-settings.json")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(DataDirectory, "logs")));

        // Stopping the host must delete endpoint.json, so a client cannot find the address of a
        // host that is no longer running.
        _factory.Dispose();
        Assert.False(File.Exists(Path.Combine(DataDirectory, "endpoint.json")));
    }

    /// <summary>
    /// A missing or wrong key gives 401. A valid key still gets 403 when the request has an Origin
    /// header or a foreign Host. Every refusal still carries X-DataLink-Instance and a JSON error
    /// code.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, HttpStatusCode.Unauthorized)]
    [InlineData("wrong", null, null, HttpStatusCode.Unauthorized)]
    [InlineData("valid", "http://example.com", null, HttpStatusCode.Forbidden)]
    [InlineData("valid", null, "example.com", HttpStatusCode.Forbidden)]
    public async Task The_guard_refuses_without_the_key_with_an_origin_or_a_foreign_host(
        string? key, string? origin, string? host, HttpStatusCode expected)
    {
        var (client, endpoint) = Start();
        // Dropped so that each case sets only the key it is testing.
        client.DefaultRequestHeaders.Remove("X-DataLink-Key");
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/status");
        if (key is not null) request.Headers.Add("X-DataLink-Key", key == "valid" ? endpoint.GetProperty("key").GetString() : key);
        if (origin is not null) request.Headers.Add("Origin", origin);
        if (host is not null) request.Headers.Host = host;

        var response = await client.SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
        Assert.True(response.Headers.Contains("X-DataLink-Instance"));
        var error = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(expected == HttpStatusCode.Forbidden ? "forbidden" : "unauthorized", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Sign_in_companies_gateway_and_sign_out_go_through_the_gateway()
    {
        var (client, _) = Start();

        var login = await client.PostAsync("/v1/auth/login", null);
        Assert.True((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("authenticated").GetBoolean());

        var companies = await client.GetFromJsonAsync<JsonElement>("/v1/companies");
        // The one company FakeGateway lists comes back with its id and tenant taken from the first
        // and third CompanyRef values.
        var company = companies.GetProperty("available").EnumerateArray().Single();
        Assert.Equal("101", company.GetProperty("id").GetString());
        Assert.Equal("5001", company.GetProperty("tenantId").GetString());
        Assert.True(company.GetProperty("canDelete").GetBoolean());

        // Company 101 is in the directory, so the request passes the rights check and is forwarded
        // byte for byte. The 202 status and the text body come straight from FakeGateway.
        const string body = """{"query":"{ useCompany(no: 101) { associate { totalCount } } }"}""";
        var forwarded = await client.PostAsync("/v1/nxt", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Accepted, forwarded.StatusCode);
        Assert.Equal("answer", await forwarded.Content.ReadAsStringAsync());
        Assert.Equal(body, Encoding.UTF8.GetString(_gateway.Forwarded!));

        // secrets is not a root the rules allow, so the refusal comes back as 403 in the GraphQL
        // error shape used under /v1/nxt.
        var refused = await client.PostAsync("/v1/nxt", new StringContent("""{"query":"{ secrets }"}"""));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("forbidden", (await refused.Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("errors")[0].GetProperty("extensions").GetProperty("code").GetString());

        var logout = await client.PostAsync("/v1/auth/logout", null);
        Assert.False((await logout.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("authenticated").GetBoolean());
        Assert.False(_gateway.SignedInNow);
    }

    public void Dispose()
    {
        // Stops the host and puts the environment back, so later tests in the process do not see
        // this test's home.
        _factory.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousHome);
    }

    /// <summary>
    /// Implements both the gateway and interactive sign-in, so login and logout reach it. It keeps
    /// a signed-in flag, records the last forwarded body and always answers 202 text/plain
    /// "answer".
    /// </summary>
    private sealed class FakeGateway : INxtGateway, IInteractiveLoginProvider
    {
        public bool SignedInNow { get; private set; }

        public byte[]? Forwarded { get; private set; }

        /// <summary>
        /// Raised on each LoginAsync, after the flag is set, for whatever the host has subscribed.
        /// </summary>
        public event EventHandler? SignedIn;

        public Task<AuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new AuthStatus(SignedInNow));

        public Task<IReadOnlyList<CompanyRef>> GetCompaniesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CompanyRef>>([new CompanyRef("101", "Anna AS", "5001")]);

        public Task<NxtResponse> ForwardAsync(ReadOnlyMemory<byte> requestBody, CancellationToken cancellationToken = default)
        {
            Forwarded = requestBody.ToArray();
            return Task.FromResult(new NxtResponse(202, "text/plain", "answer"u8.ToArray()));
        }

        public Task<AuthStatus> LoginAsync(CancellationToken cancellationToken = default)
        {
            SignedInNow = true;
            SignedIn?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(new AuthStatus(true));
        }

        public Task<AuthStatus> LogoutAsync(CancellationToken cancellationToken = default)
        {
            SignedInNow = false;
            return Task.FromResult(new AuthStatus(false));
        }
    }
}
