namespace Garvora.Auth
{
    /// <summary>Permission claims of a signed-in staff member.</summary>
    public sealed record PermissionClaims;

    /// <summary>Which access segments a staff member may see.</summary>
    public sealed record AccessSegmentsPolicy;
}

namespace Garvora.Auth.Net
{
    /// <summary>The authorised HTTP client of the platform (no remote host is called).</summary>
    public sealed class AuthHttp;
}

namespace Garvora.Auth.Storage
{
    /// <summary>A storage write the server refused, with its HTTP status and error code.</summary>
    public class S3WriteError(int status, string? code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string? Code { get; } = code;
    }
}

namespace Garvora.Auth.Aws
{
    /// <summary>A credentialed call while nobody is signed in.</summary>
    public class NotSignedInException() : Exception("not signed in");
}

namespace Garvora.Auth.UI
{
    /// <summary>Marker of the sign-in UI namespace.</summary>
    public static class UINamespace;
}

namespace Garvora.Auth.Ui
{
    /// <summary>Marker of the sign-in UI namespace (second spelling the code imports).</summary>
    public static class UiNamespace;
}
