/*
 * Contract for deriving this machine's AldavelDeviceIdentity from a protected installation id.
 */
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer.Platform.Devices;

internal interface IDeviceIdentity
{
    AldavelDeviceIdentity GetIdentity(string protectedInstallationId);
}
