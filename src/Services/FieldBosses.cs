/*
 * Loads a fixed list of field bosses from an embedded JSON resource and keeps per-boss timers in a
 * JSON file under local application data. The static fields are initialized in declaration order:
 * the boss list, its NPC id set, the saved timers, and then a per-map last-seen table built from
 * those timers. Apply merges new timers for one map, can save the file, and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services
{
    internal static class FieldBosses
    {
        /// <summary>
        /// Returns false for a null id or for an id that is not any listed boss's NPC.
        /// </summary>
        internal static bool IsOpenWorld(long? npc) => npc is long n && Npcs.Contains(n);

        internal static event Action? Changed;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "field-bosses.json");

        private static List<Boss> Load()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AionDropTracker.field_bosses.json");
            if (stream == null) return new List<Boss>();
            return (JsonSerializer.Deserialize<List<JsonElement>>(stream) ?? new List<JsonElement>())
                .Select(x => new Boss(
                    x.GetProperty("id").GetInt32(),
                    x.GetProperty("map").GetInt32(),
                    x.GetProperty("mapSlug").GetString()!,
                    x.GetProperty("mapRu").GetString()!,
                    x.GetProperty("mapEn").GetString()!,
                    x.GetProperty("npc").GetInt32(),
                    x.GetProperty("ru").GetString()!,
                    x.GetProperty("en").GetString()!,
                    x.GetProperty("periodic").GetBoolean()))
                .ToList();
        }

        private static Dictionary<int, Timer> Read()
        {
            // In smoke mode no file is read and timers start empty.
            if (App.Smoke) return new Dictionary<int, Timer>();
            App.RecordUserDataRead();
            try
            {
                // A missing or malformed file gives an empty table instead of an error.
                return JsonSerializer.Deserialize<Dictionary<int, Timer>>(File.ReadAllText(FilePath)) ?? new Dictionary<int, Timer>();
            }
            catch
            {
                return new Dictionary<int, Timer>();
            }
        }

        internal static void Apply(int map, IReadOnlyList<(int Id, DateTimeOffset At)> times, bool save = true)
        {
            var now = DateTimeOffset.UtcNow;
            // Timers is the lock, so the timer update, the MapSeen update and the file write
            // happen as one step; Changed is raised after the lock is released.
            lock (Timers)
            {
                foreach (var (id, at) in times)
                    Timers[id] = new Timer(at, now);
                // The map is marked as seen even when times is empty.
                MapSeen[map] = now;
                if (save)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                        // The whole table is rewritten each time; a failed write is ignored and
                        // the in-memory change stays.
                        File.WriteAllText(FilePath, JsonSerializer.Serialize(Timers));
                    }
                    catch
                    {
                    }
                }
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Npcs and MapSeen read All and Timers, so they must stay below them.
        /// </summary>
        internal static readonly IReadOnlyList<Boss> All = Load();

        private static readonly HashSet<long> Npcs = All.Select(b => (long)b.Npc).ToHashSet();

        internal static readonly Dictionary<int, Timer> Timers = Read();

        /// <summary>
        /// Keeps the latest Seen per map for timers whose id matches a boss, so two bosses on map
        /// 20 seen at 10:00 and 10:05 give 10:05.
        /// </summary>
        internal static readonly Dictionary<int, DateTimeOffset> MapSeen = Timers
            .Join(All, t => t.Key, b => b.Id, (t, b) => (b.Map, t.Value.Seen))
            .GroupBy(x => x.Item1)
            .ToDictionary(g => g.Key, g => g.Max(x => x.Item2));

        internal static readonly int[] MapOrder = { 1010, 1011, 1110, 1111, 20, 22 };

        internal sealed record Boss(int Id, int Map, string MapSlug, string MapRu, string MapEn, int Npc, string Ru, string En, bool Periodic)
        {
            /// <summary>
            /// Any language other than "en" uses the Ru fields.
            /// </summary>
            public string Name => Lang.Language == "en" ? En : Ru;

            public string MapName => Lang.Language == "en" ? MapEn : MapRu;
        }

        internal sealed record Timer(DateTimeOffset At, DateTimeOffset Seen);
    }
}
