using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>
/// Состояние часов, что переживает перезапуск: рабочая линия, последняя цельная привязка
/// и признак недостоверности.
/// </summary>
public sealed record KdsClockState
{
    public long HighWaterMs { get; init; }
    public long ServerTimeSec { get; init; }

    /// <summary>Последняя цельная привязка.</summary>
    public long AnchorWallMs { get; init; }
    public long AnchorMonoMs { get; init; }
    public string AnchorBootId { get; init; } = "";

    /// <summary>Опорное время привязки, её поправка и источник (пустой — запись старого вида).</summary>
    public long AnchorRefMs { get; init; }
    public long AnchorOffsetMs { get; init; }
    public string AnchorSource { get; init; } = "";

    public string Uncertain { get; init; } = "";

    /// <summary>Состояние гвардии часов; запись без источника, но с <c>boot_id</c> читается как облачная привязка.</summary>
    public ClockGuardState Guard()
    {
        // A record with an empty source but a boot id predates the source fields, so AnchorWallMs
        // is read as a cloud reference with zero offset; with no boot id there is no anchor.
        var anchor = AnchorSource.Length == 0
            ? AnchorBootId.Length == 0 ? null
                : new ClockAnchor(AnchorWallMs, AnchorMonoMs, AnchorBootId, "cloud", 0)
            : new ClockAnchor(AnchorRefMs, AnchorMonoMs, AnchorBootId, AnchorSource, AnchorOffsetMs);
        return new(HighWaterMs, anchor);
    }

    public KdsClockState With(ClockGuardState g) => this with
    {
        HighWaterMs = g.HwmMs,
        AnchorRefMs = g.Anchor?.RefMs ?? 0,
        AnchorOffsetMs = g.Anchor?.OffsetMs ?? 0,
        AnchorSource = g.Anchor?.Source ?? "",
        AnchorWallMs = g.Anchor is { } a ? a.RefMs + a.OffsetMs : 0,
        AnchorMonoMs = g.Anchor?.MonoMs ?? 0,
        AnchorBootId = g.Anchor?.BootId ?? "",
    };
}
