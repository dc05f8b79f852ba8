/*
 * Shows decoded 32-bit BGR video frames in a WPF Image and supplies a shader effect that stretches
 * limited-range video levels. VideoFrameSurface keeps one WriteableBitmap and reallocates it only
 * when the frame size changes. It copies each frame into that bitmap on the UI thread, and
 * ClearFrame drops the bitmap so the next frame allocates a new one. VideoLevelsEffect shares one
 * frozen pixel shader across all instances and feeds its black and white levels into shader
 * constant registers 0 and 1. Those levels default to the limited-range values from
 * VideoColorRangeService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace GlassVideoPlayer;

internal sealed class VideoFrameSurface : Image
{
    /// <summary>
    /// Current backing bitmap. It is null until the first accepted frame and again after
    /// ClearFrame.
    /// </summary>
    private WriteableBitmap? _bitmap;

    public VideoFrameSurface()
    {
        Stretch = Stretch.Uniform;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        // With hit testing off, the surface itself never receives mouse input.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Returns false instead of throwing for bad dimensions, a short buffer or a bitmap locked
    /// elsewhere, so the caller can simply drop that frame. stride is bytes per row and must be at
    /// least width*4 for Bgr32. For example, 1920x1080 with stride 7680 needs 8,294,400 bytes
    /// starting at bufferOffset.
    /// </summary>
    internal bool PresentFrame(byte[] pixels, int width, int height, int stride, int bufferOffset = 0)
    {
        if (!Dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("Video frames must be presented on the UI thread.");
        }
        if (width <= 0 || height <= 0 || stride < width * 4)
        {
            return false;
        }

        // checked makes an oversized stride*height throw OverflowException instead of wrapping to
        // a small value that could pass the length test.
        var required = checked(stride * height);
        if (bufferOffset < 0 || pixels.Length - bufferOffset < required)
        {
            return false;
        }

        // The bitmap is reused while the size is unchanged. A new size allocates a new bitmap and
        // rebinds Source to it.
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            Source = _bitmap;
        }

        // With a zero timeout, a lock that is not free at once skips the frame rather than
        // blocking the UI thread.
        if (!_bitmap.TryLock(TimeSpan.Zero))
        {
            return false;
        }
        try
        {
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, bufferOffset);
            return true;
        }
        finally
        {
            _bitmap.Unlock();
        }
    }

    internal void ClearFrame()
    {
        // Never touch WPF's writable bitmap off the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            // Requeues itself on the UI thread and returns at once, so the clear happens later and
            // asynchronously.
            _ = Dispatcher.BeginInvoke(new Action(ClearFrame));
            return;
        }
        Source = null;
        _bitmap = null;
    }
}

internal sealed class VideoLevelsEffect : ShaderEffect
{
    /// <summary>
    /// Built once for the type and frozen, so every effect instance shares the same shader object.
    /// </summary>
    private static readonly PixelShader LevelsShader = CreateShader();

    public VideoLevelsEffect()
    {
        PixelShader = LevelsShader;
        // Pushes the current default values into the shader, so the registers are filled even if
        // the properties are never assigned.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(InputBlackProperty);
        UpdateShaderValue(InputWhiteProperty);
    }

    /// <summary>
    /// Sampler register 0 receives the brush being rendered through the effect.
    /// </summary>
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(
        nameof(Input), typeof(VideoLevelsEffect), 0);

    /// <summary>
    /// Defaults to 16/255, and every change is copied into constant register c0 by the callback.
    /// </summary>
    public static readonly DependencyProperty InputBlackProperty = DependencyProperty.Register(
        nameof(InputBlack), typeof(double), typeof(VideoLevelsEffect),
        new UIPropertyMetadata(VideoColorRangeService.LimitedBlackLevel,
            PixelShaderConstantCallback(0)));

    /// <summary>
    /// Defaults to 235/255 and is copied into constant register c1.
    /// </summary>
    public static readonly DependencyProperty InputWhiteProperty = DependencyProperty.Register(
        nameof(InputWhite), typeof(double), typeof(VideoLevelsEffect),
        new UIPropertyMetadata(VideoColorRangeService.LimitedWhiteLevel,
            PixelShaderConstantCallback(1)));

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public double InputBlack
    {
        get => (double)GetValue(InputBlackProperty);
        set => SetValue(InputBlackProperty, value);
    }

    public double InputWhite
    {
        get => (double)GetValue(InputWhiteProperty);
        set => SetValue(InputWhiteProperty, value);
    }

    internal bool HasCompiledShader => PixelShader is not null;

    private static PixelShader CreateShader()
    {
        var shader = new PixelShader
        {
            UriSource = new Uri("/ObdeBex;component/Assets/Shaders/VideoLevels.ps", UriKind.Relative)
        };
        shader.Freeze();
        return shader;
    }
}
