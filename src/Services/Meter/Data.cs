using System.Text.Json;

namespace AionDropTracker.Services.Meter;

/// <summary>Tables embedded in the assembly as JSON.</summary>
internal static class Data<T> where T : new()
{
    // Fields too, so value tuples read as {"Item1": …, "Item2": …}.
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };

    /// <summary>The embedded JSON resource deserialized; an empty T when the assembly lacks it.</summary>
    internal static T Raw(string resource)
    {
        using var stream = typeof(Data<T>).Assembly.GetManifestResourceStream(resource);
        return stream is null ? new T() : JsonSerializer.Deserialize<T>(stream, Options) ?? new T();
    }
}
