namespace AionDropTracker.Services.Meter;

/// <summary>The meter's diagnostics, to the trace listeners.</summary>
internal static class Log
{
    internal static void Warn(string message) => Trace.TraceWarning(message);
}
