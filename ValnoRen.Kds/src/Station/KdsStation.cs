using System.Text.Json;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace ValnoRen.Station;

/// <summary>one account/location/device kitchen station: brand-issued cert, brand
/// trust bundle, verified revocations and a guarded clock.</summary>
public sealed partial class KdsStation : ILanStation
{
    public const string KeyPrefix = "ValnoRen.Station.";
    public const string StationUnknown = "station_unknown";
    public const string ClockUncertainCode = "clock_uncertain";
    public const long RefreshEveryMs = 21600000;
    public const long RetryMs = 300000;
    private const long HwmPersistStepMs = 60000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
    };

    private readonly object _lock = new();
    private readonly IKdsStationStore _store;
    private readonly IStationKeyStore _keys;
    private readonly IStationClock _clock;
    private KdsStationState _st;
    private IStationKey? _key;
    private string _keyName = "";
    private TrustSet? _trust;
    private StationRevocations? _revs;

    /// <summary>the cook roster is checked against the live trust and binding each
    /// time; while either is missing it gets null.</summary>
    public KdsStation(IKdsStationStore store, IStationKeyStore keys, IStationClock? clock = null,
        IKdsStationStore? cooks = null)
    {
        _store = store;
        _keys = keys;
        _clock = clock ?? SystemStationClock.Instance;
        // A missing or unparsable record starts a blank, unprovisioned state rather than failing
        // construction.
        _st = Read(store) ?? new KdsStationState();
        Cooks = new KdsCooks(cooks ?? new MemoryKdsStationStore(), _clock, () =>
        {
            var b = Binding;
            var t = Trust;
            return b != null && t != null && !t.IsEmpty ? (t, b) : null;
        });
    }

    /// <summary>the lan cache of the account's cooks and their suspensions,
    /// installed from the cloud's kitchen docs.</summary>
    public KdsCooks Cooks { get; }

    private static KdsStationState? Read(IKdsStationStore store)
    {
        try
        {
            var raw = store.Load();
            return raw is null ? null : JsonSerializer.Deserialize<KdsStationState>(raw, Json);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>fires after the station state has changed.</summary>
    public event Action? Changed;

    /// <summary>the live record.</summary>
    public KdsStationState State { get { lock (_lock) return _st; } }

    private void Persist(KdsStationState next)
    {
        _store.Save(JsonSerializer.Serialize(next, Json));
        _st = next;
        // Every write clears the cached trust and ledger so they are rebuilt from the new record
        // on next use.
        _trust = null;
        _revs = null;
    }

    private void Fire() => Changed?.Invoke();

    public bool Provisioned => State.Certificate.Length > 0;

    public StationBinding? Binding
    {
        get
        {
            var s = State;
            return s.Certificate.Length == 0
                ? null
                : new StationBinding(s.Iss, s.Brand, s.OwnerId, s.LocationId, s.InstallationId, s.DeviceEpoch);
        }
    }

    public string Certificate => State.Certificate;
    public string DeviceJkt => State.DeviceJkt;
    public string Role => "kds";

    public TrustSet Trust
    {
        get { lock (_lock) return _trust ??= TrustOf(_st.Trust); }
    }

    /// <summary>the cloud's conflict code when the device key stands revoked.</summary>
    public const string KeyRevoked = "key_revoked";

    /// <summary>the cloud's refusal of a pop stamped outside its window.</summary>
    public const string PopStale = "pop_stale";

    IStationKey? ILanStation.Key => LiveKey();

    public IReadOnlyList<string> Revocations => State.Revocations;

    public bool IsDeviceRevoked(string installationId, long epoch)
    {
        lock (_lock) return RevsLocked().IsDeviceRevoked(_st.LocationId, installationId, epoch);
    }

    /// <summary>a revocation the cloud pushes down. it arrives unverified, so it must
    /// pass the trust set and binding check before counting.</summary>
    public bool AcceptCloudRevocation(string token)
    {
        bool changed;
        lock (_lock)
        {
            // A duplicate token returns false with no persist and no event, which makes repeated
            // pushes cheap.
            if (_st.Certificate.Length == 0 || _st.Revocations.Contains(token)) return false;
            var ctx = new DocContext(_st.Iss, _st.Brand, _st.OwnerId, _st.LocationId, 0, 0, "");
            AutonomyRevocation rev;
            try { rev = AutonomyDocs.VerifyRevocation(token, TrustLocked(), ctx); }
            catch (AutonomyException) { return false; }
            // Same 1024-token cap as Install; the version only ever rises.
            var list = _st.Revocations.Append(token).TakeLast(1024).ToList();
            Persist(_st with { Revocations = list, RevocationsVersion = Math.Max(_st.RevocationsVersion, rev.Version) });
            changed = true;
        }
        if (changed) { CheckSelfRevoked(); Fire(); }
        return changed;
    }

    /// <summary>caller holds _lock.</summary>
    private TrustSet TrustLocked() => _trust ??= TrustOf(_st.Trust);
    private StationRevocations RevsLocked() =>
        _revs ??= new StationRevocations(_st.Revocations, TrustLocked(),
            new DocContext(_st.Iss, _st.Brand, _st.OwnerId, _st.LocationId, 0, 0, ""));

    private static TrustSet TrustOf(string tok)
    {
        if (tok.Length == 0) return TrustSet.Empty;
        try
        {
            return AutonomyDocs.ParseTrustKeys(JsonFields.Arr(JwsParser.PayloadOf(tok), "keys"));
        }
        catch (AutonomyException) { return TrustSet.Empty; }
    }

    public static string KeyName(string installationId) => KeyPrefix + installationId;

    private IStationKey? LiveKey()
    {
        lock (_lock)
        {
            if (_st.InstallationId.Length == 0 || _st.DeviceJkt.Length == 0) return null;
            var name = KeyName(_st.InstallationId);
            if (_key is null || _keyName != name) { _key = _keys.Open(name); _keyName = name; }
            // A stored key whose thumbprint differs from the record reads as absent, so a swapped
            // hardware key never signs.
            return _key is { } k && k.Jwk.Thumbprint() == _st.DeviceJkt ? k : null;
        }
    }

    /// <summary>own cert stands revoked in the persisted ledger, or the park bit is set.</summary>
    public bool Revoked
    {
        get
        {
            var s = State;
            return s.SelfRevokedAtMs > 0
                || s.Certificate.Length > 0 && IsDeviceRevoked(s.InstallationId, s.DeviceEpoch);
        }
    }

    /// <summary>enrolled with the live key, unrevoked, unparked, cert in date.</summary>
    public bool Active =>
        Provisioned && LiveKey() != null && !Revoked && !State.Refused && !CertExpired();

    /// <summary>epoch seconds; 0 for a garbled blob or no cert. capped by the
    /// not-after of the trust key that signed the cert.</summary>
    public long CertUntilSec()
    {
        lock (_lock)
        {
            if (_st.Certificate.Length == 0) return 0;
            try
            {
                var exp = JsonFields.Num(JwsParser.PayloadOf(_st.Certificate), "exp");
                // Cert life is capped by the signing trust key's not-after when one is set; exp
                // 2000 with NotAfter 1500 gives 1500.
                return TrustLocked().Keys.TryGetValue(KidOf(_st.Certificate), out var k) && k.NotAfter > 0
                    ? Math.Min(exp, k.NotAfter)
                    : exp;
            }
            catch (AutonomyException) { return 0; }
        }
    }

    /// <summary>the cert's key id, used to look up the trust key it caps by.</summary>
    private static string KidOf(string tok)
    {
        try
        {
            var dot = tok.IndexOf('.');
            // Reads the JWS header segment only; an error yields "", which then matches no trust
            // key and leaves exp uncapped.
            var b64 = (dot < 0 ? tok : tok[..dot]).Replace('-', '+').Replace('_', '/');
            // Restores base64 padding; a 22-char segment gets two '=' to make 24.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            return doc.RootElement.TryGetProperty("kid", out var k) && k.ValueKind == JsonValueKind.String
                ? k.GetString() ?? ""
                : "";
        }
        catch (Exception e) when (e is FormatException or JsonException) { return ""; }
    }

    /// <summary>own cert past its exp, read on trusted time.</summary>
    private bool CertExpired()
    {
        var until = CertUntilSec();
        // No cert or a garbled one reads as not expired; Provisioned and the key check gate Active
        // in that case.
        if (until <= 0) return false;
        lock (_lock) return AssessLocked().TrustedNowMs / 1000 >= until;
    }

    /// <summary>a snapshot of the live record; a key thumbprint on record whose key
    /// is not on board reads as onboarding.</summary>
    public KdsStationStatus Status()
    {
        var s = State;
        var key = LiveKey();
        var certUntil = CertUntilSec();
        ClockVerdict v;
        lock (_lock) v = AssessLocked();
        var provisioned = s.Certificate.Length > 0;
        var active = Active;
        var revoked = Revoked;
        var refused = s.Refused;
        var onBoard = key != null;
        // A thumbprint with no key on board reads as onboarding, except when parked, where the key
        // was deleted on purpose.
        var onboarding = s.DeviceJkt.Length > 0 && key == null && s.SelfRevokedAtMs == 0;
        return new KdsStationStatus(
            provisioned, active, revoked, refused, onBoard, onboarding,
            key?.Level ?? s.KeyLevel, s.Label, s.Brand, s.OwnerId, s.LocationId, s.InstallationId,
            s.DeviceEpoch, certUntil, s.RefreshedAtMs, s.LastError,
            ClockStatuses.Uncertain(v.Status), v.TrustedNowMs / 1000);
    }

    /// <summary>stores the place text; an unchanged value fires nothing.</summary>
    public void SetPlace(string placeJson)
    {
        lock (_lock)
        {
            if (placeJson == _st.PlaceJson) return;
            Persist(_st with { PlaceJson = placeJson });
        }
        Fire();
    }

    public async Task<KdsStationStatus> RegisterAsync(IStationCloud cloud, string iss, string brand,
        string locationId, string installationId, string name, string placeJson = "",
        CancellationToken ct = default)
    {
        try
        {
            return await RegisterOnceAsync(cloud, iss, brand, locationId, installationId, name, placeJson, ct).ConfigureAwait(false);
        }
        catch (StationCloudException e) when (e.Status == 409 && e.Code == KeyRevoked)
        {
            // the cloud says this key stands revoked, so drop it and enroll once
            // more under a fresh hardware key
            lock (_lock) { try { _keys.Delete(KeyName(installationId)); } catch (Exception) { } _key = null; }
            return await RegisterOnceAsync(cloud, iss, brand, locationId, installationId, name, placeJson, ct, forceNewKey: true).ConfigureAwait(false);
        }
    }

    private async Task<KdsStationStatus> RegisterOnceAsync(IStationCloud cloud, string iss, string brand,
        string locationId, string installationId, string name, string placeJson, CancellationToken ct,
        bool forceNewKey = false)
    {
        var ch = await cloud.RegisterChallengeAsync(locationId, installationId, ct).ConfigureAwait(false);
        var b = ch.Brand.Length > 0 ? ch.Brand : brand;
        IStationKey key;
        lock (_lock)
        {
            // a park stale in the record must not revive the key it was parked
            // against; a fresh key always wins
            var keyName = KeyName(installationId);
            // A parked record or a forced new key skips the stored key, so a revoked key is never
            // reused; otherwise the cached key is reused only when its name matches.
            var live = _st.SelfRevokedAtMs > 0 || forceNewKey ? null : _key != null && _keyName == keyName ? _key : _keys.Open(keyName);
            key = live ?? _keys.Create(keyName);
            _key = key;
            _keyName = keyName;
            var jkt = key.Jwk.Thumbprint();
            // Any change of account, brand, owner, location, installation or key starts a blank
            // record, dropping the old cert, trust and ledger; only the clock high water carries
            // over.
            if (_st.Iss != iss || _st.Brand != b || _st.OwnerId != ch.OwnerId || _st.LocationId != locationId
                || _st.InstallationId != installationId || _st.DeviceJkt != jkt)
            {
                // the clock state rides across a re enroll, it is about this
                // machine's wall clock, not the account and not the device key
                Persist(new KdsStationState
                {
                    Iss = iss, Brand = b, OwnerId = ch.OwnerId, LocationId = locationId,
                    InstallationId = installationId, DeviceJkt = jkt, KeyLevel = key.Level,
                    PlaceJson = placeJson.Length > 0 ? placeJson : _st.PlaceJson,
                    Clock = new KdsClockState { HighWaterMs = _st.Clock.HighWaterMs },
                });
            }
        }
        var label = LabelOf(name, key.Level);
        var pop = StationCommands.CloudPop(key, ch.Challenge, ch.OwnerId, b, locationId, installationId, PopNowSec());
        var docs = await cloud.RegisterAsync(pop, label, "kds", ct).ConfigureAwait(false);
        lock (_lock)
        {
            // Install throws StationRefusedException on a bad bundle or cert, leaving the record
            // unprovisioned and the park bits as they were.
            Install(docs, cloud.ServerTimeSec);
            // a clean verify heals the state a park or a failed refresh set,
            // else Active stays false
            var t = _clock.WallMs();
            Persist(_st with
            {
                Label = label, KeyLevel = key.Level, RefreshedAtMs = t,
                RefreshTriedAtMs = t, LastError = "", Refused = false,
                SelfRevokedAtMs = 0, PlaceJson = placeJson.Length > 0 ? placeJson : _st.PlaceJson,
            });
        }
        CheckSelfRevoked();
        Fire();
        return Status();
    }

    public static string LabelOf(string name, string level)
    {
        var n = string.IsNullOrWhiteSpace(name) ? "KDS" : name.Trim();
        if (n.Length > 60) n = n[..60];
        return n + " · " + level;
    }

    // ─── refresh ────────────────────────────────────────────────────────────
    public bool RefreshDue(long? nowMs = null)
    {
        var now = nowMs ?? _clock.WallMs();
        var s = State;
        // A parked device never refreshes; only a fresh enrollment clears the park.
        if (s.Certificate.Length == 0 || s.SelfRevokedAtMs > 0) return false;
        // A try within the last five minutes blocks another one, unless its stamp lies in the
        // future, which means the wall clock went back and the guard is ignored.
        if (now - s.RefreshTriedAtMs < RetryMs && s.RefreshTriedAtMs <= now) return false;
        // A refresh stamp in the future counts as due, so a backward clock jump cannot hold off
        // refresh for six hours.
        return s.RefreshedAtMs == 0 || now - s.RefreshedAtMs >= RefreshEveryMs || now < s.RefreshedAtMs;
    }

    /// <summary>one refresh round, tried once more when the cloud refused a stale
    /// pop and has since told its time.</summary>
    public async Task<KdsRefreshOutcome> RefreshAsync(IStationCloud cloud, CancellationToken ct = default)
    {
        var result = await RefreshOnceAsync(cloud, ct).ConfigureAwait(false);
        // A retry only makes sense once the cloud has told its time, so the second pop is stamped
        // from the resynced clock; one retry at most.
        if (result == KdsRefreshOutcome.Failed && State.LastError == PopStale && cloud.ServerTimeSec > 0)
            result = await RefreshOnceAsync(cloud, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>caller holds _lock. the cloud's trust bundle, device cert,
    /// revocations and kitchen docs each pass verification before they land.</summary>
    private void Install(StationDocs docs, long serverSec)
    {
        var cur = TrustLocked();
        var ctx = new DocContext(_st.Iss, _st.Brand, _st.OwnerId, _st.LocationId, 0, _st.TrustVersion, "");
        // With no stored trust the incoming bundle verifies against its own keys, so only the
        // first install is self-anchored; after that a new bundle must pass the current one.
        var trusted = cur.IsEmpty ? TrustOf(docs.Trust) : cur;
        // A trust bundle identical to the stored one may read as a rollback against itself on a
        // plain refresh; that single case is let through, any other verify failure refuses the
        // whole install.
        try { AutonomyDocs.VerifyDoc("trust", docs.Trust, trusted, ctx); }
        catch (AutonomyException e) when (e.Code == "rollback" && docs.Trust == _st.Trust) { }
        catch (AutonomyException e)
        {
            throw new StationRefusedException(e.Code);
        }
        // The cert and revocations verify against the incoming bundle, not the old one, so a
        // rotated signing key is honoured in the same round.
        var bundle = TrustOf(docs.Trust);
        var nowSec = _clock.WallMs() / 1000;
        var cert = AutonomyDocs.VerifyDeviceCert(docs.Certificate, bundle,
            new DocContext(_st.Iss, _st.Brand, _st.OwnerId, _st.LocationId, nowSec, 0, Role));
        // The cert must name the thumbprint and installation on record; a cert issued for another
        // key or device is refused before anything is persisted.
        if (cert.Jkt != _st.DeviceJkt) throw new StationRefusedException("wrong_device_key");
        if (cert.InstallationId != _st.InstallationId) throw new StationRefusedException("device_mismatch");
        long trustVersion;
        try { trustVersion = JsonFields.Num(JwsParser.PayloadOf(docs.Trust), "bundleVersion"); }
        catch (AutonomyException) { trustVersion = _st.TrustVersion; }
        // Trust and cert land before revocations are checked, and Persist clears the cached trust
        // and ledger so later lookups use the new bundle.
        Persist(_st with
        {
            Certificate = docs.Certificate, DeviceEpoch = cert.DeviceEpoch,
            Trust = docs.Trust,
            TrustVersion = trustVersion,
        });
        var revCtx = new DocContext(_st.Iss, _st.Brand, _st.OwnerId, _st.LocationId, 0, 0, "");
        var revs = _st.Revocations.ToList();
        var revsVersion = _st.RevocationsVersion;
        foreach (var tok in docs.Revocations)
        {
            // Known tokens are skipped and bad ones dropped one by one, so a single garbled
            // revocation never blocks the rest.
            if (revs.Contains(tok)) continue;
            try
            {
                var rev = AutonomyDocs.VerifyRevocation(tok, bundle, revCtx);
                revs.Add(tok);
                revsVersion = Math.Max(revsVersion, rev.Version);
            }
            catch (AutonomyException) { }
        }
        // The ledger keeps only the newest 1024 tokens; the version is the max of verified ones
        // and the cloud's stated version, so it never moves back.
        Persist(_st with
        {
            Revocations = revs.TakeLast(1024).ToList(),
            RevocationsVersion = Math.Max(revsVersion, docs.RevocationsVersion),
        });
        if (serverSec > 0) ResyncClockLocked(serverSec);
        // bad kitchen docs drop silently, the device stays on its last good roster
        if (docs.Kitchen is { } k)
        {
            try { Cooks.Install(k); }
            catch (AutonomyException) { }
        }
    }

    // ─── bridge instructions ────────────────────────────────────────────────
    public string CloudPop(string challenge)
    {
        var b = Binding ?? throw new StationRefusedException("not_provisioned");
        if (!Active) throw new StationRefusedException(Revoked ? "revoked" : "station_inactive");
        return StationCommands.CloudPop(LiveKey() ?? throw new StationRefusedException("key_lost"),
            challenge, b.OwnerId, b.Brand, b.LocationId, b.InstallationId, PopNowSec());
    }

    // ─── revocation: the park is persisted and holds until a fresh enrollment
    // clears it ─────────────────────────────────────────────────────────────
    /// <summary>once the ledger names this device, drop the key and park.
    /// idempotent; true when parked.</summary>
    public bool CheckSelfRevoked()
    {
        lock (_lock)
        {
            if (_st.SelfRevokedAtMs > 0) return true;
            if (_st.Certificate.Length == 0
                || !RevsLocked().IsDeviceRevoked(_st.LocationId, _st.InstallationId, _st.DeviceEpoch))
                return false;
            // The key is deleted before the park is persisted; a failed delete is ignored, since
            // the park alone already stops signing.
            try { _keys.Delete(KeyName(_st.InstallationId)); } catch (Exception) { }
            _key = null;
            Persist(_st with { SelfRevokedAtMs = _clock.WallMs(), LastError = "revoked" });
            // a removed kds is off the account, not just off writes, so it keeps
            // no staff list of the brand
            Cooks.Forget();
        }
        Fire();
        return true;
    }

    // ─── clock authority ────────────────────────────────────────────────────
    private ClockObs Obs() => new(_clock.WallMs(), _clock.MonoMs(), _clock.BootId());

    /// <summary>verdict plus the persistence side effect (status bit + high water).</summary>
    private ClockVerdict AssessLocked()
    {
        var g = _st.Clock.Guard();
        var v = ClockGuard.Assess(g, Obs());
        if (_st.Certificate.Length == 0) return v;
        var uncertain = ClockStatuses.Uncertain(v.Status);
        // The high water is written at most once per minute of gain, or when the uncertain bit
        // flips, to limit store writes; unprovisioned stations never persist here.
        if (_st.Clock.Uncertain != uncertain || v.HwmMs - _st.Clock.HighWaterMs >= HwmPersistStepMs)
            Persist(_st with { Clock = _st.Clock with { Uncertain = uncertain, HighWaterMs = Math.Max(_st.Clock.HighWaterMs, v.HwmMs) } });
        return v;
    }

    private long PopNowSec()
    {
        // Stamps come from the guarded clock without persisting, so pops can be made outside a
        // full assess.
        lock (_lock) return ClockGuard.Assess(_st.Clock.Guard(), Obs()).StampMs / 1000;
    }

    public ClockVerdict ClockVerdict() { lock (_lock) return AssessLocked(); }
    public string ClockStatus() { lock (_lock) return ClockStatuses.Uncertain(AssessLocked().Status); }

    /// <summary>caller holds _lock. "" on applied, a reject code otherwise; an
    /// applied reference refreshes the uncertain bit from the new verdict.</summary>
    private string ApplyLocked(ClockReference r)
    {
        var (next, code) = ClockGuard.Apply(_st.Clock.Guard(), Obs(), r);
        if (code.Length > 0) return code;
        var clock = _st.Clock.With(next) with
        {
            Uncertain = ClockStatuses.Uncertain(ClockGuard.Assess(next, Obs()).Status),
        };
        // Only a cloud reference records the server time; bridge and peer references leave it
        // alone.
        if (r.Source == "cloud") clock = clock with { ServerTimeSec = r.RefMs / 1000 };
        Persist(_st with { Clock = clock });
        return code;
    }

    private void ObserveServerLocked(long serverSec) { if (serverSec > 0) ResyncClockLocked(serverSec); }

    private void ResyncClockLocked(long serverSec)
    {
        if (serverSec <= 0) return;
        ApplyLocked(new ClockReference("cloud", serverSec * 1000, 0, "ok"));
    }

    /// <summary>a cross-machine clock reference, bridge feed or a peer response.</summary>
    public string AcceptTimeReference(ClockReference r)
    {
        if (r.Source != "bridge" && r.Source != "peer")
            return "bad_source";
        string code;
        lock (_lock)
        {
            if (_st.Certificate.Length == 0) return "not_provisioned";
            code = ApplyLocked(r);
        }
        Fire();
        return code;
    }

    /// <summary>a bridge time frame pushed by a verified peer, verified against the
    /// peer's lan cert key and the given nonce.</summary>
    public string AcceptPeerTime(LanPeerCert peer, string frame, string nonce, long rttMs)
    {
        if (peer.Role != "bridge") return "bad_source";
        string code;
        lock (_lock)
        {
            if (_st.Certificate.Length == 0) return "not_provisioned";
            // A bridge whose own device stands revoked in the ledger cannot set this clock.
            if (RevsLocked().IsDeviceRevoked(_st.LocationId, peer.InstallationId, peer.DeviceEpoch))
                return "revoked";
            var (body, verr) = BridgeTimeFrame.Verify(frame, peer.PublicKey, nonce);
            if (body == null) return verr;
            var (r, derr) = BridgeTimeFrame.ToReference(body, peer.InstallationId, peer.DeviceEpoch, rttMs);
            // Fires only on an applied frame, unlike AcceptTimeReference, which fires on any
            // outcome after provisioning.
            code = r is null ? derr : ApplyLocked(r);
        }
        if (code.Length == 0) Fire();
        return code;
    }

    // ─── kitchen: signing a kitchen command ─────────────────────────────────
    public StationSigned Sign(KdsKitchenCommand cmd)
    {
        lock (_lock)
        {
            var b = Binding ?? throw new StationRefusedException("not_provisioned");
            // Revocation is checked before the key, so a parked device reports revoked rather than
            // key_lost.
            if (_st.SelfRevokedAtMs > 0 || RevsLocked().IsDeviceRevoked(b.LocationId, b.InstallationId, b.DeviceEpoch))
                throw new StationRefusedException("revoked");
            if (_st.Refused) throw new StationRefusedException(StationUnknown);
            var key = LiveKey() ?? throw new StationRefusedException("key_lost");
            if (!StationRoles.KitchenTypes.Contains(cmd.Type)) throw new StationRefusedException("no_right");
            if (!KdsKitchenFields.IsKitchen(cmd.Doc)) throw new StationRefusedException("kitchen_field_forbidden");

            var v = AssessLocked();
            if (_st.Certificate.Length > 0)
            {
                var until = CertUntilSec();
                // Expiry is judged on trusted time, not the wall clock, so setting the clock back
                // does not extend the cert.
                if (until > 0 && v.TrustedNowMs / 1000 >= until) throw new StationRefusedException("expired");
            }
            var stamp = v.StampMs;
            var actingOperator = Cooks.Operator(stamp);
            // When the roster demands a cook, signing without an acting cook is refused; the
            // roster version is stamped only alongside a cook.
            if (actingOperator is null && Cooks.Required) throw new StationRefusedException("cook_required");
            var spec = new StationCommandSpec(
                cmd.OperationId, cmd.Type,
                cmd.TargetKind, cmd.TargetId, cmd.Seq, stamp,
                StationCommands.KitchenPayload(cmd.Doc),
                cmd.Deps, cmd.BaseVersion, _st.RevocationsVersion, 0,
                actingOperator,
                actingOperator is null ? 0 : Cooks.RosterVersion);
            var pkt = StationCommands.Sign(key, b, _st.Certificate, spec);
            // the signed packet is checked against the live trust and ledger
            // before it leaves the device
            var result = StationCommandVerifier.Verify(pkt, new StationCommandContext(
                TrustLocked(), b.DocContext(0, ""), stamp,
                _st.Revocations.Select(x => new RevocationInput(x)).ToList()));
            if (!result.Ok) throw new StationRefusedException(result.Code!);
            // The verifier must resolve the same cook that was asked for; any other result refuses
            // the packet.
            if (actingOperator is not null && result.Operator != actingOperator)
                throw new StationRefusedException("actor_mismatch");
            if (actingOperator is not null) Cooks.Touch(stamp);
            // The stamp is folded into the high water right away, so a later stamp can never fall
            // behind a signed one.
            var hwm = Math.Max(v.HwmMs, stamp);
            if (hwm > _st.Clock.HighWaterMs) Persist(_st with
            {
                Clock = _st.Clock with { HighWaterMs = hwm },
            });
            return new StationSigned(V2Wire.Encode(pkt), stamp);
        }
    }

    // ─── forget: a removed station returns to factory setup; only the clock's
    // high water survives ───────────────────────────────────────────────────
    public void Forget()
    {
        lock (_lock)
        {
            if (_st.InstallationId.Length > 0) { try { _keys.Delete(KeyName(_st.InstallationId)); } catch (Exception) { } }
            _key = null;
            _store.Delete();
            Cooks.Forget();
            // The store is deleted but the high water stays in memory, so a fresh enrollment keeps
            // clock protection.
            _st = new KdsStationState { Clock = new KdsClockState { HighWaterMs = _st.Clock.HighWaterMs } };
            _trust = null;
            _revs = null;
        }
        Fire();
    }
}
