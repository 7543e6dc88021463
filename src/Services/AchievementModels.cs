/*
 * Loads an achievement catalog from a gzip-compressed JSON resource embedded in the assembly into
 * an id-keyed dictionary, and sorts its entries into pass level tracks, pass missions and regular
 * achievements. Static helpers choose localized text by Lang.Language, turn group suffixes into
 * display labels and find the current step. TryPacket and TrySnapshot parse fixed-layout binary
 * messages into progress records. AchievementProgress and AchievementCache hold progress per
 * character, keyed first by a string and then by achievement id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace AionDropTracker.Services
{
    internal sealed class AchievementProgress
    {
        public uint Count { get; set; }
        public byte StepIndex { get; set; }
        public DateTime PacketTimeUtc { get; set; }
        public bool Pinned { get; set; }
        public DateTime? MissionCompletedAtUtc { get; set; }
    }

    internal sealed class AchievementCache
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// The outer key is a string and the inner key is an achievement id that maps to its
        /// progress.
        /// </summary>
        public Dictionary<string, Dictionary<uint, AchievementProgress>> Characters { get; set; } = new();
        public Dictionary<string, DateTime> Snapshots { get; set; } = new();
    }

    internal sealed class AchievementCatalog
    {
        private readonly Dictionary<uint, AchievementDefinition> _byId;
        internal System.Collections.Generic.IReadOnlyDictionary<uint, AchievementDefinition> ById => _byId;
        /// <summary>
        /// Throws InvalidDataException when the embedded resource is absent, and ToDictionary
        /// throws if two entries share an id, so catalog ids must be unique.
        /// </summary>
        internal AchievementCatalog()
        {
            using var raw = typeof(AchievementCatalog).Assembly.GetManifestResourceStream("AionDropTracker.achievements_catalog.json.gz")
                             ?? throw new InvalidDataException("Achievement catalog missing");
            using var z = new GZipStream(raw, CompressionMode.Decompress);
            using var json = JsonDocument.Parse(z);
            _byId = json.RootElement.GetProperty("achievements").EnumerateArray().Select(Read)
                .ToDictionary(x => (uint)x.Id);
        }
        /// <summary>
        /// Required properties are id, race, objType, objValues and steps, each step with its
        /// title, desc and rewards, and GetProperty throws when any of them is missing. Set and
        /// group fall back to an empty string, and name and category are read only when they are
        /// JSON objects.
        /// </summary>
        private static AchievementDefinition Read(JsonElement e)
        {
            var c = e.GetProperty("category");
            AchievementText? name = e.TryGetProperty("name", out var n) && n.ValueKind==JsonValueKind.Object ? Text(n) : null;
            return new(e.GetProperty("id").GetInt32(), e.GetProperty("race").GetString() ?? "None",
                       c.ValueKind==JsonValueKind.Object ? Text(c) : null!, name!,
                       e.TryGetProperty("set", out var set) ? set.GetString() ?? "" : "",
                       e.TryGetProperty("group", out var group) ? group.GetString() ?? "" : "",
                       e.GetProperty("objType").GetString() ?? "",
                       e.GetProperty("objValues").EnumerateArray().Select(x=>x.GetString()??"").ToArray(),
                       e.GetProperty("steps").EnumerateArray().Select(s=>new AchievementStep(
                           s.GetProperty("step").GetInt32(), s.GetProperty("count").GetInt32(),
                           Text(s.GetProperty("title")), Text(s.GetProperty("desc")),
                           s.GetProperty("rewards").EnumerateArray().Select(r=>new AchievementReward(
                               r.GetProperty("item").GetString(), r.GetProperty("id").GetInt32(),
                               r.GetProperty("count").GetInt32(), r.GetProperty("ru").GetString(),
                               r.GetProperty("en").GetString())).ToArray())).ToArray());
        }
        internal AchievementDefinition? Find(uint id) => _byId.GetValueOrDefault(id);
        internal bool Contains(uint id) => _byId.ContainsKey(id);
        /// <summary>
        /// An entry counts as a pass when either marker appears in Set, ignoring case.
        /// </summary>
        internal static bool IsPass(AchievementDefinition d) =>
            d.Set.Contains("BattlePass_Mission_", StringComparison.OrdinalIgnoreCase) ||
            d.Set.Contains("EventPass_Mission_", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A pass entry with more than one step is a level track, and the remaining pass entries
        /// are missions.
        /// </summary>
        internal static bool IsLevelTrack(AchievementDefinition d) => IsPass(d) && d.Steps.Length > 1;
        /// <summary>
        /// A null category fails the pattern, and at least one step must have a non-blank Russian
        /// title.
        /// </summary>
        internal static bool IsAchievement(AchievementDefinition d) => !IsPass(d) &&
            (d.Category?.Ru is "Рост" or "Испытание" or "Исследование" or "Столкновение" or "Ресурсы") &&
            d.Steps.Any(s => !string.IsNullOrWhiteSpace(s.Title.Ru));
        /// <summary>
        /// Race Light or Dark keeps only that race's tracks, and any other value keeps every race.
        /// Each set keeps only its lowest-id track, and the results are ordered ordinally by set.
        /// </summary>
        internal IEnumerable<AchievementDefinition> PassTracks(string race) =>
            _byId.Values.Where(d=>IsLevelTrack(d) && (race is not ("Light" or "Dark") || d.Race==race))
                .GroupBy(d=>d.Set).Select(g=>g.OrderBy(d=>d.Id).First())
                .OrderBy(d=>d.Set, StringComparer.Ordinal);
        /// <summary>
        /// Missions are the non-track pass entries of the track's set that have a Russian title or
        /// description on some step, ordered by id.
        /// </summary>
        internal IEnumerable<AchievementDefinition> PassMissions(AchievementDefinition track) =>
            _byId.Values.Where(d=>IsPass(d) && d.Set==track.Set && !IsLevelTrack(d) &&
                d.Steps.Any(s=>!string.IsNullOrWhiteSpace(s.Title.Ru) || !string.IsNullOrWhiteSpace(s.Desc.Ru))).OrderBy(d=>d.Id);
        /// <summary>
        /// Uses English only when Lang.Language is exactly "en" and Russian otherwise, and a null
        /// text or a null language value yields an empty string.
        /// </summary>
        internal static string Local(AchievementText? value) => Lang.Language == "en" ? value?.En ?? "" : value?.Ru ?? "";
        /// <summary>
        /// Matches the text after the last underscore of Group, or the whole of Group when it has
        /// no underscore. For example, a group ending in "_Seal" gives "Dungeons" in English.
        /// Matching is case-sensitive, and an unknown suffix gives an empty string.
        /// </summary>
        internal static string Subcategory(AchievementDefinition d) => d.Group.Substring(d.Group.LastIndexOf('_') + 1) switch {
            "Field" => Lang.Language=="en" ? "Combat zones" : "Боевые локации",
            "Imprint" => Lang.Language=="en" ? "Kibelysks" : "Кибелиски",
            "Fieldevent" => Lang.Language=="en" ? "Shugo Festival" : "Фестиваль Шиго",
            "Garrison" => Lang.Language=="en" ? "Garrisons" : "Гарнизоны",
            "Seal" => Lang.Language=="en" ? "Dungeons" : "Подземелья",
            "Accomplish" => Lang.Language=="en" ? "Quests" : "Задания",
            "Complete" => Lang.Language=="en" ? "Progression" : "Развитие",
            "Custom" => Lang.Language=="en" ? "Special achievements" : "Особые достижения",
            "Combat" => Lang.Language=="en" ? "Combat" : "Бои",
            "Hunt" => Lang.Language=="en" ? "Hunting" : "Охота",
            "Boss" => Lang.Language=="en" ? "Bosses" : "Боссы",
            "Kraocave" => Lang.Language=="en" ? "Krao Cave" : "Пещера Крао",
            "Draupnir" => Lang.Language=="en" ? "Draupnir" : "Драупнир",
            "Urugugu" => Lang.Language=="en" ? "Urugugu Canyon" : "Каньон Уругу",
            "Bakron" => Lang.Language=="en" ? "Bakron" : "Бакрон",
            "Firetemple" => Lang.Language=="en" ? "Fire Temple" : "Храм огня",
            "Horn" => Lang.Language=="en" ? "Horn" : "Рог",
            "Rudra" => Lang.Language=="en" ? "Rudra" : "Рудра",
            "Collect" => Lang.Language=="en" ? "Collection" : "Коллекция",
            "Use" => Lang.Language=="en" ? "Use" : "Использование",
            "Enhance" => Lang.Language=="en" ? "Enhancement" : "Усиление",
            "Gather" => Lang.Language=="en" ? "Gathering" : "Сбор",
            "Craft" => Lang.Language=="en" ? "Crafting" : "Создание",
            _ => "",
        };
        /// <summary>
        /// Step numbers are one-based, so index 1 selects Step 2. When no step matches and the
        /// index is at or past the step count, the last step is returned, e.g. three steps and
        /// index 5 give step 3. An unmatched index inside that range gives null.
        /// </summary>
        internal static AchievementStep? Current(AchievementDefinition definition, byte zeroBased) =>
            definition.Steps.FirstOrDefault(s => s.Step == zeroBased + 1)
            ?? (zeroBased < definition.Steps.Length ? null : definition.Steps.LastOrDefault());
        /// <summary>
        /// Joins rewards with commas and adds the count only when it is above one, so counts 3 and
        /// 1 give "A ×3, B".
        /// </summary>
        internal static string RewardsText(AchievementStep step) =>
            string.Join(", ", step.Rewards.Select(r => (Lang.Language=="en"?r.En:r.Ru) + (r.Count>1?" ×"+r.Count:"")));
        /// <summary>
        /// Accepts only 20-byte messages that start with the three fixed bytes. Offsets 3–6 and
        /// 7–10 are read as two little-endian uints, 11–18 as Unix milliseconds, and byte 19 as the
        /// final field.
        /// </summary>
        internal static bool TryPacket(ReadOnlySpan<byte> b, out AchievementPacket packet)
        {
            packet = null!;
            if (b.Length != 20 || b[0] != 0x84 || b[1] != 0x56 || b[2] != 1) return false;
            // A value above long.MaxValue turns negative in this cast. FromUnixTimeMilliseconds
            // then throws for the out-of-range time, and the catch returns false.
            var ms = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(11, 8));
            try { packet = new AchievementPacket(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(3, 4)), System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(7, 4)), DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime, b[19]); return true; }
            catch { return false; }
        }
        internal static bool TrySnapshot(ReadOnlySpan<byte> b, DateTime receivedUtc, long identityEpoch, out AchievementSnapshot? snapshot)
        {
            snapshot = null;
            // The length check ensures there is at least one byte for the varint count at offset
            // 2.
            if (b.Length < 3 || b[0]!=0x83 || b[1]!=0x56) return false;
            // Each record takes 17 bytes, so a count of 2 after a one-byte varint needs 34 more
            // bytes, 37 in total. Both checks run before the array is allocated, and the length
            // check keeps every slice below in range.
            var pointer = 2; if (!TryVarint(b, ref pointer, out var count) || count>100000 || (long)count*17>b.Length-pointer) return false;
            var records = new AchievementSnapshotRecord[(int)count];
            for (int i=0;i<records.Length;i++)
            {
                var id=System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(pointer,4));
                var count2=System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(pointer+4,4));
                var ms=System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(pointer+8,8));
                // Record layout is id, count, Unix milliseconds, then one step byte.
                var step=b[pointer+16]; pointer+=17;
                // The checked cast throws for times above long.MaxValue, and the catch then
                // rejects the whole snapshot.
                try { records[i]=new(id,count2,DateTimeOffset.FromUnixTimeMilliseconds(checked((long)ms)).UtcDateTime,step);}catch{return false;}
            }
            // Bytes after the last record are copied into Tail, and the receive time is converted
            // to UTC.
            snapshot=new(records,b.Slice(pointer).ToArray(),receivedUtc.ToUniversalTime(),identityEpoch); return true;
        }
        /// <summary>
        /// Reads a base-128 varint with the low group first and at most five bytes, e.g. 0xAC 0x02
        /// gives 44 + 2×128 = 300. A fifth byte with any of its top four bits set would not fit in
        /// 32 bits and fails. Input that ends before a byte without the continuation bit also
        /// fails. The pointer stays advanced after a failure.
        /// </summary>
        private static bool TryVarint(ReadOnlySpan<byte> b,ref int p,out uint value)
        { value=0;int shift=0;for(int i=0;i<5&&p<b.Length;i++){var x=b[p++];if(i==4&&(x&0xF0)!=0) return false; value|=(uint)(x&0x7F)<<shift;if((x&0x80)==0)return true;shift+=7;} return false; }
        /// <summary>
        /// Each language is kept only when it is a JSON string, and any other value becomes null.
        /// </summary>
        internal static AchievementText Text(JsonElement x) => new((x.TryGetProperty("ru",out var ru)&&ru.ValueKind==JsonValueKind.String)?ru.GetString():null, (x.TryGetProperty("en",out var en)&&en.ValueKind==JsonValueKind.String)?en.GetString():null);
    }
}
