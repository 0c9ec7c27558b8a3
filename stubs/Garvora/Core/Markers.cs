// Namespaces the code imports but uses no type of; one small type each so the imports resolve.

namespace Garvora.Core.Pos
{
    /// <summary>Marker of the POS namespace.</summary>
    public static class PosNamespace;
}

namespace Garvora.Core.Errors
{
    /// <summary>Marker of the errors namespace.</summary>
    public static class ErrorsNamespace;
}

namespace Garvora.Core.Compat
{
    /// <summary>Marker of the compatibility namespace.</summary>
    public static class CompatNamespace;
}
