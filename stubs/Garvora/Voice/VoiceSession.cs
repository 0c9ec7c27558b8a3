// Stand-in: replaces the voice pipeline (microphone, speech recognition, speech output). There is no microphone
// here: nothing is heard, so the handler is never called; announcements are written to the log, not spoken.
using Garvora.Core.Support;

namespace Garvora.Voice;

#pragma warning disable CS9113 // nothing is heard, so neither the context nor the handler is read
public class VoiceSession(IVoiceContextProvider context, IVoiceActionHandler handler, ICoreLog? log = null)
#pragma warning restore CS9113
{
    public Task AnnounceAsync(string text)
    {
        log?.Info("voice", "announce: " + text);
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => Task.CompletedTask;
}
