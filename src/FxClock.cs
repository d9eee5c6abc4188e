using System.Diagnostics;

namespace SandevistanFX;

/// <summary>
/// Monotonic effect clock: real-time seconds since the mod loaded. Effects run on real time so that
/// time_scale = 0 (pause / stasis) doesn't freeze them at the last value.
/// </summary>
internal static class FxClock
{
    /// <summary>
    /// Started at class load; Elapsed never goes backwards, even across level loads.
    /// </summary>
    private static readonly Stopwatch Watch = Stopwatch.StartNew();

    /// <summary>
    /// Float seconds lose sub-millisecond resolution only after many hours of play.
    /// </summary>
    public static float Now => (float)Watch.Elapsed.TotalSeconds;
}
