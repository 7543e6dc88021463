/*
 * Defines the 25 kinds of event a log line can be sorted into and the 12 kinds of goal a user can
 * track.
 */
namespace AionDropTracker.Services;

public enum LogEventKind
{
    Location, Kill, Xp, Kinah, Dropped, PickedUp, Drop, Ap,
    UsedItem, Crafted, Purchased, Deleted, Sold,
    PvpKill, PvpPartyKill, PvpDeath, TargetDied,
    PartyJoin, PartyLeave, FightEnd, Looted,
    UnitSpawned, Death, Released, LostSight
}

public enum GoalKind { Item, Kills, Mob, Kinah, Loot, Experience, Abyss, Resource, Recipe, PvpKills, PvpAp, Time }
