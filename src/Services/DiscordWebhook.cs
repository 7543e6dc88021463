/*
 * Holds user settings for sending event notices to a Discord webhook: per-event toggles, a names
 * switch, the URL and its check, plus one enable flag for community boss settings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace AionDropTracker.Services;

public sealed class DiscordSettings
{
    public bool ShowNames { get; set; } = false;

    public bool BossKill { get; set; } = true;
    public bool RareDrop { get; set; } = true;
    public bool HiddenCube { get; set; } = true;
    public bool PersonalRecord { get; set; } = true;
    public bool PetLevelUp { get; set; } = true;

    public string WebhookUrl { get; set; } = "";

    public bool ValidUrl =>
        Uri.TryCreate(WebhookUrl, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        (u.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase) ||
         u.Host.Equals("discordapp.com", StringComparison.OrdinalIgnoreCase)) &&
        u.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.OrdinalIgnoreCase);
}

public sealed class CommunityBossSettings
{
    public bool Enabled { get; set; }
}
