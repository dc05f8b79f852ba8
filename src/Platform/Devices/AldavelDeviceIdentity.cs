/*
 * Result of device identification: a fingerprint, its source, and its binding kind.
 */
namespace GlassVideoPlayer.Platform.Devices;
internal sealed record AldavelDeviceIdentity(
    string Fingerprint,
    string Source,
    string? InstallationId,
    bool HardwareBound);
