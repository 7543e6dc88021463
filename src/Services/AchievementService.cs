using System;

namespace AionDropTracker.Services
{
    #region Records

    /// <summary>
    /// Локализованная пара строк (ru/en).
    /// </summary>
    internal sealed record AchievementText(string Ru, string En);

    /// <summary>
    /// Одна награда за этап ачивки.
    /// </summary>
    internal sealed record AchievementReward(string Item, int Id, int Count, string Ru, string En);

    /// <summary>
    /// Один шаг ачивки (или задания недели).
    /// </summary>
    internal sealed record AchievementStep(int Step, int Count, AchievementText Title, AchievementText Desc, AchievementReward[] Rewards);

    /// <summary>
    /// Полное определение ачивки / задания недели.
    /// </summary>
    internal sealed record AchievementDefinition(
        int Id, string Race, AchievementText Category, AchievementText Name,
        string Set, string Group, string ObjType, string[] ObjValues,
        AchievementStep[] Steps);

    /// <summary>
    /// Пакет ачивки: прогресс или получение этапа.
    /// </summary>
    internal sealed record AchievementPacket(uint Id, uint Count, DateTime TimeUtc, byte StepIndex);

    /// <summary>
    /// Одна запись из achievements snapshot (persistence).
    /// </summary>
    internal sealed record AchievementSnapshotRecord(uint Id, uint Count, DateTime TimeUtc, byte StepIndex);

    #endregion
}
