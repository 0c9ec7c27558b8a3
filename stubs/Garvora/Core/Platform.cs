namespace Garvora.Core.Platform;

/// <summary>Named secret blobs (synchronous).</summary>
public interface ISecretStore
{
    string? Read(string name);
    void Write(string name, string value);
    void Delete(string name);
}

/// <summary>One file per secret name under <paramref name="dir"/>.</summary>
public sealed class FileSecretStore(string dir) : ISecretStore
{
    private string PathOf(string name) => Path.Combine(dir, name + ".secret");

    public string? Read(string name) => File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : null;

    public void Write(string name, string value)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(PathOf(name), value);
    }

    public void Delete(string name) => File.Delete(PathOf(name));
}

/// <summary>The app's data folder; created when missing.</summary>
public sealed class AppDataLayout
{
    public AppDataLayout(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>The folder named by VALNOREN_DATA when set, else the user's local application data folder + "ValnoRen".</summary>
    public static AppDataLayout Default() => new(Environment.GetEnvironmentVariable("VALNOREN_DATA") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValnoRen"));
}
