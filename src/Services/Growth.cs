/*
 * Two compile-time switches, so code branching on them is fixed at build: Trial on, RankingUi off.
 */
namespace AionDropTracker.Services;

static class Growth
{
    internal const bool Trial = true;
    
    internal const bool RankingUi = false;
}
