using Garvora.Core.Config;

namespace Garvora.Core.Session;

/// <summary>The signed-in identity: brand and owner (account) id.</summary>
public interface ISessionProviding
{
    BrandInfo Brand { get; }
    Task<string> CurrentOwnerIdAsync(CancellationToken ct = default);
}
