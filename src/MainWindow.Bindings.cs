/*
 * Handles three window features. Per-video markers are kept in settings. The A–B points live in
 * _aMs/_bMs. The shortcut editor covers capture, conflicts and presets, alongside the command
 * palette handlers. Marker edits change the stored list, then SaveCurrentMarkers normalizes it,
 * saves settings and rebuilds the marker UI. Every shortcut change builds a copy of
 * _activeBindings and passes it to ApplyBindingMap. That method validates the copy, then replaces
 * and saves the active map; a refused copy changes nothing. A shortcut already owned by another
 * action is held in _pendingBindingConflict until Replace, Swap or Cancel. Opening the marker or
 * shortcut overlay collapses the other overlays first.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Filled through Define. Their order sets the order of categories and rows in the editor and
    /// the help text.
    /// </summary>
    private readonly List<KeyBindingDefinition> _bindingDefinitions = new();
    /// <summary>
    /// Maps action id to gesture, with case-insensitive keys. A missing or null entry means the
    /// action has no shortcut. CommitBindingChanges replaces the whole map rather than editing it.
    /// </summary>
    private Dictionary<string, HotkeyGesture?> _activeBindings = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<KeyBindingDefinition> _commandPaletteMatches = Array.Empty<KeyBindingDefinition>();
    /// <summary>
    /// ABRangeRules.UnsetMs (-1) marks a point as unset. Any value from zero up is a position in
    /// ms.
    /// </summary>
    private double _aMs = ABRangeRules.UnsetMs;
    private double _bMs = ABRangeRules.UnsetMs;

    /// <summary>
    /// True only when both points are set and B is more than 100 ms after A.
    /// </summary>
    private bool HasABRange => ABRangeRules.HasRange(_aMs, _bMs);

    // ------------------------------------------------------------ Markers ------------------------------------------------------------

    private List<VideoMarker> GetCurrentMarkers(bool create)
    {
        if (_currentFile is null)
            return new List<VideoMarker>();

        var key = GetPlaybackPositionKey(_currentFile);
        if (_settings.VideoMarkers.TryGetValue(key, out var markers))
            return markers;
        if (!create)
            return new List<VideoMarker>();

        markers = new List<VideoMarker>();
        _settings.VideoMarkers[key] = markers;
        return markers;
    }

    private void SaveCurrentMarkers(List<VideoMarker> markers)
    {
        if (_currentFile is null)
            return;

        var key = GetPlaybackPositionKey(_currentFile);
        // The normalized list replaces the stored one. If no markers remain, the file's key is
        // removed instead of keeping an empty entry.
        var normalized = VideoMarkerService.Normalize(markers);
        if (normalized.Count == 0)
        {
            _settings.VideoMarkers.Remove(key);
        }
        else
        {
            _settings.VideoMarkers[key] = normalized;
        }

        // Settings are saved before both views are rebuilt from them.
        SavePlayerSettings();
        RefreshMarkerUi();
        RefreshMarkerTicks();
    }

    private VideoMarker? FindCurrentMarker(string id)
    {
        // Looks only in the stored list, matching ids case-insensitively. Null if the marker is
        // gone.
        return GetCurrentMarkers(false).FirstOrDefault(marker => string.Equals(marker.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private void AddQuickMarker()
    {
        if (_currentFile is null || _durationMs <= 0)
        {
            ShowIndicator(Localized("Open a video first", "Сначала открой видео"), 1350);
            return;
        }

        var markers = GetCurrentMarkers(true);
        // A position past the end is clamped to the duration.
        var marker = VideoMarkerService.Create(Math.Min(CurrentMs, _durationMs));
        markers.Add(marker);
        SaveCurrentMarkers(markers);
        ShowIndicator(Localized("Marker · ", "Маркер · ") + VideoMarkerService.FormatTimestamp(marker.TimeMs), 1350);
    }

    private void AddMarkerWithNote()
    {
        if (_currentFile is null || _durationMs <= 0)
        {
            ShowIndicator(Localized("Open a video first", "Сначала открой видео"), 1350);
            return;
        }

        _editingMarkerId = null;
        // Keeps the new marker's time within 0 to duration.
        _markerEditorTimeMs = Math.Max(0, Math.Min(CurrentMs, _durationMs));
        ShowMarkerEditor(string.Empty);
    }

    private void EditMarkerNote(string markerId)
    {
        var marker = FindCurrentMarker(markerId);
        if (marker is null)
            return;

        // A non-null _editingMarkerId switches SaveMarkerEditor from creating a marker to editing
        // this one.
        _editingMarkerId = marker.Id;
        _markerEditorTimeMs = marker.TimeMs;
        ShowMarkerEditor(marker.Text);
    }

    private void ShowMarkerEditor(string note)
    {
        // The overlay is opened through the toggle so the other overlays are collapsed first.
        if (MarkerOverlay.Visibility != Visibility.Visible)
            ToggleMarkerOverlay();

        MarkerEditorTitleText.Text = UiLocalization.Translate(_editingMarkerId == null ? "Маркер с заметкой" : "Редактировать заметку", _settings.Language);
        MarkerEditorTimeText.Text = VideoMarkerService.FormatTimestamp(_markerEditorTimeMs);
        MarkerNoteTextBox.MaxLength = VideoMarkerService.MaximumNoteLength;
        MarkerNoteTextBox.Text = note;
        MarkerEditorPanel.Visibility = Visibility.Visible;
        // Focus is queued at Input priority, below layout and render, so the box is already laid
        // out and visible when it takes focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MarkerNoteTextBox.Focus();
            MarkerNoteTextBox.SelectAll();
        }), DispatcherPriority.Input);
    }

    private void SaveMarkerEditor()
    {
        // If the panel is hidden or the file has closed, the method only closes the editor.
        if (MarkerEditorPanel.Visibility != Visibility.Visible || _currentFile is null)
        {
            CloseMarkerEditor();
            return;
        }

        var note = VideoMarkerService.NormalizeNote(MarkerNoteTextBox.Text);
        var editingId = _editingMarkerId;
        // A new list is created in settings only when adding a marker. Editing needs an existing
        // one.
        var markers = GetCurrentMarkers(editingId is null);
        string indicator;
        if (editingId is not null)
        {
            var marker = markers.FirstOrDefault(item => string.Equals(item.Id, editingId, StringComparison.OrdinalIgnoreCase));
            // The marker may have been deleted while the editor was open. The note is then dropped
            // with a message.
            if (marker is null)
            {
                CloseMarkerEditor();
                ShowIndicator(Localized("The marker no longer exists", "Маркер уже удалён"), 1350);
                return;
            }

            // Changes the stored marker in place. SaveCurrentMarkers below then normalizes and
            // saves it.
            marker.Text = note;
            indicator = Localized("Note saved", "Заметка сохранена");
        }
        else
        {
            var marker = VideoMarkerService.Create(_markerEditorTimeMs, note);
            markers.Add(marker);
            indicator = Localized("Marker · ", "Маркер · ") + VideoMarkerService.FormatTimestamp(marker.TimeMs);
        }

        // CloseMarkerEditor clears the editing id and time, which is safe here because they were
        // already copied into locals. Saving comes after, so the rebuilt list is what stays on
        // screen.
        CloseMarkerEditor();
        SaveCurrentMarkers(markers);
        ShowIndicator(indicator, 1350);
    }

    private void CloseMarkerEditor()
    {
        // Read before collapsing the panel. Focus returns to the window only if the note box had
        // it.
        bool hadFocus = MarkerNoteTextBox.IsKeyboardFocusWithin;
        MarkerEditorPanel.Visibility = Visibility.Collapsed;
        MarkerNoteTextBox.Text = string.Empty;
        _editingMarkerId = null;
        _markerEditorTimeMs = 0;
        if (hadFocus)
            Focus();
    }

    private void ToggleMarkerOverlay()
    {
        if (MarkerOverlay.Visibility == Visibility.Visible)
        {
            CloseMarkerOverlay();
            return;
        }

        // Overlays are exclusive: opening this one collapses every other overlay, the file popover
        // and the palette, and ends any shortcut capture.
        _hardInterfaceHidden = false;
        HideFileActionsPopover();
        HideCommandPalette();
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        CancelMediaInfoLoad();
        HelpOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        AudioTrackOverlay.Visibility = Visibility.Collapsed;
        ClipExportOverlay.Visibility = Visibility.Collapsed;
        FrameExportOverlay.Visibility = Visibility.Collapsed;
        KeyBindingsOverlay.Visibility = Visibility.Collapsed;
        CancelBindingCapture();
        CancelPendingBindingConflict();
        MarkerOverlay.Visibility = Visibility.Visible;
        RefreshMarkerUi();
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
    }

    private void HideMarkerOverlay()
    {
        CloseMarkerEditor();
        MarkerOverlay.Visibility = Visibility.Collapsed;
    }

    private void CloseMarkerOverlay()
    {
        HideMarkerOverlay();
        Focus();
        UpdateControlVisibilityByMode(true);
    }

    private void RefreshMarkerUi()
    {
        // The field is null until the XAML content has been loaded, and the refresh does nothing
        // then.
        if (MarkerListPanel is null)
            return;

        var markers = GetCurrentMarkers(false);
        MarkerFileText.Text = _currentFile is null
            ? Localized("No video open", "Видео не открыто")
            : Path.GetFileName(_currentFile);
        MarkerCountText.Text = UiLocalization.FormatMarkerCount(markers.Count, _settings.Language);
        MarkerEmptyText.Visibility = markers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list is rebuilt from scratch on every refresh.
        MarkerListPanel.Children.Clear();
        for (var index = 0; index < markers.Count; index++)
        {
            var row = CreateMarkerRow(markers[index], index);
            MarkerListPanel.Children.Add(row);
            ApplyDynamicInterfaceScale(row);
        }
    }

    private FrameworkElement CreateMarkerRow(VideoMarker marker, int index)
    {
        // Handlers capture the id, not the marker or its index, so each click finds the marker by
        // id at that moment.
        var markerId = marker.Id;
        var row = new Grid
        {
            Tag = markerId,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The star column holds the jump button. AddMarkerRowButton appends one auto column per
        // button after it.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = $"{index + 1:00}. {VideoMarkerService.FormatTimestamp(marker.TimeMs)}",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold
        });
        text.Children.Add(new TextBlock
        {
            Text = marker.Text.Length == 0 ? Localized("No note", "Без заметки") : marker.Text,
            FontSize = 10,
            Foreground = new SolidColorBrush(marker.Text.Length == 0
                ? Color.FromArgb(112, 255, 255, 255)
                : Color.FromArgb(215, 98, 201, 255)),
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var jumpButton = new Button
        {
            Content = text,
            Uid = "NoLocalization",
            ToolTip = Localized("Go to marker", "Перейти к маркеру"),
            Style = (Style)FindResource("GlassButton"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(11, 7, 11, 7),
            MinHeight = 42
        };
        jumpButton.Click += (_, _) => JumpToMarker(markerId);
        row.Children.Add(jumpButton);

        AddMarkerRowButton(row, "✎", Localized("Edit note", "Редактировать заметку"), () => EditMarkerNote(markerId));
        AddMarkerRowButton(row, "⧉", Localized("Copy timecode", "Копировать таймкод"), () => CopyMarkerTime(markerId));
        // The A and B buttons exist only when pro features are available.
        if (AldavelEdition.HasProFeatures)
        {
            AddMarkerRowButton(row, "A", Localized("Set as point A", "Сделать точкой A"), () => SetMarkerAsAB(markerId, true));
            AddMarkerRowButton(row, "B", Localized("Set as point B", "Сделать точкой B"), () => SetMarkerAsAB(markerId, false));
        }
        AddMarkerRowButton(row, "×", Localized("Delete marker", "Удалить маркер"), () => DeleteMarker(markerId));
        return row;
    }

    private void AddMarkerRowButton(Grid row, string content, string toolTip, Action action)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = toolTip,
            Style = (Style)FindResource("GlassButton"),
            Width = 34,
            MinHeight = 42,
            Padding = new Thickness(0),
            Margin = new Thickness(5, 0, 0, 0)
        };
        button.Click += (_, _) => action();
        // Each button gets a new auto column at the end, so buttons appear left to right in call
        // order.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(button, row.ColumnDefinitions.Count - 1);
        row.Children.Add(button);
    }

    private void QuickMarkerButton_Click(object sender, RoutedEventArgs e) => AddQuickMarker();

    private void NoteMarkerButton_Click(object sender, RoutedEventArgs e) => AddMarkerWithNote();

    private void SaveMarkerEditorButton_Click(object sender, RoutedEventArgs e) => SaveMarkerEditor();

    private void CancelMarkerEditorButton_Click(object sender, RoutedEventArgs e) => CloseMarkerEditor();

    private void CloseMarkerOverlayButton_Click(object sender, RoutedEventArgs e) => CloseMarkerOverlay();

    private void CopyMarkerListButton_Click(object sender, RoutedEventArgs e) => CopyAllMarkers();

    private void ExportMarkersTxtButton_Click(object sender, RoutedEventArgs e) => ExportMarkers("txt");

    private void ExportMarkersCsvButton_Click(object sender, RoutedEventArgs e) => ExportMarkers("csv");

    // ------------------------------------------------------------ A–B range ------------------------------------------------------------

    private bool NormalizeABPoints(bool announce)
    {
        // Normalize may rewrite _aMs and _bMs through ref. The result is true only when something
        // changed and announce is set.
        var adjustment = ABRangeRules.Normalize(ref _aMs, ref _bMs, _durationMs);
        if (adjustment == ABPointAdjustment.None || !announce)
            return false;

        // Lists only the points that are set. With A = 5000 and B unset, the text is "A =
        // 00:00:05.000".
        var points = string.Join(" · ",
            new[] { _aMs >= 0 ? "A = " + FormatPreciseTime(_aMs) : null, _bMs >= 0 ? "B = " + FormatPreciseTime(_bMs) : null }
                .Where(point => point is not null));
        // When the points were swapped, the swap message wins even if they were also clamped to
        // the end.
        ShowIndicator((adjustment & ABPointAdjustment.Swapped) != 0
            ? Localized("A and B swapped · ", "Точки A и B поменяны местами · ") + points
            : Localized("Aligned to the end of the video · ", "Выровнено по концу видео · ") + points, 2200);
        return true;
    }

    private void UpdateMarkerVisibility()
    {
        bool pro = AldavelEdition.HasProFeatures;
        // Thumbs show only with pro features and a set point.
        AThumb.Visibility = pro && _aMs >= 0 ? Visibility.Visible : Visibility.Collapsed;
        BThumb.Visibility = pro && _bMs >= 0 ? Visibility.Visible : Visibility.Collapsed;
        PositionMarkerThumbs();
        UpdateABUi();
    }

    private void UpdateABUi()
    {
        bool hasA = _aMs >= 0;
        bool hasB = _bMs >= 0;
        if (!AldavelEdition.HasProFeatures)
        {
            ABStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        ABStatusText.Text = GetABSummary();
        JumpToAButton.IsEnabled = hasA;
        ClearAButton.IsEnabled = hasA;
        JumpToBButton.IsEnabled = hasB;
        ClearBButton.IsEnabled = hasB;
        // Both save buttons stay off while a clip export is running, even when a range exists.
        bool canSave = HasABRange && !_clipExportInProgress;
        ClipQuickSaveButton.IsEnabled = canSave;
        ClipAdvancedSaveButton.IsEnabled = canSave;
    }

    private string GetABSummary()
    {
        var a = _aMs >= 0 ? FormatPreciseTime(_aMs) : "—";
        var b = _bMs >= 0 ? FormatPreciseTime(_bMs) : "—";
        // Without a valid range, the length is left out. For example, A = 1000 and B = 1050 differ
        // by only 50 ms.
        if (!HasABRange)
            return $"A {a} · B {b}";

        // For A = 2000 and B = 5500, the length is shown as 00:00:03.500.
        var length = FormatPreciseTime(_bMs - _aMs);
        return Localized($"A {a} · B {b} · length {length}", $"A {a} · B {b} · длина {length}");
    }

    private void ClearAPoint()
    {
        _aMs = ABRangeRules.UnsetMs;
        UpdateMarkerVisibility();
        ShowIndicator(Localized("Point A cleared", "Точка A очищена"), 1350);
    }

    private void ClearBPoint()
    {
        _bMs = ABRangeRules.UnsetMs;
        UpdateMarkerVisibility();
        ShowIndicator(Localized("Point B cleared", "Точка B очищена"), 1350);
    }

    private void ClearABPoints()
    {
        _aMs = ABRangeRules.UnsetMs;
        _bMs = ABRangeRules.UnsetMs;
        UpdateMarkerVisibility();
        ShowIndicator(Localized("Points A and B cleared", "Точки A и B очищены"), 1350);
    }

    private void JumpToABPoint(double ms, string label)
    {
        // The label is a source string used both for the displayed name and as the reason passed
        // to SetPositionMs.
        var name = UiLocalization.Translate(label, _settings.Language);
        if (ms < 0)
        {
            ShowIndicator(name + Localized(" is not set", " не установлена"), 1350);
            return;
        }
        // With no known duration, the jump is skipped without a message.
        if (_durationMs <= 0)
            return;

        _ended = false;
        SetPositionMs(ms, true, label);
        ShowIndicator(name + " · " + FormatPreciseTime(ms), 1350);
    }

    private void JumpToAButton_Click(object sender, RoutedEventArgs e) => JumpToABPoint(_aMs, "Точка A");

    private void JumpToBButton_Click(object sender, RoutedEventArgs e) => JumpToABPoint(_bMs, "Точка B");

    private void ClearAButton_Click(object sender, RoutedEventArgs e) => ClearAPoint();

    private void ClearBButton_Click(object sender, RoutedEventArgs e) => ClearBPoint();

    private void ClearABButton_Click(object sender, RoutedEventArgs e) => ClearABPoints();

    // ------------------------------------------------------------ Key bindings ------------------------------------------------------------

    private void Define(string id, string category, string displayName, string englishName, string searchKeywords,
        HotkeyGesture? defaultGesture, HotkeyGesture? minimalGesture, Action execute,
        bool isCritical = false, bool isLocked = false, bool canBeFirstKey = false)
    {
        // Appended in call order. The parameter order differs from Define's: englishName and
        // searchKeywords go last.
        _bindingDefinitions.Add(new KeyBindingDefinition(
            id,
            category,
            displayName,
            defaultGesture,
            minimalGesture,
            execute,
            isCritical,
            isLocked,
            englishName,
            searchKeywords));
    }

    private void OpenKeyBindingsOverlay()
    {
        _hardInterfaceHidden = false;
        HideFileActionsPopover();
        HideCommandPalette();
        HideMarkerOverlay();
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        CancelMediaInfoLoad();
        HelpOverlay.Visibility = Visibility.Collapsed;
        // While the pro startup gate is active, the settings overlay stays open underneath.
        if (!_proStartupGateActive)
            SettingsOverlay.Visibility = Visibility.Collapsed;
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        AudioTrackOverlay.Visibility = Visibility.Collapsed;
        ClipExportOverlay.Visibility = Visibility.Collapsed;
        FrameExportOverlay.Visibility = Visibility.Collapsed;
        CancelBindingCapture();
        CancelPendingBindingConflict();
        KeyBindingsOverlay.Visibility = Visibility.Visible;
        RefreshKeyBindingsUi();
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
    }

    private void CloseKeyBindingsOverlay()
    {
        CancelBindingCapture();
        CancelPendingBindingConflict();
        KeyBindingsOverlay.Visibility = Visibility.Collapsed;
        Focus();
        UpdateControlVisibilityByMode(true);
    }

    private void RefreshKeyBindingsUi()
    {
        if (KeyBindingsListPanel is null)
            return;

        KeyBindingPresetText.Text = Localized("Preset: ", "Пресет: ") + LocalizedPresetName(_settings.BindingPreset);
        MyBindingPresetButton.IsEnabled = _settings.UserBindingPreset is not null;
        BindingCaptureHint.Visibility = _bindingCaptureActionId is null ? Visibility.Collapsed : Visibility.Visible;
        // Hint and conflict panels follow the capture and conflict state on every rebuild.
        BindingConflictPanel.Visibility = _pendingBindingConflict is null ? Visibility.Collapsed : Visibility.Visible;

        KeyBindingsListPanel.Children.Clear();
        // GroupBy yields groups in the order each category first appears. Definitions of one
        // category are merged even when they are not adjacent.
        foreach (var group in _bindingDefinitions.GroupBy(definition => definition.Category))
        {
            var header = new TextBlock
            {
                Text = UiLocalization.Translate(group.Key, _settings.Language),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)),
                Margin = new Thickness(0, KeyBindingsListPanel.Children.Count == 0 ? 4 : 14, 0, 7)
            };
            KeyBindingsListPanel.Children.Add(header);
            ApplyDynamicInterfaceScale(header);
            foreach (var definition in group)
            {
                var row = CreateKeyBindingRow(definition);
                KeyBindingsListPanel.Children.Add(row);
                ApplyDynamicInterfaceScale(row);
            }
        }
    }

    private FrameworkElement CreateKeyBindingRow(KeyBindingDefinition definition)
    {
        // An action counts as bound only when its entry exists and holds a gesture.
        bool bound = _activeBindings.TryGetValue(definition.Id, out var gesture) && gesture is not null;
        var row = new Grid
        {
            Tag = definition.Id,
            Margin = new Thickness(0, 0, 0, 5),
            Opacity = definition.IsLocked ? 0.62 : 1
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Locked rows are dimmed, get a tooltip and have both buttons disabled.
        if (definition.IsLocked)
            row.ToolTip = UiLocalization.Get(_settings.Language, "System shortcuts cannot be changed");

        var name = new TextBlock
        {
            Text = LocalizedDefinitionName(definition),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 10, 0)
        };
        row.Children.Add(name);

        var binding = new TextBlock
        {
            Text = GetBindingDisplay(definition.Id, Localized("Unassigned", "Без бинда")),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(bound
                ? Color.FromArgb(215, 255, 255, 255)
                : Color.FromArgb(112, 255, 255, 255)),
            Background = new SolidColorBrush(Color.FromArgb(17, 255, 255, 255)),
            Padding = new Thickness(9, 5, 9, 5),
            MinWidth = 86,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(binding, 1);
        row.Children.Add(binding);

        var changeButton = new Button
        {
            Content = Localized("Change", "Изменить"),
            Tag = definition.Id,
            ToolTip = definition.IsLocked
                ? UiLocalization.Get(_settings.Language, "System shortcuts cannot be changed")
                : UiLocalization.Get(_settings.Language, "Configure this shortcut"),
            Style = (Style)FindResource("GlassButton"),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(7, 0, 0, 0),
            IsEnabled = !definition.IsLocked
        };
        changeButton.Click += ChangeBindingButton_Click;
        Grid.SetColumn(changeButton, 2);
        row.Children.Add(changeButton);

        var unbindButton = new Button
        {
            Content = "×",
            Tag = definition.Id,
            ToolTip = Localized("Unassign", "Снять бинд"),
            Style = (Style)FindResource("GlassButton"),
            Width = 32,
            Padding = new Thickness(0),
            Margin = new Thickness(5, 0, 0, 0),
            IsEnabled = bound && !definition.IsLocked
        };
        unbindButton.Click += UnbindBindingButton_Click;
        Grid.SetColumn(unbindButton, 3);
        row.Children.Add(unbindButton);
        return row;
    }

    private void BringBindingRowIntoView(string id)
    {
        // Rows carry their action id in Tag. Category headers have no Tag, so they never match.
        var row = KeyBindingsListPanel.Children
            .OfType<FrameworkElement>()
            .FirstOrDefault(element => element.Tag is string tag && string.Equals(tag, id, StringComparison.OrdinalIgnoreCase));
        row?.BringIntoView();
    }

    private void BeginBindingCapture(string id)
    {
        var definition = GetBindingDefinition(id);
        // Locked or unknown actions start no capture.
        if (definition is null || definition.IsLocked)
            return;

        // A new capture throws away any conflict still waiting for a choice.
        CancelPendingBindingConflict();
        _bindingCaptureActionId = definition.Id;
        var name = LocalizedDefinitionName(definition);
        BindingCaptureText.Text = Localized(
            $"Press the new shortcut for “{name}” · Esc — cancel",
            $"Нажми новое сочетание для «{name}» · Esc — отмена");
        BindingCaptureHint.Visibility = Visibility.Visible;
    }

    private void HandleBindingCaptureKey(Key key, ModifierKeys modifiers)
    {
        var actionId = _bindingCaptureActionId;
        // No capture is active, so the key is left to the normal shortcut handling.
        if (actionId is null)
            return;

        if (key == Key.Escape)
        {
            CancelBindingCapture();
            ShowIndicator(UiLocalization.Get(_settings.Language, "The current shortcuts have not been changed."), 1350);
            return;
        }

        // A bare modifier is the start of a combination: keep waiting for its key.
        if (!HotkeyGesture.TryFromInput(key, modifiers, out var gesture))
            return;

        // Capture ends as soon as a full gesture arrives, even if the gesture is then refused.
        CancelBindingCapture();
        var definition = GetBindingDefinition(actionId);
        if (definition is null || definition.IsLocked)
            return;

        _activeBindings.TryGetValue(definition.Id, out var previous);
        // Pressing the shortcut the action already has changes nothing.
        if (previous == gesture)
        {
            ShowIndicator(UiLocalization.Get(_settings.Language, "The current shortcuts have not been changed."), 1350);
            return;
        }

        // Looks for another action that holds the gesture. The first one in definition order is
        // taken.
        var owner = _bindingDefinitions.FirstOrDefault(item =>
            !string.Equals(item.Id, definition.Id, StringComparison.OrdinalIgnoreCase)
            && _activeBindings.TryGetValue(item.Id, out var bound)
            && bound == gesture);
        if (owner is not null)
        {
            // Nothing is applied yet. The conflict and the action's previous gesture wait for
            // Replace, Swap or Cancel.
            _pendingBindingConflict = new PendingBindingConflict(definition.Id, gesture, owner.Id, previous);
            ShowBindingConflict(definition, owner, _pendingBindingConflict);
            return;
        }

        // Works on a copy, so a map refused by validation leaves _activeBindings untouched.
        var map = new Dictionary<string, HotkeyGesture?>(_activeBindings, StringComparer.OrdinalIgnoreCase)
        {
            [definition.Id] = gesture
        };
        ApplyBindingMap(map, "Custom", LocalizedDefinitionName(definition) + " · " + gesture.ToDisplayString());
    }

    private void ShowBindingConflict(KeyBindingDefinition definition, KeyBindingDefinition owner, PendingBindingConflict conflict)
    {
        var gesture = conflict.Gesture.ToDisplayString();
        var name = LocalizedDefinitionName(definition);
        var ownerName = LocalizedDefinitionName(owner);
        // The previous gesture is what Swap would hand to the other action.
        var previous = conflict.PreviousGesture?.ToDisplayString() ?? Localized("no shortcut", "без бинда");
        BindingConflictText.Text = Localized(
            $"{gesture} is already assigned to “{ownerName}”. Use it for “{name}”?",
            $"{gesture} уже назначено действию «{ownerName}». Назначить его действию «{name}»?");
        BindingConflictSafetyText.Text = Localized(
            $"Replace leaves “{ownerName}” unassigned; Swap gives it {previous}. Nothing changes until you choose.",
            $"Заменить — «{ownerName}» останется без бинда; Поменять — получит {previous}. Пока ты не выберешь, ничего не меняется.");
        BindingConflictPanel.Visibility = Visibility.Visible;
    }

    private void CancelBindingCapture()
    {
        _bindingCaptureActionId = null;
        BindingCaptureHint.Visibility = Visibility.Collapsed;
    }

    private void CancelPendingBindingConflict()
    {
        _pendingBindingConflict = null;
        BindingConflictPanel.Visibility = Visibility.Collapsed;
    }

    private void CancelBindingConflictButton_Click(object sender, RoutedEventArgs e)
    {
        CancelPendingBindingConflict();
        ShowIndicator(UiLocalization.Get(_settings.Language, "The current shortcuts have not been changed."), 1350);
    }

    private void ReplaceBindingConflictButton_Click(object sender, RoutedEventArgs e)
    {
        var conflict = _pendingBindingConflict;
        if (conflict is null)
            return;

        // Example: X has F2 and presses F5, which Y holds. Replace gives X = F5 and leaves Y
        // unassigned.
        var map = new Dictionary<string, HotkeyGesture?>(_activeBindings, StringComparer.OrdinalIgnoreCase)
        {
            [conflict.ActionId] = conflict.Gesture,
            [conflict.ConflictingActionId] = null
        };
        ApplyBindingMap(map, "Custom", Localized("Shortcut replaced · ", "Бинд заменён · ") + conflict.Gesture.ToDisplayString());
    }

    private void SwapBindingConflictButton_Click(object sender, RoutedEventArgs e)
    {
        var conflict = _pendingBindingConflict;
        if (conflict is null)
            return;

        // Same example: Swap gives X = F5 and Y = F2. If X had no shortcut, Y ends up with none.
        var map = new Dictionary<string, HotkeyGesture?>(_activeBindings, StringComparer.OrdinalIgnoreCase)
        {
            [conflict.ActionId] = conflict.Gesture,
            [conflict.ConflictingActionId] = conflict.PreviousGesture
        };
        ApplyBindingMap(map, "Custom", Localized("Shortcuts swapped · ", "Бинды поменяны местами · ") + conflict.Gesture.ToDisplayString());
    }

    private void ChangeBindingButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the action id set in CreateKeyBindingRow.
        BeginBindingCapture((string)((FrameworkElement)sender).Tag);
    }

    private void UnbindBindingButton_Click(object sender, RoutedEventArgs e)
    {
        var definition = GetBindingDefinition((string)((FrameworkElement)sender).Tag);
        if (definition is null || definition.IsLocked)
            return;

        var map = new Dictionary<string, HotkeyGesture?>(_activeBindings, StringComparer.OrdinalIgnoreCase)
        {
            [definition.Id] = null
        };
        ApplyBindingMap(map, "Custom", Localized("Unassigned · ", "Без бинда · ") + LocalizedDefinitionName(definition));
    }

    // Validates first: a refused map (a locked action changed, a critical one
    // unbound, a gesture used twice) leaves the current shortcuts as they are.
    private bool ApplyBindingMap(Dictionary<string, HotkeyGesture?> map, string presetName, string indicatorText)
    {
        // On refusal only the error is shown. A pending conflict stays open, so the user can still
        // pick another option or cancel.
        if (!ValidateBindingMap(map, out var error))
        {
            ShowIndicator(error, 3200);
            return false;
        }

        CancelBindingCapture();
        CancelPendingBindingConflict();
        CommitBindingChanges(map, presetName, indicatorText);
        return true;
    }

    private void CommitBindingChanges(Dictionary<string, HotkeyGesture?> map, string presetName, string indicatorText)
    {
        // Copied again with a case-insensitive comparer, so later changes to the caller's
        // dictionary cannot reach the active map.
        _activeBindings = new Dictionary<string, HotkeyGesture?>(map, StringComparer.OrdinalIgnoreCase);
        SaveActiveBindings(presetName);
        ShowIndicator(indicatorText, 1350);
    }

    private void ApplyBindingPreset(KeyBindingPresetKind kind, string presetName)
    {
        ApplyBindingMap(
            KeyBindingPresetService.Create(_bindingDefinitions, kind),
            presetName,
            Localized("Preset: ", "Пресет: ") + LocalizedPresetName(presetName));
    }

    private string LocalizedPresetName(string presetName)
    {
        // The rest of the name after "Imported" is kept as is. For example, "Imported · x" becomes
        // the localized word plus " · x".
        if (presetName.StartsWith("Imported", StringComparison.Ordinal))
            return Localized("Imported", "Импортирован") + presetName["Imported".Length..];
        return presetName switch
        {
            "ObdeBex Default" => Localized("ObdeBex Default", "ObdeBex по умолчанию"),
            "Minimal" => Localized("Minimal", "Минимальный"),
            "VLC-like" => Localized("VLC-like", "Как в VLC"),
            "Editing" => Localized("Editing", "Монтаж"),
            "Custom" => Localized("Custom", "Свой"),
            _ => UiLocalization.Translate(presetName, _settings.Language)
        };
    }

    private void ApplyDefaultBindingsButton_Click(object sender, RoutedEventArgs e) => ApplyBindingPreset(KeyBindingPresetKind.ObdeBexDefault, "ObdeBex Default");

    private void ApplyMinimalBindingsButton_Click(object sender, RoutedEventArgs e) => ApplyBindingPreset(KeyBindingPresetKind.Minimal, "Minimal");

    private void ApplyVlcLikeBindingsButton_Click(object sender, RoutedEventArgs e) => ApplyBindingPreset(KeyBindingPresetKind.VlcLike, "VLC-like");

    private void ApplyEditingBindingsButton_Click(object sender, RoutedEventArgs e) => ApplyBindingPreset(KeyBindingPresetKind.Editing, "Editing");

    private void ResetAllBindingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Reset goes through the same validation as the presets and is saved under the default
        // preset name.
        ApplyBindingMap(CreateBindingPreset(false), "ObdeBex Default", Localized("All shortcuts reset", "Все бинды сброшены"));
    }

    private void ApplyMyBindingsButton_Click(object sender, RoutedEventArgs e)
    {
        var stored = _settings.UserBindingPreset;
        // The stored preset is checked against the current definitions. On failure, the error is
        // shown and nothing changes.
        if (!KeyBindingPresetService.TryRestore(stored, _bindingDefinitions, out var map, out var error))
        {
            ShowIndicator(error, 3200);
            return;
        }

        // A successful TryRestore means stored is non-null here.
        ApplyBindingMap(map, stored!.Name, Localized("My preset applied", "Мой пресет применён"));
    }

    private void SaveMyBindingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Stores a snapshot of the active shortcuts. The refresh then enables the button that
        // applies it.
        _settings.UserBindingPreset = KeyBindingPresetService.Capture("Мой пресет", _bindingDefinitions, _activeBindings);
        SavePlayerSettings();
        RefreshKeyBindingsUi();
        ShowIndicator(Localized("My preset saved", "Мой пресет сохранён"), 1350);
    }

    private void ImportBindingsButton_Click(object sender, RoutedEventArgs e) => ImportBindingProfile();

    private void ExportBindingsButton_Click(object sender, RoutedEventArgs e) => ExportBindingProfile();

    private void OpenKeyBindingsButton_Click(object sender, RoutedEventArgs e) => OpenKeyBindingsOverlay();

    private void CloseKeyBindingsButton_Click(object sender, RoutedEventArgs e) => CloseKeyBindingsOverlay();

    private string BuildHelpText()
    {
        var text = new StringBuilder();
        text.Append(Localized("Keyboard shortcuts", "Горячие клавиши"));
        foreach (var group in _bindingDefinitions.GroupBy(definition => definition.Category))
        {
            // Only actions with a shortcut are listed. A category with none is left out of the
            // help.
            var bound = group
                .Where(definition => _activeBindings.TryGetValue(definition.Id, out var gesture) && gesture is not null)
                .ToList();
            if (bound.Count == 0)
                continue;

            text.AppendLine().AppendLine().Append(UiLocalization.Translate(group.Key, _settings.Language));
            foreach (var definition in bound)
                text.AppendLine().Append(GetBindingDisplay(definition.Id)).Append(" — ").Append(LocalizedDefinitionName(definition));
        }

        // Shows the palette's own shortcut, or the "not assigned" text if it has none.
        var palette = GetBindingDisplay(CommandPaletteActionId, Localized("not assigned", "не назначено"));
        text.AppendLine().AppendLine().Append(Localized(
            "Every action, including those without a shortcut, is in the command palette (" + palette + "); ⚙ beside an action changes its shortcut. Click anywhere to close.",
            "Все действия, в том числе без бинда, есть в командной палитре (" + palette + "); ⚙ рядом с действием меняет его бинд. Нажми в любом месте, чтобы закрыть."));
        return text.ToString();
    }

    // ------------------------------------------------------------ Command palette ------------------------------------------------------------

    private void CloseCommandPaletteButton_Click(object sender, RoutedEventArgs e) => CloseCommandPalette();

    private void CommandPaletteSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every change to the search text moves the selection back to the first result.
        _commandPaletteSelectedIndex = 0;
        RefreshCommandPaletteResults();
    }

    private void CommandPaletteExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the id of the action to run.
        ExecuteCommandPaletteItem((string)((FrameworkElement)sender).Tag);
    }

    private void CommandPaletteConfigureButton_Click(object sender, RoutedEventArgs e)
    {
        ConfigureCommandPaletteItem((string)((FrameworkElement)sender).Tag);
    }
}
