using System.Text.Json.Nodes;

namespace ValnoRen.Station;

/// <summary>
/// <c>station-feed</c> 呼び出しの失敗。
/// </summary>
/// <param name="Status">HTTP ステータス。</param>
/// <param name="Code">サーバーの <c>error.code</c>。</param>
/// <param name="RetryAfterSec"><c>too_many_requests</c> 時の Retry-After 秒。それ以外 0。</param>
/// <param name="ConnectFailed">接続失敗（オフライン）相当なら true。</param>
public sealed class KdsStationFeedException(
    int Status,
    string? Code,
    long RetryAfterSec,
    bool ConnectFailed) : Exception($"station-feed failed [{Status}] {Code}")
{
    /// <summary>HTTP ステータス。</summary>
    public int Status { get; } = Status;

    /// <summary>サーバーの error.code。</summary>
    public string? Code { get; } = Code;

    /// <summary>Retry-After 秒（非該当は 0）。</summary>
    public long RetryAfterSec { get; } = RetryAfterSec;

    /// <summary>接続失敗相当なら true。</summary>
    public bool ConnectFailed { get; } = ConnectFailed;
}

/// <summary>
/// フィードの 1 項目。
/// </summary>
/// <param name="Etag">この項目の ETag。</param>
/// <param name="NotModified">条件付き再読（<c>If-None-Match</c>）が <c>304</c>。</param>
/// <param name="Data">生の <c>data</c> 部分。取れないときは null。</param>
/// <param name="Error">この項目単位のエラー。<c>"too_many_requests"</c>／null。</param>
public sealed record KdsStationDoc(
    string? Etag,
    bool NotModified,
    JsonNode? Data,
    string? Error);

/// <summary>
/// サーバーが返した応答。<see cref="GeneratedAt"/> は ISO 8601 UTC。
/// </summary>
/// <param name="Docs">文書キー → 項目（<c>kinds</c> 分）。</param>
/// <param name="Orders">キー → 項目（<c>orders</c> 分）。</param>
/// <param name="GeneratedAt">サーバーの生成時刻（ISO 8601 UTC）。</param>
public sealed record KdsStationRead(
    IReadOnlyDictionary<string, KdsStationDoc> Docs,
    IReadOnlyDictionary<string, KdsStationDoc> Orders,
    string GeneratedAt);

/// <summary>
/// Station フィードの消費口約束。
/// </summary>
public interface IKdsStationFeed
{
    /// <summary>
    /// station-feed を読む。<paramref name="kinds"/>＝文書キー→kind、
    /// <paramref name="orders"/>＝文書キー→order ID。
    /// </summary>
    Task<KdsStationRead> ReadAsync(
        IReadOnlyDictionary<string, string> kinds,
        IReadOnlyDictionary<string, string>? orders = null,
        CancellationToken ct = default);

    /// <summary>
    /// 個別アイテムを読む。既定実装は空の結果を返す。
    /// </summary>
    /// <param name="items">照合キー → <c>"{type}:{id}"</c>。</param>
    /// <returns>照合キー → 項目。</returns>
    Task<IReadOnlyDictionary<string, KdsStationDoc>> ReadItemsAsync(
        IReadOnlyDictionary<string, string> items,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, KdsStationDoc>>(
            new Dictionary<string, KdsStationDoc>());
}
