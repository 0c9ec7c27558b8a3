// Stand-in: the session of the local sign-in (see Auth/AuthApp.cs). The identity is the signed-in
// e-mail, kept in session.json; there is no id token and no live socket.
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Config;
using Garvora.Core.Session;

namespace Garvora.Auth.Session;

/// <summary>Who is signed in, and the brand of the data folder.</summary>
public sealed class SessionManager : ISessionProviding
{
    private readonly string _file;
    private volatile string? _owner;

    public SessionManager(string file, BrandInfo brand)
    {
        _file = file;
        Brand = brand;
        try { _owner = (string?)(JsonNode.Parse(File.ReadAllText(file)) as JsonObject)?["email"]; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException) { }
    }

    public BrandInfo Brand { get; }

    public bool IsSignedIn => _owner is not null;

    public bool CloudWsEnabled => false;

    public string WsUrl => "";

    public Task<string> CurrentOwnerIdAsync(CancellationToken ct = default) =>
        _owner is { } o ? Task.FromResult(o) : Task.FromException<string>(new NotSignedInException());

    public Task<string?> CurrentUserSubAsync() => Task.FromResult(_owner);

    public Task<string?> CurrentIdTokenAsync() => Task.FromResult<string?>(null);

    internal void SignIn(string email)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, new JsonObject { ["email"] = email }.ToJsonString());
        _owner = email;
    }

    internal void SignOut()
    {
        File.Delete(_file);
        _owner = null;
    }
}
