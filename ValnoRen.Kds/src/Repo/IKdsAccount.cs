/*
 * Async, cancellable lookups of the account's owner id and brand, both of which may return null.
 */
using Garvora.Core.Config;

namespace ValnoRen.Repo;

public interface IKdsAccount
{
    Task<string?> OwnerIdAsync(CancellationToken ct = default);

    Task<BrandInfo?> BrandAsync(CancellationToken ct = default);
}
