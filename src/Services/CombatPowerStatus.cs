/*
 * Four states for a combat power value: unknown, pending, saved, live.
 */
namespace AionDropTracker.Services;

enum CombatPowerStatus { Unknown, Pending, Saved, Live }
