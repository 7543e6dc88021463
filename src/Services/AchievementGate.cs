/*
 * Allows achievement rows whenever pro is set, and overlay and toasts only when also enabled.
 */
namespace AionDropTracker.Services
{
    internal static class AchievementGate
    {
        internal static bool Rows(bool pro) => pro;
        internal static bool Overlay(bool pro, bool enabled) => pro && enabled;
        internal static bool Toast(bool pro, bool enabled) => pro && enabled;
    }
}
