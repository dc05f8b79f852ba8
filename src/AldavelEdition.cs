/*
 * Fixes this build to the free edition with pro, account and licensing features off, and tells
 * which action ids belong to pro features.
 */
using System;

namespace GlassVideoPlayer;

internal static class AldavelEdition
{
    public const string Code = "free";
    public const string DisplayName = "ObdeBex Free";

    public static bool IsFree => true;
    public static bool HasProFeatures => false;
    public static bool HasAccountAndLicensing => false;

    /// <summary>
    /// The two prefixes match case-insensitively, but the two exact ids use ordinal, case-sensitive
    /// equality.
    /// </summary>
    public static bool IsProOnlyAction(string actionId)
        => actionId.StartsWith("comparison.", StringComparison.OrdinalIgnoreCase)
            || actionId.StartsWith("clip.", StringComparison.OrdinalIgnoreCase)
            || actionId == "file.frames.advanced"
            || actionId == "diagnostics.performance";
}
