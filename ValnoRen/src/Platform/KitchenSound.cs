using System.IO;
using KdsToneWav = ValnoRen.Logic.ToneWav;

namespace ValnoRen.Platform;

/// <summary>
/// Сигналы кухни: PCM-тоны из памяти через <see cref="System.Media.SoundPlayer"/> (асинхронно).
/// </summary>
public sealed class KitchenSound
{
    /// <summary>Громкость в %, 0–100 (применяется через <see cref="KdsToneWav.Scale"/>).</summary>
    public int Volume { get; set; } = 100;

    /// <summary>
    /// The new-order tone is built up front. The void and late tones are built on first use and
    /// then reused.
    /// </summary>
    private readonly byte[] _wav = KdsToneWav.Build();
    private byte[]? _voidWav, _lateWav;

    /// <summary>Новый заказ: два коротких восходящих писка.</summary>
    public void Beep() => Play(_wav);

    /// <summary>«Заказ аннулирован» — тройной низкий сигнал.</summary>
    public void VoidAlert() => Play(_voidWav ??= KdsToneWav.BuildVoid());

    /// <summary>«Опоздание» — быстрый тройной высокий сигнал.</summary>
    public void LateAlert() => Play(_lateWav ??= KdsToneWav.BuildLate());

    private void Play(byte[] wav)
    {
        // A volume of zero or below skips playback entirely.
        if (Volume <= 0) return;
        PlayWav(KdsToneWav.Scale(wav, Volume));
    }

    private static void PlayWav(byte[] wav)
    {
        // Playback is asynchronous. Any exception is swallowed, so a sound failure never reaches
        // the caller.
        try { new System.Media.SoundPlayer(new MemoryStream(wav, writable: false)).Play(); }
        catch (Exception) { }
    }
}
