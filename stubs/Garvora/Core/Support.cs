namespace Garvora.Core.Support;

/// <summary>One-line log of the platform and the app (tag = subsystem, e.g. "kds", "sync").</summary>
public interface ICoreLog
{
    void Info(string tag, string message);
    void Warn(string tag, string message);
}

/// <summary>Appends each line to a text file (and to the debug output); a failed write is dropped.</summary>
public sealed class FileCoreLog(string path) : ICoreLog
{
    private readonly object _gate = new();

    public void Info(string tag, string message) => Write("INFO", tag, message);

    public void Warn(string tag, string message) => Write("WARN", tag, message);

    private void Write(string level, string tag, string message)
    {
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{tag}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        lock (_gate)
        {
            try { File.AppendAllText(path, line + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

/// <summary>Kinds of typed platform errors.</summary>
public enum CoreErrorKind { Bridge, ObjectMissing }

/// <summary>A typed platform error; <see cref="CoreErrorKind.ObjectMissing"/> is a stored object that does not exist.</summary>
public class GarvoraCoreException(CoreErrorKind kind, string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    public CoreErrorKind Kind { get; } = kind;
    public int? StatusCode { get; } = statusCode;
}
