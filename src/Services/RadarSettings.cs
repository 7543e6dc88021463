namespace AionDropTracker.Services;

/// <summary>
/// The drop window's place and pin (DropWindow). NaN means "never placed": the window then opens
/// at its default position.
/// </summary>
public sealed class RadarSettings
{
    public bool DropPinned { get; set; }
    public double DropLeft { get; set; } = double.NaN;
    public double DropTop { get; set; } = double.NaN;
}
