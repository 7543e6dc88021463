using System.Collections.Generic;

// assist settings: per-class skill sets (a skill = an assist candidate with its alert +
// cooldown toggles) + a flat window-layout block, all fields defaulted.

namespace AionDropTracker.Services
{
    /// <summary>One candidate skill of the active class.</summary>
    public sealed class AssistSkill
    {
        public bool Alert { get; set; }
        /// <summary>
        /// a newly listed skill tracks its cooldown but stays silent until its alert is switched
        /// on.
        /// </summary>
        public bool Cooldown { get; set; } = true;
        // the player's own "warn X seconds before" for this skill; 0 = the panel-wide time.
        public int Warn { get; set; }
        // announce the buff the moment it goes up.
        public bool Start { get; set; }
    }

    /// <summary>
    /// json properties missing from a saved file keep these initializer values, so an old or
    /// partial settings file still loads fully defaulted.
    /// </summary>
    public sealed class AssistSettings
    {
        public bool Enabled { get; set; }
        public bool OnlyInFight { get; set; }
        public bool OnlyWhenActive { get; set; }
        public bool StayWhenHidden { get; set; }
        public bool Voice { get; set; }
        public bool Popup { get; set; }
        public bool Invert { get; set; }
        // lock the window in place.
        public bool Locked { get; set; }
        // show/track buffs the active class gives other classes' skills - on by default.
        public bool OthersBuffs { get; set; } = true;
        public string Class { get; set; } = "";
        // per-class candidate skills (id -> {alert, cooldown}). json round-trips int keys as strings.
        public Dictionary<int, AssistSkill> Skills { get; set; } = new();

        // voice: voice name ("" = none), style, per-alert remaining toggle, volume 0-100.
        public string VoiceName { get; set; } = "";
        public string VoiceStyle { get; set; } = "full";
        public bool SayRemaining { get; set; } = true;
        public int VoiceVolume { get; set; } = 65;

        public int CdWarn { get; set; } = 5;
        public int BuffWarn { get; set; } = 3;
        // seconds a "buff went up" popup stays (1-10).
        public int StartSec { get; set; } = 3;
        // the side hits must not land from: "front", "back" or "off".
        public string Side { get; set; } = "off";

        // window layout
        public string Mode { get; set; } = "both";
        public int Size { get; set; } = 110;
        public bool Horizontal { get; set; } = true;
        public bool ShowTimers { get; set; } = true;
        public int TimeFont { get; set; } = 90;
        public int IconOpacity { get; set; } = 100;
        /// <summary>
        /// NaN means no saved position; WPF treats a NaN Left or Top as unset and places the window
        /// itself.
        /// </summary>
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;

        /// <summary>The skill's entry, added with its defaults when the skill has none yet.</summary>
        public AssistSkill Settings(int id)
        {
            if (!Skills.TryGetValue(id, out var skill)) Skills[id] = skill = new AssistSkill();
            return skill;
        }
    }
}
