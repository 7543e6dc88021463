namespace AionDropTracker.Services;

/// <summary>A main-story quest of the catalog (msq_catalog.json.gz).</summary>
public sealed record MsqQuest(int Id, string Name, string Kind, string Race, int Level, string Region,
    List<string> Objectives, List<string> Npcs, List<string> Locations);

/// <summary>A quest the catalog recognised in the quest panel, with the objective line under its title.</summary>
public sealed record MsqMatch(MsqQuest Quest, string Objective, double Score);

/// <summary>What the quest panel shows: the confirmed quest, or nothing yet.</summary>
public sealed record MsqUiState(string? Quest, string? Objective, string? Region, bool Confirmed, string Status, RoutePosition? Route)
{
    /// <summary>Before any quest is confirmed.</summary>
    public static MsqUiState Waiting => new(null, null, null, false, Lang.L("msqWaiting"), null);
}
