// Stand-in: sign-in of the platform. There is no identity server: any e-mail and password sign
// in, the e-mail (trimmed, lower-case) names the account whose folder users/{e-mail}/ is read, and
// sign-out clears it. The session is kept in {data folder}/session.json. Storage, secrets and the
// brand all point at the local data folder (VALNOREN_DATA, else the user's local app data + ValnoRen).
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>Options of the social sign-in buttons (none are offered by the local sign-in).</summary>
public sealed record SocialSignInOptions;

/// <summary>The signed-in services of an app.</summary>
public sealed class AuthServices(IS3Storing storage, SessionManager sessions, ISecretStore secrets, SwrCache cache, AuthHttp http,
    IStaffLocationScope? staffScope, AuthGateway gateway)
{
    public IS3Storing Storage { get; } = storage;
    public SessionManager Sessions { get; } = sessions;
    public ISecretStore Secrets { get; } = secrets;
    public SwrCache Cache { get; } = cache;
    public AuthHttp Http { get; } = http;
    public IStaffLocationScope? StaffScope { get; } = staffScope;
    public AuthGateway Gateway { get; } = gateway;
}

public static class GarvoraAuthApp
{
    /// <summary>Builds the services over the local data folder.</summary>
    public static AuthServices Create(string app, SocialSignInOptions? social, ICoreLog log)
    {
        var root = AppDataLayout.Default().Root;
        var brand = Brands.Local(root);
        var sessions = new SessionManager(Path.Combine(root, "session.json"), brand);
        return new AuthServices(new FileS3Storage(root, brand.OrdersPublicBase), sessions, new FileSecretStore(Path.Combine(root, "secrets")),
            new SwrCache(), new AuthHttp(), null, new AuthGateway(sessions));
    }
}

/// <summary>Signs the human in and out.</summary>
public sealed class AuthGateway(SessionManager sessions)
{
    /// <summary>Any password is accepted; a blank e-mail names no account and is refused.</summary>
    public Task SignInAsync(string email, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("e-mail required", nameof(email));
        sessions.SignIn(email.Trim().ToLowerInvariant());
        return Task.CompletedTask;
    }

    public Task SignOutAsync()
    {
        sessions.SignOut();
        return Task.CompletedTask;
    }
}
