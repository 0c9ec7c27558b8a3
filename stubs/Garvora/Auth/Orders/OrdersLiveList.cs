using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Core.Support;

namespace Garvora.Auth.Orders;

/// <summary>Keeps the fetched orders list text: memory and disk copy.</summary>
public interface IOrdersListStore
{
    Task PutAsync(string key, string text, CancellationToken ct = default);
    Task<(string Text, long FetchedAtMs)?> PeekAgedAsync(string key, CancellationToken ct = default);
}

/// <summary>Whose orders list: the store key of the signed-in account's list.</summary>
public interface IOrdersListAuth
{
    Task<string> ListKeyAsync(CancellationToken ct = default);
}

/// <summary>The list key of the session's account: <c>s3://{DataBucket}/users/{owner}/orders.user.json</c>.</summary>
public sealed class SessionOrdersListAuth(SessionManager sessions) : IOrdersListAuth
{
    public async Task<string> ListKeyAsync(CancellationToken ct = default) =>
        $"s3://{sessions.Brand.DataBucket}/users/{await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false)}/orders.user.json";
}

/// <summary>
/// The orders aggregate: fetched by the direct storage read (no live-list service exists here),
/// each fetch kept in the store; a peek is the last kept text and its age.
/// </summary>
public sealed class OrdersLiveList
{
    private readonly IOrdersListAuth auth;
    private readonly IOrdersListStore store;
    private readonly Func<CancellationToken, Task<string>> direct;

    /// <param name="http">The live-list service client; unused, there is no such service here.</param>
    public OrdersLiveList(IOrdersListAuth auth, IOrdersListStore store, Func<CancellationToken, Task<string>> direct,
        AuthHttp? http = null, ICoreLog? log = null) => (this.auth, this.store, this.direct) = (auth, store, direct);

    public async Task<string> FetchAggregateTextAsync(CancellationToken ct = default)
    {
        var text = await direct(ct).ConfigureAwait(false);
        await store.PutAsync(await auth.ListKeyAsync(ct).ConfigureAwait(false), text, ct).ConfigureAwait(false);
        return text;
    }

    public async Task<(string Text, long FetchedAtMs)?> PeekAggregateTextAgedAsync(CancellationToken ct = default) =>
        await store.PeekAgedAsync(await auth.ListKeyAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
}
