/*
 * Handles pointer, wheel, drag-and-drop and error feedback for the main window. It covers
 * cancelling the running file operation, error dialogs and a short-lived on-screen indicator,
 * dragging floating panels, wheel zoom and button panning of the video, dragging the current file
 * out to other applications, and receiving dropped files. Panel drags and panning both take mouse
 * capture on the window when they start and release it when they end, and losing capture ends
 * either gesture. While the current file is being dragged out, _currentFileDragInProgress is set
 * so the window's own drag-enter and drop handlers refuse that drag.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Returns early when nothing is running or cancellation was already requested, so repeated
    /// clicks don't redo the UI changes. The button is disabled and the progress set to
    /// indeterminate before the token is signalled, so the stopping state shows while the operation
    /// reacts.
    /// </summary>
    private void CancelActiveFileOperation()
    {
        if (_activeOperationCancellation is null || _activeOperationCancellation.IsCancellationRequested)
            return;

        CancelOperationButton.IsEnabled = false;
        CancelOperationButton.Content = UiLocalization.Translate("Cancelling…", _settings.Language);
        OperationDetailText.Text = UiLocalization.Translate("Stopping processing and cleaning up temporary data…", _settings.Language);
        OperationProgressBar.IsIndeterminate = true;
        OperationProgressText.Text = "…";
        _activeOperationCancellation.Cancel();
    }

    /// <summary>
    /// Polls every 80 ms until _activeOperationCancellation becomes null, then closes the window.
    /// It depends on the code that owns the operation clearing that field; until it does, the loop
    /// keeps waiting.
    /// </summary>
    private async Task CloseAfterActiveOperationAsync()
    {
        while (_activeOperationCancellation is not null)
            await Task.Delay(80);
        Close();
    }

    /// <summary>
    /// On success the validated path comes back in file and the drag handle returns to its normal
    /// state. On failure the handle is dimmed with the problem text and a dialog naming the action
    /// is shown, and file is not usable, so callers must stop when this returns false.
    /// </summary>
    private bool TryGetAccessibleCurrentFile(string action, out string file)
    {
        if (FileOperationSafety.TryValidateReadableFile(_currentFile, out file, out var problem))
        {
            UpdateCurrentFileDragState();
            return true;
        }

        UpdateCurrentFileDragState(problem);
        ShowUserError("Файл недоступен",
            "Не удалось выполнить действие «" + action + "». " + problem,
            recovery: "Открой файл заново или выбери другое видео.");
        return false;
    }

    /// <summary>
    /// Builds the dialog body in a fixed order: the translated message, then the optional recovery
    /// hint, the source-unchanged note and the diagnostic log folder, each after a blank line. The
    /// error is logged and the title optionally flashed for 2.4 s before the modal warning box
    /// blocks.
    /// </summary>
    private void ShowUserError(string title, string message, Exception? exception = null,
        string? recovery = null, bool sourceUnchanged = false, bool showDiagnostics = false, bool announce = true)
    {
        // With an exception, the text comes from UserFacingErrors.Describe given both the
        // exception and the message; without one, the message is used as is.
        var text = (exception is null ? message : UserFacingErrors.Describe(exception, message)).Trim();
        var details = new System.Text.StringBuilder(UiLocalization.Translate(text, _settings.Language));
        if (!string.IsNullOrWhiteSpace(recovery))
            details.Append("\n\n").Append(UiLocalization.Format(_settings.Language, "What you can do: {0}",
                UiLocalization.Translate(recovery.Trim(), _settings.Language)));
        if (sourceUnchanged)
            details.Append("\n\n").Append(UiLocalization.Translate("The source video has not been changed.", _settings.Language));
        // The log folder line appears only when requested and PlaybackDiagnostics reports a
        // non-blank directory.
        if (showDiagnostics && !string.IsNullOrWhiteSpace(PlaybackDiagnostics.LogDirectory))
            details.Append("\n\n").Append(Localized("Diagnostic log: ", "Журнал диагностики: ") + PlaybackDiagnostics.LogDirectory);
        // Logged before MessageBox.Show, which does not return until the user dismisses the
        // dialog.
        PlaybackDiagnostics.Error("ui", "user-error", exception,
            ("title", title), ("hasRecovery", !string.IsNullOrWhiteSpace(recovery)), ("sourceUnchanged", sourceUnchanged));
        if (announce) ShowIndicator(title, 2400);
        System.Windows.MessageBox.Show(details.ToString(), UiLocalization.Translate(title, _settings.Language),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Incrementing _indicatorSerial marks any fade still running as stale, so its Completed
    /// handler won't collapse this newer text.
    /// </summary>
    private void ShowIndicator(string text, int durationMs = 1350)
    {
        _indicatorSerial++;
        // Removing the running animation lets the local Opacity of 1 take effect, because an
        // active animation overrides local values.
        IndicatorBox.BeginAnimation(OpacityProperty, null);
        IndicatorText.Text = UiLocalization.Translate(text, _settings.Language);
        IndicatorBox.Visibility = Visibility.Visible;
        IndicatorBox.Opacity = 1;
        _indicatorTimer.Stop();
        // The duration is floored at 250 ms, so a request of 100 still shows for 250 ms; the timer
        // is restarted, so each new message gets its full time.
        _indicatorTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(250, durationMs));
        _indicatorTimer.Start();
    }

    /// <summary>
    /// Fades opacity to 0 over 260 ms and collapses the box only if no ShowIndicator call happened
    /// meanwhile. If the serial changed during the fade, the box stays visible with the new text.
    /// </summary>
    private void FadeIndicator()
    {
        _indicatorTimer.Stop();
        var serial = _indicatorSerial;
        IndicatorBox.BeginAnimation(OpacityProperty, null);
        var hide = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
        hide.Completed += (_, _) => { if (serial == _indicatorSerial) IndicatorBox.Visibility = Visibility.Collapsed; };
        IndicatorBox.BeginAnimation(OpacityProperty, hide);
    }


    private void Window_MouseMove(object sender, MouseEventArgs e)
        => HandlePointerMove(e.GetPosition(Root));

    private void VideoSurface_NativeMouseMove(object? sender, NativeVideoPointerEventArgs e)
        => HandlePointerMove(e.GetPosition(Root));

    /// <summary>
    /// Shared by WPF and native video-surface mouse moves, both already converted to Root
    /// coordinates.
    /// </summary>
    private void HandlePointerMove(Point point)
    {
        // The new margin is the margin at drag start plus the total pointer offset since the drag
        // began. For example, a start margin of (40,30) with the pointer moved by (+15,-50)
        // requests (55,-20), which MoveFloatingPanel clamps to a y of 0.
        if (_draggedPanel is not null && _draggedPanelParent is not null)
        {
            var delta = point - _panelDragStartPointer;
            MoveFloatingPanel(_draggedPanel, _draggedPanelParent,
                _panelDragStartMargin.X + delta.X, _panelDragStartMargin.Y + delta.Y);
        }
        // Panning adds the offset since the previous move, not since the start, then clamps and
        // applies the transform.
        if (_isPanning)
        {
            _panX += point.X - _lastPanPoint.X;
            _panY += point.Y - _lastPanPoint.Y;
            _lastPanPoint = point;
            ClampPan();
            ApplyVisualTransform();
        }
        _lastMouseMove = DateTime.Now;
        _mouseInside = true;
        // Activity is recorded on every move; controls are only re-shown in Premium mode while the
        // interface is not hard-hidden.
        if (!_hardInterfaceHidden && _uiMode == UiMode.Premium) ShowControls(true, false);
    }

    private void InitializeDraggablePanels()
    {
        // Only these panels can be dragged, and ClampFloatingPanels re-clamps only these.
        _draggablePanels = new FrameworkElement[]
        {
            ViewTransformPopover, FileActionsPopover, ComparisonControlPanel,
            OperationStatusPanel, CommandPalettePanel, FileInfoOverlay, PerformanceOverlay, MarkerOverlay,
            HelpPanel, SettingsPanel, RenameFilePanel, KeyBindingsPanel, ClipExportPanel, FrameExportPanel,
            SubtitleOverlay, AudioTrackOverlay
        };
    }

    private bool TryBeginPanelDrag(DependencyObject? source, Point pointer)
    {
        var blocksPanelDrag = false;
        // Walks upward from the clicked element until it reaches a registered panel or runs out of
        // parents.
        for (var current = source; current is not null; current = GetUiParent(current))
        {
            // The flag is sticky through |=, so pressing a button, text box, slider, scrollbar,
            // thumb or combo box anywhere inside a panel uses that control instead of dragging the
            // panel.
            blocksPanelDrag |= current is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.Slider
                or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.Primitives.Thumb
                or System.Windows.Controls.ComboBox;
            // The first registered panel found among the ancestors decides the outcome; elements
            // that are not registered panels are skipped.
            if (current is not FrameworkElement panel || !_draggablePanels.Contains(panel)) continue;
            if (blocksPanelDrag || panel.Visibility != Visibility.Visible) return false;
            if (VisualTreeHelper.GetParent(panel) is not FrameworkElement parent) return false;

            // The panel's offset in its parent, minus the parent's padding and border and floored
            // at 0, becomes the start margin. Switching to left/top alignment with that margin
            // keeps the panel where it was drawn.
            var insets = GetPanelParentInsets(parent);
            var parentOffset = panel.TranslatePoint(new Point(0, 0), parent);
            // Done before the margin is applied, so in a Grid the margin is measured from the
            // grid's top-left cell rather than the panel's own cell.
            PromotePanelToParentOverlay(panel, parent);
            _draggedPanel = panel;
            _draggedPanelParent = parent;
            _panelDragStartPointer = pointer;
            _panelDragStartMargin = new Point(
                Math.Max(0, parentOffset.X - insets.Left),
                Math.Max(0, parentOffset.Y - insets.Top));
            panel.HorizontalAlignment = HorizontalAlignment.Left;
            panel.VerticalAlignment = VerticalAlignment.Top;
            panel.Margin = new Thickness(_panelDragStartMargin.X, _panelDragStartMargin.Y, 0, 0);
            // Capturing the window's subtree keeps move and up events arriving even after the
            // pointer leaves the panel.
            Mouse.Capture(this, CaptureMode.SubTree);
            Cursor = Cursors.SizeAll;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only Grid parents are changed; the span uses Math.Max(1, …) because a grid with no
    /// definitions reports 0 rows or columns but still has one implicit row and column.
    /// </summary>
    private static void PromotePanelToParentOverlay(FrameworkElement panel, FrameworkElement parent)
    {
        if (parent is not Grid grid) return;
        Grid.SetRow(panel, 0);
        Grid.SetColumn(panel, 0);
        Grid.SetRowSpan(panel, Math.Max(1, grid.RowDefinitions.Count));
        Grid.SetColumnSpan(panel, Math.Max(1, grid.ColumnDefinitions.Count));
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements use the
    /// logical tree; visuals fall back to the logical parent when they have no visual one.
    /// </summary>
    private static DependencyObject? GetUiParent(DependencyObject current)
        => current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);

    /// <summary>
    /// For a Border, each side's inset is its padding plus its border thickness; any other parent
    /// has zero insets.
    /// </summary>
    private static Thickness GetPanelParentInsets(FrameworkElement parent)
        => parent is Border border
            ? new Thickness(border.Padding.Left + border.BorderThickness.Left,
                border.Padding.Top + border.BorderThickness.Top,
                border.Padding.Right + border.BorderThickness.Right,
                border.Padding.Bottom + border.BorderThickness.Bottom)
            : new Thickness();

    /// <summary>
    /// Keeps the panel inside the parent's content area. For example, with a parent 800 wide,
    /// insets of 10 on each side and a panel 300 wide, the available width is 780 and maxX is 480,
    /// so a request of 600 becomes 480. A panel larger than the space is pinned at 0.
    /// </summary>
    private static void MoveFloatingPanel(FrameworkElement panel, FrameworkElement parent, double requestedX, double requestedY)
    {
        var insets = GetPanelParentInsets(parent);
        var availableWidth = Math.Max(0, parent.ActualWidth - insets.Left - insets.Right);
        var availableHeight = Math.Max(0, parent.ActualHeight - insets.Top - insets.Bottom);
        var maxX = Math.Max(0, availableWidth - panel.ActualWidth);
        var maxY = Math.Max(0, availableHeight - panel.ActualHeight);
        panel.Margin = new Thickness(Math.Clamp(requestedX, 0, maxX), Math.Clamp(requestedY, 0, maxY), 0, 0);
    }

    private void ClampFloatingPanels()
    {
        foreach (var panel in _draggablePanels)
        {
            // Only panels aligned left/top are clamped, which is how TryBeginPanelDrag leaves a
            // dragged panel; panels still in their layout position are left alone.
            if (panel.HorizontalAlignment != HorizontalAlignment.Left || panel.VerticalAlignment != VerticalAlignment.Top) continue;
            if (VisualTreeHelper.GetParent(panel) is not FrameworkElement parent) continue;
            MoveFloatingPanel(panel, parent, panel.Margin.Left, panel.Margin.Top);
        }
    }

    /// <summary>
    /// The panel keeps its last margin. Releasing capture raises LostMouseCapture, but the drag
    /// fields are already null, so that handler does nothing more for the panel.
    /// </summary>
    private void EndPanelDrag()
    {
        _draggedPanel = null;
        _draggedPanelParent = null;
        Cursor = Cursors.Arrow;
        if (Mouse.Captured == this) Mouse.Capture(null);
    }

    /// <summary>
    /// After a resize, the comparison layout is recomputed, dragged panels are pulled back inside
    /// the new bounds, and the pan is re-clamped when the transform allows panning.
    /// </summary>
    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_comparisonActive) ApplyComparisonLayout();
        ClampFloatingPanels();
        if (CanPanCurrentTransform())
        {
            ClampPan();
            ApplyVisualTransform();
        }
    }

    private void Window_MouseLeave(object sender, MouseEventArgs e)
    {
        _mouseInside = false;
    }

    private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (HandleVideoMouseWheel(e.Delta, e.GetPosition(Root))) e.Handled = true;
    }

    private void VideoSurface_NativeMouseWheel(object? sender, NativeVideoMouseWheelEventArgs e)
    {
        var point = PrimaryVideoHost.TranslatePoint(e.Position, Root);
        if (HandleVideoMouseWheel(e.Delta, point)) e.Handled = true;
    }

    /// <summary>
    /// Each 120-unit wheel notch changes the zoom by 0.12, clamped to the range 1 to 4. For
    /// example, a zoom of 1.5 with a delta of -240 gives 1.26. It returns false when no file is
    /// open or the zoom is already at a limit, so the event stays unhandled.
    /// </summary>
    private bool HandleVideoMouseWheel(int delta, Point point)
    {
        if (_currentFile is null) return false;

        var oldZoom = _zoom;
        var steps = delta / 120.0;
        _zoom = Math.Clamp(_zoom + steps * 0.12, 1.0, 4.0);
        if (Math.Abs(oldZoom - _zoom) < 0.001) return false;

        // At 1×, the pan is reset unless the current transform still allows panning, in which case
        // it is only clamped.
        if (_zoom <= 1.0001)
        {
            _zoom = 1;
            if (!CanPanCurrentTransform())
            {
                _panX = 0;
                _panY = 0;
                if (_isPanning) EndPanning();
            }
            else ClampPan();
        }
        else
        {
            // The zoom centre is the middle of Root when comparison uses a shared transform;
            // otherwise it is the middle of the primary video host, in Root coordinates.
            var center = _comparisonActive && _comparisonSharedTransform
                ? new Point(Root.ActualWidth / 2, Root.ActualHeight / 2)
                : PrimaryVideoHost.TranslatePoint(new Point(
                    PrimaryVideoHost.ActualWidth / 2, PrimaryVideoHost.ActualHeight / 2), Root);
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            var ratio = _zoom / oldZoom;

            // Keeps the content under the cursor fixed. For example, with a pan of 0, the cursor
            // 100 px right of centre and a zoom from 1 to 1.12, the ratio is 1.12 and panX becomes
            // -12. That content point then lands at 100×1.12−12 = 100 px, still under the cursor.
            _panX = ratio * _panX + (1 - ratio) * dx;
            _panY = ratio * _panY + (1 - ratio) * dy;
            ClampPan();
        }

        ApplyVisualTransform();
        // The zoom is rounded to a percentage, so 1.26 shows as "Zoom 126%".
        ShowIndicator($"Zoom {Math.Round(_zoom * 100)}%");
        return true;
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The left button tries a panel drag first; if that fails, only the right button can start
        // panning, and only with a file open and a pannable transform.
        if (e.ChangedButton == MouseButton.Left
            && TryBeginPanelDrag(e.OriginalSource as DependencyObject, e.GetPosition(Root)))
        {
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Right) return;
        if (_currentFile is null || !CanPanCurrentTransform()) return;

        BeginPanning(e.GetPosition(Root), false);
        e.Handled = true;
    }

    /// <summary>
    /// The middle button on the native video surface starts panning under the same file and
    /// transform conditions.
    /// </summary>
    private void VideoSurface_NativeMiddleMouseDown(object? sender, NativeVideoPointerEventArgs e)
    {
        if (_currentFile is null || !CanPanCurrentTransform()) return;
        BeginPanning(e.GetPosition(Root), true);
    }

    /// <summary>
    /// _lastPanPoint becomes the origin of the first move delta; capture keeps moves arriving even
    /// outside the video.
    /// </summary>
    private void BeginPanning(Point point, bool nativeCapture)
    {
        _isPanning = true;
        _lastPanPoint = point;
        Mouse.Capture(this, CaptureMode.SubTree);
        Cursor = Cursors.SizeAll;
        ShowIndicator(Localized("Move X / Y", "Перемещение X / Y"));
    }

    private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The left-button release ends a panel drag, and the right-button release ends panning;
        // any other release passes through.
        if (e.ChangedButton == MouseButton.Left && _draggedPanel is not null) { EndPanelDrag(); e.Handled = true; return; }
        if (e.ChangedButton != MouseButton.Right || !_isPanning) return;
        EndPanning();
        e.Handled = true;
    }

    /// <summary>
    /// If capture is taken away, for example by another window, whichever gesture is active is
    /// ended so its state is not left stuck.
    /// </summary>
    private void Window_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_draggedPanel is not null) EndPanelDrag();
        if (_isPanning) EndPanning();
    }

    private void EndPanning()
    {
        _isPanning = false;
        Cursor = Cursors.Arrow;

        if (Mouse.Captured == this) Mouse.Capture(null);
    }

    /// <summary>
    /// The handle is enabled whenever a path is set, even if the file is missing. The dots are
    /// shown at full opacity only when the file exists and no reason was given, and at 0.32
    /// otherwise.
    /// </summary>
    private void UpdateCurrentFileDragState(string? unavailableReason = null)
    {
        if (CurrentFileDragHandle is null) return;

        var hasFile = !string.IsNullOrWhiteSpace(_currentFile);
        var available = hasFile && File.Exists(_currentFile);

        CurrentFileDragHandle.IsEnabled = hasFile;
        CurrentFileDragDots.Opacity = available && string.IsNullOrWhiteSpace(unavailableReason) ? 1 : 0.32;

        if (!hasFile)
        {
            CurrentFileDragHandle.ToolTip = Localized("Open a video first", "Сначала открой видео");
            return;
        }

        var fileName = Path.GetFileName(_currentFile);
        // Without a reason, a missing file gets the generic moved-or-deleted hint; with a reason,
        // the reason is shown in its place.
        var movedHint = string.IsNullOrWhiteSpace(unavailableReason)
            ? Localized("It may have been moved or deleted.", "Возможно, его переместили или удалили.")
            : UiLocalization.Translate(unavailableReason!, _settings.Language);
        CurrentFileDragHandle.ToolTip = string.IsNullOrWhiteSpace(unavailableReason) && available
            ? Localized(
                "Drag outside to copy · right-click for actions\n",
                "Потяни наружу — скопировать · ПКМ — действия\n") + fileName
            : Localized(
                "File is temporarily unavailable\n",
                "Файл временно недоступен\n") + fileName + "\n" + movedHint;
    }

    /// <summary>
    /// Only arms the drag: the start point is stored and the handle captures the mouse. The real
    /// drag begins once the pointer moves past the system drag threshold.
    /// </summary>
    private void CurrentFileDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || _currentFileDragInProgress || _currentFile is null) return;
        _currentFileDragStart = e.GetPosition(CurrentFileDragHandle);
        _currentFileDragArmed = true;
        CurrentFileDragHandle.CaptureMouse();
        e.Handled = true;
    }

    private void CurrentFileDragHandle_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hovering re-validates the file, so the dimming and tooltip reflect whether it is
        // readable right now.
        if (_currentFileDragInProgress || _currentFile is null) return;
        UpdateCurrentFileDragState(
            FileOperationSafety.TryValidateReadableFile(_currentFile, out _, out var problem) ? null : problem);
    }

    private void CurrentFileDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_currentFileDragArmed) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            CancelCurrentFileDragArm();
            return;
        }

        var point = e.GetPosition(CurrentFileDragHandle);
        // The move is ignored only while both axes stay under the system minimum drag distances;
        // exceeding either one starts the drag.
        if (Math.Abs(point.X - _currentFileDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - _currentFileDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        e.Handled = true;
        // The drag is disarmed and capture released before the drag loop starts, so this handler
        // cannot start a second drag.
        _currentFileDragArmed = false;
        if (CurrentFileDragHandle.IsMouseCaptured) CurrentFileDragHandle.ReleaseMouseCapture();
        BeginCurrentFileDrag();
    }

    private void CurrentFileDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release before the threshold is crossed cancels the armed drag without starting
        // anything.
        if (!_currentFileDragArmed) return;
        CancelCurrentFileDragArm();
        e.Handled = true;
    }

    private void CurrentFileDragHandle_LostMouseCapture(object sender, MouseEventArgs e)
    {
        _currentFileDragArmed = false;
    }

    private void CancelCurrentFileDragArm()
    {
        _currentFileDragArmed = false;
        if (CurrentFileDragHandle.IsMouseCaptured) CurrentFileDragHandle.ReleaseMouseCapture();
    }

    /// <summary>
    /// Re-validates the file right before dragging, because it may have moved since the drag was
    /// armed.
    /// </summary>
    private void BeginCurrentFileDrag()
    {
        if (!FileOperationSafety.TryValidateReadableFile(_currentFile, out var source, out var problem))
        {
            UpdateCurrentFileDragState(problem);
            ShowUserError(
                "Файл недоступен",
                "Не удалось начать перетаскивание. " + problem,
                recovery: "Верни файл на место, открой его заново или выбери другое видео.");
            return;
        }

        UpdateCurrentFileDragState();
        var paths = new System.Collections.Specialized.StringCollection { source };
        var data = new DataObject();
        data.SetFileDropList(paths);
        // Set before DoDragDrop so the window's own DragEnter and Drop see this drag and refuse to
        // take the file back.
        _currentFileDragInProgress = true;
        DropOverlay.Visibility = Visibility.Collapsed;
        try
        {
            ShowIndicator("Перетащи файл · " + Path.GetFileName(source), 2400);
            // DoDragDrop returns only after the drop or cancel; only Copy is offered, and success
            // is announced only when the target reports Copy.
            var effects = DragDrop.DoDragDrop(CurrentFileDragHandle, data, DragDropEffects.Copy);
            if ((effects & DragDropEffects.Copy) != 0)
                ShowIndicator("Файл передан", 1800);
        }
        catch (Exception ex)
        {
            ShowUserError("Перетаскивание не удалось",
                "Windows или принимающее приложение не смогло получить видеофайл.", ex,
                "Попробуй перетащить файл в другое окно или используй Ctrl+C.");
        }
        finally
        {
            // The flag and overlay are reset even when the drag throws, so later drops are
            // accepted again.
            _currentFileDragInProgress = false;
            DropOverlay.Visibility = Visibility.Collapsed;
            UpdateCurrentFileDragState();
        }
    }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // The window's own outgoing drag is rejected with no effect and no overlay; for other
        // drags, only file drops show the overlay and accept Copy.
        if (_currentFileDragInProgress)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        DropOverlay.Visibility = Visibility.Visible;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        if (_currentFileDragInProgress) e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // The overlay is hidden on every path, including for drags the window rejects.
        DropOverlay.Visibility = Visibility.Collapsed;
        if (_currentFileDragInProgress) { e.Handled = true; return; }
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        HandleDroppedFiles(files);
        e.Handled = true;
    }

    /// <summary>
    /// The first file that passes IsVideo is opened and the rest are ignored. With no video but
    /// media loaded, the first .srt file (case-insensitive) is loaded as an external subtitle;
    /// otherwise nothing happens.
    /// </summary>
    private void HandleDroppedFiles(IReadOnlyList<string> files)
    {
        if (_currentFileDragInProgress || files.Count == 0) return;
        var firstVideo = files.FirstOrDefault(IsVideo);
        PlaybackDiagnostics.Info("input", "drop.received", ("files", files.Count),
            ("hasVideo", firstVideo is not null), ("hasCurrentMedia", _currentFile is not null));
        if (firstVideo is not null) { OpenVideo(firstVideo); return; }

        if (_currentFile is not null)
        {
            var subtitle = files.FirstOrDefault(file => string.Equals(
                Path.GetExtension(file), ".srt", StringComparison.OrdinalIgnoreCase));
            if (subtitle is not null)
                _ = AddAndLoadExternalSubtitleAsync(subtitle);
        }
    }

    private void VideoSurface_NativeKeyDown(object? sender, NativeVideoKeyEventArgs e)
    {
        // Escape exits true fullscreen first; every other key goes to the key bindings, and
        // Handled reports whether a binding ran.
        if (e.Key == Key.Escape && _isFullscreen)
        {
            ExitTrueFullscreen();
            e.Handled = true;
            return;
        }

        e.Handled = TryExecuteBinding(e.Key, e.Modifiers);
    }
}
