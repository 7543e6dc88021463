namespace AionDropTracker;

internal static class MapPageExtensions
{
    /// <summary>Runs the action on the value and hands the same value back.</summary>
    internal static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        // The action runs before the value is returned, so chained calls see its changes.
        return value;
    }
}
