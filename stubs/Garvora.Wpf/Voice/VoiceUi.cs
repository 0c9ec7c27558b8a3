// Stand-in: replaces the voice assistant's WPF parts (floating microphone button, transcript bubble, push-to-talk keys).
// There is no microphone, so nothing is shown over the content and no key starts listening.
using System.Windows;
using System.Windows.Controls;

namespace Garvora.Voice.Windows.Ui;

/// <summary>Hosts the content; the microphone button would float over it at the given alignment.</summary>
public sealed class VoiceAssistantView : Grid
{
    public VoiceAssistantView(VoiceSession session, UIElement content, UIElement? header, HorizontalAlignment micAlignment)
    {
        if (header is not null) Children.Add(header);
        Children.Add(content);
    }

    /// <summary>Whether the microphone button may show; kept, but there is no button to show.</summary>
    public bool MicVisible { get; set; }
}

/// <summary>Push-to-talk keys of a window; hooks nothing while there is no microphone.</summary>
public sealed class VoiceHotkeys : IDisposable
{
    public VoiceHotkeys(Window window, VoiceSession session, Func<VoiceKeyBindings> bindings, Func<bool> enabled) { }

    public void Dispose() { }
}

public sealed record VoiceKeyBindings
{
    public static VoiceKeyBindings Defaults { get; } = new();
}
