using Garvora.Auth.Session;
using Garvora.Core.Support;
using ValnoRen.Board;
using ValnoRen.Strings;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Windows;
using Garvora.Voice.Windows.Ui;
using System.Windows;

namespace ValnoRen.Voice;

/// <summary>Объектный корень голоса КДС: владеет сессией, handler'ом и UI, склеивает их —
/// клиент (<see cref="KdsVoiceHandler"/>) не владеет жизнью чужих объектов, а хост не владеет формулировками.</summary>
public sealed class KdsVoiceHost
{
    /// <summary>Общий HTTP для облачного STT: отдельно от сессионного, без таймаута (длинный аудиофайл не должен обрываться).</summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Hotkeys are created on the first Loaded that finds a window and dropped on Unloaded.
    /// </summary>
    private Garvora.Voice.Windows.Ui.VoiceHotkeys? _hotkeys;
    private Garvora.Voice.Windows.Ui.VoiceAssistantView? _view;

    public KdsVoiceHost(KdsBoard board, SessionManager sessions, ICoreLog log)
    {
        // The handler's announce delegate reads session when it runs, so session has to exist as a
        // variable before the handler, which in turn is passed to the session.
        VoiceSession? session = null;
        // Announcements made before the session is assigned complete without speaking.
        var handler = new KdsVoiceHandler(board, Words, text => session?.AnnounceAsync(text) ?? Task.CompletedTask);
        session = WindowsVoice.Create(
            new KdsVoiceContext(() => board.Ui, () => GarvoraLanguage.Current),
            handler, sessions, Http, log, true);
        Session = session;
    }

    public VoiceSession Session { get; }

    /// <summary>Формулировки этого приложения (<c>KdsStrings</c>).</summary>
    public static KdsVoiceWords Words() => new(
        KdsStrings.VoiceOrderWord,
        KdsStrings.VoiceOpenOrdersWord,
        KdsStrings.VoiceLateOrdersWord,
        KdsStrings.VoiceEmptyBoardWord,
        KdsStrings.VoiceNotFoundWord);

    /// <summary>Собирает UI голоса вокруг <paramref name="content"/> и подключает горячие клавиши к окну,
    /// в котором лежит <paramref name="content"/> (окно становится известным только когда панель встроена).</summary>
    public UIElement Attach(UIElement content)
    {
        var view = new VoiceAssistantView(Session, content, null, HorizontalAlignment.Right);
        _view = view;
        view.Loaded += (_, _) =>
        {
            // A repeated Loaded while hotkeys exist adds no second set.
            if (_hotkeys is not null) return;
            // If no window is found yet, no hotkeys are made; the next Loaded tries again.
            if (Window.GetWindow(view) is { } window)
                _hotkeys = new VoiceHotkeys(window, Session, () => VoiceKeyBindings.Defaults, () => view.MicVisible);
        };
        view.Unloaded += (_, _) =>
        {
            // Disposing on Unloaded lets a later Loaded in another window bind afresh.
            _hotkeys?.Dispose();          // окно пере-встраивания не копит обработчики
            _hotkeys = null;
        };
        return view;
    }

    /// <summary>Доступность микрофона показывает или прячет кнопку голоса.</summary>
    public void SetAvailable(bool available)
    {
        // Before Attach there is no view and the call does nothing.
        if (_view is null || _view.MicVisible == available) return;   // дедуп: повтор не перестраивает кнопку
        _view.MicVisible = available;
    }

    public Task DisposeAsync()
    {
        // Hotkeys go first so no key press reaches a session that is being disposed.
        _hotkeys?.Dispose();
        _hotkeys = null;
        return Session.DisposeAsync();
    }
}
