/*
 * Sorts the playlist of the current file's folder on a worker thread, and runs the A/B comparison
 * mode that shows a second, muted video B beside or over the main video A. A sort result is
 * applied only if the sort mode and folder still match the request, so a newer request makes an
 * older result stale. Comparison opening is split in two parts. OpenComparisonVideo validates B,
 * may await a proxy copy, resets shared state and starts loading. ComparisonSurface_MediaOpened
 * then sets the start positions and play state. The serial counters _comparisonPreparationSerial
 * and _comparisonLoadSerial are bumped on every new open, graph restart and exit, so continuations
 * that resume after an await can tell they are out of date and stop. ExitComparisonMode undoes all
 * of this and can resume A if A was paused only to open B.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the Explorer lookup and the sort, then publishes into _playlist only if
    /// _playlistSortMode and _playlistDirectory still equal the requested values. Cancellation is
    /// only logged. Other failures are logged and clear the loading state only for a request that
    /// is still current.
    /// </summary>
    private async Task SortPlaylistAsync(
        string directory,
        string? currentFile,
        List<PlaylistEntry> entries,
        PlaylistSortMode requestedMode,
        bool announceSort,
        CancellationToken cancellationToken)
    {
        // Taken before the Explorer lookup, so elapsedMs in all three log events covers both the
        // lookup and the sort.
        var sortTimestamp = Stopwatch.GetTimestamp();

        try
        {
            // Stays null for the other modes, and also when the lookup yields null.
            // SortPlaylistEntries then falls back to date order, and the log reports this as
            // explorerFallback.
            IReadOnlyList<string>? explorerOrder = null;
            if (requestedMode == PlaylistSortMode.ExplorerView)
                explorerOrder = await ExplorerFolderOrder.TryGetAsync(directory, cancellationToken);

            // The token is passed to Task.Run, so a request cancelled before the sort starts never
            // runs, and it is also checked inside the sort.
            var sorted = await Task.Run(
                () => SortPlaylistEntries(entries, requestedMode, explorerOrder, cancellationToken),
                cancellationToken);

            // Checked again because cancellation can arrive after the sort has finished but before
            // its result is applied.
            cancellationToken.ThrowIfCancellationRequested();
            // While the sort ran, the user may have picked another mode or opened a file in
            // another folder. The result is then dropped without touching the loading flag, which
            // belongs to the newer request. Folders are compared case-insensitively.
            if (_playlistSortMode != requestedMode ||
                !string.Equals(_playlistDirectory, directory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _playlist = sorted;
            _appliedPlaylistSortMode = requestedMode;
            // The index is recomputed against the new order and is -1 when currentFile is null or
            // absent. For example, a file that is third by name but newest by date gets index 0
            // after a date sort.
            _playlistIndex = _playlist.FindIndex(path => string.Equals(path, currentFile, StringComparison.OrdinalIgnoreCase));
            // Cleared before UpdateSortStatus so the "···" suffix disappears from the status text.
            _playlistIsLoading = false;
            UpdateSortStatus();

            PlaybackDiagnostics.Info(
                "playlist", "sort.completed",
                ("directory", PlaybackDiagnostics.DescribeDirectory(directory)),
                ("entries", sorted.Count),
                ("mode", requestedMode),
                ("explorerFallback", requestedMode == PlaylistSortMode.ExplorerView && explorerOrder == null),
                ("elapsedMs", Stopwatch.GetElapsedTime(sortTimestamp).TotalMilliseconds));

            if (announceSort)
            {
                // Same condition as explorerFallback: Explorer order was asked for but none was
                // obtained, so the message says date order was used instead.
                var explorerUnavailable = requestedMode == PlaylistSortMode.ExplorerView && explorerOrder == null;
                ShowIndicator(explorerUnavailable
                    ? Localized("The folder is not open in File Explorer — sorting by date", "Папка не открыта в Проводнике — сортировка по дате")
                    : Localized("Sort: " + GetSortModeName(requestedMode), "Сортировка: " + GetSortModeName(requestedMode)), 1350);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from a newer request replacing this one. The loading flag is left
            // alone because that request now owns it.
            PlaybackDiagnostics.Info(
                "playlist", "sort.cancelled",
                ("mode", requestedMode),
                ("elapsedMs", Stopwatch.GetElapsedTime(sortTimestamp).TotalMilliseconds));
        }
        catch (Exception exception)
        {
            PlaybackDiagnostics.Error(
                "playlist", "sort.failed", exception,
                ("mode", requestedMode),
                ("elapsedMs", Stopwatch.GetElapsedTime(sortTimestamp).TotalMilliseconds));
            // Only a request that still matches the current mode and folder may clear the loading
            // indicator, so an old failed sort cannot hide the progress of a newer one.
            if (_playlistSortMode == requestedMode &&
                string.Equals(_playlistDirectory, directory, StringComparison.OrdinalIgnoreCase))
            {
                _playlistIsLoading = false;
                UpdateSortStatus();
            }
        }
    }

    /// <summary>
    /// Orders the entries without touching any UI element, so it can run on the thread pool, and
    /// returns full paths. The only instance state it reads is _naturalStringComparer.
    /// </summary>
    private List<string> SortPlaylistEntries(
        List<PlaylistEntry> entries,
        PlaylistSortMode mode,
        IReadOnlyList<string>? explorerOrder,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Explorer order with a list available: files that list names come first, in its order.
        // Paths it names that are not among the entries are skipped.
        if (mode == PlaylistSortMode.ExplorerView && explorerOrder != null)
        {
            // Keyed case-insensitively so that paths from Explorer match entries that differ only
            // in letter case.
            var remaining = entries.ToDictionary(entry => entry.FullPath, StringComparer.OrdinalIgnoreCase);
            var sorted = new List<string>(entries.Count);

            foreach (var path in explorerOrder)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Remove both finds and consumes an entry. A path repeated in explorerOrder is
                // therefore added once, and whatever remains afterwards are files that Explorer
                // did not list.
                if (remaining.Remove(path, out var entry))
                    sorted.Add(entry.FullPath);
            }

            // Files Explorer did not list are appended at the end, newest first, with ties broken
            // by _naturalStringComparer on the file name.
            sorted.AddRange(remaining.Values
                .OrderByDescending(entry => entry.ModifiedUtc)
                .ThenBy(entry => entry.FileName, _naturalStringComparer)
                .Select(entry => entry.FullPath));

            return sorted;
        }

        // Type groups by extension, ignoring case, and then by name. The default arm covers
        // ModifiedDate, unknown values and Explorer mode without a list: newest first, then by
        // name.
        IOrderedEnumerable<PlaylistEntry> ordered = mode switch
        {
            PlaylistSortMode.Name => entries
                .OrderBy(entry => entry.FileName, _naturalStringComparer),
            PlaylistSortMode.Type => entries
                .OrderBy(entry => entry.Extension, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.FileName, _naturalStringComparer),
            _ => entries
                .OrderByDescending(entry => entry.ModifiedUtc)
                .ThenBy(entry => entry.FileName, _naturalStringComparer)
        };

        return ordered.Select(entry => entry.FullPath).ToList();
    }

    /// <summary>
    /// Stores the mode at once, so a sort still running for a different mode is discarded by
    /// SortPlaylistAsync's check. With no file open there is nothing to sort and only the indicator
    /// is shown. Otherwise a playlist load is queued for the current file.
    /// </summary>
    private void SetPlaylistSortMode(PlaylistSortMode mode)
    {
        _playlistSortMode = mode;

        UpdateSortStatus();

        if (_currentFile == null)
            ShowIndicator(Localized("Sort: " + GetSortModeName(mode), "Сортировка: " + GetSortModeName(mode)), 1350);
        else
            QueuePlaylistLoad(_currentFile, true);
    }

    private void UpdateSortStatus()
    {
        // Produces the binding label, two spaces, the upper-cased mode name, and the loading
        // suffix when a sort is pending, e.g. "<key>  NAME  ···".
        var loading = _playlistIsLoading ? "  ···" : string.Empty;
        SortStatusText.Text = $"{GetSortKeyName(_playlistSortMode)}  {GetSortModeName(_playlistSortMode).ToUpperInvariant()}{loading}";
    }

    /// <summary>
    /// Shows the key binding assigned to each sort action, with "—" as the fallback passed to
    /// GetBindingDisplay. Unlisted modes give an empty string.
    /// </summary>
    private string GetSortKeyName(PlaylistSortMode mode) => mode switch
    {
        PlaylistSortMode.Name => GetBindingDisplay("playlist.sort.name", "—"),
        PlaylistSortMode.ModifiedDate => GetBindingDisplay("playlist.sort.date", "—"),
        PlaylistSortMode.Type => GetBindingDisplay("playlist.sort.type", "—"),
        PlaylistSortMode.ExplorerView => GetBindingDisplay("playlist.sort.explorer", "—"),
        _ => string.Empty
    };

    /// <summary>
    /// Unlisted values get the short "date" label rather than the ModifiedDate wording.
    /// </summary>
    private string GetSortModeName(PlaylistSortMode mode) => mode switch
    {
        PlaylistSortMode.Name => Localized("name", "имя"),
        PlaylistSortMode.ModifiedDate => Localized("date · newest first", "дата · новые сначала"),
        PlaylistSortMode.Type => Localized("file type", "тип файла"),
        PlaylistSortMode.ExplorerView => Localized("File Explorer order", "как в Проводнике"),
        _ => Localized("date", "дата")
    };

    /// <summary>
    /// With no file open, the name area shows a drop prompt naming the open-file binding, with a
    /// translated fallback phrase, and the window title is just AppName.
    /// </summary>
    private void UpdateFileTitle()
    {
        VideoNameText.Text = _currentFile == null
            ? UiLocalization.Format(_settings.Language,
                "Drop a video or press {0}",
                GetBindingDisplay("file.open", UiLocalization.Translate("the Open button", _settings.Language)))
            : Path.GetFileName(_currentFile);
        Title = _currentFile == null ? AppName : Path.GetFileName(_currentFile) + " — " + AppName;
        UpdateCurrentFileDragState();
    }

    private static bool IsVideo(string path) => MediaFileSupport.IsVideoPath(path);

    /// <summary>
    /// Needs EnsureProAccess. While comparison is active this only shows or hides the control panel
    /// and does not end the comparison. Otherwise it starts picking video B.
    /// </summary>
    private void ToggleComparisonMode()
    {
        if (!EnsureProAccess())
            return;

        if (_comparisonActive)
        {
            ComparisonControlPanel.Visibility = ComparisonControlPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Recomputed after the panel visibility flips so the video visibility matches the new
            // panel state.
            RefreshNativeVideoVisibility();
            if (ComparisonControlPanel.Visibility == Visibility.Visible)
                ShowIndicator("Панель A/B · закрыть сравнение — ×", 2200);

            return;
        }

        SelectComparisonVideo(false);
    }

    /// <summary>
    /// Refused while another long operation holds _activeOperationCancellation. A replacement keeps
    /// the current offset, view mode, opacity and wipe. A fresh pick starts side by side with
    /// offset 0, opacity 0.5 and the wipe centred.
    /// </summary>
    private void SelectComparisonVideo(bool replaceExisting)
    {
        if (_activeOperationCancellation != null)
        {
            ShowIndicator("Сначала заверши: " + _activeOperationTitle, 2400);
            return;
        }

        // An accessible current file A is needed; the dialog opens in its folder.
        if (!TryGetAccessibleCurrentFile("Сравнение видео", out var currentFile))
            return;

        var dialog = new OpenFileDialog
        {
            Title = replaceExisting ? "Заменить видео B" : "Выбрать видео B для сравнения",
            Filter = LocalizeDialogFilter(MediaFileSupport.DialogFilter),
            Multiselect = false,
            InitialDirectory = Path.GetDirectoryName(currentFile)
        };

        if (dialog.ShowDialog(this) != true)
            return;

        var offsetMs = replaceExisting ? _comparisonOffsetMs : 0d;
        var viewMode = replaceExisting ? _comparisonViewMode : ComparisonViewMode.SideBySide;
        var opacity = replaceExisting ? _comparisonOpacity : 0.5;
        var wipePosition = replaceExisting ? _comparisonWipePosition : 0.5;
        OpenComparisonVideo(dialog.FileName, offsetMs, viewMode, opacity, wipePosition, true);
    }

    /// <summary>
    /// async void: validates B, may await a proxy, then resets every comparison field and starts B
    /// loading muted. Positioning and play state are settled later in
    /// ComparisonSurface_MediaOpened.
    /// </summary>
    private async void OpenComparisonVideo(
        string file,
        double offsetMs,
        ComparisonViewMode viewMode,
        double opacity,
        double wipePosition,
        bool announce)
    {
        if (_currentFile == null)
        {
            ShowIndicator("Сначала открой видео A", 1350);
            return;
        }

        if (!IsVideo(file))
        {
            ShowIndicator("Формат видео B не поддерживается", 2400);
            return;
        }

        if (!FileOperationSafety.TryValidateReadableFile(file, out var normalizedFile, out var fileError))
        {
            ShowUserError(
                "Видео B недоступно",
                fileError,
                null,
                "Проверь, что файл не перемещён и не заблокирован другим приложением.",
                false);
            return;
        }

        // Uses the path normalized by the validation, so A cannot be compared with itself.
        if (PathsEqual(_currentFile, normalizedFile))
        {
            ShowIndicator("Для сравнения выбери другое видео", 2400);
            return;
        }

        // Cancels any earlier proxy preparation. Bumping _comparisonPreparationSerial marks this
        // call as the latest, so an older call resuming after its await sees the mismatch and
        // returns.
        _comparisonProxyCancellation?.Cancel();
        _comparisonProxyCancellation?.Dispose();
        _comparisonProxyCancellation = null;
        var preparationSerial = ++_comparisonPreparationSerial;
        // Default when smooth playback is off: the playback path is the source itself, not a
        // proxy, with zero source dimensions.
        PlaybackProxyResult proxyResult = new(normalizedFile, normalizedFile, false, 0, 0);
        if (_settings.SmoothHighResolutionPlayback)
        {
            var proxyCancellation = new CancellationTokenSource();
            _comparisonProxyCancellation = proxyCancellation;
            // Starting at -10 lets the first report through. After that the indicator changes only
            // in steps of at least 10 points, or at 100. For example, values 0.03, 0.08 and 0.13
            // show 3% and then 13%, while 8% is skipped.
            var lastProxyProgressPercent = -10;
            IProgress<double> proxyProgress = new Progress<double>(value =>
            {
                // Progress<T> posts callbacks to the context captured at creation. They can still
                // arrive after a newer request or a cancellation, and these checks drop them.
                if (preparationSerial != _comparisonPreparationSerial ||
                    _comparisonProxyCancellation != proxyCancellation ||
                    proxyCancellation.IsCancellationRequested)
                {
                    return;
                }

                var percent = Math.Clamp((int)Math.Round(value * 100d), 0, 100);
                if (percent < lastProxyProgressPercent + 10 && percent < 100) return;
                lastProxyProgressPercent = percent;
                ShowIndicator(Localized($"Preparing optimized video B… {percent}%", $"Готовлю облегчённое видео B… {percent}%"), 4000);
            });

            try
            {
                // The ffprobe path is resolved from the ffmpeg path. Audio is excluded because B
                // is always played muted.
                var ffmpegPath = ResolveFfmpegPath();
                proxyResult = await PlaybackProxyService.PrepareAsync(
                    normalizedFile,
                    ffmpegPath,
                    ResolveFfprobePath(ffmpegPath),
                    _playbackProxyCacheDirectory,
                    PlaybackProxyService.ComparisonMaximumEdge,
                    includeAudio: false,
                    cancellationToken: proxyCancellation.Token,
                    progress: proxyProgress);
            }
            catch (OperationCanceledException)
            {
                // Cancelled by a newer request or by ExitComparisonMode, which now own the state,
                // so this call just stops.
                return;
            }
            finally
            {
                // Clears the shared field only if it still points at this source, so a newer
                // call's source is not erased. This call's own source is disposed either way.
                if (_comparisonProxyCancellation == proxyCancellation)
                    _comparisonProxyCancellation = null;
                proxyCancellation.Dispose();
            }
        }

        // During the await, a newer request may have started, A may have closed, or B may have
        // been removed from disk.
        if (preparationSerial != _comparisonPreparationSerial ||
            _currentFile == null ||
            !File.Exists(normalizedFile))
        {
            return;
        }

        StopComparisonSurface();
        // If A had ended, it is restarted once B opens. If A was playing, it and any external
        // audio are paused so that MediaOpened can start both together.
        _restartPrimaryWhenComparisonReady = _ended;
        _resumePrimaryAfterComparisonOpen = _isPlaying && !_ended;
        if (_resumePrimaryAfterComparisonOpen)
        {
            // A failing Pause is ignored; the playing flag is still cleared.
            try { _player.Pause(); } catch { }
            if (_externalAudioActive) _audioTracks.Pause();
            _isPlaying = false;
            UpdatePlayIcon();
        }

        _comparisonActive = true;
        _comparisonMediaOpened = false;
        _comparisonGraphEnded = false;
        _comparisonFile = normalizedFile;
        _comparisonPlaybackFile = proxyResult.PlaybackPath;
        ResetComparisonVideoColorRange();
        _comparisonDurationMs = 0d;
        _comparisonOffsetMs = VideoComparisonService.ClampOffset(offsetMs);
        _comparisonViewMode = viewMode;
        _comparisonOpacity = Math.Clamp(opacity, 0d, 1d);
        _comparisonWipePosition = Math.Clamp(wipePosition, 0d, 1d);
        _comparisonPrimaryMetadata = null;
        _comparisonSecondaryMetadata = null;
        ComparisonDifferencesPanel.Children.Clear();
        ComparisonMetadataStatusText.Text = string.Empty;
        // The load-serial bump makes pending MediaOpened continuations and metadata loads from a
        // previous B stale. The drift counters restart, MinValue means no sync or hard seek has
        // happened yet, and NaN means no seek target yet.
        _comparisonLoadSerial++;
        _comparisonDriftBreachSamples = 0;
        _comparisonLastSyncUtc = DateTime.MinValue;
        _comparisonLastHardSeekUtc = DateTime.MinValue;
        _comparisonLastSeekTargetMs = double.NaN;

        PlaybackDiagnostics.Info(
            "comparison", "open.requested",
            ("primary", PlaybackDiagnostics.DescribeMedia(_currentFile)),
            ("secondary", PlaybackDiagnostics.DescribeMedia(normalizedFile)),
            ("proxy", proxyResult.IsProxy),
            ("sourceWidth", proxyResult.SourceWidth),
            ("sourceHeight", proxyResult.SourceHeight),
            ("mode", viewMode),
            ("offsetMs", _comparisonOffsetMs));

        // B stays silent with scrubbing off, so only A supplies sound.
        ComparisonSurface.SpeedRatio = GetComparisonPlaybackRate();
        ComparisonSurface.Volume = 0;
        ComparisonSurface.IsMuted = true;
        ComparisonSurface.ScrubbingEnabled = false;
        ComparisonVideoHost.Visibility = Visibility.Visible;
        ComparisonControlPanel.Visibility = Visibility.Visible;
        // Invariant "0.###" gives, for example, 12.5 → "12.5" and 40 → "40". The sliders show the
        // 0..1 fractions as percentages, so 0.5 shows as 50.
        ComparisonOffsetTextBox.Text = _comparisonOffsetMs.ToString("0.###", CultureInfo.InvariantCulture);
        ComparisonOpacitySlider.Value = _comparisonOpacity * 100d;
        ComparisonWipeSlider.Value = _comparisonWipePosition * 100d;
        ApplyComparisonLayout();
        UpdateComparisonUi();
        ShowControls(true, true);
        UpdateControlVisibilityByMode(true);

        try
        {
            // An absolute Uri is needed here. If handing the file to the surface throws,
            // comparison is exited without an announcement and an error is shown.
            ComparisonSurface.Source = new Uri(proxyResult.PlaybackPath, UriKind.Absolute);
            ComparisonSurface.Play();
            if (announce)
                ShowIndicator("Открываю видео B…", 1800);
        }
        catch (Exception exception)
        {
            ExitComparisonMode(false);
            ShowUserError("Видео B не открылось", "Не удалось передать второе видео встроенному декодеру.", exception, "Проверь доступ к файлу или попробуй другую копию.");
        }
    }

    /// <summary>
    /// Ignores events from another surface or from a source that is no longer the current playback
    /// file. Serial and paths are snapshotted before the await in RestartPrimaryPlaybackAsync so
    /// staleness can be detected afterwards.
    /// </summary>
    private async void ComparisonSurface_MediaOpened(object? sender, MediaEngineOpenedEventArgs e)
    {
        if (!_comparisonActive ||
            sender is not ComparisonVideoSurface openedSurface ||
            openedSurface != ComparisonSurface ||
            openedSurface.Source == null ||
            _comparisonFile == null ||
            _comparisonPlaybackFile == null ||
            !string.Equals(openedSurface.Source.LocalPath, _comparisonPlaybackFile, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var loadSerial = _comparisonLoadSerial;
        var openedFile = _comparisonFile;
        var openedPlaybackFile = _comparisonPlaybackFile;
        _comparisonMediaOpened = true;
        _comparisonGraphEnded = false;
        _comparisonDurationMs = e.DurationMs;
        PlaybackDiagnostics.Info(
            "comparison", "media.opened",
            ("serial", loadSerial),
            ("media", PlaybackDiagnostics.DescribeMedia(openedFile)),
            ("durationMs", _comparisonDurationMs),
            ("width", openedSurface.NaturalVideoWidth),
            ("height", openedSurface.NaturalVideoHeight));

        // B is paused right after opening. One of four start paths below then decides what plays.
        openedSurface.IsMuted = true;
        openedSurface.Volume = 0;
        ApplyComparisonPlaybackRates();
        openedSurface.ScrubbingEnabled = false;
        openedSurface.Pause();

        // A restart is needed if A had ended when B was requested, or has ended since.
        var restartAfterOpen = _restartPrimaryWhenComparisonReady || _ended;
        // The forced sync is skipped on restart because the restart branch positions both videos
        // itself.
        if (!restartAfterOpen)
            SyncComparisonPosition(force: true);

        if (restartAfterOpen)
        {
            _restartPrimaryWhenComparisonReady = false;
            if (await RestartPrimaryPlaybackAsync(0d, true, "A/B после завершения A"))
            {
                // After A restarts from 0, B is parked at the position mapped from A's 0 with the
                // offset and both durations, and left paused.
                var secondaryMs = VideoComparisonService.MapSecondaryPosition(
                    0d,
                    _durationMs,
                    _comparisonOffsetMs,
                    _comparisonDurationMs);
                openedSurface.Position = TimeSpan.FromMilliseconds(secondaryMs);
                openedSurface.Pause();
            }
            else
            {
                openedSurface.Pause();
            }
        }
        else if (_resumePrimaryAfterComparisonOpen)
        {
            ResumePrimaryAfterComparisonOpen();
            PlayComparisonSurface();
        }
        else if (_isPlaying)
        {
            PlayComparisonSurface();
        }
        else
        {
            openedSurface.Pause();
            openedSurface.Position = TimeSpan.FromMilliseconds(
                VideoComparisonService.MapSecondaryPosition(
                    CurrentMs,
                    _durationMs,
                    _comparisonOffsetMs,
                    _comparisonDurationMs));
            openedSurface.ScrubbingEnabled = false;
        }

        // The await above may have let a replacement, graph restart or exit run. Any change means
        // this handler is stale and must not touch the UI or start metadata work.
        if (!_comparisonActive ||
            loadSerial != _comparisonLoadSerial ||
            !string.Equals(openedFile, _comparisonFile, StringComparison.OrdinalIgnoreCase) ||
            openedSurface.Source == null ||
            !string.Equals(openedSurface.Source.LocalPath, openedPlaybackFile, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        UpdateComparisonUi();
        ComparisonControlPanel.Visibility = Visibility.Visible;
        ShowControls(true, true);
        RefreshNativeVideoVisibility();

        // Both loads get this load's serial and file and are not awaited here.
        LoadComparisonMetadataAsync(loadSerial, openedFile);
        BeginComparisonColorRangeProbe(openedFile, loadSerial);
        ShowIndicator("Сравнение A / B готово", 1800);
    }

    /// <summary>
    /// B ending only marks the graph as ended and pauses B; A keeps playing and the sync status is
    /// refreshed.
    /// </summary>
    private void ComparisonSurface_MediaEnded(object? sender, EventArgs e)
    {
        if (!_comparisonActive || sender != ComparisonSurface)
            return;

        _comparisonGraphEnded = true;
        try { ComparisonSurface.Pause(); } catch { }
        UpdateComparisonSyncStatus();
    }

    /// <summary>
    /// The file is captured before ExitComparisonMode clears it. The error text depends on whether
    /// the source of B still exists on disk.
    /// </summary>
    private void ComparisonSurface_MediaFailed(object? sender, MediaEngineFailedEventArgs e)
    {
        if (!_comparisonActive || sender != ComparisonSurface) return;
        var file = _comparisonFile;
        PlaybackDiagnostics.Error(
            "comparison", "media.failed", e.Error,
            ("serial", _comparisonLoadSerial),
            ("media", PlaybackDiagnostics.DescribeMedia(file)));
        ExitComparisonMode(false);
        ShowUserError("Видео B не открылось",
            file != null && File.Exists(file) ? "LibVLC не смог прочитать второе видео." : "Видео B было перемещено, переименовано или удалено.",
            null, "Основное видео A продолжает работать. Выбери другую копию для сравнения.");
    }

    /// <summary>
    /// Cancels metadata and color-range work, then stops B and clears its source. Surface
    /// exceptions are swallowed so teardown always continues.
    /// </summary>
    private void StopComparisonSurface()
    {
        _comparisonMetadataCancellation?.Cancel();
        _comparisonMetadataCancellation?.Dispose();
        _comparisonMetadataCancellation = null;
        _comparisonColorRangeCancellation?.Cancel();
        _comparisonColorRangeCancellation?.Dispose();
        _comparisonColorRangeCancellation = null;

        try
        {
            ComparisonSurface.Stop();
            ComparisonSurface.Source = null;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reloads B on a fresh surface when A restarts, using the proxy path if one exists and the
    /// original file otherwise. The serial bump makes the old graph's MediaOpened stale, and the
    /// new MediaOpened handles positioning.
    /// </summary>
    private void RestartComparisonGraphForPrimaryRestart()
    {
        var file = _comparisonFile;
        var playbackFile = _comparisonPlaybackFile ?? file;
        if (!_comparisonActive || file == null || playbackFile == null)
            return;

        var wasEnded = _comparisonGraphEnded;
        _comparisonMediaOpened = false;
        _comparisonGraphEnded = false;
        _comparisonDurationMs = 0d;
        _comparisonLoadSerial++;
        _comparisonDriftBreachSamples = 0;
        _comparisonLastSyncUtc = DateTime.MinValue;
        _comparisonLastHardSeekUtc = DateTime.MinValue;
        _comparisonLastSeekTargetMs = double.NaN;
        PlaybackDiagnostics.Info(
            "comparison", "graph.restarting",
            ("serial", _comparisonLoadSerial),
            ("ended", wasEnded),
            ("media", PlaybackDiagnostics.DescribeMedia(file)));

        try
        {
            // Layout and surface settings are applied again after RecreateComparisonSurface. The
            // speed here comes straight from _rates[_rateIndex].
            RecreateComparisonSurface();
            ApplyComparisonLayout();
            ComparisonSurface.SpeedRatio = _rates[_rateIndex];
            ComparisonSurface.Volume = 0;
            ComparisonSurface.IsMuted = true;
            ComparisonSurface.ScrubbingEnabled = false;
            ComparisonSurface.Source = new Uri(playbackFile, UriKind.Absolute);
            ComparisonSurface.Play();
        }
        catch (Exception exception)
        {
            // A failure is only logged; comparison stays active with B not opened.
            _comparisonMediaOpened = false;
            PlaybackDiagnostics.Error(
                "comparison", "graph.restart-failed", exception,
                ("serial", _comparisonLoadSerial),
                ("media", PlaybackDiagnostics.DescribeMedia(file)));
        }
    }

    /// <summary>
    /// Can run when comparison is not active; it still resets everything, but announces only if
    /// comparison was active. The resume flag is read before it is cleared. Bumping both serials
    /// and cancelling the proxy stops pending opens and preparations from applying later.
    /// </summary>
    private void ExitComparisonMode(bool announce = true, bool clearPendingSwap = true)
    {
        var wasActive = _comparisonActive;
        var resumePrimary = _resumePrimaryAfterComparisonOpen;
        _resumePrimaryAfterComparisonOpen = false;
        _restartPrimaryWhenComparisonReady = false;
        _comparisonActive = false;
        _comparisonMediaOpened = false;
        _comparisonGraphEnded = false;
        _comparisonLoadSerial++;
        _comparisonPreparationSerial++;
        _comparisonProxyCancellation?.Cancel();
        _comparisonProxyCancellation?.Dispose();
        _comparisonProxyCancellation = null;
        StopComparisonSurface();
        _comparisonFile = null;
        _comparisonPlaybackFile = null;
        _comparisonDetectedColorRange = DetectedVideoColorRange.Unknown;
        ApplyVideoColorRangeEffects();
        _comparisonDurationMs = 0d;
        _comparisonPrimaryMetadata = null;
        _comparisonSecondaryMetadata = null;
        ComparisonDifferencesPanel.Children.Clear();
        ComparisonMetadataStatusText.Text = string.Empty;
        _comparisonDriftBreachSamples = 0;
        _comparisonLastHardSeekUtc = DateTime.MinValue;
        _comparisonLastSeekTargetMs = double.NaN;
        // A and its external audio are set back to the selected entry in _rates.
        _player.PlaybackRate = _rates[_rateIndex];
        _audioTracks.SetRate((float)_rates[_rateIndex]);
        ComparisonVideoHost.Visibility = Visibility.Collapsed;
        ComparisonVideoHost.Clip = null;
        ComparisonControlPanel.Visibility = Visibility.Collapsed;
        ComparisonWipeLayer.Visibility = Visibility.Collapsed;
        RestoreSingleVideoLayout();
        // Passing false keeps a pending comparison swap.
        if (clearPendingSwap)
            ClearPendingComparisonSwap();
        UpdateComparisonUi();
        ApplyVisualTransform();
        RefreshNativeVideoVisibility();

        // A resumes only if it was paused just to open B and has not ended. External audio
        // restarts at A's time, with negatives clamped to 0. A failure leaves A marked as not
        // playing.
        if (resumePrimary && _currentFile != null && !_ended)
        {
            try
            {
                _player.Play();
                if (_externalAudioActive)
                    PlayExternalAudio((long)Math.Max(0, CurrentMs));
                _isPlaying = true;
                UpdatePlayIcon();
            }
            catch
            {
                _isPlaying = false;
            }
        }

        UpdateControlVisibilityByMode(true);

        if (announce && wasActive)
            ShowIndicator("Сравнение закрыто", 1350);
    }

    /// <summary>
    /// NaN width and height mean automatic size in WPF. Both hosts stretch to fill again, and B's
    /// opacity is reset from the overlay value.
    /// </summary>
    private void RestoreSingleVideoLayout()
    {
        PrimaryVideoHost.Width = double.NaN;
        PrimaryVideoHost.Height = double.NaN;
        PrimaryVideoHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        PrimaryVideoHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        ComparisonVideoHost.Width = double.NaN;
        ComparisonVideoHost.Height = double.NaN;
        ComparisonVideoHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        ComparisonVideoHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        ComparisonSurface.Opacity = 1d;
    }

    /// <summary>
    /// Does nothing when comparison is inactive. Any mode not listed is labelled as the horizontal
    /// wipe.
    /// </summary>
    private void SetComparisonViewMode(ComparisonViewMode mode)
    {
        if (!_comparisonActive) return;
        _comparisonViewMode = mode;
        PlaybackDiagnostics.Info("comparison", "mode.changed", ("mode", mode));
        ApplyComparisonLayout();
        UpdateComparisonUi();
        ShowControls(true, true);

        var modeLabel = mode switch
        {
            ComparisonViewMode.SideBySide => "Сравнение · рядом",
            ComparisonViewMode.Overlay => "Сравнение · наложение",
            ComparisonViewMode.VerticalWipe => "Сравнение · вертикальная шторка",
            _ => "Сравнение · горизонтальная шторка"
        };
        ShowIndicator(modeLabel, 1350);
    }
}
