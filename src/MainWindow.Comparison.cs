/*
 * Runs the player window's A/B comparison mode. A second surface (B) is placed beside, over or
 * wiped against the primary player (A), kept in time with it, and described by a table of metadata
 * differences. ApplyComparisonLayout resets to the single-video layout, then sizes, clips and
 * shows the B host for the current view mode, and UpdateComparisonWipeGeometry redraws the wipe
 * clip and thumb. Timing flows from CurrentMs through VideoComparisonService.MapSecondaryPosition
 * into SyncComparisonPosition, which is called forced after seeks, offset changes, play and pause,
 * and counts drift samples when unforced during playback. Swapping parks the comparison settings
 * in the pending fields, reopens B as primary, and RestorePendingComparisonAfterSwap later reopens
 * the old A as B.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    private void ApplyComparisonLayout()
    {
        // The single-video layout is restored first so that widths and alignments left by
        // side-by-side mode never carry into another mode or into closing the comparison.
        RestoreSingleVideoLayout();
        if (!_comparisonActive)
        {
            ComparisonVideoHost.Visibility = Visibility.Collapsed;
            ComparisonWipeLayer.Visibility = Visibility.Collapsed;
            return;
        }

        ComparisonVideoHost.Visibility = Visibility.Visible;
        // Any earlier wipe clip is dropped here; UpdateComparisonWipeGeometry sets a new one
        // further down only for the two wipe modes.
        ComparisonVideoHost.Clip = null;
        // The user opacity applies only in overlay mode; every other mode draws B fully opaque.
        ComparisonSurface.Opacity = _comparisonViewMode == ComparisonViewMode.Overlay ? _comparisonOpacity : 1d;
        if (_comparisonViewMode == ComparisonViewMode.SideBySide)
        {
            // Each host takes half of the root width, at least 1 so a root that has not been laid
            // out (ActualWidth 0) still gets a positive width; e.g. a 1280-wide root gives two
            // 640-wide hosts.
            double halfWidth = Math.Max(1d, Root.ActualWidth / 2d);
            PrimaryVideoHost.Width = halfWidth;
            PrimaryVideoHost.HorizontalAlignment = HorizontalAlignment.Left;
            ComparisonVideoHost.Width = halfWidth;
            ComparisonVideoHost.HorizontalAlignment = HorizontalAlignment.Right;
            ComparisonVideoHost.Background = Brushes.Black;
            ComparisonWipeLayer.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Overlay and wipe modes stack B on top of A, so B's host must be transparent for A to
            // show where B is clipped or faded.
            ComparisonVideoHost.Background = Brushes.Transparent;
            bool wipeMode = _comparisonViewMode is ComparisonViewMode.VerticalWipe or ComparisonViewMode.HorizontalWipe;
            ComparisonWipeLayer.Visibility = wipeMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // The remaining steps run for every active mode: wipe geometry, then the visual transform,
        // then native video visibility.
        UpdateComparisonWipeGeometry();
        ApplyVisualTransform();
        RefreshNativeVideoVisibility();
    }

    private void UpdateComparisonWipeGeometry()
    {
        if (!_comparisonActive)
            return;

        // Sizes come from the root element because the wipe rectangle is expressed in root
        // (screen) coordinates and converted later by CreateScreenAnchoredComparisonClip.
        double width = Math.Max(0d, Root.ActualWidth);
        double height = Math.Max(0d, Root.ActualHeight);
        // The stored position is clamped to 0..1 before use, so the clip and thumb never leave the
        // root even if the field holds an out-of-range value.
        double position = Math.Clamp(_comparisonWipePosition, 0d, 1d);
        ComparisonWipeText.Text = $"{position * 100d:0}%";

        if (_comparisonViewMode == ComparisonViewMode.VerticalWipe)
        {
            // Vertical wipe shows B only on the left part of the screen. For example, with a
            // 1000-wide root at 0.3, B covers x 0..300, and the thumb is centred on x 300 by
            // subtracting half its width.
            ComparisonVideoHost.Clip = CreateScreenAnchoredComparisonClip(new Rect(0d, 0d, width * position, height));
            ComparisonVerticalWipeThumb.Visibility = Visibility.Visible;
            ComparisonHorizontalWipeThumb.Visibility = Visibility.Collapsed;
            ComparisonVerticalWipeThumb.Height = Math.Max(1d, height);
            Canvas.SetLeft(ComparisonVerticalWipeThumb, width * position - ComparisonVerticalWipeThumb.Width / 2d);
            Canvas.SetTop(ComparisonVerticalWipeThumb, 0d);
            return;
        }

        if (_comparisonViewMode == ComparisonViewMode.HorizontalWipe)
        {
            // Horizontal wipe shows B only in the top part. With a 600-high root at 0.5, B covers
            // y 0..300, and the thumb is centred on y 300.
            ComparisonVideoHost.Clip = CreateScreenAnchoredComparisonClip(new Rect(0d, 0d, width, height * position));
            ComparisonHorizontalWipeThumb.Visibility = Visibility.Visible;
            ComparisonVerticalWipeThumb.Visibility = Visibility.Collapsed;
            ComparisonHorizontalWipeThumb.Width = Math.Max(1d, width);
            Canvas.SetLeft(ComparisonHorizontalWipeThumb, 0d);
            Canvas.SetTop(ComparisonHorizontalWipeThumb, height * position - ComparisonHorizontalWipeThumb.Height / 2d);
            return;
        }

        // Non-wipe modes get no clip, and both thumbs are hidden.
        ComparisonVideoHost.Clip = null;
        ComparisonVerticalWipeThumb.Visibility = Visibility.Collapsed;
        ComparisonHorizontalWipeThumb.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a clip that stays fixed on screen even when B's host is moved or scaled by the visual
    /// transform. The four corners of a root-space rectangle are mapped into the host's own
    /// coordinates and joined into a closed quadrilateral. A path is used instead of a rectangle
    /// because the mapped corners need not be axis-aligned. The geometry is frozen so it can be
    /// shared and is immutable. If TranslatePoint throws InvalidOperationException, as WPF does
    /// when the two elements share no visual ancestor, the rectangle is returned unmapped.
    /// </summary>
    private Geometry CreateScreenAnchoredComparisonClip(Rect screenRect)
    {
        try
        {
            Point topLeft = Root.TranslatePoint(screenRect.TopLeft, ComparisonVideoHost);
            Point topRight = Root.TranslatePoint(screenRect.TopRight, ComparisonVideoHost);
            Point bottomRight = Root.TranslatePoint(screenRect.BottomRight, ComparisonVideoHost);
            Point bottomLeft = Root.TranslatePoint(screenRect.BottomLeft, ComparisonVideoHost);
            var figure = new PathFigure { StartPoint = topLeft, IsClosed = true, IsFilled = true };
            figure.Segments.Add(new LineSegment(topRight, true));
            figure.Segments.Add(new LineSegment(bottomRight, true));
            figure.Segments.Add(new LineSegment(bottomLeft, true));
            var geometry = new PathGeometry(new[] { figure });
            geometry.Freeze();
            return geometry;
        }
        catch (InvalidOperationException)
        {
            return new RectangleGeometry(screenRect);
        }
    }

    private void UpdateComparisonUi()
    {
        // The panel is null before the window content has been loaded, so the whole refresh is
        // skipped then.
        if (ComparisonControlPanel == null)
            return;

        ComparisonButton.Opacity = _comparisonActive ? 1d : 0.72;
        // The current key binding for the toggle command is embedded in the tooltip, with a dash
        // when no binding is set.
        string binding = GetBindingDisplay("comparison.toggle", "—");
        ComparisonButton.ToolTip = _comparisonActive
            ? Localized("Close comparison (" + binding + ")", "Закрыть сравнение (" + binding + ")")
            : Localized("Compare with another video (" + binding + ")", "Сравнить с другим видео (" + binding + ")");
        // File names appear only when comparison is active and both paths are known; otherwise the
        // A and B placeholders are shown.
        ComparisonFilesText.Text = _comparisonActive && _currentFile != null && _comparisonFile != null
            ? "A  " + Path.GetFileName(_currentFile) + "    ·    B  " + Path.GetFileName(_comparisonFile)
            : "A — · B —";
        // The invariant culture with "0.###" keeps a dot separator and up to three decimals,
        // matching what CommitComparisonOffsetText parses back.
        ComparisonOffsetTextBox.Text = _comparisonOffsetMs.ToString("0.###", CultureInfo.InvariantCulture);
        // The frame rate used for the offset summary prefers B's metadata and falls back to A's.
        // It stays null until LoadComparisonMetadataAsync has stored metadata.
        double? fps = _comparisonSecondaryMetadata?.Fps ?? _comparisonPrimaryMetadata?.Fps;
        ComparisonOffsetSummaryText.Text = UiLocalization.Translate(VideoComparisonService.FormatOffset(_comparisonOffsetMs, fps), _settings.Language);
        ComparisonOpacityText.Text = $"{_comparisonOpacity * 100d:0}%";
        ComparisonOpacityPanel.Visibility = _comparisonActive && _comparisonViewMode == ComparisonViewMode.Overlay
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The "is A or B" pattern binds to the mode alone, so this reads as "active and in either
        // wipe mode".
        bool showWipePosition = _comparisonActive
            && _comparisonViewMode is ComparisonViewMode.VerticalWipe or ComparisonViewMode.HorizontalWipe;
        ComparisonWipePositionPanel.Visibility = showWipePosition ? Visibility.Visible : Visibility.Collapsed;

        UpdateComparisonModeButton(ComparisonSideBySideButton, _comparisonViewMode == ComparisonViewMode.SideBySide);
        UpdateComparisonModeButton(ComparisonOverlayButton, _comparisonViewMode == ComparisonViewMode.Overlay);
        UpdateComparisonModeButton(ComparisonVerticalWipeButton, _comparisonViewMode == ComparisonViewMode.VerticalWipe);
        UpdateComparisonModeButton(ComparisonHorizontalWipeButton, _comparisonViewMode == ComparisonViewMode.HorizontalWipe);
        // Mode buttons and the shared-camera button are disabled outside comparison, but they are
        // still restyled above, so the selected mode stays visible.
        ComparisonSideBySideButton.IsEnabled = _comparisonActive;
        ComparisonOverlayButton.IsEnabled = _comparisonActive;
        ComparisonVerticalWipeButton.IsEnabled = _comparisonActive;
        ComparisonHorizontalWipeButton.IsEnabled = _comparisonActive;
        ComparisonSharedTransformButton.IsEnabled = _comparisonActive;
        ComparisonSharedTransformButton.Content = _comparisonSharedTransform
            ? Localized("Shared camera: on", "Единая камера: вкл")
            : Localized("Shared camera: off", "Единая камера: выкл");
        ComparisonSharedTransformButton.Opacity = _comparisonSharedTransform ? 1d : 0.66;
        ComparisonOverlayButton.ToolTip = null;
        ComparisonVerticalWipeButton.ToolTip = null;
        ComparisonHorizontalWipeButton.ToolTip = null;
        UpdateComparisonSyncStatus();
        // The difference table is rebuilt only when both metadata objects are present, for example
        // after a language change once loading has finished.
        if (_comparisonPrimaryMetadata != null && _comparisonSecondaryMetadata != null)
            RenderComparisonDifferences(_comparisonPrimaryMetadata, _comparisonSecondaryMetadata);
    }

    private void ToggleComparisonSharedTransform()
    {
        if (!_comparisonActive)
            return;

        // The toggled value is stored in the settings and saved at once, so it persists beyond
        // this session.
        _comparisonSharedTransform = !_comparisonSharedTransform;
        _settings.ComparisonSharedTransform = _comparisonSharedTransform;
        SavePlayerSettings();
        // The pan is re-clamped before the transform is reapplied, because switching between a
        // shared and a per-video camera can change which pan limits apply.
        ClampPan();
        ApplyVisualTransform();
        UpdateComparisonUi();
        ShowIndicator(_comparisonSharedTransform
            ? Localized("A/B shared camera enabled", "Единая камера A/B включена")
            : Localized("A/B per-video camera enabled", "Отдельная камера для каждого видео A/B включена"), 2200);
    }

    /// <summary>
    /// Creates new brushes on every call and never reuses the button's existing ones; the selected
    /// state uses a brighter, pink-tinted fill and border.
    /// </summary>
    private static void UpdateComparisonModeButton(Button button, bool selected)
    {
        button.Opacity = selected ? 1d : 0.66;
        button.Background = new SolidColorBrush(selected
            ? Color.FromArgb(48, 255, 142, 214)
            : Color.FromArgb(18, 255, 255, 255));
        button.BorderBrush = new SolidColorBrush(selected
            ? Color.FromArgb(112, 255, 182, 227)
            : Color.FromArgb(32, 255, 255, 255));
    }

    /// <summary>
    /// Keeps B's position in line with A's mapped position. A forced call seeks B at once if the
    /// service reports it out of sync, unless the same target was just sought. An unforced call
    /// during playback seeks only after enough consecutive drifting samples and a cooldown since
    /// the last hard seek. Unforced calls while paused never seek.
    /// </summary>
    private void SyncComparisonPosition(bool force = false, bool refreshPausedFrame = false)
    {
        if (!_comparisonActive || !_comparisonMediaOpened || _comparisonDurationMs <= 0d)
            return;

        // The target is A's current position mapped onto B's timeline, using both durations and
        // the user offset.
        double targetMs = VideoComparisonService.MapSecondaryPosition(CurrentMs, _durationMs, _comparisonOffsetMs, _comparisonDurationMs);
        if (_comparisonGraphEnded)
        {
            // Once B's graph has ended, it is restarted only when the target lies more than 250 ms
            // before B's end. With B at 10000 ms, a target of 9800 does nothing, while 5000
            // triggers the restart. Either way no seek is attempted on an ended graph.
            if (targetMs < Math.Max(0d, _comparisonDurationMs - 250d))
                RestartComparisonGraphForPrimaryRestart();
            return;
        }

        double actualMs = Math.Max(0d, ComparisonSurface.Position.TotalMilliseconds);
        DateTime now = DateTime.UtcNow;
        // A repeated seek is suppressed when a previous target exists, lies within 12 ms of the
        // new one, and was issued less than the guard interval ago. This avoids stacking the same
        // seek from several callers.
        bool duplicateSeek = double.IsFinite(_comparisonLastSeekTargetMs)
            && Math.Abs(_comparisonLastSeekTargetMs - targetMs) <= 12d
            && (now - _comparisonLastHardSeekUtc).TotalMilliseconds < ComparisonDuplicateSeekGuardMs;
        bool seek = force && VideoComparisonService.NeedsResync(actualMs, targetMs, false) && !duplicateSeek;
        if (!force && _isPlaying)
        {
            // The counter counts consecutive drifting samples only; one in-sync sample resets it
            // to zero.
            if (VideoComparisonService.NeedsResync(actualMs, targetMs, true))
                _comparisonDriftBreachSamples++;
            else
                _comparisonDriftBreachSamples = 0;

            seek = _comparisonDriftBreachSamples >= ComparisonDriftSamplesBeforeRecovery
                && (now - _comparisonLastHardSeekUtc).TotalMilliseconds >= ComparisonRecoveryCooldownMs;
        }

        if (seek)
        {
            // Rates are reapplied before seeking so B continues at the rate matching A after the
            // jump.
            ApplyComparisonPlaybackRates();
            try
            {
                PlaybackDiagnostics.Info("comparison", force ? "seek.forced" : "seek.recovery", new (string, object)[]
                {
                    ("targetMs", targetMs),
                    ("actualMs", actualMs),
                    ("driftMs", actualMs - targetMs),
                    ("samples", _comparisonDriftBreachSamples),
                    ("duplicateGuardMs", ComparisonDuplicateSeekGuardMs)
                });
                ComparisonSurface.Position = TimeSpan.FromMilliseconds(targetMs);
                // After a successful seek the drift is taken as zero, so the status shows Δ 0
                // instead of B's stale position.
                actualMs = targetMs;
                _comparisonLastHardSeekUtc = now;
                _comparisonLastSeekTargetMs = targetMs;
                _comparisonDriftBreachSamples = 0;
            }
            catch (Exception ex)
            {
                // On failure the seek bookkeeping is left unchanged, so the drift counter keeps
                // its value and recovery can try again once the cooldown passes.
                PlaybackDiagnostics.Error("comparison", "seek.failed", ex, new (string, object)[]
                {
                    ("targetMs", targetMs),
                    ("forced", force)
                });
            }
        }

        if (refreshPausedFrame && !_isPlaying)
            RefreshPausedComparisonFrame();

        // The "+0;-0;0" format gives signed whole milliseconds, for example +35, -12 or 0, and the
        // text is passed through the UI translator.
        ComparisonSyncStatusText.Text = UiLocalization.Translate($"Синхронизация A/B · Δ {actualMs - targetMs:+0;-0;0} ms", _settings.Language);
    }

    private double GetComparisonPlaybackRate()
    {
        // B's rate is derived by the service from the user-selected rate together with both
        // durations.
        return VideoComparisonService.CalculateSecondaryPlaybackRate(_rates[_rateIndex], _durationMs, _comparisonDurationMs);
    }

    private double GetPrimaryComparisonPlaybackRate()
    {
        // A's own rate is also computed from both durations, so in comparison A need not run at
        // the plain selected rate.
        return VideoComparisonService.CalculatePrimaryPlaybackRate(_rates[_rateIndex], _durationMs, _comparisonDurationMs);
    }

    private void ApplyComparisonPlaybackRates()
    {
        if (!_comparisonActive || !_comparisonMediaOpened)
            return;

        double primaryRate = GetPrimaryComparisonPlaybackRate();
        // The primary player and its separate audio tracks receive the same rate so sound stays
        // with A's picture.
        _player.PlaybackRate = primaryRate;
        _audioTracks.SetRate((float)primaryRate);
        ComparisonSurface.SpeedRatio = GetComparisonPlaybackRate();
    }

    private void RefreshPausedComparisonFrame()
    {
        // Applies only to an opened B while paused; during playback it does nothing.
        if (!_comparisonActive || !_comparisonMediaOpened || _isPlaying)
            return;

        ComparisonSurface.ScrubbingEnabled = false;
    }

    private void ResumePrimaryAfterComparisonOpen()
    {
        // The flag makes this a one-shot resume; it is cleared before playback starts so a second
        // call does nothing.
        if (!_resumePrimaryAfterComparisonOpen || _currentFile == null || _ended)
            return;

        _resumePrimaryAfterComparisonOpen = false;
        ApplyComparisonPlaybackRates();
        _player.ScrubbingEnabled = false;
        _player.Play();
        if (_externalAudioActive)
            PlayExternalAudio((long)Math.Max(0d, CurrentMs));
        _isPlaying = true;
        UpdatePlayIcon();
    }

    private void PlayComparisonSurface()
    {
        if (!_comparisonActive || !_comparisonMediaOpened)
            return;

        ApplyComparisonPlaybackRates();
        // B is always muted, so only A's audio is heard.
        ComparisonSurface.IsMuted = true;
        // A forced sync runs before Play so B starts from the mapped position, not wherever it
        // last stopped.
        SyncComparisonPosition(true, false);
        // Failures from B's surface are swallowed so a problem with B never interrupts A's
        // playback.
        try
        {
            ComparisonSurface.Play();
        }
        catch
        {
        }
    }

    private void PauseComparisonSurface(bool synchronize = true)
    {
        if (!_comparisonActive || !_comparisonMediaOpened)
            return;

        try
        {
            ComparisonSurface.Pause();
        }
        catch
        {
        }

        // By default the pause is followed by a forced sync with a paused-frame refresh, so both
        // paused frames match.
        if (synchronize)
            SyncComparisonPosition(true, true);
    }

    private void UpdateComparisonSyncStatus()
    {
        if (!_comparisonActive)
        {
            ComparisonSyncStatusText.Text = UiLocalization.Translate("Synchronization disabled", _settings.Language);
            return;
        }

        if (!_comparisonMediaOpened)
        {
            ComparisonSyncStatusText.Text = UiLocalization.Translate("Video B is loading…", _settings.Language);
            return;
        }

        double targetMs = VideoComparisonService.MapSecondaryPosition(CurrentMs, _durationMs, _comparisonOffsetMs, _comparisonDurationMs);
        // This drift uses B's raw position and is not floored at zero as in
        // SyncComparisonPosition.
        double driftMs = ComparisonSurface.Position.TotalMilliseconds - targetMs;
        ComparisonSyncStatusText.Text = UiLocalization.Translate($"Синхронизация A/B · Δ {driftMs:+0;-0;0} ms", _settings.Language);
    }

    private void SetComparisonOffset(double valueMs)
    {
        if (!_comparisonActive)
            return;

        // The value goes through the service's ClampOffset before it is stored or shown, so every
        // caller of this method stores only a clamped offset.
        _comparisonOffsetMs = VideoComparisonService.ClampOffset(valueMs);
        ComparisonOffsetTextBox.Text = _comparisonOffsetMs.ToString("0.###", CultureInfo.InvariantCulture);
        double? fps = _comparisonSecondaryMetadata?.Fps ?? _comparisonPrimaryMetadata?.Fps;
        ComparisonOffsetSummaryText.Text = UiLocalization.Translate(VideoComparisonService.FormatOffset(_comparisonOffsetMs, fps), _settings.Language);
        // A forced sync with paused-frame refresh makes a new offset take effect at once, even
        // while paused.
        SyncComparisonPosition(true, true);
    }

    private void AdjustComparisonOffset(double deltaMs)
    {
        SetComparisonOffset(_comparisonOffsetMs + deltaMs);
    }

    private void AdjustComparisonOffsetByFrame(int direction)
    {
        // One step is one frame of B, or of A when B's rate is unknown, times the direction, so +1
        // and -1 move B's offset by a single frame.
        double? fps = _comparisonSecondaryMetadata?.Fps ?? _comparisonPrimaryMetadata?.Fps;
        AdjustComparisonOffset(VideoComparisonService.FrameDurationMs(fps) * direction);
    }

    private void CommitComparisonOffsetText()
    {
        // Input is normalised before parsing: an "ms" suffix in any case is removed and a comma
        // becomes a dot. For example "12,5 ms" becomes "12.5".
        string text = ComparisonOffsetTextBox.Text
            .Replace("ms", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(',', '.')
            .Trim();
        // Values that parse but are not finite, such as NaN or infinity, are rejected like text
        // that does not parse.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value))
        {
            SetComparisonOffset(value);
            return;
        }

        // Rejected input puts the last valid offset back into the box and shows a hint.
        ComparisonOffsetTextBox.Text = _comparisonOffsetMs.ToString("0.###", CultureInfo.InvariantCulture);
        ShowIndicator("Смещение B указывается в миллисекундах", 2200);
    }

    /// <summary>
    /// Loads technical metadata for A and B in the background and renders their differences. Each
    /// call cancels the previous load, and results are applied only when the comparison, its load
    /// serial and both file paths are still current.
    /// </summary>
    private async Task LoadComparisonMetadataAsync(int loadSerial, string secondaryFile)
    {
        if (_currentFile == null)
            return;

        // The old token source is cancelled before it is replaced, so at most one metadata load
        // proceeds at a time.
        _comparisonMetadataCancellation?.Cancel();
        _comparisonMetadataCancellation?.Dispose();
        _comparisonMetadataCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = _comparisonMetadataCancellation.Token;
        // A's path is captured now so the staleness check after the awaits can spot a primary file
        // changed meanwhile.
        string primaryFile = _currentFile;
        try
        {
            // The initial delay lets a quick later call cancel this one before any probing starts.
            await Task.Delay(ComparisonMetadataDelayMs, cancellationToken);
            string ffmpeg = ResolveFfmpegPath();
            string ffprobe = ResolveFfprobePath(ffmpeg);
            int primaryWidth = 0;
            int primaryHeight = 0;
            int secondaryWidth = 0;
            int secondaryHeight = 0;
            // Pixel sizes are read from both players as hints; if either player throws, the values
            // that were not read stay 0.
            try
            {
                primaryWidth = _player.VideoWidth;
                primaryHeight = _player.VideoHeight;
                secondaryWidth = ComparisonSurface.NaturalVideoWidth;
                secondaryHeight = ComparisonSurface.NaturalVideoHeight;
            }
            catch
            {
            }

            MediaFileMetadata primaryMetadata = await MediaInfoService.LoadAsync(primaryFile, ffprobe, _durationMs, primaryWidth, primaryHeight, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            MediaFileMetadata secondaryMetadata = await MediaInfoService.LoadAsync(secondaryFile, ffprobe, _comparisonDurationMs, secondaryWidth, secondaryHeight, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Paths are compared case-insensitively. Any change of mode, serial or file since the
            // start discards the result silently.
            if (!_comparisonActive
                || loadSerial != _comparisonLoadSerial
                || !string.Equals(primaryFile, _currentFile, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(secondaryFile, _comparisonFile, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _comparisonPrimaryMetadata = primaryMetadata;
            _comparisonSecondaryMetadata = secondaryMetadata;
            RenderComparisonDifferences(_comparisonPrimaryMetadata, _comparisonSecondaryMetadata);
            UpdateComparisonUi();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other failures are reported only when this load is still the current one.
            if (!_comparisonActive || loadSerial != _comparisonLoadSerial)
                return;

            ComparisonMetadataStatusText.Text = UiLocalization.Translate("Some technical properties could not be read", _settings.Language);
        }
    }

    private void RenderComparisonDifferences(MediaFileMetadata primary, MediaFileMetadata secondary)
    {
        // The table is rebuilt from scratch on every call, so repeated renders never duplicate
        // rows.
        ComparisonDifferencesPanel.Children.Clear();
        IReadOnlyList<ComparisonPropertyDifference> differences = VideoComparisonService.CompareMetadata(primary, secondary);
        foreach (ComparisonPropertyDifference difference in differences)
        {
            // Each row has a fixed 110-wide label column and two equal star columns holding A's
            // and B's values.
            var row = new Grid { Margin = new Thickness(0d, 2d, 0d, 0d) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110d) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = UiLocalization.Translate(difference.Label, _settings.Language).ToUpperInvariant(),
                FontSize = 8d,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(130, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(CreateComparisonMetadataCell("A  " + UiLocalization.Translate(difference.PrimaryValue, _settings.Language), difference.IsDifferent, 1));
            row.Children.Add(CreateComparisonMetadataCell("B  " + UiLocalization.Translate(difference.SecondaryValue, _settings.Language), difference.IsDifferent, 2));
            ComparisonDifferencesPanel.Children.Add(row);
        }

        // The status counts the rows marked different. For example, 3 differing rows out of 8 give
        // "3 of 8", and 0 gives the "all match" message.
        int differentCount = differences.Count(item => item.IsDifferent);
        ComparisonMetadataStatusText.Text = UiLocalization.Translate(
            differentCount == 0 ? "Ключевые параметры совпадают" : $"Отличаются параметры: {differentCount} из {differences.Count}",
            _settings.Language);
    }

    /// <summary>
    /// Builds one value cell and places it in the given grid column. Differing values get a pink
    /// background, border and semibold text. Only column 1 has no left margin, so columns 2 and up
    /// are spaced 5 from the previous cell.
    /// </summary>
    private UIElement CreateComparisonMetadataCell(string text, bool different, int column)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(different ? Color.FromArgb(30, 255, 114, 199) : Color.FromArgb(10, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(different ? Color.FromArgb(64, 255, 158, 218) : Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(7d),
            Padding = new Thickness(8d, 4d, 8d, 4d),
            Margin = new Thickness(column == 1 ? 0d : 5d, 0d, 0d, 0d)
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 9d,
            FontWeight = different ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(border, column);
        return border;
    }

    private void SwapComparisonVideos()
    {
        if (!_comparisonActive || _currentFile == null || _comparisonFile == null)
            return;

        // Swapping needs B's duration and position, so it waits until B has opened.
        if (!_comparisonMediaOpened)
        {
            ShowIndicator("Подожди, пока видео B откроется", 2200);
            return;
        }

        string primaryFile = _currentFile;
        string secondaryFile = _comparisonFile;
        // B's current mapped position becomes the new primary's start point, so the same moment
        // stays on screen after the swap.
        double secondaryPositionMs = VideoComparisonService.MapSecondaryPosition(CurrentMs, _durationMs, _comparisonOffsetMs, _comparisonDurationMs);
        bool wasPlaying = _isPlaying;
        // The old A becomes the pending B. Its offset is remapped by the service for the reversed
        // roles, and mode, opacity and wipe position are kept.
        _pendingComparisonSecondaryFile = primaryFile;
        _pendingComparisonOffsetMs = VideoComparisonService.MapOffsetAfterSwap(_comparisonOffsetMs, _durationMs, _comparisonDurationMs);
        _pendingComparisonViewMode = _comparisonViewMode;
        _pendingComparisonOpacity = _comparisonOpacity;
        _pendingComparisonWipePosition = _comparisonWipePosition;
        // Comparison is closed first, then the old B is opened as the primary with the previous
        // play state.
        ExitComparisonMode(false, false);
        OpenVideo(secondaryFile, secondaryPositionMs, wasPlaying, true);
        ShowIndicator("Меняю видео A и B местами…", 2200);
    }

    private void RestorePendingComparisonAfterSwap()
    {
        if (_pendingComparisonSecondaryFile == null)
            return;

        // The pending values are copied to locals and the fields cleared before reopening, so the
        // lambda sees the saved values and the swap is restored only once.
        string secondaryFile = _pendingComparisonSecondaryFile;
        double offset = _pendingComparisonOffsetMs;
        ComparisonViewMode mode = _pendingComparisonViewMode;
        double opacity = _pendingComparisonOpacity;
        double wipe = _pendingComparisonWipePosition;
        ClearPendingComparisonSwap();
        // Reopening is deferred at Background priority so it runs after higher-priority dispatcher
        // work already queued.
        Dispatcher.BeginInvoke(
            new Action(() => OpenComparisonVideo(secondaryFile, offset, mode, opacity, wipe, false)),
            DispatcherPriority.Background);
    }

    private void ClearPendingComparisonSwap()
    {
        // A null file marks that no swap is pending; the other fields return to their defaults of
        // side by side, half opacity and a centred wipe.
        _pendingComparisonSecondaryFile = null;
        _pendingComparisonOffsetMs = 0d;
        _pendingComparisonViewMode = ComparisonViewMode.SideBySide;
        _pendingComparisonOpacity = 0.5;
        _pendingComparisonWipePosition = 0.5;
    }

    private double CurrentMs => _player.PositionMs;

    private double GetCurrentOpenElapsedMs()
    {
        // A zero timestamp means no open was requested, so 0 is returned instead of time measured
        // from timestamp 0.
        if (_openRequestedTimestamp != 0L)
            return Stopwatch.GetElapsedTime(_openRequestedTimestamp).TotalMilliseconds;
        return 0d;
    }

    private void SetPositionMs(double ms, bool refreshPausedFrame = true, string seekLabel = "Seek", bool showFastPreview = false)
    {
        // A known duration clamps the target to 0..duration-1; for example with 60000 ms, 70000
        // becomes 59999. An unknown duration only prevents negative targets.
        if (_durationMs > 0d)
            ms = Math.Clamp(ms, 0d, Math.Max(0d, _durationMs - 1d));
        else
            ms = Math.Max(0d, ms);

        // An ended primary graph cannot seek in place, so playback is restarted at the target and
        // the rest of this method is skipped.
        if (_primaryGraphEnded)
        {
            _ended = false;
            RestartPrimaryPlaybackAsync(ms, _isPlaying, seekLabel + " после завершения", null, true);
            return;
        }

        _playbackTelemetry.BeginSeek(_telemetryClock.Elapsed, ms, seekLabel);
        // Each seek gets a new serial, which the preview and paused-frame work use to tell their
        // own seek apart from a newer one.
        int serial = ++_seekPresentationSerial;
        if (_isPlaying)
            RestorePausedFrameRefreshMute();
        if (!showFastPreview)
            CancelSeekPreview();

        // Scrubbing is switched on before the position is assigned. The assignment time is logged
        // with the open serial, the target and the scrub state.
        _player.ScrubbingEnabled = true;
        long assignStarted = Stopwatch.GetTimestamp();
        _player.PositionMs = ms;
        PlaybackDiagnostics.Info("seek", "primary.assigned", new (string, object)[]
        {
            ("serial", _openSerial),
            ("targetMs", ms),
            ("elapsedMs", Stopwatch.GetElapsedTime(assignStarted).TotalMilliseconds),
            ("playing", _isPlaying),
            ("scrub", _timelineScrubActive)
        });

        if (showFastPreview)
            BeginSeekPreview(ms, serial);
        // B is force-synced after every primary seek; the paused-frame flag is passed on to it.
        if (_comparisonActive)
            SyncComparisonPosition(true, refreshPausedFrame);
        // External audio follows only when no resume seek is pending and the timeline is not being
        // scrubbed.
        if (_externalAudioActive && !_resumeSeekPending && !_timelineScrubActive)
            SeekExternalAudio((long)ms);

        // With a paused-frame refresh requested the method ends here. Otherwise a playing,
        // non-scrubbing player closes its scrubbing window asynchronously under the same serial.
        if (refreshPausedFrame)
        {
            RefreshPausedFrameIfPaused(serial);
            return;
        }

        if (_isPlaying && !_timelineScrubActive)
            EndSeekScrubbingWindowAsync(serial);
    }
}
