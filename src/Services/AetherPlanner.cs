/*
 * Keeps a per-character history of an observed value and derives from it a typical hourly gain, a
 * countdown to the 840 level, and one-shot alerts. Callers pick the character with UseCharacter
 * and then feed readings to Observe. Each reading updates the last value, may add a rate, is
 * appended to the samples and causes the whole history to be saved as JSON. RatePerHour,
 * TimeToFull and Summary work from the stored rates of the current character, and SelfTest drives
 * this whole path with fixed readings.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services;

sealed class AetherPlanner
{
    /// <summary>
    /// Percent of 840 at which the "near" alert fires; Observe clamps it to 1–100, so 90 gives 756.
    /// </summary>
    internal int ThresholdPercent { get; set; } = 90;
    readonly string _path;
    /// <summary>
    /// Keyed by "name|server" and compared case-insensitively, so "Sample|1" and "sample|1" share
    /// one history.
    /// </summary>
    readonly Dictionary<string, State> _states = new(StringComparer.OrdinalIgnoreCase);
    string _key = "sample|0";
    uint? _lastValue;
    DateTimeOffset? _lastAt;
    /// <summary>
    /// Latches that stop an alert from repeating until the value falls back below its re-arm level
    /// in Observe.
    /// </summary>
    bool _fullAlerted, _thresholdAlerted;
    internal event Action<string>? Alert;
    internal event Action<uint>? EnergySpent;
    internal AetherPlanner(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlroDor", "aether-history.json");
        if (App.Smoke) return;
        App.RecordUserDataRead();
        try
        {
            if (!File.Exists(_path)) return;
            // Entries are copied into the case-insensitive dictionary, so loaded keys that differ
            // only by case collapse into one, with the later entry overwriting the earlier.
            foreach (var item in JsonSerializer.Deserialize<Dictionary<string, State>>(File.ReadAllText(_path)) ?? [])
                _states[item.Key] = item.Value;
        }
        catch { /* damaged history is non-critical */ }
    }
    internal void UseCharacter(string name, int server)
    {
        // Negative server numbers collapse to 0.
        _key = $"{name}|{Math.Max(0, server)}";
        // Restoring the last stored sample lets the first Observe after a switch compute a gain
        // against it, and clearing both latches lets a new selection alert again.
        var sample = GetState().Samples.LastOrDefault();
        _lastValue = sample?.Value;
        _lastAt = sample?.At;
        _fullAlerted = _thresholdAlerted = false;
    }
    internal void Observe(uint value, DateTimeOffset at, bool refillItem = false)
    {
        var state = GetState();
        if (_lastValue is { } previous && _lastAt is { } previousAt)
        {
            var hours = (at - previousAt).TotalHours;
            var gain = value > previous ? (uint)(value - previous) : 0;
            // Drops are reported as spent amounts except on refill readings; a fall from 760 to
            // 700 raises 60.
            if (value < previous && !refillItem) EnergySpent?.Invoke(previous - value);
            // Only a positive gain of at most 20 over a positive span of at most a day counts as a
            // rate, so an equal or earlier timestamp, a repeated value or a refill adds none;
            // going from 100 to 110 one hour later adds 10 per hour.
            if (!refillItem && gain > 0 && gain <= 20 && hours > 0 && hours <= 24)
            {
                state.RatesPerHour.Add(gain / hours);
                if (state.RatesPerHour.Count > 64) state.RatesPerHour.RemoveAt(0);
            }
        }
        _lastValue = value; _lastAt = at;
        state.Samples.Add(new(at, value));
        // Samples are trimmed to the newest 500, and rates are trimmed to the newest 64 above.
        if (state.Samples.Count > 500) state.Samples.RemoveRange(0, state.Samples.Count - 500);
        Save();
        int threshold = Math.Clamp(ThresholdPercent, 1, 100);
        // With 90 percent, "near" fires at 756 and re-arms below 736, while "full" fires at 840 or
        // more and re-arms below 830; "full" is checked first, so 840 raises only "full".
        if (value < 830) _fullAlerted = false;
        if ((uint)value < 840 * threshold / 100 - 20) _thresholdAlerted = false;
        if (value >= 840 && !_fullAlerted)
        {
            _fullAlerted = true;
            Alert?.Invoke("full");
        }
        else if ((uint)value >= 840 * threshold / 100 && !_thresholdAlerted)
        {
            _thresholdAlerted = true;
            Alert?.Invoke("near");
        }
    }
    internal double? RatePerHour
    {
        get
        {
            // The median of the positive, finite rates is used, so [10, 20] gives 15 and [5, 10,
            // 40] gives 10.
            var rates = GetState().RatesPerHour.Where(x => x > 0 && double.IsFinite(x)).Order().ToArray();
            if (rates.Length == 0) return null;
            int middle = rates.Length / 2;
            return rates.Length % 2 == 0 ? (rates[middle - 1] + rates[middle]) / 2 : rates[middle];
        }
    }
    internal TimeSpan? TimeToFull(uint value)
    {
        // At or above 840 the time is zero even without a rate, and otherwise a missing rate gives
        // null; at 690 and 15 per hour the result is 10 hours.
        if (RatePerHour is not { } rate || rate <= 0 || value >= 840) return value >= 840 ? TimeSpan.Zero : null;
        return TimeSpan.FromHours((840 - value) / rate);
    }
    /// <summary>
    /// Passes whole hours and the minute component, so 10.5 hours gives 10 and 30.
    /// </summary>
    internal string Summary(uint value) => TimeToFull(value) is { } time
        ? Lang.L("aetherFullIn", (int)time.TotalHours, time.Minutes)
        : Lang.L("aetherMeasuring");
    /// <summary>
    /// A missing key gets an empty state that is stored at once, so even reading the rate for a new
    /// character adds an entry that the next save writes.
    /// </summary>
    State GetState() => _states.TryGetValue(_key, out var state) ? state : _states[_key] = new();
    void Save()
    {
        if (App.Smoke) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_states));
        }
        catch { /* history is non-critical */ }
    }
    /// <summary>
    /// Rates of 10 and 20 give a median of 15; the value then reaches 756 (near), dips to 700 to
    /// re-arm, returns to 760 (near again) and hits 840 twice, so two "near" alerts and one "full"
    /// are expected.
    /// </summary>
    internal static void SelfTest()
    {
        var planner = new AetherPlanner(Path.Combine(AppContext.BaseDirectory, Guid.NewGuid() + ".json"));
        planner.UseCharacter("Sample", 1);
        var alerts = new List<string>();
        planner.Alert += alerts.Add;
        var at = DateTimeOffset.UnixEpoch;
        planner.Observe(100, at);
        planner.Observe(110, at.AddHours(1));
        planner.Observe(130, at.AddHours(2));
        planner.Observe(130, at.AddHours(3)); // duplicate sample must not poison history
        planner.Observe(140, at.AddHours(4), true); // refill item, not training
        if (Math.Abs(planner.RatePerHour!.Value - 15) > .01 || planner.TimeToFull(690) is null || planner.Summary(840) == Lang.L("aetherMeasuring")) throw new InvalidOperationException("Aether planner median or countdown failed");
        // Repeated observations must not repeat either chime.
        planner.Observe(756, at.AddHours(5));
        planner.Observe(760, at.AddHours(6));
        planner.Observe(700, at.AddHours(7));
        planner.Observe(760, at.AddHours(8));
        planner.Observe(840, at.AddHours(9));
        planner.Observe(840, at.AddHours(10));
        if (alerts.Count(x => x == "near") != 2 || alerts.Count(x => x == "full") != 1) throw new InvalidOperationException("Aether alerts did not fire once per fill cycle");
    }
    sealed class State { public List<Sample> Samples { get; set; } = []; public List<double> RatesPerHour { get; set; } = []; }
    sealed record Sample(DateTimeOffset At, uint Value);
}
