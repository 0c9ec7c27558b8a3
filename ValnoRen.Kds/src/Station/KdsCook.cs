using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValnoRen.Station;

public sealed record KdsCookPrompt(KdsCook? Cook = null, int Digits = 0, bool Busy = false, KdsCookError? Error = null);

// Device-side cook authentication. Holds the roster + the live session and turns the assisted picker into a verified unlock.
// Every bill-producing action the host exposes passes the Gate first. Requires the station-mode flag.
public sealed class KdsCookController
{
    private readonly Func<KdsStation?> _station;
    private readonly Func<bool> _stationMode;
    private readonly Func<Task>? _refresh;
    private readonly Func<long> _now;
    private readonly System.Text.StringBuilder _pin = new();
    private Action? _pending;

    public KdsCookController(Func<KdsStation?> station, Func<bool> stationMode, Func<Task>? refresh = null, Func<long>? nowMs = null)
    {
        _station = station;
        _stationMode = stationMode;
        _refresh = refresh;
        _now = nowMs ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public KdsCookView View { get; private set; } = new();

    public KdsCookPrompt? Prompt { get; private set; }

    // The roster etag the cached rows were mapped from.
    private string? _cachedRoster;
    private IReadOnlyList<KdsCook> _cachedCooks = Array.Empty<KdsCook>();
    private long _lastRefreshMs;

    // Opening the cook picker kicks a best-effort full pull at most once per this interval (60 s).
    public const long RefreshEveryMs = 60000L;

    public event Action? Changed;

    private KdsCooks? Cooks() => _stationMode() && _station() is { Active: true } s ? s.Cooks : null;

    private void Fire() => Changed?.Invoke();

    // Rebuild the view from the live state. The roster itself only changes on a full pull/reset, so the mapped rows are kept until its etag changes
    // — a store with many cooks doesn't re-index every heartbeat. Sessions and the idle minutes are flat, so they ride through.
    public void Publish()
    {
        var c = Cooks();
        KdsCookView next;
        if (c is null)
        {
            next = new KdsCookView();
        }
        else
        {
            var st = c.State;
            if (st.Roster != _cachedRoster)
            {
                _cachedRoster = st.Roster;
                _cachedCooks = c.Cooks();
            }
            next = new KdsCookView
            {
                Enabled = true,
                Required = c.Required,
                Session = c.Current(_now()),
                Cooks = _cachedCooks,
                IdleMinutes = st.IdleMinutes,
            };
        }
        // The cooks list is compared by reference: it is the same instance until the etag changes,
        // so an unchanged roster raises no Changed event.
        if (next.Enabled != View.Enabled || next.Required != View.Required || next.Session != View.Session ||
            next.IdleMinutes != View.IdleMinutes || !ReferenceEquals(next.Cooks, View.Cooks))
        {
            View = next;
            Fire();
        }
    }

    // Returns false when no cook is needed (the caller runs `action` itself); otherwise queue it (replacing any earlier pending one) and show the
    // picker. The queued action runs exactly once, when a correct PIN unlocks.
    public bool Gate(Action action)
    {
        var c = Cooks();
        if (c is null || !c.NeedsCook(_now()))
        {
            return false;
        }
        _pending = action;
        OpenPicker();
        return true;
    }

    public void OpenPicker()
    {
        _pin.Clear();
        Prompt = new KdsCookPrompt();
        // Publish fires only when the view changed, so Fire is called again here to announce the
        // new prompt either way.
        Publish();
        Fire();
        // Repair, never gate: the picker opens on whatever roster is cached and answers from there.
        var now = _now();
        if (_refresh is not null && now - _lastRefreshMs >= RefreshEveryMs)
        {
            // The timestamp is set before the pull starts, so a failed or slow pull still waits a
            // full interval before the next try.
            _lastRefreshMs = now;
            _ = RefreshThenPublishAsync();
        }
    }

    private async Task RefreshThenPublishAsync()
    {
        // Any failure is swallowed so the fire-and-forget task never faults; Publish still runs on
        // the cached roster.
        try { await _refresh!(); } catch { /* offline like this surface is allowed to be; the picker is already open */ }
        Publish();
    }

    public void Choose(KdsCook cook)
    {
        // A cook without a PIN cannot be unlocked, so picking one leaves the prompt as it is.
        if (!cook.HasPin)
        {
            return;
        }
        _pin.Clear();
        Prompt = new KdsCookPrompt(Cook: cook);
        Fire();
    }

    public void Back()
    {
        if (Prompt is null)
        {
            return;
        }
        if (Prompt.Cook is not null)
        {
            _pin.Clear();
            Prompt = new KdsCookPrompt();
            Fire();
        }
        else
        {
            Cancel();
        }
    }

    public void Cancel()
    {
        _pin.Clear();
        // The pending action is dropped even when no prompt is open, so a later unlock never runs
        // an abandoned action.
        _pending = null;
        if (Prompt is null)
        {
            return;
        }
        Prompt = null;
        Fire();
    }

    public void Backspace()
    {
        var p = Prompt;
        if (p is null || p.Busy || _pin.Length == 0)
        {
            return;
        }
        _pin.Length--;
        // Editing the PIN clears any shown error.
        Prompt = p with { Digits = _pin.Length, Error = null };
        Fire();
    }

    public async Task DigitAsync(char d)
    {
        var p = Prompt;
        // Input is ignored while busy, before a cook is chosen, for non-digits, or once four
        // digits are held.
        if (p is not { Busy: false, Cook: { } cook } || d is < '0' or > '9' || _pin.Length >= 4)
        {
            return;
        }
        _pin.Append(d);
        Prompt = p with { Digits = _pin.Length, Error = null };
        Fire();
        if (_pin.Length < 4)
        {
            return;
        }

        // The buffer is cleared before the check, so every outcome, including a wrong PIN, starts
        // the next try from zero digits.
        var entered = _pin.ToString();
        _pin.Clear();
        Prompt = Prompt with { Busy = true };
        Fire();
        var c = Cooks();
        var now = _now();
        // The unlock runs off the calling thread, and the time is read before it so the check uses
        // the moment the fourth digit landed. With no cooks source the result is treated as an
        // unknown cook.
        var r = c is null ? (KdsCookUnlock)new KdsCookUnlock.Unknown() : await Task.Run(() => c.Unlock(cook.Sub, entered, now));
        OnUnlock(cook, r);
    }

    private void OnUnlock(KdsCook cook, KdsCookUnlock r)
    {
        switch (r)
        {
            case KdsCookUnlock.Ok:
                Prompt = null;
                Publish();
                Fire();
                // The pending action is taken and cleared before it runs, so a Gate call made from
                // inside it queues a fresh action instead of being wiped, and it can never run
                // twice.
                var run = _pending;
                _pending = null;
                run?.Invoke();
                break;
            // Wrong and malformed PINs show the same error and keep the chosen cook.
            case KdsCookUnlock.Mismatch or KdsCookUnlock.Format:
                Prompt = new KdsCookPrompt(cook, Error: new KdsCookError.Wrong());
                Fire();
                break;
            case KdsCookUnlock.Delayed d:
                Prompt = new KdsCookPrompt(cook, Error: new KdsCookError.Delayed(d.UntilSec));
                Fire();
                break;
            case KdsCookUnlock.Locked l:
                Prompt = new KdsCookPrompt(cook, Error: new KdsCookError.Locked(l.UntilSec));
                Fire();
                break;
            default:
                // No such cook on the roster. Drop back to the list and remap the rows.
                _cachedRoster = null;
                Prompt = new KdsCookPrompt();
                Publish();
                Fire();
                break;
        }
    }

    // Sign out (the header chip). Ends the session only: the next bill-producing action asks who's cooking again.
    public void SignOut()
    {
        // Pending action and prompt are dropped too, so signing out never leaves a queued action
        // to run for the next cook.
        Cooks()?.SignOut();
        _pending = null;
        Prompt = null;
        Publish();
        Fire();
    }

    // The idle-lock knob (0 never).
    public void SetIdleMinutes(int minutes)
    {
        Cooks()?.SetIdleMinutes(minutes);
        Publish();
    }
}

public static class KdsCookText
{
    public static string Chip(KdsCookView v, KdsCookLabels l)
    {
        var s = v.Session;
        // With no session, a required station shows view-only; otherwise it shows the no-cooks
        // label.
        return s is null ? (v.Required ? "🔒 " + l.ViewOnly : "👨\u200D🍳 " + l.NoCooks) : "👨\u200D🍳 " + l.SignedIn.Replace("{name}", s.Name);
    }

    public static string Error(KdsCookError e, KdsCookLabels l, long nowSec, Func<long, string>? time = null) => e switch
    {
        KdsCookError.Delayed d => l.Delayed.Replace("{sec}", Math.Max(1, d.UntilSec - nowSec).ToString(System.Globalization.CultureInfo.InvariantCulture)),
        KdsCookError.Locked lk => l.Locked.Replace("{time}", (time ?? DefaultTime)(lk.UntilSec)),
        _ => l.WrongPin,
    };

    /// <summary>
    /// Zero or a negative count shows the never label; 5 yields the minutes label with {n} set to
    /// 5.
    /// </summary>
    public static string Idle(int minutes, KdsCookLabels l) => minutes > 0 ? l.Minutes.Replace("{n}", minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)) : l.Never;

    /// <summary>
    /// The lock end is shown as a short local time in the current culture.
    /// </summary>
    private static string DefaultTime(long sec) =>
        DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
}
