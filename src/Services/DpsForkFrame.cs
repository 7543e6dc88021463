using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// A JsonElement is unusable once its owning JsonDocument is disposed.
/// </summary>
internal sealed record DpsParty(JsonElement Members, double? UpdatedAt);

internal sealed record DpsBossRef(long Id, DpsTarget Target);
