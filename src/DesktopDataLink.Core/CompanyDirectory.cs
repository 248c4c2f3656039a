using DesktopDataLink.Abstractions;

namespace DesktopDataLink.Core;

/// <summary>The signed-in user's companies, loaded once from the gateway and held until invalidated.</summary>
public sealed class CompanyDirectory(INxtGateway gateway)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<CompanyRef>? _companies;

    public async Task<IReadOnlyList<CompanyRef>> GetAllAsync(CancellationToken cancellationToken)
    {
        if (_companies is { } loaded) return loaded;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return _companies ??= await gateway.GetCompaniesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CompanyRef?> FindAsync(string id, CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(company => company.Id == id);

    public void Invalidate() => _companies = null;
}
