using System.Collections.Generic;

namespace ValnoRen.Station;

/// <summary>
/// KDS'in mutfak dokümanı üzerine yaptığı komut.
/// </summary>
/// <param name="Deps">
/// Komutun bağlı olduğu OperationId'ler.
/// </param>
/// <param name="BaseVersion">
/// Komutun dayandığı sürüm.
/// </param>
public sealed record KdsKitchenCommand(
    string Type,
    string TargetKind,
    string TargetId,
    string Doc,
    long Seq,
    string OperationId,
    IReadOnlyList<string>? Deps = null,
    string? BaseVersion = null);
