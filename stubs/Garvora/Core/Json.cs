using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Core.Json;

/// <summary>Base of the wire records: camelCase on the wire, PascalCase in .NET, unknown fields ignored.</summary>
public abstract record WireModel;

/// <summary>The canonical wire JSON settings and the helpers over them.</summary>
public static class GarvoraJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Parses <paramref name="json"/>; a bad document or a JSON <c>null</c> throws <see cref="JsonException"/>.</summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException($"null {typeof(T).Name} document");

    /// <summary>False on null input or a bad document; never throws.</summary>
    public static bool TryDeserialize<T>(string? json, [NotNullWhen(true)] out T? value)
    {
        value = default;
        if (json is null) return false;
        try { value = JsonSerializer.Deserialize<T>(json, Options); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return false; }
        return value is not null;
    }
}
