/*
 * Supplies the voice pipeline with the board's context: the current locale, menu data built from
 * the tickets on the board at the time of the call, no locations, and a fixed "kds" page and app
 * context.
 */
using ValnoRen.Board;
using Garvora.Voice;

namespace ValnoRen.Voice;

/// <summary>Board context for the voice pipeline.</summary>
public sealed class KdsVoiceContext : IVoiceContextProvider
{
    /// <summary>
    /// Kept as a delegate so each call reads the board's current UI state.
    /// </summary>
    private readonly Func<KdsUi> _ui;

    private readonly Func<string> _locale;

    public KdsVoiceContext(Func<KdsUi> ui, Func<string> locale)
    {
        _ui = ui;
        _locale = locale;
    }

    public string Locale()
        => _locale();

    public IReadOnlyList<CategoryCompact> MenuData()
        => KdsVoiceLogic.BoardToMenuData(_ui().Tickets);

    public IReadOnlyList<LocationCompact> Locations()
        => Array.Empty<LocationCompact>();

    public string CurrentPage()
        => "kds";

    public string AppContext()
        => "kds";
}
