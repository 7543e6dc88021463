/*
 * Carries parsed snapshot records, leftover tail bytes, receive time and identity epoch, plus
 * optional character, server and id.
 */
using System;

namespace AionDropTracker.Services
{
    internal sealed record AchievementSnapshot(
        AchievementSnapshotRecord[] Records,
        byte[] Tail,
        DateTime ReceivedUtc,
        long IdentityEpoch,
        string Character = "",
        int Server = 0,
        uint OwnId = 0);
}
