namespace AionDropTracker.Services;

/// <summary>Overlay presentation rules that are testable without starting WPF.</summary>
internal static class OverlayPresentation
{
    /// <summary>
    /// Base with a positive bonus gives "135(+40)", and a zero bonus gives just "135". The total is
    /// used only when there is no base, and its bonus is then dropped. Without either, the result
    /// is "—", or "—(+40)" when only a bonus is known.
    /// </summary>
    internal static string Aether(CharacterResources resources, uint? total)
    {
        var culture = Lang.Culture;
        // A known base wins over the total, even when the total is larger (base 135, total 175
        // gives "135(+40)").
        if (resources?.AetherBase is { } aether)
        {
            return resources.AetherExtra is { } bonus && bonus > 0
                ? $"{aether.ToString("N0", culture)}(+{bonus.ToString("N0", culture)})"
                : aether.ToString("N0", culture);
        }
        if (total is { } k)
        {
            return k.ToString("N0", culture);
        }
        // Reached with a null resources object as well; the null-conditional turns that into a
        // plain "—".
        return resources?.AetherExtra is { } only
            ? "—(+" + only.ToString("N0", culture) + ")"
            : "—";
    }

    /// <summary>The distribution metric for a PartyDps player. Deaths read <see cref="DpsPlayer.Deaths"/>,
    /// healing reads <see cref="DpsPlayer.HealTotal"/>, everything else damage.</summary>
    internal static double MetricValue(DpsPlayer p, string metric) => metric switch
    {
        "healing" => p.HealTotal,
        "deaths" => p.Deaths,
        _ => p.Damage,
    };

    /// <summary>PartyDps rows for a metric: matching players, own row optionally first, top N by the
    /// metric. DPS rows also survive when DPS is off but a per-second or total signal is visible;
    /// healing rows survive by HealTotal; death rows by Deaths > 0. <paramref name="others"/> false
    /// collapses to own-only (first-combat detection can be delayed).</summary>
    internal static DpsPlayer[] MetricRows(IEnumerable<DpsPlayer> players, string metric,
        Func<DpsPlayer, bool> mine, bool others, bool pinOwn, bool showHps, bool showHealing, int take)
        => players
            .Where(p => mine(p) || (others
                && (p.Damage > 0 || MetricValue(p, metric) > 0
                    || (showHps && p.Hps > 0) || (showHealing && p.HealTotal > 0))))
            .OrderByDescending(p => pinOwn && mine(p))
            .ThenByDescending(p => MetricValue(p, metric))
            .Take(take)
            .ToArray();

    /// <summary>Whether a healing row should show: the self-heal scope, My-DPS-off own-only mode
    /// having no other rows, and (optionally) positive values only.</summary>
    internal static bool ShowsHeal(string scope, bool own, string classKey,
        double value, double other, bool positiveOnly)
    {
        // "self" keeps only the own row, "healers" keeps only the cleric and chanter class keys,
        // and any other scope passes every row.
        var scopeOk = scope switch
        {
            "self" => own,
            "healers" => classKey is "cleric" or "chanter",
            _ => true,
        };
        // With positiveOnly the row's own value must be above zero. Otherwise a positive other
        // value is enough, so ("all", 0, 500) shows only when positiveOnly is false.
        return scopeOk && (value > 0 || (!positiveOnly && other > 0));
    }

    internal static void SelfTest()
    {
        if (Aether(new CharacterResources { AetherBase = 135, AetherExtra = 40 }, 175) != "135(+40)"
            || Aether(new CharacterResources { AetherBase = 0, AetherExtra = 0 }, 0) != "0"
            || Aether(null, 650) != "650" || Aether(null, null) != "—"
            || Aether(new CharacterResources { AetherExtra = 40 }, null) != "—(+40)")
        {
            throw new Exception("Overlay Aether formatting changed a balance, hid a bonus or kept the capacity suffix");
        }

        var a = new DpsPlayer(1, "A", null, "gladiator", false, false, 900, 90, 0, 10, null, 0);
        var b = new DpsPlayer(2, "B", null, "cleric", false, false, 0, 0, 0, 0, null, 0,
            null, null, 0, 500, 50);
        // `with` copies a, so apart from the four changed members the own row carries a's values.
        var own = a with { Id = 3, IsSelf = true, Damage = 100, Deaths = 2 };
        var party = new[] { a, b, own };

        // pinOwn is false here, so the own row sorts purely by the metric, and others is true.
        long[] Ids(string metric) => MetricRows(party, metric, p => p.IsSelf, true, false, false, false, 10)
            .Select(p => p.Id).ToArray();

        // Damage drops the 0-damage healer B. Healing keeps B first on HealTotal. Deaths puts the
        // own row first with 2 deaths.
        if (!Ids("damage").SequenceEqual(new long[] { 1, 3 })
            || !Ids("healing").SequenceEqual(new long[] { 2, 1, 3 })
            || Ids("deaths")[0] != 3
            || MetricRows(party, "healing", p => p.IsSelf, false, false, false, false, 10).Length != 1)
        {
            throw new Exception("Overlay metric rows: healing must keep a 0-damage healer first, deaths sort by deaths, own-only keeps one row");
        }

        if (ShowsHeal("self", false, "cleric", 50, 500, false)
            || !ShowsHeal("self", true, null, 50, 0, false)
            || !ShowsHeal("healers", false, "chanter", 1, 0, false)
            || ShowsHeal("healers", false, "ranger", 1, 0, false)
            || ShowsHeal("all", false, null, 0, 500, true)
            || !ShowsHeal("all", false, null, 0, 500, false)
            || ShowsHeal("all", false, null, 0, 0, false))
        {
            throw new Exception("Overlay healing scope / positive-only rule failed");
        }
    }
}
