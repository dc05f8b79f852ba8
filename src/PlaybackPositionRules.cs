namespace GlassVideoPlayer;

/// <summary>
/// The resume rule over <see cref="PlayerSettings.PlaybackPositions"/>: no
/// position is saved during the first seconds, the entry goes when the end is
/// near, and only the most recently updated entries are kept.
/// </summary>
internal static class PlaybackPositionRules
{
    /// <summary>Applies the rule to one file; true when the entries changed.</summary>
    public static bool Store(
        IDictionary<string, PlaybackPositionState> positions,
        string key,
        double positionMs,
        double durationMs,
        DateTime nowUtc,
        double minimumPositionMs,
        double endThresholdMs,
        int maximumEntries)
    {
        if (!double.IsFinite(positionMs) || !double.IsFinite(durationMs) || durationMs <= 0)
            return false;
        if (durationMs - positionMs < endThresholdMs)
            return positions.Remove(key);
        if (positionMs < minimumPositionMs)
            return false;

        var state = new PlaybackPositionState { PositionMs = positionMs, UpdatedUtc = nowUtc };
        positions[key] = state;
        if (positions.Count > maximumEntries)
        {
            var oldest = positions
                .Where(pair => !ReferenceEquals(pair.Value, state))
                .OrderBy(pair => pair.Value?.UpdatedUtc ?? DateTime.MinValue)
                .Take(positions.Count - maximumEntries)
                .Select(pair => pair.Key)
                .ToList();
            foreach (var stale in oldest)
                positions.Remove(stale);
        }
        return true;
    }

    /// <summary>
    /// Where a file opens: the saved position in Automatic mode, the saved
    /// position in Ask mode when <paramref name="confirmResume"/> agrees, else 0.
    /// </summary>
    public static double Resolve(
        IReadOnlyDictionary<string, PlaybackPositionState> positions,
        string key,
        ResumePlaybackMode mode,
        Func<double, bool> confirmResume)
    {
        if (mode is not (ResumePlaybackMode.Automatic or ResumePlaybackMode.Ask))
            return 0;
        if (!positions.TryGetValue(key, out var state) || state == null ||
            !double.IsFinite(state.PositionMs) || state.PositionMs <= 0)
            return 0;
        return mode == ResumePlaybackMode.Automatic || confirmResume(state.PositionMs)
            ? state.PositionMs
            : 0;
    }
}
