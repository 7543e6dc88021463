using System.Windows;

namespace AionDropTracker.Services;

/// <summary>Settings controls: one record per control holds its read, write and
/// availability, so every control is enumerable and a boundary self-test can
/// prove every control round-trips.</summary>
internal sealed class SettingsControlRegistry
{
    private readonly Dictionary<string, Binding> _bindings = new();
    internal IReadOnlyCollection<Binding> All => _bindings.Values;

    internal void Clear() => _bindings.Clear();

    internal void Add<T>(string id, Func<T> read, Action<T> write, FrameworkElement control, Func<bool>? available = null)
    {
        // Ids key the registry, so a repeat throws rather than replacing the earlier control.
        if (_bindings.ContainsKey(id)) throw new InvalidOperationException("Duplicate settings control: " + id);
        // The cast throws if Write gets a value that is not a T.
        _bindings.Add(id, new Binding(id, typeof(T), () => read()!, value => write((T)value), control, available ?? (() => true)));
        // Re-evaluates every control's availability, not only the one just added.
        Refresh();
    }

    internal void Refresh()
    {
        foreach (Binding binding in _bindings.Values) binding.Control.IsEnabled = binding.Available();
    }

    /// <summary>Round-trip every binding (settings boundary self-test).</summary>
    internal void RoundTrip()
    {
        foreach (Binding binding in _bindings.Values)
        {
            object original = binding.Read()!;
            binding.Write(original);
            // Uses object.Equals, so a reference type without its own equality must read back the
            // same instance.
            if (!Equals(original, binding.Read())) throw new Exception("Settings binding did not round-trip: " + binding.Id);
        }
    }

    internal sealed record Binding(string Id, Type Type, Func<object> Read, Action<object> Write, FrameworkElement Control, Func<bool> Available);
}
