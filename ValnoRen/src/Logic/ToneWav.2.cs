/*
 * Synthesizes a short two-tone beep with a silent gap as a mono 16-bit PCM WAV file in memory, and
 * returns the complete file bytes.
 */
namespace ValnoRen.Logic;

/// <summary>Короткий двухтон в памяти (WAV PCM): 1 кГц → 1.32 кГц, ~0.35 с, мягкая громкость.</summary>
public static class ToneWav
{
    public static byte[] Build()
    {
        const int Rate = 22050;
        (double Hz, int Ms)[] notes = [(1000, 150), (0, 50), (1320, 150)];
        List<short> samples = new();
        foreach ((double hz, int ms) in notes)
        {
            // Samples per segment, by integer division: 22050 * 150 / 1000 = 3307 for each tone,
            // and 22050 * 50 / 1000 = 1102 for the gap.
            int count = Rate * ms / 1000;
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / Rate;
                // Linear ramp of about 8 ms (176.4 samples) at both ends of each note; in the
                // middle of the note it clamps to 1.
                double fade = Math.Min(1.0, Math.Min(i, count - i) / (Rate * 0.008));
                // A zero frequency marks the silent gap; otherwise the peak is 0.8 of full scale.
                double value = hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * t) * fade * 0.8;
                samples.Add((short)(value * short.MaxValue));
            }
        }

        using MemoryStream stream = new();
        using BinaryWriter w = new(stream);
        int dataLength = samples.Count * 2;
        // The RIFF size counts the 36 header bytes after this field plus the sample data, which is
        // 2 bytes per sample.
        w.Write("RIFF"u8); w.Write(36 + dataLength); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // The byte rate is Rate * 2 and the block align is 2, because there is one channel of
        // 16-bit samples.
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataLength);
        foreach (short s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
