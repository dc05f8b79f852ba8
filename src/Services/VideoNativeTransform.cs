/*
 * Folds a quarter-turn rotation plus horizontal and vertical mirroring into one of eight native
 * transforms, then names it with a short option string. Resolve normalizes the angle first. It
 * then looks up the combination in a table in which mirroring both ways equals a 180° turn.
 * GetVlcTransformType chains that result into ToVlcTransformType.
 */
namespace GlassVideoPlayer;

internal static class VideoNativeTransform
{
    /// <summary>
    /// Example: 90° with a horizontal mirror resolves to AntiTranspose, and 180° with both mirrors
    /// cancels to Identity. Any multiple of 90 is accepted, including negatives such as -90, which
    /// behaves as 270.
    /// </summary>
    public static VideoNativeTransformKind Resolve(
        int rotation,
        bool mirrorHorizontal,
        bool mirrorVertical)
    {
        var normalized = NormalizeQuarterTurn(rotation);
        return (normalized, mirrorHorizontal, mirrorVertical) switch
        {
            (0, false, false) => VideoNativeTransformKind.Identity,
            (0, true, false) => VideoNativeTransformKind.FlipHorizontal,
            (0, false, true) => VideoNativeTransformKind.FlipVertical,
            (0, true, true) => VideoNativeTransformKind.Rotate180,
            (90, false, false) => VideoNativeTransformKind.Rotate90,
            (90, true, false) => VideoNativeTransformKind.AntiTranspose,
            (90, false, true) => VideoNativeTransformKind.Transpose,
            (90, true, true) => VideoNativeTransformKind.Rotate270,
            (180, false, false) => VideoNativeTransformKind.Rotate180,
            (180, true, false) => VideoNativeTransformKind.FlipVertical,
            (180, false, true) => VideoNativeTransformKind.FlipHorizontal,
            (180, true, true) => VideoNativeTransformKind.Identity,
            (270, false, false) => VideoNativeTransformKind.Rotate270,
            (270, true, false) => VideoNativeTransformKind.Transpose,
            (270, false, true) => VideoNativeTransformKind.AntiTranspose,
            (270, true, true) => VideoNativeTransformKind.Rotate90,
            _ => throw new InvalidOperationException("Unsupported native video transform.")
        };
    }

    public static string GetVlcTransformType(
        int rotation,
        bool mirrorHorizontal,
        bool mirrorVertical) =>
        ToVlcTransformType(Resolve(rotation, mirrorHorizontal, mirrorVertical));

    /// <summary>
    /// Maps each of the eight kinds to its option string. An enum value outside those eight throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ToVlcTransformType(VideoNativeTransformKind transform) => transform switch
    {
        VideoNativeTransformKind.Identity => "id",
        VideoNativeTransformKind.Rotate90 => "90",
        VideoNativeTransformKind.Rotate180 => "180",
        VideoNativeTransformKind.Rotate270 => "270",
        VideoNativeTransformKind.FlipHorizontal => "hflip",
        VideoNativeTransformKind.FlipVertical => "vflip",
        VideoNativeTransformKind.Transpose => "transpose",
        VideoNativeTransformKind.AntiTranspose => "antitranspose",
        _ => throw new ArgumentOutOfRangeException(nameof(transform), transform, null)
    };

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 stays -90 and is then shifted to 270, while 450
    /// gives 90. An angle such as 45 throws before any lookup happens.
    /// </summary>
    private static int NormalizeQuarterTurn(int rotation)
    {
        var normalized = rotation % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }
        if (normalized % 90 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rotation),
                rotation,
                "Rotation must be a multiple of 90 degrees.");
        }
        return normalized;
    }
}
