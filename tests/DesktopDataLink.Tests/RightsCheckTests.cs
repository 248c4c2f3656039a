using DesktopDataLink.Abstractions;
using DesktopDataLink.Core;
using DesktopDataLink.Core.Gateway;
using DesktopDataLink.Core.Rights;

namespace DesktopDataLink.Tests;

public class RightsCheckTests
{
    private const string Stale = "Rights are stale.";

    private static Task Check(string query, AccessRights granted, string? tenantOfCompany1 = "T1", bool governed = true)
    {
        var snapshot = new DegradedRightsSnapshot(
            new TenantRightsSnapshot(new Dictionary<string, AccessRights> { ["T1"] = granted, ["9"] = granted }), Stale);
        var gateway = new RulesTestGateway(new CompanyRef("1", "Acme", tenantOfCompany1));
        IRightsSource source = governed ? new FixedRights(snapshot) : new UngovernedRightsSource();
        return new RightsCheck(source, new CompanyDirectory(gateway))
            .EnsureAllowedAsync(GraphQlRightsClassifier.Classify(query, null));
    }

    [Fact]
    public Task Ungoverned_passes_even_an_unknown_company() =>
        Check("mutation{useCompany(no:2){a_delete{x}}}", AccessRights.None, governed: false);

    [Fact]
    public Task Governed_grant_passes_read_write_and_delete() =>
        Check("mutation{useCompany(no:1){a_delete{x} b_create{x}}}", AccessRights.All);

    [Theory]
    [InlineData("{useCompany(no:1){a}}", false, false, false, "T1", "no Data Link Access to company 'Acme' (1).")]
    [InlineData("{useCompany(no:1){a}}", true, true, true, null, "no Data Link Access to company 'Acme' (1).")]
    [InlineData("mutation{useCompany(no:1){a_create{x}}}", true, false, true, "T1", "no Data Link Write permission for company 'Acme' (1).")]
    [InlineData("mutation{useCompany(no:1){a_delete{x}}}", true, true, false, "T1", "no Data Link Delete permission for company 'Acme' (1).")]
    public async Task Governed_refuses_beyond_the_grant_with_the_reason(
        string query, bool read, bool write, bool delete, string? tenant, string message)
    {
        var error = await Assert.ThrowsAsync<ConnectorException>(() => Check(query, new(read, write, delete), tenant));
        Assert.Equal(("forbidden", "1"), (error.Code, error.Company));
        Assert.EndsWith(message + " " + Stale, error.Message);
    }

    [Fact]
    public async Task Governed_refuses_an_unknown_company()
    {
        var error = await Assert.ThrowsAsync<ConnectorException>(() => Check("{useCompany(no:2){a}}", AccessRights.All));
        Assert.Equal(("forbidden", "2", "Company 2 is not available to the signed-in user. " + Stale),
            (error.Code, error.Company, error.Message));
    }

    [Theory]
    [InlineData(9, null)]
    [InlineData(1, "You have no Data Link Access to tenant 1. " + Stale)]
    public async Task Governed_checks_useCustomer_targets_by_tenant(int customer, string? message)
    {
        var error = await Record.ExceptionAsync(() => Check($"{{useCustomer(no:{customer}){{a}}}}", AccessRights.ReadOnly));
        Assert.Equal(message, error?.Message);
    }

    private sealed class FixedRights(RightsSnapshot snapshot) : IRightsSource
    {
        public Task<RightsSnapshot> GetAsync(CancellationToken ct = default) => Task.FromResult(snapshot);
        public void Invalidate() { }
    }
}
