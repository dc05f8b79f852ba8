/*
 * Chooses the device identity from the publisher-scoped Windows system id when one can be read.
 * Otherwise it uses an installation id given by the caller, or a newly generated one. Both paths
 * build the fingerprint with DeviceFingerprint.Create from a source label, and only the system
 * path marks the identity as hardware bound. The internal constructor accepts a replacement for
 * the Windows read.
 */
using System.Text;
using Windows.Storage.Streams;
using Windows.System.Profile;

namespace GlassVideoPlayer.Platform.Devices;

internal sealed class DeviceIdentityService : IDeviceIdentity
{
    private readonly Func<SystemIdentityMaterial?> _systemIdentityProvider;

    public DeviceIdentityService()
        : this(ReadSystemIdentity)
    {
    }

    internal DeviceIdentityService(Func<SystemIdentityMaterial?> systemIdentityProvider)
    {
        _systemIdentityProvider = systemIdentityProvider;
    }

    public AldavelDeviceIdentity GetIdentity(string protectedInstallationId)
    {
        try
        {
            SystemIdentityMaterial? identity = _systemIdentityProvider();
            // The system identity is used only with a non-empty id and a non-blank source;
            // otherwise, or when reading throws, the installation path below applies.
            if (identity is { Id.Length: > 0 } value && !string.IsNullOrWhiteSpace(value.Source))
            {
                return new AldavelDeviceIdentity(
                    DeviceFingerprint.Create(value.Source, value.Id),
                    value.Source,
                    null,
                    true);
            }
        }
        catch
        {
        }

        // A blank id is replaced by a new 32-digit hex GUID, which is returned in the identity so
        // that passing it back later gives the same fingerprint.
        string installationId = string.IsNullOrWhiteSpace(protectedInstallationId)
            ? Guid.NewGuid().ToString("N")
            : protectedInstallationId.Trim();
        return new AldavelDeviceIdentity(
            DeviceFingerprint.Create("installation", Encoding.UTF8.GetBytes(installationId)),
            "installation",
            installationId,
            false);
    }

    private static SystemIdentityMaterial? ReadSystemIdentity()
    {
        SystemIdentificationInfo identification = SystemIdentification.GetSystemIdForPublisher();
        if (identification?.Id is null || identification.Id.Length == 0)
        {
            return null;
        }

        using DataReader reader = DataReader.FromBuffer(identification.Id);
        // The checked cast throws on a length above int.MaxValue, and the catch in GetIdentity
        // turns that into the installation fallback.
        byte[] bytes = new byte[checked((int)identification.Id.Length)];
        reader.ReadBytes(bytes);
        return new SystemIdentityMaterial(identification.Source.ToString(), bytes);
    }
}

internal sealed record SystemIdentityMaterial(string Source, byte[] Id);
