/*
 * Contract for loading and saving AldavelStoredState asynchronously; the loaded state is nullable,
 * so callers must handle its absence.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer.Platform.Security;

internal interface IAldavelSecureStore
{
    Task<AldavelStoredState?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AldavelStoredState state, CancellationToken cancellationToken);
}
