using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValnoRen.Kitchen;

// The ticket flags arrive as already formatted display strings. These helpers
// only read them from the order JSON and format nothing themselves.
public static class KdsOrderFlags
{
  /// <summary>
  /// Only a JSON string counts. It is trimmed, and an empty or whitespace-only string yields null,
  /// as do numbers and booleans.
  /// </summary>
  public static string? Text(JsonNode? n)
  {
    var v = n is JsonValue j && j.GetValueKind() == JsonValueKind.String ? j.GetValue<string>().Trim() : null;
    return string.IsNullOrEmpty(v) ? null : v;
  }

  /// <summary>
  /// Only a JSON true literal. The string "true" or the number 1 give false.
  /// </summary>
  public static bool True(JsonNode? n) =>
    n is JsonValue j && j.GetValueKind() == JsonValueKind.True;

  public static string? BrandName(JsonNode? n) =>
    Text(n) ?? Text((n as JsonObject)?["name"]);
}
