/*
 * Declares a cancellable async account lookup for the owner id and brand, plus the Kitchen/Expo
 * mode enumeration.
 */
using Garvora.Core.Config;
using Garvora.Sync;

namespace ValnoRen.Repo;
public interface IKdsAccount
{
    Task<string> OwnerIdAsync(CancellationToken ct = default);
    Task<BrandInfo> BrandAsync(CancellationToken ct = default);
}

public enum KdsMode { Kitchen, Expo }
