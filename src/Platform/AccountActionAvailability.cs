/*
 * Works out which account actions the UI may offer from one account snapshot. While authorization,
 * refresh or deactivation is running, every action is off except Cancel, which is on only during
 * authorization.
 */
namespace GlassVideoPlayer.Platform;

internal sealed record AccountActionAvailability(
    bool SignIn,
    bool Cancel,
    bool Retry,
    bool Manage,
    bool Deactivate,
    bool SignOut)
{
    public static AccountActionAvailability Resolve(AldavelAccountSnapshot snapshot)
    {
        var inProgress = snapshot.Status is
            AldavelAccountStatus.Authorizing or
            AldavelAccountStatus.Refreshing or
            AldavelAccountStatus.Deactivating;
        // A blank or whitespace-only email, license number or device id counts as absent.
        var hasIdentity = !string.IsNullOrWhiteSpace(snapshot.Email);
        var hasLicense = !string.IsNullOrWhiteSpace(snapshot.LicenseNumber);
        var hasDevice = !string.IsNullOrWhiteSpace(snapshot.DeviceId);

        // Retry also needs an email and one of the four listed states. Deactivate needs both an
        // email and a device id, and is refused once revoked.
        return new AccountActionAvailability(
            SignIn: !inProgress,
            Cancel: snapshot.Status == AldavelAccountStatus.Authorizing,
            Retry: !inProgress && hasIdentity &&
                (snapshot.Status is
                    AldavelAccountStatus.SignedInNoLicense or
                    AldavelAccountStatus.DeviceLimit or
                    AldavelAccountStatus.Revoked or
                    AldavelAccountStatus.Error),
            Manage: !inProgress && (hasIdentity || hasLicense),
            Deactivate: !inProgress && hasIdentity &&
                hasDevice &&
                snapshot.Status != AldavelAccountStatus.Revoked,
            SignOut: !inProgress && hasIdentity);
    }
}
