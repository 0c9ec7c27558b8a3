namespace Garvora.Voice;

/// <summary>The app's hook that runs a recognised voice command.</summary>
public interface IVoiceActionHandler
{
    Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default);
}

/// <summary>What the recogniser may match against: the app's compact context.</summary>
public interface IVoiceContextProvider
{
    string Locale();
    IReadOnlyList<CategoryCompact> MenuData();
    IReadOnlyList<LocationCompact> Locations();
    string CurrentPage();
    string AppContext();
}

/// <summary>A recognised command: action ("app_intent"), intent, target and value.</summary>
public sealed record VoiceCommand(string Action, string? Intent = null, string? Target = null, string? Value = null);

/// <summary>What running a command gave.</summary>
public abstract record VoiceOutcome
{
    public sealed record Ok(string Message) : VoiceOutcome;

    public sealed record Failed(string Message) : VoiceOutcome;

    public sealed record NotSupported : VoiceOutcome;

    public static VoiceOutcome NotSupportedHere { get; } = new NotSupported();
}

public sealed record CategoryCompact
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public IReadOnlyList<MenuItemCompact> Items { get; init; } = [];
}

public sealed record MenuItemCompact
{
    public required string Id { get; init; }
    public required string Name { get; init; }
}

public sealed record LocationCompact
{
    public required string Id { get; init; }
    public required string Name { get; init; }
}
