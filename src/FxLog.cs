namespace SandevistanFX;

/// <summary>
/// Per-frame code must never let exceptions escape (a throw in OnUpdate skips the rest of the frame),
/// but it also must never be silent — so failures go to the log, throttled per call site.
/// </summary>
internal static class FxLog
{
    private const int MaxPerSource = 3;

    private static readonly Dictionary<string, int> Counts = new();

    /// <summary>
    /// The count is kept even while Log is null, so errors raised before the logger exists still
    /// use up the quota.
    /// </summary>
    public static void Error(string where, Exception e)
    {
        int count = Counts.TryGetValue(where, out int c) ? c + 1 : 1;
        Counts[where] = count;

        if (Main.Log == null)
        {
            return;
        }
        // With MaxPerSource = 3, calls 1 to 3 are logged in full, call 4 logs a single notice, and
        // calls 5 and later are silent.
        if (count <= MaxPerSource)
        {
            Main.Log.Error(where + " failed: " + e);
        }
        else if (count == MaxPerSource + 1)
        {
            Main.Log.Error(where + " keeps failing; further errors from it are hidden.");
        }
    }
}
