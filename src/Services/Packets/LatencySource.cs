/*
 * Three ways a latency value can be obtained, or unavailable.
 */
namespace AionDropTracker.Services.Packets;

enum LatencySource
{
    Unavailable,
    
    MatchedGameTimestamp,
    
    ClientTimestampEstimate
}
