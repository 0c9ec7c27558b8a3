using Garvora.Core.Platform;

namespace ValnoRen.Station;

/// <summary>
/// <see cref="IKdsStationStore"/> поверх <see cref="ISecretStore"/> ядра.
/// </summary>
public sealed class SecretKdsStationStore(ISecretStore secrets, string name = "kds-station") : IKdsStationStore
{
    /// <summary>
    /// The whole station state is a single secret entry under the given name, overwritten on every
    /// Save.
    /// </summary>
    public string? Load() => secrets.Read(name);

    public void Save(string json) => secrets.Write(name, json);

    public void Delete() => secrets.Delete(name);
}

/// <summary>Хранилище в памяти для тестов и нужд без сохранения.</summary>
public sealed class MemoryKdsStationStore : IKdsStationStore
{
    public string? Json { get; private set; }

    public string? Load() => Json;

    public void Save(string json) => Json = json;

    public void Delete() => Json = null;
}
