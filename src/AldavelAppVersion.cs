/*
 * Produces a Major.Minor.Build version string for the running assembly. It prefers the
 * informational version attribute and falls back to the assembly version, then to 0.0.0.
 */
using System;
using System.Reflection;

namespace GlassVideoPlayer;

internal static class AldavelAppVersion
{
    public static string Current { get; } = Resolve(
        typeof(AldavelAppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion,
        typeof(AldavelAppVersion).Assembly.GetName().Version);

    internal static string Resolve(string? informationalVersion, Version? assemblyVersion)
    {
        // Build metadata after '+' is cut off, so "2.3.1+abc" gives "2.3.1". A two-part "2.3"
        // parses with Build -1, is rejected, and falls through.
        if (Version.TryParse(informationalVersion?.Split('+', 2)[0].Trim(), out var parsed) && parsed.Build >= 0)
        {
            return $"{parsed.Major}.{parsed.Minor}.{parsed.Build}";
        }

        // An assembly version with no build part has Build -1, which Math.Max turns into 0.
        return assemblyVersion is null
            ? "0.0.0"
            : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";
    }
}
