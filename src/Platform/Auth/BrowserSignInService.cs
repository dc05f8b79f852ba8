/*
 * Runs a device-authorization sign-in: it gets an authorization request from the API client,
 * checks it, and hands it to the caller's callback. It then polls for a token until one arrives,
 * the user refuses, or the request's lifetime runs out. Time and waiting go through a TimeProvider
 * and a delay function, both replaceable through the internal constructor. Failures reach the
 * caller as BrowserSignInException with a short code, and API errors with codes not handled here
 * propagate unchanged.
 */
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Auth;

internal sealed class BrowserSignInService
{
    private readonly IAldavelApiClient _apiClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Awaited before every poll with the current interval; the public constructor supplies
    /// Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public BrowserSignInService(IAldavelApiClient apiClient)
        : this(apiClient, TimeProvider.System, Task.Delay)
    {
    }

    internal BrowserSignInService(
        IAldavelApiClient apiClient,
        TimeProvider timeProvider,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        _apiClient = apiClient;
        _timeProvider = timeProvider;
        _delay = delay;
    }

    public async Task<CompletedBrowserSignIn> SignInAsync(
        string locale,
        Func<AldavelAppAuthorizationRequest, CancellationToken, Task> authorizationCreated,
        CancellationToken cancellationToken)
    {
        AldavelAppAuthorizationRequest authorization =
            await _apiClient.CreateAuthorizationRequestAsync(locale, cancellationToken);
        ValidateAuthorizationRequest(authorization);
        // The callback is awaited before the deadline is computed, so time spent in it does not
        // shorten the polling window.
        await authorizationCreated(authorization, cancellationToken);

        DateTimeOffset expiresAt = _timeProvider.GetUtcNow().AddSeconds(authorization.ExpiresIn);
        // Keeps the wait between 1 and 30 seconds, so a server interval of 45 becomes 30.
        int intervalSeconds = Math.Clamp(authorization.Interval, 1, 30);
        while (_timeProvider.GetUtcNow() < expiresAt)
        {
            // The wait comes before each poll, so the first token request goes out one interval
            // after the callback returns.
            await _delay(TimeSpan.FromSeconds(intervalSeconds), cancellationToken);
            try
            {
                AldavelAppToken token = await _apiClient.PollAuthorizationTokenAsync(
                    authorization.DeviceCode, cancellationToken);
                // A token is accepted only with a non-blank access token, the exact type "Bearer",
                // a non-blank email and a positive lifetime; BrowserSignInException is not an
                // AldavelApiException, so none of the filters below catch it.
                if (string.IsNullOrWhiteSpace(token.AccessToken) ||
                    !string.Equals(token.TokenType, "Bearer", StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(token.Email) || token.ExpiresIn <= 0)
                {
                    throw new BrowserSignInException("invalid_response");
                }

                return new CompletedBrowserSignIn(
                    token, _timeProvider.GetUtcNow().AddSeconds(token.ExpiresIn));
            }
            catch (AldavelApiException exception) when (exception.ErrorCode == "authorization_pending")
            {
                // The user has not answered yet, so the loop polls again after the same interval.
                continue;
            }
            catch (AldavelApiException exception) when (exception.ErrorCode == "slow_down")
            {
                // The server asks for slower polling, so five seconds are added with a cap of 30,
                // e.g. 5 becomes 10 and 28 becomes 30.
                intervalSeconds = Math.Min(30, intervalSeconds + 5);
                continue;
            }
            catch (AldavelApiException exception) when (
                exception.ErrorCode is "authorization_expired" or "expired")
            {
                throw new BrowserSignInException("authorization_expired", exception);
            }
            catch (AldavelApiException exception) when (
                exception.ErrorCode is "authorization_denied" or "access_denied")
            {
                throw new BrowserSignInException("authorization_denied", exception);
            }
        }

        // Reached when the deadline passes with no final answer, giving the same code as an expiry
        // reported by the server.
        throw new BrowserSignInException("authorization_expired");
    }

    private static void ValidateAuthorizationRequest(
        AldavelAppAuthorizationRequest authorization)
    {
        // The verification link must be an absolute https URI, or http only on a loopback host,
        // and must have no user-info part; both codes must be non-blank and the lifetime and
        // interval positive.
        bool invalid = string.IsNullOrWhiteSpace(authorization.DeviceCode) ||
            string.IsNullOrWhiteSpace(authorization.UserCode) ||
            authorization.VerificationUriComplete is null ||
            !authorization.VerificationUriComplete.IsAbsoluteUri ||
            authorization.VerificationUriComplete.Scheme is not ("https" or "http") ||
            (authorization.VerificationUriComplete.Scheme == Uri.UriSchemeHttp &&
                !authorization.VerificationUriComplete.IsLoopback) ||
            !string.IsNullOrEmpty(authorization.VerificationUriComplete.UserInfo) ||
            authorization.ExpiresIn <= 0 || authorization.Interval <= 0;
        if (invalid)
        {
            throw new BrowserSignInException("invalid_response");
        }
    }
}

internal sealed record CompletedBrowserSignIn(AldavelAppToken Token, DateTimeOffset ExpiresAt);

/// <summary>
/// Carries a short error code, also used as the message, that callers can branch on.
/// </summary>
internal sealed class BrowserSignInException : Exception
{
    public BrowserSignInException(string errorCode, Exception? innerException = null)
        : base(errorCode, innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
