/*
 * Event handlers for the window's comparison mode: buttons forward to the mode, view, swap, offset
 * and exit methods, while the opacity slider, the wipe slider and the two wipe thumbs write
 * fractions from 0 to 1 into shared fields and refresh the view. Slider values run on a 0–100
 * scale and are divided by 100, so slider 75 becomes 0.75. The opacity and wipe sliders change
 * nothing until _comparisonActive is set. The offset text box commits on Enter and again on focus
 * loss.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Comparison surface opacity as a 0–1 fraction, applied to the surface only in Overlay mode;
    /// 0.5 starts at half.
    /// </summary>
    private double _comparisonOpacity = 0.5;
    /// <summary>
    /// Wipe split as a 0–1 fraction of Root's width or height; 0.5 starts centred.
    /// </summary>
    private double _comparisonWipePosition = 0.5;
    private double _pendingComparisonOpacity = 0.5;
    private double _pendingComparisonWipePosition = 0.5;
    private bool _comparisonSharedTransform;
    /// <summary>
    /// Starts at DateTime.MinValue, earlier than any real time.
    /// </summary>
    private DateTime _comparisonLastHardSeekUtc = DateTime.MinValue;
    /// <summary>
    /// NaN compares unequal to every number, itself included.
    /// </summary>
    private double _comparisonLastSeekTargetMs = double.NaN;
    private DateTime _comparisonLastSyncUtc = DateTime.MinValue;

    private void ComparisonButton_Click(object sender, RoutedEventArgs e) => ToggleComparisonMode();

    private void ComparisonSharedTransformButton_Click(object sender, RoutedEventArgs e) => ToggleComparisonSharedTransform();

    private void ReplaceComparisonVideoButton_Click(object sender, RoutedEventArgs e) => SelectComparisonVideo(true);

    private void SwapComparisonVideosButton_Click(object sender, RoutedEventArgs e) => SwapComparisonVideos();

    /// <summary>
    /// Only collapses the panel; comparison mode stays active, so the native video visibility and
    /// the controls are then recomputed.
    /// </summary>
    private void HideComparisonPanelButton_Click(object sender, RoutedEventArgs e)
    {
        ComparisonControlPanel.Visibility = Visibility.Collapsed;
        RefreshNativeVideoVisibility();
        UpdateControlVisibilityByMode(true);
    }

    private void CloseComparisonButton_Click(object sender, RoutedEventArgs e) => ExitComparisonMode();

    private void ComparisonSideBySideButton_Click(object sender, RoutedEventArgs e) => SetComparisonViewMode(ComparisonViewMode.SideBySide);

    private void ComparisonOverlayButton_Click(object sender, RoutedEventArgs e) => SetComparisonViewMode(ComparisonViewMode.Overlay);

    private void ComparisonVerticalWipeButton_Click(object sender, RoutedEventArgs e) => SetComparisonViewMode(ComparisonViewMode.VerticalWipe);

    private void ComparisonHorizontalWipeButton_Click(object sender, RoutedEventArgs e) => SetComparisonViewMode(ComparisonViewMode.HorizontalWipe);

    private void ComparisonOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Also raised from InitializeComponent, before the comparison elements exist.
        if (!_comparisonActive)
            return;

        // Clamp keeps a slider value outside 0–100 in range; 75 gives 0.75, and 140 gives 1.
        _comparisonOpacity = Math.Clamp(e.NewValue / 100d, 0d, 1d);
        // In other modes the fraction is only stored, not applied.
        if (_comparisonViewMode == ComparisonViewMode.Overlay)
            ComparisonSurface.Opacity = _comparisonOpacity;
        // 0.333 shows as "33%".
        ComparisonOpacityText.Text = $"{_comparisonOpacity * 100d:0}%";
    }

    private void ComparisonWipeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Same guard as the opacity slider: no geometry update before comparison is active.
        if (!_comparisonActive)
            return;

        _comparisonWipePosition = Math.Clamp(e.NewValue / 100d, 0d, 1d);
        UpdateComparisonWipeGeometry();
    }

    private void ComparisonVerticalWipeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Converts the drag in pixels into a fraction of Root's width: 96 px on a 960 px root
        // moves the wipe by 0.1. The width check avoids dividing by zero before layout.
        if (Root.ActualWidth > 0)
            MoveComparisonWipe(e.HorizontalChange / Root.ActualWidth);
    }

    private void ComparisonHorizontalWipeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (Root.ActualHeight > 0)
            MoveComparisonWipe(e.VerticalChange / Root.ActualHeight);
    }

    private void MoveComparisonWipe(double delta)
    {
        // Clamps the sum, so 0.95 + 0.1 stops at 1.
        _comparisonWipePosition = Math.Clamp(_comparisonWipePosition + delta, 0d, 1d);
        UpdateComparisonWipeGeometry();
        // Keeps the slider in step with a thumb drag. When the value changes, this raises
        // ComparisonWipeSlider_ValueChanged, which stores the same fraction again.
        ComparisonWipeSlider.Value = _comparisonWipePosition * 100d;
    }

    private void ComparisonOffsetFrameBackButton_Click(object sender, RoutedEventArgs e) => AdjustComparisonOffsetByFrame(-1);

    private void ComparisonOffsetFrameForwardButton_Click(object sender, RoutedEventArgs e) => AdjustComparisonOffsetByFrame(1);

    private void ComparisonOffset10BackButton_Click(object sender, RoutedEventArgs e) => AdjustComparisonOffset(-10);

    private void ComparisonOffset10ForwardButton_Click(object sender, RoutedEventArgs e) => AdjustComparisonOffset(10);

    private void ComparisonOffsetTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter commits; other keys reach the text box as usual.
        if (e.Key != Key.Enter)
            return;

        CommitComparisonOffsetText();
        // Marks Enter handled so it goes no further than this commit.
        e.Handled = true;
    }

    /// <summary>
    /// Also commits on focus loss, so a typed offset applies when the user clicks away. After
    /// Enter, the commit can run a second time.
    /// </summary>
    private void ComparisonOffsetTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitComparisonOffsetText();
}
