using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services
{
    /// <summary>
    /// An optional objective for a farm. <see cref="Done"/> becomes true once the player has gathered enough.
    /// </summary>
    public class FarmGoal
    {
        // Built on demand, not at startup.
        private static readonly Lazy<ClientNames> DisplayNames = new(() => new ClientNames());

        public GoalKind Kind { get; set; }
        public int Subject { get; set; }

        /// <summary>How much of the subject is needed.</summary>
        public long Target { get; set; } = 1;

        /// <summary>Parts of a multi-goal, one <c>{account}\t{server}\t{target}</c> each.</summary>
        public List<string> Several { get; set; } = new();

        /// <summary>
        /// True for any non-empty list, even if every entry is malformed and Parts yields nothing.
        /// </summary>
        [JsonIgnore] public bool IsMulti => Several.Count > 0;

        public string SubjectName { get; set; } = "";

        /// <summary>The parsed entries of <see cref="Several"/>; malformed ones are skipped.</summary>
        public IEnumerable<(int Account, string Server, long Need)> Parts()
        {
            foreach (var raw in Several)
            {
                // "3\tEU\t500" yields (3, "EU", 500). "x\tEU\t5" is skipped, and fields after the
                // third are ignored.
                var p = raw.Split('\t');
                if (p.Length >= 3 && int.TryParse(p[0], out var a) && long.TryParse(p[2], out var n))
                {
                    yield return (a, p[1], n);
                }
            }
        }

        /// <summary>Log offset counting starts from.</summary>
        public long From { get; set; }

        /// <summary>Length of a timed challenge; zero when the goal is not one.</summary>
        public int ChallengeSeconds { get; set; }
        public DateTime? ChallengeStarted { get; set; }
        [JsonIgnore] public bool IsChallenge => ChallengeSeconds > 0;

        /// <summary>Seconds left of a running challenge window; null when this goal isn't one or hasn't started.</summary>
        public int? Left()
        {
            if (!IsChallenge || ChallengeStarted is not { } started)
            {
                return null;
            }
            // Elapsed time is truncated to whole seconds and measured against local time, so
            // ChallengeStarted must be local too. A 600-second challenge 90.7 seconds in leaves
            // 510; past the end it stays at 0.
            var elapsed = (int)(DateTime.Now - started).TotalSeconds;
            return Math.Max(0, ChallengeSeconds - elapsed);
        }

        public bool Done { get; set; }
        public bool Failed { get; set; }

        public bool Archived { get; set; }

        /// <summary>
        /// Defaults to creation time; a stored value replaces it on deserialization.
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.Now;

        public string Title
        {
            get
            {
                // A multi-goal ignores Kind and always gets the generic title.
                if (IsMulti)
                {
                    return Lang.L("cs472");
                }
                // Only English looks up client names, falling back to SubjectName. Other languages
                // use SubjectName directly. The name table is built the first time an English
                // item, mob, resource or recipe title is read.
                return Kind switch
                {
                    GoalKind.Item => Lang.Language == "en" ? (DisplayNames.Value.ItemName(Subject) ?? SubjectName) : SubjectName,
                    GoalKind.Mob => Lang.Language == "en" ? (DisplayNames.Value.NpcName(Subject) ?? SubjectName) : SubjectName,
                    GoalKind.Resource => Lang.Language == "en" ? (DisplayNames.Value.ItemName(Subject) ?? SubjectName) : SubjectName,
                    GoalKind.Recipe => Lang.L("cs473", (Lang.Language == "en" ? (DisplayNames.Value.ItemName(Subject) ?? SubjectName) : SubjectName)),
                    GoalKind.Kills => Lang.L("cs092"),
                    GoalKind.Kinah => Lang.L("cs474"),
                    GoalKind.Loot => Lang.L("cs396"),
                    GoalKind.Experience => Lang.L("cs095"),
                    GoalKind.Abyss => Lang.L("cs097"),
                    GoalKind.PvpKills => Lang.L("cs096"),
                    GoalKind.PvpAp => "PvP AP",
                    GoalKind.Time => Lang.L("cs098"),
                    _ => Lang.L("cs475"),
                };
            }
        }
    }
}
