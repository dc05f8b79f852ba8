namespace GlassVideoPlayer;

/// <summary>
/// A captured gesture that another action already owns, waiting for the user
/// to cancel, replace (the other action loses it) or swap (the other action
/// takes the previous gesture).
/// </summary>
internal sealed record PendingBindingConflict(
    string ActionId,
    HotkeyGesture Gesture,
    string ConflictingActionId,
    HotkeyGesture? PreviousGesture);
