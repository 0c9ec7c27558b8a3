/*
 * Tracks which cook is signed in at a kitchen station and keeps all of it in one JSON state blob
 * held by the store. `Install` verifies a roster and per-person pin packages against the station
 * trust, and keeps only the pins that match. `Unlock` checks a pin against its stored package
 * under a persisted attempt counter and then opens a session. `Current`, `Touch` and `SignOut` end
 * or extend that session by idle time. After construction, `_st` is read and replaced only under
 * `_lock`, and `Save` persists a change before swapping it in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>
/// Поварская смена: кто работает на этой станции прямо сейчас. Персоны и пины — только кухонный ростер.
/// </summary>
public sealed class KdsCooks
{
    public const int DefaultIdleMinutes = 10;
    /// <summary>
    /// Here 0 means no idle timeout, because `Current` only expires sessions when `IdleMinutes` is
    /// above 0.
    /// </summary>
    public static readonly IReadOnlyList<int> IdleChoices = [2, 5, 10, 30, 0];

    /// <summary>Под этой гранулярностью <c>last_activity_ms</c> не переписывается.</summary>
    public const long TouchGranularityMs = 15_000;

    /// <summary>
    /// A session is dropped when the clock reads more than 120 s before its `StartedAtMs`.
    /// </summary>
    public const long SkewMs = 120_000;

    public const string CookRequired = "cook_required";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. `Never` makes a null
    /// `Session` appear explicitly in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };
    private readonly IKdsStationStore _store;
    private readonly IStationClock _clock;
    /// <summary>
    /// Returns the station trust and binding, or null when the station is not provisioned. It is
    /// called on every use rather than cached.
    /// </summary>
    private readonly Func<(TrustSet Trust, StationBinding Binding)?> _trust;
    private KdsCooksState _st;
    private readonly object _lock = new();

    public KdsCooks(IKdsStationStore store, IStationClock clock, Func<(TrustSet Trust, StationBinding Binding)?> trust)
    {
        _store = store;
        _clock = clock;
        _trust = trust;
        // A missing, unreadable or null-deserializing blob falls back to a default state. That
        // state has no pins, so `Required` is false.
        try
        {
            var json = store.Load();
            _st = json is null ? new KdsCooksState() : JsonSerializer.Deserialize<KdsCooksState>(json, Json) ?? new KdsCooksState();
        }
        catch (Exception)
        {
            _st = new KdsCooksState();
        }
    }

    public KdsCooksState State
    {
        get { lock (_lock) return _st; }
    }

    /// <summary>
    /// Callers hold `_lock`. The store is written first, so if it throws, `_st` keeps its previous
    /// value.
    /// </summary>
    private void Save(KdsCooksState next)
    {
        _store.Save(JsonSerializer.Serialize(next, Json));
        _st = next;
    }

    /// <summary>Верифицированный ростер или <c>null</c>.</summary>
    private static KitchenRoster? RosterOf(KdsCooksState s, (TrustSet Trust, StationBinding Binding)? trust)
    {
        // Any verification failure also yields null, so callers treat a bad roster the same as
        // having no roster.
        if (s.Roster.Length == 0 || trust is not { } t) return null;
        try
        {
            return AutonomyKitchenRoster.Verify(s.Roster, t.Trust, t.Binding.DocContext(0, ""));
        }
        catch (AutonomyException)
        {
            return null;
        }
    }

    /// <summary>Положить свежий кухонный ростер с узла.</summary>
    public void Install(StationKitchenDocs docs)
    {
        if (_trust() is not { } station) throw new AutonomyException("not_provisioned");
        var (trust, binding) = station;
        lock (_lock)
        {
            // If verification at the next line throws, `Install` exits before saving, and the
            // previous roster, pins and session all stay.
            var context = binding.DocContext(0, "") with { StoredVersion = _st.RosterVersion };
            var verified = AutonomyKitchenRoster.Verify(docs.Roster, trust, context);
            var pins = new Dictionary<string, string>(StringComparer.Ordinal);
            // A pin is kept only when its sub is in the verified roster with `PinVersion` above 0,
            // its package verifies, and it names that same staff person at the person's current
            // generation. For example, a person at generation 3 with a package at generation 2 is
            // dropped without error.
            foreach (var (sub, documentJson) in docs.Pins)
            {
                var person = verified.Person(sub);
                if (person is not { PinVersion: > 0 }) continue;
                try
                {
                    var package = Pin.VerifyPackage(documentJson, trust, binding.DocContext(0, ""));
                    if (package.Person.Kind == "staff" && package.Person.Id == sub && package.Generation == person.Generation)
                        pins[sub] = documentJson;
                }
                catch (AutonomyException) { }
            }
            // Сменная сессия живёт дальше, только пока её повар всё ещё в ростере в своём поколении
            // и у него есть пин: иначе вход был бы без самого входа.
            Save(_st with { Roster = docs.Roster, RosterVersion = verified.Version, Pins = pins, Session = _st.Session is { } s && verified.Person(s.Sub)?.Generation == s.Generation && pins.ContainsKey(s.Sub) ? s : null });
        }
    }

    /// <summary>Ростер для выбора повара; <c>HasPin</c> — есть ли у персоны пин. Без подписей.</summary>
    public IReadOnlyList<KdsCook> Cooks()
    {
        var trust = _trust();
        var s = State;
        // Names and generations come from the roster re-verified on this call. An unverifiable
        // roster gives an empty list.
        return RosterOf(s, trust) is { } roster ? [.. roster.People.Select(p => new KdsCook(p.Sub, p.Name, p.Generation, s.Pins.ContainsKey(p.Sub)))] : [];
    }

    public long RosterVersion { get { lock (_lock) return _st.RosterVersion; } }

    /// <summary>
    /// Sign-in becomes mandatory as soon as at least one pin survived `Install`. With no pins, the
    /// station works without a cook.
    /// </summary>
    public bool Required { get { lock (_lock) return _st.Pins.Count > 0; } }

    /// <summary>
    /// `Current` may clear an expired session on disk, so this check can write.
    /// </summary>
    public bool NeedsCook(long? nowMs = null) => Required && Current(nowMs) is null;

    /// <summary>
    /// Активная смена или <c>null</c> (нет / вышло время простоя / часы ушли назад).
    /// Просроченная смена снимается с диска.
    /// </summary>
    public KdsCookSession? Current(long? nowMs = null)
    {
        lock (_lock)
        {
            var s = _st.Session;
            if (s is null) return null;
            var now = nowMs ?? _clock.WallMs();
            var idle = _st.IdleMinutes;
            // Example: with `IdleMinutes` 10 and `LastActivityMs` 1,000,000, the session ends once
            // now ≥ 1,600,000. With `StartedAtMs` 1,000,000 and now 870,000, it ends because
            // 870,000 < 880,000. With `IdleMinutes` 0, neither check runs.
            if (idle > 0 && (now - s.LastActivityMs >= idle * 60_000L || now < s.StartedAtMs - SkewMs)) { Save(_st with { Session = null }); return null; }
            return s;
        }
    }

    /// <summary>Оператор действия станции — <c>{cook_sub, cook_generation}</c> — или <c>null</c>.</summary>
    public StationOperator? Operator(long? nowMs = null)
        => Current(nowMs) is { } s ? new StationOperator(s.Sub, s.Generation) : null;

    /// <summary>Освежить активность (vs <c>LastActivityMs</c> не чаще чем раз в <see cref="TouchGranularityMs"/>).</summary>
    public void Touch(long? nowMs = null)
    {
        lock (_lock)
        {
            if (_st.Session is not { } s) return;
            var now = nowMs ?? _clock.WallMs();
            // Example: with last activity at 100,000, a touch at 110,000 writes nothing, and one
            // at 115,000 saves. The stored activity can therefore lag by up to 15 s. `Touch` does
            // not check expiry itself.
            if (now - s.LastActivityMs >= TouchGranularityMs) Save(_st with { Session = s with { LastActivityMs = now } });
        }
    }

    public void SignOut()
    {
        lock (_lock)
            if (_st.Session is not null)
                Save(_st with { Session = null });
    }

    public void SetIdleMinutes(int minutes)
    {
        // Negative values become 0, meaning no timeout, and values above 1440 become one day. An
        // unchanged value skips the write.
        var v = Math.Clamp(minutes, 0, 24 * 60);
        lock (_lock)
            if (v != _st.IdleMinutes)
                Save(_st with { IdleMinutes = v });
    }

    /// <summary>
    /// Сменить повара. Персона — из ростера (<c>sub</c>), пин сверяется с <b>пакетом персоны</b> и
    /// счётчиком попыток (<c>PinCounter.Attempt</c> → <c>ok</c>/<c>mismatch</c>/<c>delayed</c>/<c>locked</c>).
    /// Нет персоны в ростере, нет пина, пакет битый, нет доверия станции — честный провал без штрафа.
    /// </summary>
    public KdsCookUnlock Unlock(string sub, string pin, long? nowMs = null)
    {
        // Format and trust failures return before the counter is consulted, so they cost no
        // attempt.
        if (!Pin.IsFormat(pin)) return new KdsCookUnlock.Format();
        if (_trust() is not { } station) return new KdsCookUnlock.Unknown();
        var (trust, binding) = station;
        lock (_lock)
        {
            var now = nowMs ?? _clock.WallMs();
            // Без пина смены нет.
            if (!_st.Pins.TryGetValue(sub, out var pair) || RosterOf(_st, station)?.Person(sub) is not { } person)
                return new KdsCookUnlock.Unknown();
            PinPackage package;
            try
            {
                package = Pin.VerifyPackage(pair, trust, binding.DocContext(0, ""));
            }
            catch (AutonomyException)
            {
                return new KdsCookUnlock.Unknown();
            }
            // The counter works in whole seconds, with milliseconds truncated.
            var nowSec = now / 1000;
            var counter = new PinCounter();
            // The counter is rebuilt from the persisted snapshot on each call, so lockouts outlive
            // this instance.
            counter.Restore(_st.Counter);
            // A blocked cook is refused before the pin is checked. Any first item other than
            // "locked" maps to `Delayed`.
            if (counter.Blocked(nowSec, sub) is { } blocked)
                return blocked.Item1 == "locked" ? new KdsCookUnlock.Locked(blocked.Item2) : new KdsCookUnlock.Delayed(blocked.Item2);
            bool ok;
            try
            {
                // Only `pin_mismatch` counts as a failed attempt. Any other `AutonomyException`
                // leaves `Unlock` with nothing recorded or saved.
                Pin.Check(package, pin);
                ok = true;
            }
            catch (AutonomyException bad) when (bad.Code == "pin_mismatch")
            {
                ok = false;
            }
            var state = counter.Attempt(new PinAttempt(nowSec, sub, ok));
            if (state == "ok")
            {
                // The new session starts with both timestamps at now and replaces any other cook's
                // session.
                var session = new KdsCookSession(sub, person.Generation, person.Name, now, now);
                Save(_st with { Counter = counter.Snapshot(), Session = session });
                return new KdsCookUnlock.Ok(session);
            }
            // The failed attempt is persisted before returning, so the penalty stays after a
            // restart.
            Save(_st with { Counter = counter.Snapshot() });
            if (state == "delayed") return new KdsCookUnlock.Delayed(counter.NextAllowedOf(sub));
            var lockedUntil = counter.LockedUntilOf(sub);
            // Any other state still reports `Locked` if the counter holds a lock for this sub
            // beyond now. For example, a lock until 0 gives `Mismatch`.
            return state == "locked" || lockedUntil > nowSec
                ? new KdsCookUnlock.Locked(lockedUntil)
                : new KdsCookUnlock.Mismatch();
        }
    }

    /// <summary>Забыть кухонный ростер/пины и смену; счётчик попыток и время простоя остаются.</summary>
    public void Forget()
    {
        lock (_lock)
            Save(new KdsCooksState { Counter = _st.Counter, IdleMinutes = _st.IdleMinutes });
    }
}
