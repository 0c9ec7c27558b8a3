/*
 * Synthesizes alert sounds as mono 16-bit 22 050 Hz PCM WAV arrays and rescales their loudness.
 * Each builder passes (frequency, ms) segments to Build, where 0 Hz means silence, and Scale
 * relies on Build's 44-byte header.
 */
namespace ValnoRen.Logic;

/// <summary>
/// Короткие синусоидные сигналы в формат WAV PCM.
/// </summary>
public static class ToneWav
{
    /// <summary>Сигнал нового заказа: два коротких восходящих писка.</summary>
    public static byte[] Build() => Build([(1000d, 150), (0d, 50), (1320d, 150)]);

    /// <summary>«Заказ аннулирован» — тройной низкий (440 Гц), более настойчивый.</summary>
    public static byte[] BuildVoid() => Build([(440d, 200), (0d, 90), (440d, 200), (0d, 90), (440d, 200)]);

    /// <summary>«Опоздание» — быстрый тройной высокий.</summary>
    public static byte[] BuildLate() => Build([(660d, 120), (0d, 60), (660d, 120), (0d, 60), (660d, 120)]);

    /// <summary>Громкость (0–100): масштабирует амплитуду 16-битных сэмплов после 44-байтового заголовка WAV.</summary>
    public static byte[] Scale(byte[] wav, int volume)
    {
        // At volume 100, or with no samples past the header, the input array is returned uncopied;
        // otherwise a clone is scaled.
        var v = Math.Clamp(volume, 0, 100);
        if (v == 100 || wav.Length <= 44) return wav;
        var outBuf = (byte[])wav.Clone();
        for (var i = 44; i + 1 < outBuf.Length; i += 2)
        {
            // Samples are little-endian, and values above 32767 are folded to negative: bytes
            // 0x18,0xFC give -1000, which becomes -500 at volume 50.
            var s = outBuf[i] | (outBuf[i + 1] << 8); if (s > short.MaxValue) s -= 65536;
            s = s * v / 100;
            outBuf[i] = (byte)(s & 0xff); outBuf[i + 1] = (byte)((s >> 8) & 0xff);
        }
        return outBuf;
    }

    private static byte[] Build((double Hz, int Ms)[] parts)
    {
        const int Rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, ms) in parts)
        {
            // The sample count per segment is an integer: 150 ms gives 22050*150/1000 = 3307.
            var n = Rate * ms / 1000;
            for (var i = 0; i < n; i++)
            {
                // A linear fade of about 176 samples (8 ms) at both ends of each segment softens
                // its edges, and amplitude peaks at 0.8 of full scale.
                var env = Math.Min(1d, Math.Min(i, n - i) / (Rate * 0.008));
                var val = hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / Rate) * env * 0.8;
                samples.Add((short)(val * short.MaxValue));
            }
        }
        using var stream = new System.IO.MemoryStream();
        using var w = new System.IO.BinaryWriter(stream);
        var dataLen = samples.Count * 2;
        w.Write("RIFF"u8);
        w.Write(36 + dataLen);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataLen);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
