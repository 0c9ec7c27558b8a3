using System.Media; using ValnoRen.Logic;
namespace ValnoRen.Platform;
/// <summary>Короткий двухтон при новой готовой доставке; громкость системная.</summary>
public sealed class KitchenSound
{
    private readonly byte[] _wav = ToneWav.Build();
    /// <summary>
    /// A fresh stream per call lets beeps overlap; playback errors are swallowed so an alert never
    /// breaks the screen.
    /// </summary>
    public void Beep() { try { new SoundPlayer(new MemoryStream(_wav, false)).Play(); } catch { } }
}
