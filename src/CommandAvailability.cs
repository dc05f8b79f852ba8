/*
 * Pairs an availability flag with a reason; the available value carries an empty reason.
 */
namespace GlassVideoPlayer;

internal readonly record struct CommandAvailability(bool IsAvailable, string Reason)
{
    public static CommandAvailability Available => new(true, string.Empty);

    public static CommandAvailability Unavailable(string reason) => new(false, reason);
}
