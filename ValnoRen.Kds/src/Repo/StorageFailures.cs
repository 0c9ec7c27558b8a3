using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Garvora.Auth.Storage;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace ValnoRen.Repo;

/// <summary>Транспортные сбои отделены от несуществующих файлов.</summary>
public static class StorageFailures
{
    private static readonly Regex ListBucketDenied = new(
        @"not authorized to perform:\s*s3:ListBucket on resource:\s*(?:""|&quot;)?(arn:aws:s3:::[^""&\s,<]+)",
        RegexOptions.CultureInvariant);

    public static bool IsStorageNotFound(Exception e) =>
        e is GarvoraCoreException { Kind: CoreErrorKind.Bridge, StatusCode: 404 }
        || e is GarvoraCoreException { Kind: CoreErrorKind.ObjectMissing }
        || StorageErrors.IsNotFound(e);

    /// <summary>Transport failure stays fatal; supported not-found answers use the caller's empty document.</summary>
    public static T EmptyWhenMissing<T>(Exception e, T empty)
    {
        if (IsStorageNotFound(e))
        {
            return empty;
        }

        // Rethrows with the original stack trace; the return that follows is never reached and
        // only satisfies the compiler.
        ExceptionDispatchInfo.Capture(e).Throw();
        return empty;
    }

    /// <summary>
    /// Отказ в s3:ListBucket на этот же бакет: так хранилище отвечает на отсутствующий файл.
    /// </summary>
    public static bool IsMaskedNotFound(Exception e, string bucket)
    {
        // A 403 status or an AccessDenied code alone is enough to proceed to the message check.
        if (e is not S3WriteError write || (write.Status != 403 && write.Code != "AccessDenied"))
        {
            return false;
        }

        var match = ListBucketDenied.Match(write.Message);
        // The denied resource must equal this exact bucket; a denial on any other bucket is not
        // treated as a missing file.
        return match.Success && match.Groups[1].Value == $"arn:aws:s3:::{bucket}";
    }

    public static bool IsOptionalFileMissing(Exception e, string bucket) =>
        IsStorageNotFound(e) || IsMaskedNotFound(e, bucket);
}
