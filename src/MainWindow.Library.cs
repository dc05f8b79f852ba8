/*
 * Holds the settings handlers for quick screenshots, frame copy, auto-advance and the action
 * folders. It also keeps per-file state (resume position, audio track, markers) keyed by full
 * path, and handles the playlist and player cleanup around moving, renaming or deleting the
 * current file. Every handler changes the shared _settings and persists it through
 * SavePlayerSettings. Handlers do nothing while settings are still loading or while the UI is
 * being filled from them, so that filling the controls never writes back.
 * ReleaseCurrentFileForActionAsync stores the position and drops every player handle, so a file
 * action can then touch the file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// In-memory settings; changes here reach disk only when SavePlayerSettings runs.
    /// </summary>
    private PlayerSettings _settings = new();
    private readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        SettingsDirectoryName);
    private readonly InterfaceScaleService _interfaceScaleService = new();
    private List<string> _playlist = new();
    private List<PlaylistEntry> _playlistEntries = new();
    /// <summary>
    /// -1 means no playlist entry is current.
    /// </summary>
    private int _playlistIndex = -1;
    /// <summary>
    /// Paths that failed to open, matched case-insensitively.
    /// </summary>
    private readonly HashSet<string> _failedMediaFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly IComparer<string> _naturalStringComparer = NaturalStringComparer.Instance;
    private string _diagnosticStatus = "idle";
    private int _lastAccountCountdownSeconds = int.MinValue;

    private void QuickScreenshotOptionChanged(object sender, RoutedEventArgs e)
    {
        // Guard shared by all handlers: a control changed by code while settings load or apply
        // must not be saved back.
        if (!_settingsLoaded || _applyingSettingsUi) return;
        var quick = _settings.QuickScreenshot;
        // Png wins over WebP, and Jpeg is the fallback when neither radio is checked. The enum
        // name is stored as a string.
        quick.Format = QuickScreenshotPngRadio.IsChecked == true
            ? nameof(FrameImageFormat.Png)
            : QuickScreenshotWebPRadio.IsChecked == true
                ? nameof(FrameImageFormat.WebP)
                : nameof(FrameImageFormat.Jpeg);
        // Comparing with true turns an indeterminate (null) check state into false.
        quick.AddTimecode = QuickScreenshotTimecodeCheckBox.IsChecked == true;
        quick.AddFrameNumber = QuickScreenshotFrameNumberCheckBox.IsChecked == true;
        quick.OpenFolderAfterExport = QuickScreenshotOpenFolderCheckBox.IsChecked == true;
        SavePlayerSettings();
    }

    private void FrameCopyModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (!_settingsLoaded || _applyingSettingsUi) return;
        // Both radios share this handler; only the visual radio selects CurrentVisual, and any
        // other sender selects OriginalResolution.
        var mode = ReferenceEquals(sender, FrameCopyVisualRadio)
            ? FrameCopyMode.CurrentVisual
            : FrameCopyMode.OriginalResolution;
        _settings.FrameCopyMode = mode.ToString();
        SavePlayerSettings();
    }

    private void AutoAdvanceAfterFileActionChanged(object sender, RoutedEventArgs e)
    {
        if (!_settingsLoaded || _applyingSettingsUi || sender is not CheckBox checkBox) return;
        _settings.QuickFileActions.AutoAdvanceAfterMoveOrDelete = checkBox.IsChecked == true;
        SavePlayerSettings();
    }

    private void ClearSavedPositionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_settingsLoaded || _applyingSettingsUi) return;
        ClearSavedPositions();
    }

    private void ChooseActionFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The slot index comes from the clicked control's Tag; an unparsable or out-of-range Tag
        // ignores the click.
        if (!_settingsLoaded || _applyingSettingsUi || !TryGetActionFolderSlot(sender, out int index)) return;
        OpenFolderDialog dialog = new()
        {
            Title = Localized($"Action folder {index + 1}", $"Папка-действие {index + 1}"),
            InitialDirectory = GetActionFolder(index)
                ?? (_currentFile != null ? Path.GetDirectoryName(_currentFile) : null)
                ?? string.Empty,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        // A blank or invalid path normalizes to null and leaves the slot unchanged.
        string? folder = NormalizeConfiguredActionFolder(dialog.FolderName);
        if (folder == null) return;
        SetActionFolder(index, folder);
        ShowIndicator(Localized($"Action folder {index + 1}: ", $"Папка-действие {index + 1}: ") + folder, 1800);
    }

    private void ClearActionFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_settingsLoaded || _applyingSettingsUi || !TryGetActionFolderSlot(sender, out int index)) return;
        SetActionFolder(index, null);
        ShowIndicator(Localized($"Action folder {index + 1} cleared", $"Папка-действие {index + 1} очищена"), 1350);
    }

    private static bool TryGetActionFolderSlot(object sender, out int index)
    {
        // TryParse overwrites index even when it fails, so callers use it only when the method
        // returns true.
        index = -1;
        return sender is FrameworkElement element
            && int.TryParse(Convert.ToString(element.Tag, CultureInfo.InvariantCulture), out index)
            && index >= 0
            && index < FileActionFolderSlots;
    }

    private void SetActionFolder(int index, string? folder)
    {
        // Callers pass an index already checked against FileActionFolderSlots; the change is saved
        // and then both slot rows are redrawn.
        _settings.QuickFileActions.ActionFolders[index] = folder;
        SavePlayerSettings();
        UpdateActionFolderUi();
    }

    // A configured folder that no longer exists counts as not configured.
    private string? GetActionFolder(int index)
    {
        var folders = _settings.QuickFileActions.ActionFolders;
        // An index past the stored list counts as not configured.
        if (index < 0 || index >= folders.Count) return null;
        string? folder = folders[index];
        return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : null;
    }

    private static string? NormalizeConfiguredActionFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Trims whitespace, resolves a relative path against the current directory and drops a
            // trailing separator: " D:\Sorted\ " becomes "D:\Sorted", while a root such as "D:\"
            // keeps its separator. Any path exception yields null.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void UpdateActionFolderUi()
    {
        // The named controls are null until the XAML has been loaded.
        if (ActionFolderOneText == null) return;
        ShowActionFolderSlot(0, ActionFolderOneText, ActionFolderOneButton);
        ShowActionFolderSlot(1, ActionFolderTwoText, ActionFolderTwoButton);
    }

    private void ShowActionFolderSlot(int index, TextBlock text, Button button)
    {
        var folders = _settings.QuickFileActions.ActionFolders;
        string? configured = index < folders.Count ? folders[index] : null;
        string? folder = GetActionFolder(index);
        // Three states: nothing stored shows "Not selected"; a stored path that no longer exists
        // (or is blank) shows the path marked not found; an existing folder shows its path.
        text.Text = configured == null
            ? Localized("Not selected", "Не выбрана")
            : folder == null
                ? Localized(configured + " · not found", configured + " · не найдена")
                : folder;
        text.ToolTip = configured;
        button.Content = folder == null
            ? Localized($"Action folder {index + 1} is not set", $"Папка-действие {index + 1} не настроена")
            : UiLocalization.Format(_settings.Language, "Move → {0}", Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        button.ToolTip = folder;
        // The move button is usable only when the folder currently exists.
        button.IsEnabled = folder != null;
    }

    /// <summary>
    /// Full paths make relative and absolute spellings of one file share a dictionary key.
    /// </summary>
    private string GetPlaybackPositionKey(string file) => Path.GetFullPath(file);

    // Both flags write settings.json now; without them only the in-memory entry changes.
    private void StoreCurrentPlaybackPosition(bool flush = false, bool persistMemoryIndex = false)
    {
        // Nothing is stored without a file, with an unknown or zero duration, or with resume
        // disabled.
        if (_currentFile == null || _durationMs <= 0 || GetResumeMode() == ResumePlaybackMode.Disabled)
            return;

        // A pending target beats the reported position, because the player has not reached it yet.
        // The order is relative seek, timeline scrub, resume seek (only if above zero), startup
        // anchor, then CurrentMs. Example: seeking to 60000 ms while CurrentMs still reads 30000
        // stores 60000.
        double positionMs = _relativeSeekPending
            ? _relativeSeekTargetMs
            : _timelineScrubActive
                ? _pendingTimelineScrubMs
                : _resumeSeekPending && _resumeTargetMs > 0
                    ? _resumeTargetMs
                    : _startupPresentationPending
                        ? _startupPlaybackAnchorMs
                        : CurrentMs;
        // Store reports whether the saved entries changed; the minimum, end threshold and entry
        // cap are applied inside it.
        bool changed = PlaybackPositionRules.Store(
            _settings.PlaybackPositions,
            GetPlaybackPositionKey(_currentFile),
            positionMs,
            _durationMs,
            DateTime.UtcNow,
            MinimumResumePositionMs,
            ResumeEndThresholdMs,
            MaximumSavedPositions);
        // An unchanged entry never triggers a write, even with a flag set.
        if (changed && (flush || persistMemoryIndex))
            SavePlayerSettings();
    }

    private double ResolveResumePosition(string file)
    {
        // The callback is how Resolve can ask the user. The Yes/No box defaults to Yes, and the
        // callback returns true only for Yes.
        return PlaybackPositionRules.Resolve(
            _settings.PlaybackPositions,
            GetPlaybackPositionKey(file),
            GetResumeMode(),
            savedMs => MessageBox.Show(
                Localized(
                    "Continue \"" + Path.GetFileName(file) + "\" from " + FormatTime(savedMs) + "?\n\nNo — start from the beginning.",
                    "Продолжить «" + Path.GetFileName(file) + "» с " + FormatTime(savedMs) + "?\n\nНет — начать сначала."),
                AppName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes) == MessageBoxResult.Yes);
    }

    private void RemoveSavedPosition(string? file)
    {
        if (file == null) return;
        // Only the in-memory entry goes; the caller decides when to save.
        _settings.PlaybackPositions.Remove(GetPlaybackPositionKey(file));
    }

    private void ClearSavedPositions()
    {
        // Unlike RemoveSavedPosition, this saves at once and refreshes the settings UI.
        _settings.PlaybackPositions.Clear();
        SavePlayerSettings();
        RefreshSettingsUi();
        ShowIndicator(Localized("Saved positions cleared", "Сохранённые позиции удалены"), 1350);
    }

    // Position, audio track and markers follow a renamed or moved file.
    private void MigratePerFileSettings(string source, string destination)
    {
        string from = GetPlaybackPositionKey(source);
        string to = GetPlaybackPositionKey(destination);
        // All three dictionaries use the same full-path key, so one key pair moves every kind of
        // per-file data.
        MovePerFileEntry(_settings.PlaybackPositions, from, to);
        MovePerFileEntry(_settings.AudioTrackSelections, from, to);
        MovePerFileEntry(_settings.VideoMarkers, from, to);
        SavePlayerSettings();
    }

    private static void MovePerFileEntry<T>(Dictionary<string, T> entries, string from, string to)
    {
        // A missing source changes nothing; an existing entry under the destination key is
        // overwritten.
        if (entries.Remove(from, out T? value))
            entries[to] = value;
    }

    private void RemovePerFileSettings(string file)
    {
        string key = GetPlaybackPositionKey(file);
        _settings.PlaybackPositions.Remove(key);
        _settings.AudioTrackSelections.Remove(key);
        _settings.VideoMarkers.Remove(key);
        SavePlayerSettings();
    }

    private void PrevVideoButton_Click(object sender, RoutedEventArgs e) => OpenNextVideo(-1);

    private void NextVideoButton_Click(object sender, RoutedEventArgs e) => OpenNextVideo(1);

    // The in-memory folder list must not offer a path that was renamed, moved
    // or deleted; a new list object also stops navigations that snapshotted the old one.
    private void InvalidatePlaylistAfterFileMutation(string path)
    {
        // Entries and failed paths are removed by path comparison; this happens even if the path
        // is not in _playlist.
        _playlistEntries.RemoveAll(entry => CurrentFileActionService.PathsEqual(entry.FullPath, path));
        _failedMediaFiles.RemoveWhere(failed => CurrentFileActionService.PathsEqual(failed, path));
        int removedIndex = _playlist.FindIndex(item => CurrentFileActionService.PathsEqual(item, path));
        if (removedIndex < 0) return;
        // Builds a new list instead of removing in place. The index then shifts: removing index 2
        // while 5 is current makes it 4, and removing the current index itself sets -1.
        _playlist = _playlist.Where((_, index) => index != removedIndex).ToList();
        if (removedIndex == _playlistIndex)
            _playlistIndex = -1;
        else if (removedIndex < _playlistIndex)
            _playlistIndex--;
    }

    private void OpenInDorroNiaButton_Click(object sender, RoutedEventArgs e) => OpenCurrentFileInDorroNia();

    // Frees every handle the player holds on the file. The outgoing position is
    // stored first; then the file is forgotten so that the next OpenVideo does
    // not store it again under a path that has moved or gone.
    private async Task ReleaseCurrentFileForActionAsync(string file, CancellationToken cancellationToken)
    {
        PlaybackDiagnostics.Info("file-action", "release.started", ("media", PlaybackDiagnostics.DescribeMedia(file)));
        // flush: true writes the position to disk before the file can move or vanish.
        StoreCurrentPlaybackPosition(flush: true);
        // Captured before CancelExternalAudioPreparation so its end can still be awaited below.
        Task? audioPreparation = _audioPreparationTask;

        ExitComparisonMode(false);
        CancelSeekPreview();
        InvalidateMediaInfo();
        CancelPerformanceMetadataLoad();
        ResetPrimaryVideoColorRange();
        ResetSubtitleSession();
        CancelExternalAudioPreparation();
        _primaryProxyCancellation?.Cancel();
        _primaryProxyCancellation?.Dispose();
        _primaryProxyCancellation = null;
        _player?.Stop();
        _player?.Close();
        _openSerial++;
        _isPlaying = false;
        _currentFile = null;
        _primaryPlaybackFile = null;
        _durationMs = 0;

        if (audioPreparation != null)
        {
            try
            {
                // Cancellation of the caller's token propagates, because the filter lets that case
                // through; any other failure of the preparation is swallowed.
                await audioPreparation.WaitAsync(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The preparation was cancelled above; only its end matters here.
            }
        }
        // Audio track media is released only after the preparation task has finished.
        _audioTracks.ReleaseMedia();
        _externalAudioPrepared = false;
        _externalAudioActive = false;
        PlaybackDiagnostics.Info("file-action", "release.completed", ("media", PlaybackDiagnostics.DescribeMedia(file)));
    }

    private void ShowEmptyPlayerAfterFileAction()
    {
        // Resets playback state and refreshes the UI to an empty player without touching the
        // player object itself.
        _currentFile = null;
        _primaryPlaybackFile = null;
        _durationMs = 0;
        _isPlaying = false;
        _ended = false;
        _primaryGraphEnded = false;
        // Clears both A-B loop points.
        _aMs = ABRangeRules.UnsetMs;
        _bMs = ABRangeRules.UnsetMs;
        _primarySurfaceEnabled = false;
        RefreshNativeVideoVisibility();
        ResetSubtitleSession();
        InvalidateMediaInfo();
        HideMarkerOverlay();
        UpdateFileTitle();
        RefreshMarkerUi();
        RefreshMarkerTicks();
        UpdateMarkerVisibility();
        UpdateTimelineUi();
        UpdateSubtitleUi();
        UpdateAudioTrackUi();
        UpdatePlayIcon();
        UpdateControlVisibilityByMode(true);
    }

    private bool TryShowFileInExplorer(string path)
    {
        try
        {
            // "/select," with the quoted path opens Explorer with the file highlighted. Any
            // returned Process is disposed at once, because only the launch matters.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select," + Quote(path),
                UseShellExecute = true
            })?.Dispose();
            return true;
        }
        catch (Exception exception)
        {
            ShowUserError(
                Localized("Folder did not open", "Папка не открылась"),
                Localized("Windows could not open File Explorer.", "Windows не смогла открыть Проводник."),
                exception,
                Localized("Open the folder manually.", "Открой папку вручную."),
                false);
            // A failed launch is reported to the user and returns false instead of throwing.
            return false;
        }
    }
}
