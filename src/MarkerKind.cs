/*
 * Names the three kinds of marker: dot, icon and live.
 */
namespace AionDropTracker;

enum MarkerKind
{
    Dot,
    Icon,
    
    Live
}
