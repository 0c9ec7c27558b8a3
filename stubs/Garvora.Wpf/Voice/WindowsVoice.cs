// Stand-in: replaces the Windows voice pipeline (microphone capture, cloud speech recognition, spoken answers).
// There is no microphone: nothing is heard, the HTTP client is never used, and the session only logs announcements.
using System.Net.Http;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Voice.Windows;

public static class WindowsVoice
{
    public static VoiceSession Create(IVoiceContextProvider context, IVoiceActionHandler handler, ISessionProviding sessions,
        HttpClient http, ICoreLog log, bool speak) => new(context, handler, log);
}
