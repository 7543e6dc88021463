/*
 * Eight cube arrow states, from unavailable through ready to needing arrival.
 */
namespace AionDropTracker.Services;

enum CubeArrowState
{
    Unavailable, Ready, WaitingPosition, IdentityMismatch, UnvalidatedLayout, Confirming, Unsupported, NeedArrival
}
