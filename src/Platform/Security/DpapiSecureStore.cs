/*
 * Keeps AldavelStoredState on disk as JSON encrypted with Windows DPAPI for the current user. Load
 * and save share one fixed entropy, which DPAPI needs to match on decryption. LoadAsync returns
 * null when no file exists; otherwise it decrypts, deserializes and rejects any version other than
 * 1. SaveAsync writes a uniquely named temporary file and then moves it over the target, so a
 * failed write leaves the previous file in place. Both methods wrap crypto, IO and access failures
 * in AldavelSecureStoreException, and LoadAsync also wraps JSON failures; cancellation is rethrown
 * unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Security;

internal sealed class DpapiSecureStore : IAldavelSecureStore
{
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("ObdeBex/Aldavel.Platform/secure-state/v1"));
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly string _path;

    public DpapiSecureStore(string path)
    {
        // Resolved once, so a relative path is not reinterpreted if the working directory changes
        // later.
        _path = Path.GetFullPath(path);
    }

    public async Task<AldavelStoredState?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var encrypted = await File.ReadAllBytesAsync(_path, cancellationToken);
            var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            var state = JsonSerializer.Deserialize<AldavelStoredState>(decrypted, JsonOptions);
            // A JSON literal null also fails this check. This exception is not one of the filtered
            // types below, so it leaves the method as unsupported_secure_state rather than being
            // rewrapped.
            if (state?.Version != 1)
                throw new AldavelSecureStoreException("unsupported_secure_state");
            return state;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            throw new AldavelSecureStoreException("secure_state_unavailable", ex);
        }
    }

    public async Task SaveAsync(AldavelStoredState state, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path)
            ?? throw new AldavelSecureStoreException("secure_state_path_invalid");
        // The random suffix keeps concurrent saves from sharing a temporary file.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            var plain = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
            var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(temporaryPath, encrypted, cancellationToken);
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new AldavelSecureStoreException("secure_state_unavailable", ex);
        }
        finally
        {
            // The temporary file still exists only when the move did not happen. Cleanup errors
            // are swallowed so they don't replace the exception already in flight.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }
    }
}

internal sealed class AldavelSecureStoreException : Exception
{
    public AldavelSecureStoreException(string errorCode, Exception? innerException = null)
        : base(errorCode, innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
