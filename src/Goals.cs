using System.Text.Json.Serialization;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The farm goal store: the current goal (goal.json) and the finished goals (goal-history.json),
/// both beside the config; and the goal's progress read from a farm session.
/// </summary>
public static class Goals
{
    static readonly string GoalPath = Path.Combine(AppContext.BaseDirectory, "goal.json");
    static readonly string HistoryPath = Path.Combine(AppContext.BaseDirectory, "goal-history.json");
    static readonly object Gate = new();

    /// <summary>One finished (or replaced) goal as the history shows it.</summary>
    public sealed record Entry(Guid Id, string Title, long Progress, long Target, DateTime Started, DateTime Ended,
        bool Done, GoalKind Kind, int ChallengeSeconds)
    {
        /// <summary>Progress against the target, plus the challenge length when it was one.</summary>
        [JsonIgnore] public string Summary => $"{(Done ? "✓" : "✗")} {Progress:#,0} / {Target:#,0}"
            + (ChallengeSeconds > 0 ? $" · {TimeSpan.FromSeconds(ChallengeSeconds):h\\:mm\\:ss}" : "");

        /// <summary>When it ran and for how long.</summary>
        [JsonIgnore] public string Details => $"{Started:g} – {Ended:g} ({(Ended - Started):d\\.hh\\:mm})";
    }

    /// <summary>One line under the goal: a part, a resource source or an ingredient.</summary>
    public sealed record Part(string Name, string Text, Brush Colour);

    /// <summary>The saved goal, or null when none is set (or in a smoke run).</summary>
    public static FarmGoal? Load()
    {
        if (App.Smoke) return null;
        try { return File.Exists(GoalPath) ? JsonSerializer.Deserialize<FarmGoal>(File.ReadAllText(GoalPath)) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Stores the current goal; null removes it.</summary>
    public static void Save(FarmGoal? goal)
    {
        if (App.Smoke) return;
        try
        {
            if (goal is null) File.Delete(GoalPath);
            else File.WriteAllText(GoalPath, JsonSerializer.Serialize(goal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Adds the goal to the history with the progress it reached, and marks it archived.</summary>
    public static void Keep(FarmGoal goal, long progress, DateTime at)
    {
        goal.Archived = true;
        lock (Gate)
        {
            var all = Read();
            all.Insert(0, new Entry(Guid.NewGuid(), goal.Title, progress, goal.Target, goal.StartedAt, at,
                goal.Done, goal.Kind, goal.ChallengeSeconds));
            Write(all);
        }
    }

    /// <summary>Finished goals, newest first.</summary>
    public static List<Entry> History()
    {
        lock (Gate) return Read();
    }

    public static void Delete(Guid id)
    {
        lock (Gate)
        {
            var all = Read();
            if (all.RemoveAll(e => e.Id == id) > 0) Write(all);
        }
    }

    // A smoke run keeps its history in memory, so tests never touch the user's file.
    static List<Entry>? _smokeHistory;

    static List<Entry> Read()
    {
        if (App.Smoke) return new List<Entry>(_smokeHistory ??= new List<Entry>());
        try { return File.Exists(HistoryPath) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(HistoryPath)) ?? new() : new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    static void Write(List<Entry> all)
    {
        if (App.Smoke) { _smokeHistory = all; return; }
        try { File.WriteAllText(HistoryPath, JsonSerializer.Serialize(all)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The session's own count of what the goal measures, before <see cref="FarmGoal.From"/> is taken
    /// off. A time goal counts session seconds; a multi-goal the sum of its parts.
    /// </summary>
    public static long Raw(FarmGoal goal, FarmSession s, ClientNames names)
    {
        if (goal.IsMulti) return goal.Parts().Sum(p => Math.Min(p.Need, Items(s, p.Account)));
        return goal.Kind switch
        {
            GoalKind.Item or GoalKind.Resource => Items(s, goal.Subject),
            GoalKind.Kills => s.KillCount,
            // A kill of an NPC the names table lacks is counted under "NPC {id}".
            GoalKind.Mob => s.Kills.GetValueOrDefault(names.NpcName(goal.Subject) ?? goal.SubjectName, s.Kills.GetValueOrDefault($"NPC {goal.Subject}")),
            GoalKind.Kinah => s.Kinah,
            GoalKind.Loot => s.Profit,
            GoalKind.Experience => s.Experience,
            GoalKind.Abyss => s.Abyss,
            GoalKind.Recipe => s.Made.GetValueOrDefault(goal.Subject),
            GoalKind.PvpKills => s.PersonalKills,
            GoalKind.PvpAp => s.PersonalAp,
            GoalKind.Time => s.Seconds,
            _ => 0,
        };
    }

    /// <summary>Gathered since the goal was set; a time goal in minutes. A multi-goal counts its
    /// parts from zero, since each part is capped at its own need.</summary>
    public static long Progress(FarmGoal goal, FarmSession s, ClientNames names)
    {
        if (goal.IsMulti) return Raw(goal, s, names);
        var gained = Math.Max(0, Raw(goal, s, names) - goal.From);
        return goal.Kind == GoalKind.Time ? gained / 60 : gained;
    }

    /// <summary>Reached: every part of a multi-goal has its need, any other goal its target.</summary>
    public static bool Completed(FarmGoal goal, FarmSession s, ClientNames names) => goal.IsMulti
        ? goal.Parts().All(p => Items(s, p.Account) >= p.Need)
        : Progress(goal, s, names) >= goal.Target;

    /// <summary>The parts of a multi-goal, each with its count against its need.</summary>
    public static List<Part> Each(FarmGoal goal, FarmSession s, ClientNames names) =>
        goal.Parts().Select(p =>
        {
            var have = Items(s, p.Account);
            return new Part(names.ItemName(p.Account) ?? p.Server, $"{Math.Min(have, p.Need):#,0} / {p.Need:#,0}",
                Themes.Brush(have >= p.Need ? "Good" : "Dim"));
        }).ToList();

    /// <summary>Where the resource of a resource goal came from in this session, largest first.</summary>
    public static List<Part> Breakdown(FarmGoal goal, FarmSession s, ClientNames names) =>
        s.Loot.Where(l => l.ItemId == goal.Subject)
            .GroupBy(l => l.Source.Length == 0 ? "other" : l.Source)
            .Select(g => (Source: g.Key, Count: g.Sum(l => l.Count)))
            .OrderByDescending(g => g.Count)
            .Select(g => new Part(Lang.L("lootSrc" + g.Source), $"{g.Count:#,0}", Themes.Brush("Dim")))
            .ToList();

    /// <summary>What a recipe goal still needs to buy or gather for the runs left, with what the
    /// session already holds.</summary>
    public static List<Part> Needed(FarmGoal goal, FarmSession s, ClientNames names, Recipes recipes)
    {
        var left = Math.Max(0, goal.Target - Progress(goal, s, names));
        if (left == 0) return new();
        return recipes.Shopping(goal.Subject, left).Select(n =>
        {
            var have = Items(s, n.Item);
            return new Part(names.ItemName(n.Item) ?? $"{n.Item}", $"{Math.Min(have, n.Count):#,0} / {n.Count:#,0}",
                Themes.Brush(have >= n.Count ? "Good" : "Dim"));
        }).ToList();
    }

    /// <summary>How many of an item the session has looted.</summary>
    static long Items(FarmSession s, int itemId) => s.Loot.Where(l => l.ItemId == itemId).Sum(l => l.Count);
}
