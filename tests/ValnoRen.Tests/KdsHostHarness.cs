using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using ValnoRen.Board;

namespace ValnoRen.Tests;

/// <summary>Tests that start a whole <see cref="KdsHost"/> share the process-wide data folder (VALNOREN_DATA), so they run one at a time.</summary>
[CollectionDefinition("host", DisableParallelization = true)]
public sealed class HostCollection;

/// <summary>
/// A <see cref="KdsHost"/> on a temp data folder, joined as Program joins it: the account's documents are written
/// first, then the host is created, the user signs in through the stand-in and the board starts.
/// </summary>
public sealed class KdsHostHarness : IAsyncDisposable
{
    public const string Email = "chef@cafe.test", Loc = "loc1", Domain = "CAFE";

    private KdsHostHarness(string root) => Root = root;

    public string Root { get; }
    public KdsHost Host { get; private set; } = null!;
    public KdsBoard Board => Host.Board;
    public KdsUi Ui => Host.Board.Ui;

    /// <summary>A data folder with one location; <paramref name="seed"/> writes more before the host starts.</summary>
    public static async Task<KdsHostHarness> StartAsync(Action<KdsHostHarness>? seed = null, bool signIn = true)
    {
        var h = new KdsHostHarness(Directory.CreateTempSubdirectory("kds-host-").FullName);
        Environment.SetEnvironmentVariable("VALNOREN_DATA", h.Root);
        h.PutData("userprofile.json", new JsonObject { ["locations"] = new JsonObject { [Loc] = new JsonObject { ["name"] = "Cafe" } } });
        h.PutData($"locations/{Loc}/profile.location.json", new JsonObject { ["name"] = "Cafe", ["domainName"] = Domain });
        h.PutData("orders.user.json", new JsonObject());
        seed?.Invoke(h);
        var layout = new AppDataLayout(h.Root);
        h.Host = KdsHost.Create(layout, new FileCoreLog(Path.Combine(h.Root, "kds.log")));
        if (signIn) await h.SignInAsync();
        return h;
    }

    /// <summary>The steps Program runs after the sign-in button.</summary>
    public async Task SignInAsync()
    {
        await Host.Auth.Gateway.SignInAsync(Email, "any password");
        await Host.OnSignedInAsync();
        Host.HumanSignedIn = true;
        await Host.Board.OnSignedInAsync();
        await Until(ui => !ui.Loading);
        await Settled();
    }

    /// <summary>
    /// Waits until the board has been quiet for a moment, so its start-up loads (each order's peek, then its fetch)
    /// have landed, as they have before a person's first tap.
    /// </summary>
    public async Task Settled(int quietMs = 250)
    {
        var last = Environment.TickCount64;
        void Seen(KdsUi _) => last = Environment.TickCount64;
        Board.Changed += Seen;
        try
        {
            for (var until = last + 5000; Environment.TickCount64 - last < quietMs && Environment.TickCount64 < until;)
                await Task.Delay(20);
        }
        finally { Board.Changed -= Seen; }
    }

    /// <summary>Writes a document of the signed-in account (data/users/{e-mail}/...).</summary>
    public void PutData(string rel, JsonNode doc) => Write(Path.Combine(Root, "data", "users", Email, rel), doc.ToJsonString());

    public JsonObject ReadData(string rel) => JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "data", "users", Email, rel)))!.AsObject();

    public string OrderPath(string id) => Path.Combine(Root, "orders", Domain, id.ToUpperInvariant() + ".order.json");

    public JsonObject ReadOrder(string id) => JsonNode.Parse(File.ReadAllText(OrderPath(id)))!.AsObject();

    public string PrefsPath => Path.Combine(Root, "kds-prefs.json");

    public JsonObject ReadPrefs() => JsonNode.Parse(File.ReadAllText(PrefsPath))!.AsObject();

    /// <summary>Edits a stored order and its orders-list entry, stamped newer so the board reads it again.</summary>
    public void EditOrder(string id, Action<JsonObject> doc, Action<JsonObject>? entry = null)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        var order = ReadOrder(id);
        doc(order);
        order["updatedAt"] = now;
        File.WriteAllText(OrderPath(id), order.ToJsonString());
        var list = ReadData("orders.user.json");
        entry?.Invoke(list[id]!.AsObject());
        list[id]!["updatedAt"] = now;
        PutData("orders.user.json", list);
    }

    /// <summary>An order in the orders list and its document; each line is (lineId, itemName, workflowStatus).</summary>
    public void PutOrder(string id, string status, params (string Line, string Name, string State)[] lines) =>
        PutOrder(id, status, null, lines);

    public void PutOrder(string id, string status, Action<JsonObject>? edit, params (string Line, string Name, string State)[] lines)
    {
        var now = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
        var list = File.Exists(Path.Combine(Root, "data", "users", Email, "orders.user.json")) ? ReadData("orders.user.json") : new JsonObject();
        var items = new JsonArray();
        var ids = new JsonArray();
        foreach (var (line, name, state) in lines)
        {
            items.Add(new JsonObject { ["lineId"] = line, ["itemId"] = "item-" + line, ["itemName"] = name, ["quantity"] = 1, ["workflowStatus"] = state });
            ids.Add(new JsonObject { ["id"] = "item-" + line, ["qty"] = 1 });
        }
        list[id] = new JsonObject
        {
            ["orderNumber"] = list.Count + 1, ["locationId"] = Loc, ["status"] = status, ["createdAt"] = now,
            ["updatedAt"] = now, ["itemIds"] = ids, ["orderType"] = "dine-in",
        };
        PutData("orders.user.json", list);
        var doc = new JsonObject
        {
            ["orderId"] = id, ["orderNumber"] = list.Count, ["locationId"] = Loc, ["status"] = status, ["createdAt"] = now,
            ["updatedAt"] = now, ["placedAt"] = now, ["orderType"] = "dine-in", ["items"] = items,
        };
        edit?.Invoke(doc);
        Write(OrderPath(id), doc.ToJsonString());
    }

    /// <summary>Waits until the board's state meets <paramref name="done"/>; fails after five seconds.</summary>
    public async Task<KdsUi> Until(Func<KdsUi, bool> done, int timeoutMs = 5000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (!done(Ui))
        {
            if (Environment.TickCount64 > until) throw new TimeoutException("board never reached the expected state");
            await Task.Delay(20);
        }
        return Ui;
    }

    /// <summary>
    /// Runs a test as Program runs the board: on one UI thread, so the board's continuations come back to it one at
    /// a time (the board keeps its state unlocked, as on the WPF dispatcher).
    /// </summary>
    public static async Task OnUiThread(Func<Task> test)
    {
        using var ui = new UiThread();
        await ui.Run(async () => { await test(); return 0; });
    }

    /// <summary>The app's window thread: one thread runs the board and every continuation it posts, in order.</summary>
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = [];

        public UiThread() => new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in _queue.GetConsumingEnumerable()) work(state);
        }) { IsBackground = true }.Start();

        public override void Post(SendOrPostCallback d, object? state)
        { try { _queue.Add((d, state)); } catch (InvalidOperationException) { /* closed: the test is over */ } }

        public Task<T> Run<T>(Func<Task<T>> work)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async _ => { try { done.SetResult(await work()); } catch (Exception e) { done.SetException(e); } }, null);
            return done.Task;
        }

        public Task Run(Action work) => Run(() => { work(); return Task.FromResult(0); });

        public void Dispose() => _queue.CompleteAdding();
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        Environment.SetEnvironmentVariable("VALNOREN_DATA", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
