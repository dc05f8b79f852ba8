/*
 * Event handlers for the media overlays: A–B clip export, frame export, subtitles and audio
 * tracks. Most handlers forward to methods of the window. The two export overlays share
 * ChooseExportFolder, which writes the picked folder back into their text boxes. Track buttons
 * carry their identity in Tag: a string id for subtitle tracks, with "__off__" turning subtitles
 * off, and an int id for audio tracks. Texts go through Localized with an English and a Russian
 * version.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GlassVideoPlayer;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------ A–B clip export ------------------------------------------------------------

    private void QuickSaveABButton_Click(object sender, RoutedEventArgs e) => SaveABClip();

    /// <summary>
    /// Quick save exports straight away; this one opens the overlay with the export options
    /// instead.
    /// </summary>
    private void AdvancedSaveABButton_Click(object sender, RoutedEventArgs e) => OpenClipExportOverlay();

    /// <summary>
    /// async void because event handlers must return void; the await keeps the export off the UI
    /// thread's blocking path.
    /// </summary>
    private async void ExportClipButton_Click(object sender, RoutedEventArgs e) => await ExportClipFromOverlayAsync();

    private void CloseClipExportButton_Click(object sender, RoutedEventArgs e) => CloseClipExportOverlay();

    private void BrowseClipFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes the trimmed text box content as the starting folder.
        string? folder = ChooseExportFolder(Localized("Folder for clips", "Папка для фрагментов"), ClipFolderTextBox.Text.Trim());
        // Null means the dialog was cancelled, and the text box keeps its value.
        if (folder != null)
            ClipFolderTextBox.Text = folder;
    }

    private void ClipTargetSizeOptionChanged(object sender, RoutedEventArgs e) => UpdateClipExportSizeUi();

    private void ClipTargetSizeTextChanged(object sender, TextChangedEventArgs e) => UpdateClipExportSizeUi();

    // ------------------------------------------------------------- Frame export -------------------------------------------------------------

    private async void StartFrameExportButton_Click(object sender, RoutedEventArgs e) => await StartFrameExportFromOverlayAsync();

    private void CloseFrameExportButton_Click(object sender, RoutedEventArgs e) => CloseFrameExportOverlay();

    private void BrowseFrameExportFolderButton_Click(object sender, RoutedEventArgs e)
    {
        string? folder = ChooseExportFolder(Localized("Folder for frames", "Папка для кадров"), FrameExportFolderTextBox.Text.Trim());
        if (folder != null)
            FrameExportFolderTextBox.Text = folder;
    }

    // Serves both the TextChanged of the text boxes and the Checked/Unchecked of the toggles.
    private void FrameExportOptionChanged(object sender, RoutedEventArgs e) => UpdateFrameExportUi();

    /// <summary>
    /// Shows a folder picker owned by this window and returns the chosen folder, or null.
    /// </summary>
    private string? ChooseExportFolder(string title, string currentFolder)
    {
        // Starts in the current folder if it exists, otherwise in the folder of the open video;
        // with neither, InitialDirectory is null and the dialog picks its default.
        OpenFolderDialog dialog = new()
        {
            Title = title,
            InitialDirectory = Directory.Exists(currentFolder)
                ? currentFolder
                : _currentFile == null ? null : Path.GetDirectoryName(_currentFile),
            Multiselect = false
        };
        // ShowDialog returns bool?, so only an explicit true counts as a choice.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    // --------------------------------------------------------------- Subtitles ---------------------------------------------------------------

    private void SubtitleButton_Click(object sender, RoutedEventArgs e) => ToggleSubtitleOverlay();

    /// <summary>
    /// Closes the overlay and lets the controls follow the current mode again.
    /// </summary>
    private void CloseSubtitleOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        SubtitleOverlay.Visibility = Visibility.Collapsed;
        UpdateControlVisibilityByMode(true);
    }

    private void OpenSubtitleFileButton_Click(object sender, RoutedEventArgs e) => OpenSubtitleFile();

    private void FindSidecarSubtitleButton_Click(object sender, RoutedEventArgs e) => FindAndSelectSidecarSubtitle();

    private void ToggleSubtitlesButton_Click(object sender, RoutedEventArgs e) => ToggleSubtitles();

    private void SubtitleDelayMinusButton_Click(object sender, RoutedEventArgs e) => AdjustSubtitleDelay(-100);

    /// <summary>
    /// Passes the negated current delay, so an adjustment that adds its argument brings 300 ms back
    /// to 0.
    /// </summary>
    private void SubtitleDelayResetButton_Click(object sender, RoutedEventArgs e) => AdjustSubtitleDelay(-_subtitleDelayMs);

    private void SubtitleDelayPlusButton_Click(object sender, RoutedEventArgs e) => AdjustSubtitleDelay(100);

    private async void SubtitleTrackOption_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a Button with a string Tag.
        if (sender is not Button { Tag: string id })
            return;

        // "__off__" is the Tag of the entry that turns subtitles off rather than naming a track.
        if (id == "__off__")
        {
            // Clears both the runtime flag and the stored setting, then saves, so subtitles stay
            // off on the next start.
            _subtitlesEnabled = false; _settings.Subtitles.Enabled = false; SavePlayerSettings();
            UpdateSubtitleUi(); UpdateSubtitleDisplay(); ShowIndicator(Localized("Subtitles disabled", "Субтитры выключены"), 1350);
            return;
        }

        // Matches the id without case and takes the first match; an unknown id does nothing.
        SubtitleTrackOption? track = _subtitleTracks.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        if (track != null)
            await LoadSubtitleTrackAsync(track, switchTrack: true, enableAfterLoad: true);
    }

    // -------------------------------------------------------------- Audio tracks --------------------------------------------------------------

    private void AudioTrackButton_Click(object sender, RoutedEventArgs e) => ToggleAudioTrackOverlay();

    /// <summary>
    /// Same pattern as the subtitle overlay: collapse it, then recompute control visibility.
    /// </summary>
    private void CloseAudioTrackOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        AudioTrackOverlay.Visibility = Visibility.Collapsed;
        UpdateControlVisibilityByMode(true);
    }

    private void AudioTrackOption_Click(object sender, RoutedEventArgs e)
    {
        // Audio buttons carry an int id in Tag; anything else is ignored.
        if (sender is not Button { Tag: int id })
            return;

        // Looks the id up in the track list queried at click time, so a stale button finds no
        // match and does nothing.
        AudioTrackOption? track = GetAvailableAudioTracks().FirstOrDefault(item => item.Id == id);
        if (track != null)
            SelectAudioTrack(track);
    }
}
