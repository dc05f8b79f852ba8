/*
 * Runs a consent-gated diagnostic upload. It prepares a bundle, opens a remote session with the
 * bundle's manifest, and hands the session to the caller for review. It then polls the session
 * status until the server reports an outcome. Only an approved status leads to building,
 * size-checking, hashing and uploading the zip. Each polled status goes to the callback, and every
 * failure path throws an exception carrying a short error code.
 */
using System.Security.Cryptography;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Diagnostics;

internal sealed class ConsentDiagnosticService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly IDiagnosticBundleBuilder _bundleBuilder;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IAldavelDiagnosticsApiClient _apiClient;

    public ConsentDiagnosticService(
        IAldavelDiagnosticsApiClient apiClient,
        IDiagnosticBundleBuilder bundleBuilder,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _apiClient = apiClient;
        _bundleBuilder = bundleBuilder;
        _delay = delay ?? Task.Delay;
    }

    public async Task<AldavelDiagnosticSessionStatus> SendAsync(
        string accessToken,
        string locale,
        Func<AldavelDiagnosticSession, CancellationToken, Task> reviewRequired,
        Action<string> statusChanged,
        CancellationToken cancellationToken)
    {
        var prepared = _bundleBuilder.Prepare();
        var session = await _apiClient.CreateDiagnosticSessionAsync(
            accessToken, locale, prepared.Manifest, cancellationToken);
        statusChanged?.Invoke("pending");
        await reviewRequired(session, cancellationToken);
        // The expiry window is measured from when the review callback completes, so time spent in
        // review does not shorten the polling period.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(session.ExpiresIn);
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            // The wait comes before each status request, so the first check happens one poll
            // interval after review finishes.
            await _delay(PollInterval, cancellationToken);
            var status = await _apiClient.GetDiagnosticSessionAsync(
                accessToken, session.SessionId, cancellationToken);
            statusChanged?.Invoke(status.Status);
            switch (status.Status)
            {
                case "uploaded":
                    return status;
                case "denied":
                    throw new AldavelDiagnosticException("diagnostic_denied");
                case "expired":
                    throw new AldavelDiagnosticException("diagnostic_expired");
                case "approved":
                    var bundle = prepared.CreateZip();
                    // Accepted sizes run from 1 byte through 10 MiB (10,485,760 bytes); an empty
                    // zip also gets the too-large code.
                    if (bundle.Length < 1 || bundle.Length > 10 * 1024 * 1024)
                    {
                        throw new AldavelDiagnosticException("diagnostic_bundle_too_large");
                    }
                    // The hash is lowercase hex SHA-256 of exactly the bytes passed to the upload
                    // call.
                    var hash = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
                    statusChanged?.Invoke("uploading");
                    return await _apiClient.UploadDiagnosticBundleAsync(
                        accessToken, session.SessionId, bundle, hash, cancellationToken);
                // Still waiting for consent, so the loop polls again unless the window has passed.
                case "pending":
                    break;
                default:
                    throw new AldavelDiagnosticException("diagnostic_invalid_status");
            }
        }
        // Reached when the window elapses while every polled status was pending.
        throw new AldavelDiagnosticException("diagnostic_expired");
    }
}

internal sealed class AldavelDiagnosticException : Exception
{
    /// <summary>
    /// The error code also serves as the exception message, so callers can read it from either
    /// property.
    /// </summary>
    public AldavelDiagnosticException(string errorCode, Exception? innerException = null)
        : base(errorCode, innerException) => ErrorCode = errorCode;
    public string ErrorCode { get; }
}
