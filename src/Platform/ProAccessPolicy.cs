/*
 * Decides whether Pro features are unlocked and whether the startup activation gate appears, from
 * the build flag, initialization progress and the account snapshot; both gate questions build on
 * HasAccess.
 */
namespace GlassVideoPlayer.Platform;

internal static class ProAccessPolicy
{
    public static bool HasAccess(
        bool buildContainsProFeatures,
        AldavelAccountSnapshot? snapshot)
    {
        if (!buildContainsProFeatures || snapshot is null)
        {
            return false;
        }

        if (snapshot.HasValidOfflineLicense)
        {
            return true;
        }

        // Online or refreshing status also grants access, but only with a non-blank license
        // number.
        return !string.IsNullOrWhiteSpace(snapshot.LicenseNumber) &&
            snapshot.Status is
                AldavelAccountStatus.ActiveOnline or
                AldavelAccountStatus.Refreshing;
    }

    public static bool RequiresInitialActivation(
        bool buildContainsProFeatures,
        bool initializationCompleted,
        AldavelAccountSnapshot? snapshot)
    {
        return buildContainsProFeatures &&
               initializationCompleted &&
               !HasAccess(buildContainsProFeatures, snapshot);
    }

    public static bool ShouldShowStartupGate(
        bool buildContainsProFeatures,
        bool initializationCompleted,
        bool initialVisibleCheckCompleted,
        AldavelAccountSnapshot? snapshot)
    {
        if (!buildContainsProFeatures)
        {
            return false;
        }

        // Before initialization finishes, the gate stays up until the first visible check
        // completes, whatever the snapshot says.
        if (!initializationCompleted)
        {
            return !initialVisibleCheckCompleted;
        }

        return RequiresInitialActivation(
            buildContainsProFeatures,
            initializationCompleted,
            snapshot);
    }
}
