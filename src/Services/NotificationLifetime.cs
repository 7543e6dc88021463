namespace AionDropTracker.Services;

/// <summary>
/// How long a notification stays up: its seconds run only while it is visible and not hovered, so
/// a card the user is reading, or one hidden with its overlay, does not time out.
/// </summary>
internal sealed class NotificationLifetime
{
    private double _remaining;

    internal NotificationLifetime(double seconds) => _remaining = seconds;

    /// <summary>Counts <paramref name="dtSeconds"/> down; true once the lifetime is spent.</summary>
    internal bool Advance(double dtSeconds, bool visible, bool mouseOver)
    {
        if (visible && !mouseOver && dtSeconds > 0) _remaining -= dtSeconds;
        return _remaining <= 0;
    }

    internal static void SelfTest()
    {
        var life = new NotificationLifetime(1);
        if (life.Advance(0.5, true, false) || life.Advance(5, true, true) || life.Advance(5, false, false)
            || !life.Advance(0.5, true, false))
            throw new Exception("Notification lifetime must pause while hovered or hidden and expire after its visible seconds");
    }
}
