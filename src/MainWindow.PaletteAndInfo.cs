/*
 * Runs the main window's command palette and file information overlay, and keeps every hint that
 * shows a key gesture up to date. Opening the palette closes the other overlays and resets the
 * search. RefreshCommandPaletteResults then rebuilds one row per search match. Clicks and keyboard
 * moves go through GetCommandAvailability before a definition's Execute runs. Hotkeys are matched
 * against the active bindings in TryExecuteBinding, and saving bindings persists them and rewrites
 * the dependent tooltips and hints. The file info overlay shows basic metadata at once, then loads
 * details asynchronously under a cancellation source held in _mediaInfoCancellation, caching the
 * result by path, size and last write time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Collapses every other overlay and cancels any binding capture or pending conflict first, so
    /// the palette is the only visible panel and keys typed into it are not taken as a new gesture.
    /// </summary>
    private void OpenCommandPalette()
    {
        _hardInterfaceHidden = false;
        HideFileActionsPopover();
        HideMarkerOverlay();
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        // The file info overlay is being hidden, so its in-flight detail load is stopped as well.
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
        CommandPaletteOverlay.Visibility = Visibility.Visible;
        // Selection and query are reset before the explicit rebuild, so a reopened palette always
        // starts at the first match of the full list.
        _commandPaletteSelectedIndex = 0;
        CommandPaletteSearchBox.Text = string.Empty;
        RefreshCommandPaletteResults();
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);
        // Focus is deferred to Input priority so it runs after the overlay has become visible and
        // been laid out; focusing a collapsed element would have no effect.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            CommandPaletteSearchBox.Focus();
            CommandPaletteSearchBox.SelectAll();
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Hides the palette and returns keyboard focus to the window itself rather than leaving it on
    /// the cleared, collapsed search box.
    /// </summary>
    private void CloseCommandPalette()
    {
        HideCommandPalette();
        Focus();
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Clears palette state without touching focus or control visibility, so callers that open
    /// another overlay straight afterwards can set those themselves.
    /// </summary>
    private void HideCommandPalette()
    {
        CommandPaletteOverlay.Visibility = Visibility.Collapsed;
        CommandPaletteSearchBox.Text = string.Empty;
        _commandPaletteMatches = Array.Empty<KeyBindingDefinition>();
        _commandPaletteSelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds all rows from scratch on every call, including each selection move, so highlighting
    /// comes from regenerating rows rather than restyling them. The null guard covers calls made
    /// before the named elements or the search index exist.
    /// </summary>
    private void RefreshCommandPaletteResults()
    {
        if (CommandPaletteResultsPanel is null || _commandPaletteIndex is null)
            return;

        _commandPaletteMatches = _commandPaletteIndex.Search(CommandPaletteSearchBox.Text);
        // Keeps the old selection where possible: if row 7 was selected and the new query returns
        // 3 matches, the index becomes 2; with no matches it is 0.
        _commandPaletteSelectedIndex = _commandPaletteMatches.Count == 0
            ? 0
            : Math.Clamp(_commandPaletteSelectedIndex, 0, _commandPaletteMatches.Count - 1);

        CommandPaletteResultsPanel.Children.Clear();
        CommandPaletteEmptyPanel.Visibility = _commandPaletteMatches.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A blank or whitespace-only query shows the total number of actions; any other query
        // shows the localized "found" count.
        CommandPaletteStatusText.Text = CommandPaletteSearchBox.Text.Trim().Length == 0
            ? Localized($"All actions · {_commandPaletteMatches.Count}", $"Все действия · {_commandPaletteMatches.Count}")
            : FormatCommandSearchResultCount(_commandPaletteMatches.Count);
        // The status colour is reset here because ExecuteCommandPaletteItem paints it pink to
        // report a refused command.
        CommandPaletteStatusText.Foreground = new SolidColorBrush(Color.FromArgb(118, 255, 255, 255));

        Button? selectedButton = null;
        for (var index = 0; index < _commandPaletteMatches.Count; index++)
        {
            var row = CreateCommandPaletteRow(_commandPaletteMatches[index], index, out var mainButton);
            if (index == _commandPaletteSelectedIndex)
                selectedButton = mainButton;
            CommandPaletteResultsPanel.Children.Add(row);
        }

        // BringIntoView is deferred to Loaded priority so the freshly added rows have been
        // measured before scrolling.
        if (selectedButton is not null)
            Dispatcher.BeginInvoke(new Action(selectedButton.BringIntoView), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds one row: a main button with the name, a secondary line and the bound gesture, plus a
    /// gear button for reassigning the shortcut. Both buttons carry the action id in Tag for their
    /// click handlers. Unavailable commands stay listed, but are disabled and dimmed with their
    /// reason shown.
    /// </summary>
    private UIElement CreateCommandPaletteRow(KeyBindingDefinition definition, int index, out Button mainButton)
    {
        var availability = GetCommandAvailability(definition.Id);
        var button = new Button
        {
            Tag = definition.Id,
            Style = (Style)FindResource("GlassButton"),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new Thickness(13, 9, 12, 9),
            Margin = new Thickness(0),
            MinHeight = 56,
            IsEnabled = availability.IsAvailable,
            Opacity = availability.IsAvailable ? 1 : 0.62,
            Background = index == _commandPaletteSelectedIndex
                ? new SolidColorBrush(Color.FromArgb(42, 255, 142, 214))
                : new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            BorderBrush = index == _commandPaletteSelectedIndex
                ? new SolidColorBrush(Color.FromArgb(105, 255, 182, 227))
                : new SolidColorBrush(Color.FromArgb(25, 255, 255, 255))
        };
        button.ToolTip = availability.IsAvailable
            ? Localized("Run command", "Выполнить команду")
            : UiLocalization.Translate(availability.Reason, _settings.Language);
        mainButton = button;
        // Without this, a disabled button shows no tooltip, and the unavailability reason would be
        // invisible.
        ToolTipService.SetShowOnDisabled(mainButton, true);
        button.Click += CommandPaletteExecuteButton_Click;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = LocalizedDefinitionName(definition),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // For an available command, Russian UI shows the category plus the English name, and other
        // languages show the translated category. For an unavailable command, this line shows the
        // translated reason instead.
        text.Children.Add(new TextBlock
        {
            Text = availability.IsAvailable
                ? UiLocalization.IsRussian(_settings.Language)
                ? $"{definition.Category} · {definition.EnglishName}"
                : UiLocalization.Translate(definition.Category, _settings.Language)
                : UiLocalization.Translate(availability.Reason, _settings.Language),
            FontSize = 10,
            Foreground = new SolidColorBrush(availability.IsAvailable
                ? Color.FromArgb(112, 255, 255, 255)
                : Color.FromArgb(215, 255, 159, 190)),
            Margin = new Thickness(0, 3, 10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(text);

        var binding = new TextBlock
        {
            Text = GetBindingDisplay(definition.Id, Localized("Unassigned", "Без бинда")),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromArgb(185, 255, 255, 255)),
            Background = new SolidColorBrush(Color.FromArgb(17, 255, 255, 255)),
            Padding = new Thickness(9, 5, 9, 5),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(binding, 1);
        grid.Children.Add(binding);
        button.Content = grid;

        // The gear is disabled for locked definitions; its tooltip still explains that system
        // shortcuts cannot be changed.
        var configureButton = new Button
        {
            Content = "⚙",
            Tag = definition.Id,
            ToolTip = UiLocalization.Get(_settings.Language,
                definition.IsLocked ? "System shortcuts cannot be changed" : "Configure this shortcut"),
            Style = (Style)FindResource("GlassButton"),
            Width = 42,
            MinHeight = 56,
            Padding = new Thickness(0),
            Margin = new Thickness(7, 0, 0, 0),
            IsEnabled = !definition.IsLocked
        };
        configureButton.Click += CommandPaletteConfigureButton_Click;

        var container = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            Tag = definition.Id
        };
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        container.Children.Add(mainButton);
        Grid.SetColumn(configureButton, 1);
        container.Children.Add(configureButton);

        return container;
    }

    /// <summary>
    /// English only uses the singular for exactly 1. Russian picks the noun form from the last two
    /// digits: 11–14 always take "команд", otherwise the last digit decides. So 21 gives "команда",
    /// 12 gives "команд", 23 gives "команды" and 25 gives "команд".
    /// </summary>
    private string FormatCommandSearchResultCount(int count)
    {
        if (!UiLocalization.IsRussian(_settings.Language))
            return count == 1 ? "Found: 1 command" : $"Found: {count} commands";

        var tens = count % 100;
        var ones = count % 10;
        string word;
        if (tens >= 11 && tens <= 14)
            word = "команд";
        else
            word = ones switch
            {
                1 => "команда",
                2 or 3 or 4 => "команды",
                _ => "команд"
            };

        return $"Найдено: {count} {word}";
    }

    /// <summary>
    /// Checks run in order and the first match wins, so order matters. The edition check comes
    /// first, so restricted actions report the licence even with no file open. The returned reasons
    /// are Russian texts that callers pass through UiLocalization.Translate for display.
    /// </summary>
    private CommandAvailability GetCommandAvailability(string actionId)
    {
        if (AldavelEdition.IsProOnlyAction(actionId) && !HasProAccess)
        {
            return CommandAvailability.Unavailable(AldavelEdition.IsFree
                ? "Доступно только в ObdeBex Pro"
                : "Требуется активная лицензия ObdeBex Pro");
        }

        // Cancel and clearing saved resume positions depend only on their own state, so they are
        // decided before any media check.
        if (actionId == "operation.cancel")
            return _activeOperationCancellation is null
                ? CommandAvailability.Unavailable("Недоступно · сейчас нет активной обработки")
                : CommandAvailability.Available;

        if (actionId == "settings.resume.clear")
            return _settings.PlaybackPositions.Count == 0
                ? CommandAvailability.Unavailable("Недоступно · нет сохранённых позиций")
                : CommandAvailability.Available;

        // While comparison mode is active, toggling it is always allowed, even if the current file
        // has since disappeared.
        if (actionId == "comparison.toggle" && _comparisonActive)
            return CommandAvailability.Available;

        // These actions need no open video; any other action falls through to the media checks
        // below.
        bool worksWithoutMedia = actionId == "file.open"
            || actionId == "diagnostics.open"
            || actionId == CommandPaletteActionId
            || actionId.StartsWith("interface.", StringComparison.OrdinalIgnoreCase)
            || actionId.StartsWith("window.", StringComparison.OrdinalIgnoreCase)
            || actionId.StartsWith("playlist.sort.", StringComparison.OrdinalIgnoreCase)
            || actionId.StartsWith("playback.volume.", StringComparison.OrdinalIgnoreCase);

        if (worksWithoutMedia)
            return CommandAvailability.Available;

        if (_currentFile is null)
            return CommandAvailability.Unavailable("Недоступно · не открыто видео");

        // The file is checked on disk at every call, so rows reflect a video that was moved or
        // deleted after it was opened.
        if (!File.Exists(_currentFile))
            return CommandAvailability.Unavailable("Недоступно · видео перемещено или удалено");

        // File-changing actions are refused while another operation runs. Action folders 1 and 2
        // are looked up by indexes 0 and 1.
        if (actionId == "file.rename"
            || actionId == "file.move"
            || actionId == "file.recycle"
            || actionId == "file.move.action.1"
            || actionId == "file.move.action.2")
        {
            if (_activeOperationCancellation is not null)
                return CommandAvailability.Unavailable("Недоступно · уже выполняется: " + _activeOperationTitle);
            if (actionId == "file.move.action.1" && GetActionFolder(0) is null)
                return CommandAvailability.Unavailable("Недоступно · папка-действие 1 не настроена");
            if (actionId == "file.move.action.2" && GetActionFolder(1) is null)
                return CommandAvailability.Unavailable("Недоступно · папка-действие 2 не настроена");
        }

        // Every comparison sub-action except toggle and replace needs comparison mode open. Toggle
        // and replace fall through to the remaining checks and end up available.
        if (actionId.StartsWith("comparison.", StringComparison.OrdinalIgnoreCase)
            && actionId != "comparison.toggle"
            && actionId != "comparison.replace")
        {
            if (!_comparisonActive)
                return CommandAvailability.Unavailable("Недоступно · режим сравнения не открыт");
            if (actionId == "comparison.swap" && !_comparisonMediaOpened)
                return CommandAvailability.Unavailable("Недоступно · видео B ещё загружается");
            return CommandAvailability.Available;
        }

        if (actionId == "playlist.previous" || actionId == "playlist.next")
        {
            if (_playlistIsLoading)
                return CommandAvailability.Unavailable("Недоступно · плейлист ещё загружается");
            // Fewer than two playlist entries means there is no other video to move to.
            if (_playlist.Count < 2)
                return CommandAvailability.Unavailable("Недоступно · в папке нет другого видео");
            return CommandAvailability.Available;
        }

        if (actionId.StartsWith("playback.audio.", StringComparison.OrdinalIgnoreCase))
        {
            return GetAvailableAudioTracks().Count > 0
                ? CommandAvailability.Available
                : CommandAvailability.Unavailable("Недоступно · дорожки ещё загружаются");
        }

        if (actionId == "marker.copy.list" || actionId == "marker.export.txt" || actionId == "marker.export.csv")
        {
            return GetCurrentMarkers(false).Count == 0
                ? CommandAvailability.Unavailable("Недоступно · список маркеров пуст")
                : CommandAvailability.Available;
        }

        // A negative _aMs or _bMs means that clip point is unset.
        if (actionId == "clip.jump.a" || actionId == "clip.clear.a")
            return _aMs < 0 ? CommandAvailability.Unavailable("Недоступно · не установлена точка A") : CommandAvailability.Available;
        if (actionId == "clip.jump.b" || actionId == "clip.clear.b")
            return _bMs < 0 ? CommandAvailability.Unavailable("Недоступно · не установлена точка B") : CommandAvailability.Available;
        if (actionId == "clip.clear.all")
            return _aMs >= 0 || _bMs >= 0 ? CommandAvailability.Available : CommandAvailability.Unavailable("Недоступно · точки A и B не установлены");

        // Clip export is blocked by a running operation first, then by a missing A or B point,
        // then by an empty range as judged by HasABRange.
        if (actionId == "clip.quick" || actionId == "clip.advanced")
        {
            if (_activeOperationCancellation is not null)
                return CommandAvailability.Unavailable("Недоступно · уже выполняется: " + _activeOperationTitle);
            if (_aMs < 0)
                return CommandAvailability.Unavailable("Недоступно · не установлена точка A");
            if (_bMs < 0)
                return CommandAvailability.Unavailable("Недоступно · не установлена точка B");
            if (!HasABRange)
                return CommandAvailability.Unavailable("Недоступно · диапазон A–B пуст");
            return CommandAvailability.Available;
        }

        if ((actionId == "file.screenshot" || actionId == "file.frames.advanced" || actionId == "file.copy.frame")
            && _activeOperationCancellation is not null)
            return CommandAvailability.Unavailable("Недоступно · уже выполняется: " + _activeOperationTitle);

        // Playback and frame-based actions need a positive duration; zero or less is reported as
        // still loading. Specific playback checks above, such as audio tracks, have already
        // returned before reaching this point.
        if ((actionId.StartsWith("playback.", StringComparison.OrdinalIgnoreCase)
            || actionId is "marker.quick" or "clip.point.a" or "clip.point.b" or "marker.note" or "file.screenshot" or "file.copy.frame"
            or "file.frames.advanced")
            && _durationMs <= 0)
            return CommandAvailability.Unavailable("Недоступно · видео ещё загружается");

        return CommandAvailability.Available;
    }

    /// <summary>
    /// Wraps around the list. With 5 matches, moving +1 from index 4 gives (4+1+5)%5 = 0, and
    /// moving −1 from index 0 gives (0−1+5)%5 = 4.
    /// </summary>
    private void MoveCommandPaletteSelection(int direction)
    {
        if (_commandPaletteMatches.Count == 0)
            return;
        _commandPaletteSelectedIndex = (_commandPaletteSelectedIndex + direction + _commandPaletteMatches.Count) % _commandPaletteMatches.Count;
        RefreshCommandPaletteResults();
    }

    /// <summary>
    /// The index is valid here because every rebuild clamps it to the match count.
    /// </summary>
    private void ExecuteSelectedCommandPaletteItem()
    {
        if (_commandPaletteMatches.Count == 0)
            return;
        ExecuteCommandPaletteItem(_commandPaletteMatches[_commandPaletteSelectedIndex].Id);
    }

    /// <summary>
    /// Availability is checked again at run time, since state may have changed after the rows were
    /// drawn. A refused command keeps the palette open, redraws the rows and shows the reason in
    /// pink.
    /// </summary>
    private void ExecuteCommandPaletteItem(string actionId)
    {
        var definition = GetBindingDefinition(actionId);
        if (definition is null)
            return;

        var availability = GetCommandAvailability(actionId);
        if (!availability.IsAvailable)
        {
            // The rebuild comes first because it overwrites the status text and colour set just
            // below.
            RefreshCommandPaletteResults();
            CommandPaletteStatusText.Text = UiLocalization.Translate(availability.Reason, _settings.Language);
            CommandPaletteStatusText.Foreground = new SolidColorBrush(Color.FromArgb(215, 255, 159, 190));
            CommandPaletteSearchBox.Focus();
            return;
        }

        // The palette closes before the command runs, so the command acts on the normal window.
        // The palette's own action only closes it instead of reopening it.
        CloseCommandPalette();
        if (string.Equals(actionId, CommandPaletteActionId, StringComparison.OrdinalIgnoreCase))
            return;

        definition.Execute();
    }

    private void ConfigureSelectedCommandPaletteItem()
    {
        if (_commandPaletteMatches.Count == 0)
            return;
        ConfigureCommandPaletteItem(_commandPaletteMatches[_commandPaletteSelectedIndex].Id);
    }

    /// <summary>
    /// Locked shortcuts only show a brief notice. Other commands switch to the key bindings
    /// overlay, then scroll to the row and start capture once that overlay has been rendered at
    /// Input priority.
    /// </summary>
    private void ConfigureCommandPaletteItem(string actionId)
    {
        var definition = GetBindingDefinition(actionId);
        if (definition is null)
            return;
        if (definition.IsLocked)
        {
            ShowIndicator("Это системное сочетание нельзя изменить", 2200);
            return;
        }

        HideCommandPalette();
        OpenKeyBindingsOverlay();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            BringBindingRowIntoView(actionId);
            BeginBindingCapture(actionId);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns false when the key forms no gesture or no unlocked definition has it bound; the
    /// first match in definition order wins. Returns true when handled, including a restricted
    /// action where the access prompt runs instead of the command, so the caller treats the key as
    /// consumed.
    /// </summary>
    private bool TryExecuteBinding(Key key, ModifierKeys modifiers)
    {
        if (!HotkeyGesture.TryFromInput(key, modifiers, out var pressed))
            return false;

        var definition = _bindingDefinitions.FirstOrDefault(item =>
            !item.IsLocked && _activeBindings.TryGetValue(item.Id, out var gesture) && gesture == pressed);
        if (definition is null)
            return false;

        if (AldavelEdition.IsProOnlyAction(definition.Id) && !HasProAccess)
        {
            EnsureProAccess();
            return true;
        }

        definition.Execute();
        return true;
    }

    /// <summary>
    /// Records the preset name, copies the bindings into settings, persists them, and then
    /// refreshes every text that shows a gesture.
    /// </summary>
    private void SaveActiveBindings(string presetName)
    {
        _settings.BindingPreset = presetName;
        WriteActiveBindingsToSettings();
        SavePlayerSettings();
        RefreshBindingDependentUi();
    }

    private void WriteActiveBindingsToSettings()
    {
        // Every definition gets an entry, with null for unbound actions, so an explicitly cleared
        // binding is stored rather than omitted. Keys ignore case, so ids differing only by case
        // would make ToDictionary throw.
        _settings.KeyBindings = _bindingDefinitions.ToDictionary(
            definition => definition.Id,
            definition => _activeBindings.TryGetValue(definition.Id, out var gesture) ? gesture?.ToStorageString() : null,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the current gesture text for each action, with a fallback phrase when none is bound,
    /// and rewrites the help text, tooltips and hint lines. The HelpText guard skips calls made
    /// before the window's elements exist.
    /// </summary>
    private void RefreshBindingDependentUi()
    {
        if (HelpText is null)
            return;

        var settings = GetBindingDisplay(OpenSettingsActionId, Localized("not assigned", "не назначено"));
        var hardHide = GetBindingDisplay(ToggleInterfaceActionId, Localized("not assigned", "не назначено"));
        var open = GetBindingDisplay("file.open", Localized("the open button", "кнопку открытия"));
        var quick = GetBindingDisplay("clip.quick", Localized("not assigned", "не назначено"));
        var next = GetBindingDisplay("playback.audio.next", Localized("not assigned", "не назначено"));
        var previous = GetBindingDisplay("playback.audio.previous", Localized("not assigned", "не назначено"));
        var info = GetBindingDisplay("file.info", Localized("the × button", "кнопка ×"));
        var quickMarker = GetBindingDisplay("marker.quick", Localized("not assigned", "не назначено"));
        var noteMarker = GetBindingDisplay("marker.note", Localized("not assigned", "не назначено"));
        var markerClose = GetBindingDisplay("marker.panel", Localized("the × button", "кнопка ×"));

        HelpText.Text = BuildHelpText();
        SettingsButton.ToolTip = Localized("Settings (" + settings + ")", "Настройки (" + settings + ")");
        HardHideButton.ToolTip = Localized("Hide the entire interface. Restore: " + hardHide, "Выключить весь интерфейс. Вернуть: " + hardHide);
        InterfaceSafetyText.Text = Localized(
            "Position is not saved during the first 5 seconds and is removed when less than 25 seconds remain. " + hardHide + " always restores the hidden interface; " + settings + " opens Settings.",
            "Позиция не сохраняется в первые 5 секунд и удаляется, если до конца осталось меньше 25 секунд. " + hardHide + " всегда возвращает скрытый интерфейс, " + settings + " открывает настройки.");

        ClipQuickSaveButton.Content = quick;
        ClipExportQuickHintText.Text = Localized(
            "The source video is never overwritten. " + quick + " uses these settings and automatically creates a new name.",
            "Исходное видео никогда не перезаписывается. " + quick + " использует эти настройки и автоматически создаёт новое имя.");
        AudioTrackHintText.Text = Localized(
            next + " — next · " + previous + " — previous",
            next + " — следующая · " + previous + " — предыдущая");
        FileInfoHintText.Text = Localized(
            info + " — close · data is read only while this panel is open",
            info + " — закрыть · данные читаются только при открытии панели");
        MarkerPanelHintText.Text = Localized(
            quickMarker + " — quick · " + noteMarker + " — with note · " + markerClose + " — close",
            quickMarker + " — быстрый · " + noteMarker + " — с заметкой · " + markerClose + " — закрыть");
        QuickMarkerButton.ToolTip = Localized("Quick marker (" + quickMarker + ")", "Быстрый маркер (" + quickMarker + ")");
        NoteMarkerButton.ToolTip = Localized("Marker with note (" + noteMarker + ")", "Маркер с заметкой (" + noteMarker + ")");
        UpdateComparisonUi();

        // The drop prompt is rewritten only when no file is loaded, so a shown file name is not
        // overwritten.
        if (_currentFile is null)
            VideoNameText.Text = Localized("Drop a video here or press " + open, "Перетащи видео или нажми " + open);

        UpdateSortStatus();
        // Only overlays that are currently visible are rebuilt; hidden ones will refresh when they
        // are next opened.
        if (KeyBindingsOverlay.Visibility == Visibility.Visible)
            RefreshKeyBindingsUi();
        if (CommandPaletteOverlay.Visibility == Visibility.Visible)
            RefreshCommandPaletteResults();
        ApplyUiLanguage();
    }

    /// <summary>
    /// Closing also cancels any pending detail load, through CloseFileInfoOverlay.
    /// </summary>
    private void ToggleFileInfoOverlay()
    {
        if (FileInfoOverlay.Visibility == Visibility.Visible)
        {
            CloseFileInfoOverlay();
            return;
        }

        OpenFileInfoOverlay();
    }

    /// <summary>
    /// This is an async void UI handler, so all failures are caught inside. Basic metadata is
    /// rendered at once. A cached result is reused only when the path (ignoring case), the size and
    /// the last write ticks all match; otherwise a new cancellable detail load starts.
    /// </summary>
    private async void OpenFileInfoOverlay()
    {
        if (!TryGetAccessibleCurrentFile(Localized("File information", "Информация о файле"), out var file))
            return;

        _hardInterfaceHidden = false;
        HideCommandPalette();
        HideMarkerOverlay();
        HelpOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        AudioTrackOverlay.Visibility = Visibility.Collapsed;
        ClipExportOverlay.Visibility = Visibility.Collapsed;
        FrameExportOverlay.Visibility = Visibility.Collapsed;
        KeyBindingsOverlay.Visibility = Visibility.Collapsed;
        CancelBindingCapture();
        CancelPendingBindingConflict();
        FileInfoOverlay.Visibility = Visibility.Visible;
        ShowControls(true, true);

        // Reading the player dimensions can throw when no video track is ready; zeros are passed
        // on instead.
        int vlcWidth;
        int vlcHeight;
        try
        {
            vlcWidth = _player.VideoWidth;
            vlcHeight = _player.VideoHeight;
        }
        catch
        {
            vlcWidth = 0;
            vlcHeight = 0;
        }

        MediaFileMetadata basicInfo;
        FileInfo fileInfo;
        try
        {
            basicInfo = MediaInfoService.CreateBasic(file, _durationMs, vlcWidth, vlcHeight);
            fileInfo = new FileInfo(file);
        }
        catch (Exception error)
        {
            // If even the basic properties cannot be read, the overlay is closed before the error
            // is shown, so no half-filled panel remains.
            CloseFileInfoOverlay();
            ShowUserError(Localized("Information unavailable", "Информация недоступна"),
                          Localized("Could not read the current file properties.", "Не удалось прочитать свойства текущего файла."),
                          error,
                          Localized("Make sure the file has not been moved and is readable.", "Проверь, что файл не перемещён и доступен для чтения."),
                          false);
            return;
        }

        RenderFileInfo(basicInfo);
        if (_cachedMediaInfo is not null &&
            string.Equals(_cachedMediaInfo.FullPath, file, StringComparison.OrdinalIgnoreCase) &&
            _cachedMediaInfoLength == fileInfo.Length &&
            _cachedMediaInfoWriteTicks == fileInfo.LastWriteTimeUtc.Ticks)
        {
            RenderFileInfo(_cachedMediaInfo);
            return;
        }

        // Any older load is cancelled first, and the new source is stored in the field so closing,
        // the palette or invalidation can stop this load.
        CancelMediaInfoLoad();
        var cancellation = new CancellationTokenSource();
        _mediaInfoCancellation = cancellation;
        try
        {
            var ffprobe = ResolveFfprobePath(ResolveFfmpegPath());
            var info = await MediaInfoService.LoadAsync(file, ffprobe, _durationMs, vlcWidth, vlcHeight, cancellation.Token);
            // The result is dropped if the load was cancelled or the current file changed during
            // the await, so details of a previous video never reach the panel or the cache.
            if (cancellation.IsCancellationRequested || !string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase))
                return;

            // Size and write time are read again after the load and stored as the cache key, so a
            // later open compares against the file as it was when the details were read.
            var currentInfo = new FileInfo(file);
            if (!currentInfo.Exists)
                return;

            _cachedMediaInfo = info;
            _cachedMediaInfoLength = currentInfo.Length;
            _cachedMediaInfoWriteTicks = currentInfo.LastWriteTimeUtc.Ticks;

            if (FileInfoOverlay.Visibility == Visibility.Visible)
                RenderFileInfo(info);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // English shows fixed text, while Russian uses UserFacingErrors.Describe with this
            // fallback text.
            if (FileInfoOverlay.Visibility == Visibility.Visible)
                FileInfoStatusText.Text = Localized("Technical details are currently unavailable.", UserFacingErrors.Describe(error, "Технические параметры сейчас недоступны."));
        }
        finally
        {
            // The source is disposed here only if the field still points to it.
            // CancelMediaInfoLoad clears the field and disposes the source itself, so this avoids
            // a double dispose and avoids clearing a newer load's source.
            if (ReferenceEquals(_mediaInfoCancellation, cancellation))
            {
                _mediaInfoCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    private void CloseFileInfoOverlay()
    {
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        CancelMediaInfoLoad();
        UpdateControlVisibilityByMode(true);
    }

    /// <summary>
    /// Hides the panel, stops loading and drops the cache so the next open reads fresh details. The
    /// zeroed size and ticks pair with the null info.
    /// </summary>
    private void InvalidateMediaInfo()
    {
        FileInfoOverlay.Visibility = Visibility.Collapsed;
        CancelMediaInfoLoad();
        _cachedMediaInfo = null;
        _cachedMediaInfoLength = 0;
        _cachedMediaInfoWriteTicks = 0;
    }

    /// <summary>
    /// The field is cleared before cancelling, so the loader's finally block sees a different
    /// source and skips its own dispose. Exceptions from Cancel are swallowed so that disposal
    /// still happens.
    /// </summary>
    private void CancelMediaInfoLoad()
    {
        var cancellation = _mediaInfoCancellation;
        _mediaInfoCancellation = null;
        if (cancellation is null)
            return;
        try
        {
            cancellation.Cancel();
        }
        catch
        {
        }
        cancellation.Dispose();
    }
}
