/*
 * Pure helpers for the user's view transform over the video. Zoom is clamped to 1–4 and turned
 * into signed scale factors, and rotation is folded into 0–359. A snapshot can be tested for
 * identity and for whether panning applies, or rendered as a short label.
 */
namespace GlassVideoPlayer;

internal readonly record struct VideoViewTransformSnapshot(
    double Zoom,
    double PanX,
    double PanY,
    int Rotation,
    bool MirrorHorizontal,
    bool MirrorVertical);

internal static class VideoViewTransformService
{
    public static double GetScaleX(double zoom, bool mirrorHorizontal)
    {
        var clampedZoom = Math.Clamp(zoom, 1, 4);
        // A mirror becomes a negative scale on that axis, so zoom 2 mirrored gives -2.
        return clampedZoom * (mirrorHorizontal ? -1 : 1);
    }

    public static double GetScaleY(double zoom, bool mirrorVertical)
    {
        var clampedZoom = Math.Clamp(zoom, 1, 4);
        return clampedZoom * (mirrorVertical ? -1 : 1);
    }

    public static int NormalizeRotation(int rotation)
    {
        // The C# remainder keeps the sign, so -90 stays -90 and the +360 turns it into 270; 450
        // gives 90.
        var normalized = rotation % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    public static bool IsIdentity(VideoViewTransformSnapshot transform)
    {
        return Math.Abs(transform.Zoom - 1) < 0.0001
               && Math.Abs(transform.PanX) < 0.0001
               && Math.Abs(transform.PanY) < 0.0001
               && NormalizeRotation(transform.Rotation) == 0
               && !transform.MirrorHorizontal
               && !transform.MirrorVertical;
    }

    public static bool CanPan(double zoom, int rotation)
    {
        // A 90 or 270 degree rotation allows panning even at zoom 1.
        return zoom > 1.0001 || NormalizeRotation(rotation) is 90 or 270;
    }

    public static string Describe(VideoViewTransformSnapshot transform)
    {
        var parts = new List<string>();
        var rotation = NormalizeRotation(transform.Rotation);
        if (rotation != 0)
        {
            parts.Add($"{rotation}°");
        }

        if (transform.MirrorHorizontal)
        {
            parts.Add("↔");
        }

        if (transform.MirrorVertical)
        {
            parts.Add("↕");
        }

        // Uses the raw, unclamped zoom. Rotation -90, horizontal mirror and zoom 1.5 give "270° ·
        // ↔ · 150%", and no transform at all gives the fixed label.
        if (transform.Zoom > 1.0001)
        {
            parts.Add($"{Math.Round(transform.Zoom * 100)}%");
        }

        return parts.Count == 0 ? "Исходный вид" : string.Join(" · ", parts);
    }
}
