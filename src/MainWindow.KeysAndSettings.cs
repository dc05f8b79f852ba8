/*
 * Handles keyboard input for the main window and keeps the settings panel, interface language and
 * interface scale in step with the stored player settings. Key presses pass through a fixed
 * priority chain in which binding capture, open dialogs, popovers and overlays each get the key
 * before a global key binding may run. The settings handlers write the chosen value into
 * _settings, save it and show a short indicator. The _applyingSettingsUi flag is raised while
 * RefreshSettingsUi pushes stored values into the controls, so the Checked and ValueChanged events
 * that this raises do not write those values back. Language changes re-translate the visible tree
 * in place, walking both the logical and the visual tree.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using Media = System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Win32 = Microsoft.Win32;
using IOPath = System.IO.Path;

namespace GlassVideoPlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tunnelling key handler that decides which part of the window owns a key. The first
        /// matching block in the chain below wins, so the order of the blocks sets priority. A
        /// global binding runs only after every open overlay has had its chance to consume the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // For Alt combinations and some keys such as F10, WPF reports Key.System and puts the
            // real key in SystemKey, so this unwraps it before any comparison.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // While a binding is being recorded, every key, Escape included, goes to the capture
            // logic and nothing else reacts to it.
            if (_bindingCaptureActionId != null)
            {
                HandleBindingCaptureKey(key, Keyboard.Modifiers);
                e.Handled = true;
                return;
            }

            // An unresolved binding conflict blocks all keys; only Escape does anything, and it
            // cancels the conflict.
            if (_pendingBindingConflict != null)
            {
                if (key == Key.Escape)
                    CancelPendingBindingConflict();

                e.Handled = true;
                return;
            }

            // In the rename dialog only Escape and plain Enter are consumed. Other keys return
            // with Handled left false, so they keep routing to the dialog's input instead of
            // triggering bindings.
            if (RenameFileOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CancelRenameFile();
                    e.Handled = true;
                    return;
                }

                if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
                {
                    // The rename runs asynchronously and its task is discarded, so the handler
                    // returns at once without waiting for the result.
                    _ = ConfirmRenameCurrentFileAsync();
                    e.Handled = true;
                }
                return;
            }

            // The popovers react only to Escape; any other key falls through to the checks below,
            // including the global bindings.
            if (ViewTransformPopover.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    HideViewTransformPopover();
                    UpdateControlVisibilityByMode(true);
                    e.Handled = true;
                    return;
                }
            }

            if (FileActionsPopover.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    HideFileActionsPopover();
                    UpdateControlVisibilityByMode(true);
                    e.Handled = true;
                    return;
                }
            }

            // The palette binding is checked before the palette's own keys and before the heavier
            // overlays. The same shortcut therefore closes an open palette, and it also works
            // while the key bindings, marker or settings overlays are open.
            if (IsActionBinding(key, Keyboard.Modifiers, CommandPaletteActionId))
            {
                ToggleCommandPalette();
                e.Handled = true;
                return;
            }

            // While the palette is open it consumes the navigation keys. Arrows move the selection
            // by one item and Page Up/Down by five, and keys not handled here are left for the
            // palette's search box.
            if (CommandPaletteOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseCommandPalette();
                    e.Handled = true;
                    return;
                }

                if (key == Key.Down)
                {
                    MoveCommandPaletteSelection(1);
                    e.Handled = true;
                    return;
                }

                if (key == Key.Up)
                {
                    MoveCommandPaletteSelection(-1);
                    e.Handled = true;
                    return;
                }

                if (key == Key.PageDown)
                {
                    MoveCommandPaletteSelection(5);
                    e.Handled = true;
                    return;
                }

                if (key == Key.PageUp)
                {
                    MoveCommandPaletteSelection(-5);
                    e.Handled = true;
                    return;
                }

                if (key == Key.Enter)
                {
                    // Enter with Ctrl held (other modifiers allowed) opens configuration for the
                    // selected item; Enter without Ctrl runs it.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        ConfigureSelectedCommandPaletteItem();
                    else
                        ExecuteSelectedCommandPaletteItem();

                    e.Handled = true;
                }
                return;
            }

            // The key bindings overlay swallows every key, so no binding can fire while bindings
            // are being viewed or edited.
            if (KeyBindingsOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                    CloseKeyBindingsOverlay();

                e.Handled = true;
                return;
            }

            // The marker editor saves on plain Enter only, so Enter with a modifier is not taken
            // as a save.
            if (MarkerEditorPanel.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseMarkerEditor();
                    e.Handled = true;
                    return;
                }

                if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
                {
                    SaveMarkerEditor();
                    e.Handled = true;
                    return;
                }

                // With a text box focused in the marker editor, the key is left for typing. If
                // focus is elsewhere in the editor, handling continues so Escape can reach later
                // overlays and bindings can still run.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
                    return;
            }

            if (MarkerOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseMarkerOverlay();
                    e.Handled = true;
                    return;
                }
            }

            if (FileInfoOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseFileInfoOverlay();
                    e.Handled = true;
                    return;
                }
            }

            if (PerformanceOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    ClosePerformanceOverlay();
                    e.Handled = true;
                    return;
                }
            }

            // Outside the blocks above, a focused text box keeps every key except Escape, which
            // still goes on to close the overlays below.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox && key != Key.Escape)
                return;

            if (SettingsOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    // While the startup gate is active, Escape is consumed but the settings
                    // overlay stays open.
                    if (!_proStartupGateActive)
                    {
                        SettingsOverlay.Visibility = Visibility.Collapsed;
                        UpdateControlVisibilityByMode(true);
                    }

                    e.Handled = true;
                    return;
                }
            }

            // With the startup gate active no key reaches the help, subtitle, export or fullscreen
            // handling or the key bindings.
            if (_proStartupGateActive)
                return;

            if (HelpOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    HelpOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
            }


            if (SubtitleOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    SubtitleOverlay.Visibility = Visibility.Collapsed;
                    UpdateControlVisibilityByMode(true);
                    e.Handled = true;
                    return;
                }
            }

            if (AudioTrackOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    AudioTrackOverlay.Visibility = Visibility.Collapsed;
                    UpdateControlVisibilityByMode(true);
                    e.Handled = true;
                    return;
                }
            }

            if (ClipExportOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseClipExportOverlay();
                    e.Handled = true;
                    return;
                }
            }

            if (FrameExportOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape)
                {
                    CloseFrameExportOverlay();
                    e.Handled = true;
                    return;
                }
            }

            // Escape leaves fullscreen only when no overlay above has claimed it first.
            if (key == Key.Escape && _isFullscreen)
            {
                ExitTrueFullscreen();
                e.Handled = true;
                return;
            }

            // Handled is set only when a binding actually matched and ran, so unbound keys keep
            // their normal routing.
            if (TryExecuteBinding(key, Keyboard.Modifiers))
                e.Handled = true;
        }

        /// <summary>
        /// Flips the help overlay. When it opens, every other popover and overlay is closed, any
        /// binding capture or conflict is cancelled, and the hard-hidden interface is brought back.
        /// The control visibility update runs whether the overlay was opened or closed.
        /// </summary>
        private void ToggleHelp()
        {
            HelpOverlay.Visibility = HelpOverlay.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (HelpOverlay.Visibility == Visibility.Visible)
            {
                _hardInterfaceHidden = false;
                HideFileActionsPopover();
                HideCommandPalette();
                HideMarkerOverlay();
                FileInfoOverlay.Visibility = Visibility.Collapsed;
                CancelMediaInfoLoad();
                SettingsOverlay.Visibility = Visibility.Collapsed;
                SubtitleOverlay.Visibility = Visibility.Collapsed;
                AudioTrackOverlay.Visibility = Visibility.Collapsed;
                ClipExportOverlay.Visibility = Visibility.Collapsed;
                FrameExportOverlay.Visibility = Visibility.Collapsed;
                KeyBindingsOverlay.Visibility = Visibility.Collapsed;
                CancelBindingCapture();
                CancelPendingBindingConflict();
                ShowControls(true, true);
            }
            UpdateControlVisibilityByMode(true);
        }

        /// <summary>
        /// Flips the settings overlay and, when it opens, closes the other overlays the same way
        /// ToggleHelp does, before refreshing the controls from the stored settings.
        /// </summary>
        private void ToggleSettings()
        {
            // During the startup gate this can only show the overlay, never hide it, and skips the
            // rest of the toggle logic.
            if (_proStartupGateActive)
            {
                SettingsOverlay.Visibility = Visibility.Visible;
                return;
            }

            bool show = SettingsOverlay.Visibility != Visibility.Visible;
            SettingsOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                _hardInterfaceHidden = false;
                HideFileActionsPopover();
                HideCommandPalette();
                HideMarkerOverlay();
                FileInfoOverlay.Visibility = Visibility.Collapsed;
                CancelMediaInfoLoad();
                HelpOverlay.Visibility = Visibility.Collapsed;
                SubtitleOverlay.Visibility = Visibility.Collapsed;
                AudioTrackOverlay.Visibility = Visibility.Collapsed;
                ClipExportOverlay.Visibility = Visibility.Collapsed;
                FrameExportOverlay.Visibility = Visibility.Collapsed;
                KeyBindingsOverlay.Visibility = Visibility.Collapsed;
                CancelBindingCapture();
                CancelPendingBindingConflict();
                // Syncs every settings control with _settings before the panel appears, so it
                // never shows stale choices.
                RefreshSettingsUi();
                ShowControls(true, true);
            }
            UpdateControlVisibilityByMode(true);
        }

        /// <summary>
        /// Returns one of two literal strings, picked by UiLocalization.Choose from the current
        /// language setting.
        /// </summary>
        private string Localized(string english, string russian)
        {
            return UiLocalization.Choose(_settings.Language, english, russian);
        }

        /// <summary>
        /// Swaps only the two label phrases inside a file dialog filter and leaves the patterns
        /// alone. For example, "Video files|*.mp4|All files|*.*" becomes "Видеофайлы|*.mp4|Все
        /// файлы|*.*" when Russian is chosen.
        /// </summary>
        private string LocalizeDialogFilter(string filter)
        {
            return filter
                .Replace("Video files", Localized("Video files", "Видеофайлы"), StringComparison.Ordinal)
                .Replace("All files", Localized("All files", "Все файлы"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses EnglishName for any non-Russian language when it is present and not blank;
        /// otherwise it falls back to DisplayName.
        /// </summary>
        private string LocalizedDefinitionName(KeyBindingDefinition definition)
        {
            return !UiLocalization.IsRussian(_settings.Language) && !string.IsNullOrWhiteSpace(definition.EnglishName)
                ? definition.EnglishName
                : definition.DisplayName;
        }

        /// <summary>
        /// Re-translates the whole window in place for the current language, then rebuilds texts
        /// that are composed in code rather than held in the tree.
        /// </summary>
        private void ApplyUiLanguage()
        {
            // Does nothing before settings are loaded. The flag stops re-entry while a pass is
            // running and is cleared in finally even if a step throws.
            if (!_settingsLoaded || _applyingUiLanguage) return;
            _applyingUiLanguage = true;
            try
            {
                LocalizationSource.Instance.Language = _settings.Language;
                // One visited set is shared by the whole walk, so an element reachable from both
                // the logical and the visual tree is translated only once.
                var visited = new HashSet<DependencyObject>();
                ApplyUiLanguage(this, visited);

                // The operation title is kept untranslated and translated again here from that
                // source text.
                if (_activeOperationTitle != null)
                    OperationTitleText.Text = UiLocalization.Translate(_activeOperationTitle, _settings.Language);
                if (HelpText != null)
                    HelpText.Text = BuildHelpText();
                if (AppVersionText != null)
                    AppVersionText.Text = Localized("ObdeBex version " + AldavelAppVersion.Current, "Версия ObdeBex " + AldavelAppVersion.Current);
                RefreshAccountUi();
                UpdateFileTitle();
                UpdateSortStatus();
                UpdateAudioTrackUi();
                UpdateSubtitleUi();
                RefreshPerformanceUi();
                UpdateComparisonUi();
                RefreshMarkerUi();
                // Translate receives the Russian source title: the new-marker title when no marker
                // is being edited, otherwise the edit title.
                if (MarkerEditorPanel.Visibility == Visibility.Visible)
                    MarkerEditorTitleText.Text = UiLocalization.Translate(_editingMarkerId == null ? "Маркер с заметкой" : "Редактировать заметку", _settings.Language);
                if (ClipExportOverlay.Visibility == Visibility.Visible)
                    UpdateClipExportSizeUi();
                if (FrameExportOverlay.Visibility == Visibility.Visible)
                    UpdateFrameExportUi();
                // File info is re-rendered from the cached result only; nothing is reloaded when
                // no cached info exists.
                if (FileInfoOverlay.Visibility == Visibility.Visible && _cachedMediaInfo != null)
                    RenderFileInfo(_cachedMediaInfo);
            }
            finally
            {
                _applyingUiLanguage = false;
            }
        }

        /// <summary>
        /// Recursive worker that translates the literal strings of one element and then descends
        /// into its context menu, its logical children and its visual children.
        /// </summary>
        private void ApplyUiLanguage(DependencyObject element, ISet<DependencyObject> visited)
        {
            // Add returns false for an element already seen, which ends that branch and prevents
            // endless loops between the two trees.
            if (!visited.Add(element)) return;
            // An element tagged with the Uid "NoLocalization" is skipped together with its whole
            // subtree, because the method returns before descending.
            if (element is FrameworkElement skipFrameworkElement && skipFrameworkElement.Uid == "NoLocalization") return;
            // Data-bound properties are skipped, because assigning a local value would replace the
            // binding.
            if (element is TextBlock textBlock && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
                textBlock.Text = UiLocalization.Translate(textBlock.Text, _settings.Language);
            if (element is ContentControl content &&
                content.Content is string contentText &&
                !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
                content.Content = UiLocalization.Translate(contentText, _settings.Language);
            if (element is HeaderedContentControl headeredControl &&
                headeredControl.Header is string headerText &&
                !BindingOperations.IsDataBound(headeredControl, HeaderedContentControl.HeaderProperty))
                headeredControl.Header = UiLocalization.Translate(headerText, _settings.Language);
            // Only plain string tooltips are translated; tooltips holding other content are left
            // as they are.
            if (ToolTipService.GetToolTip(element) is string tooltip &&
                !BindingOperations.IsDataBound(element, ToolTipService.ToolTipProperty))
                ToolTipService.SetToolTip(element, UiLocalization.Translate(tooltip, _settings.Language));
            // A context menu is not among the element's logical or visual children, so it is
            // walked explicitly.
            if (element is FrameworkElement frameworkElement && frameworkElement.ContextMenu != null)
                ApplyUiLanguage(frameworkElement.ContextMenu, visited);

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject dependencyChild)
                    ApplyUiLanguage(dependencyChild, visited);
            }

            // VisualTreeHelper accepts only Visual or Visual3D objects, so other dependency
            // objects are walked through the logical tree alone.
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < count; i++)
                    ApplyUiLanguage(VisualTreeHelper.GetChild(element, i), visited);
            }
        }

        /// <summary>
        /// Pushes every stored setting into the settings controls while the apply flag is raised.
        /// </summary>
        private void RefreshSettingsUi()
        {
            // ResumeAutomaticRadio is null until the XAML controls exist; in that case nothing is
            // touched.
            if (ResumeAutomaticRadio == null) return;
            _applyingSettingsUi = true;
            EnsureLanguageOptions();
            foreach (var radio in LanguageOptionsPanel.Children.OfType<RadioButton>())
            {
                var code = radio.Tag as string;
                radio.IsChecked = code != null &&
                                  string.Equals(UiLocalization.Normalize(code),
                                                UiLocalization.Normalize(_settings.Language),
                                                StringComparison.Ordinal);
            }
            // The stored percent is normalized first. If the result is not 100, 125, 150 or 175,
            // all four scale radios stay unchecked.
            int interfaceScale = NormalizeInterfaceScale(_settings.InterfaceScalePercent);
            InterfaceScale100Radio.IsChecked = interfaceScale == 100;
            InterfaceScale125Radio.IsChecked = interfaceScale == 125;
            InterfaceScale150Radio.IsChecked = interfaceScale == 150;
            InterfaceScale175Radio.IsChecked = interfaceScale == 175;
            // Any channel other than exactly "beta", including null or "Beta", shows as stable.
            UpdateStableRadio.IsChecked = _settings.UpdateChannel != "beta";
            UpdateBetaRadio.IsChecked = _settings.UpdateChannel == "beta";
            var mode = GetResumeMode();
            ResumeAutomaticRadio.IsChecked = mode == ResumePlaybackMode.Automatic;
            ResumeAskRadio.IsChecked = mode == ResumePlaybackMode.Ask;
            ResumeAlwaysStartRadio.IsChecked = mode == ResumePlaybackMode.AlwaysStart;
            ResumeDisabledRadio.IsChecked = mode == ResumePlaybackMode.Disabled;
            var seekQuality = GetSeekPreviewQualityMode();
            SeekPreviewFastRadio.IsChecked = seekQuality == SeekPreviewQualityMode.Fast;
            SeekPreviewSourceRadio.IsChecked = seekQuality == SeekPreviewQualityMode.Source;
            SmoothHighResolutionPlaybackCheckBox.IsChecked = _settings.SmoothHighResolutionPlayback;
            VideoBrightnessSlider.Value = _videoBrightnessPercent;
            // Re-applies the brightness after setting the slider, so the picture matches the value
            // even when the slider value did not change.
            ApplyVideoBrightness();
            var copyMode = GetFrameCopyMode();
            FrameCopyOriginalRadio.IsChecked = copyMode == FrameCopyMode.OriginalResolution;
            FrameCopyVisualRadio.IsChecked = copyMode == FrameCopyMode.CurrentVisual;
            var quick = _settings.QuickScreenshot;
            // Format names are compared ignoring case; an unknown format leaves all three format
            // radios unchecked.
            QuickScreenshotJpegRadio.IsChecked = string.Equals(quick.Format, "Jpeg", StringComparison.OrdinalIgnoreCase);
            QuickScreenshotPngRadio.IsChecked = string.Equals(quick.Format, "Png", StringComparison.OrdinalIgnoreCase);
            QuickScreenshotWebPRadio.IsChecked = string.Equals(quick.Format, "WebP", StringComparison.OrdinalIgnoreCase);
            QuickScreenshotTimecodeCheckBox.IsChecked = quick.AddTimecode;
            QuickScreenshotFrameNumberCheckBox.IsChecked = quick.AddFrameNumber;
            QuickScreenshotOpenFolderCheckBox.IsChecked = quick.OpenFolderAfterExport;
            AutoAdvanceAfterFileActionCheckBox.IsChecked = _settings.QuickFileActions.AutoAdvanceAfterMoveOrDelete;
            UpdateActionFolderUi();
            RefreshAccountUi();
            var positions = _settings.PlaybackPositions.Count;
            // With 3 saved entries the text reads "Saved: 3", or its Russian form; with 0 it shows
            // the empty message instead.
            SavedPositionsText.Text = positions == 0 ? Localized("No saved positions", "Нет сохранённых позиций") : Localized($"Saved: {positions}", $"Сохранено: {positions}");
            _applyingSettingsUi = false;
        }

        /// <summary>
        /// Builds one radio per supported language, tagged with its code and labelled with its
        /// native name. Each radio is wired to LanguageRadio_Checked.
        /// </summary>
        private void EnsureLanguageOptions()
        {
            // The panel is rebuilt only when its child count differs from the supported list, so
            // repeated refreshes reuse the existing radios.
            if (LanguageOptionsPanel.Children.Count == UiLocalization.SupportedLanguages.Count) return;
            LanguageOptionsPanel.Children.Clear();
            foreach (var option in UiLocalization.SupportedLanguages)
            {
                var radio = new RadioButton
                {
                    GroupName = "InterfaceLanguage",
                    Tag = option.Code,
                    Content = option.NativeName,
                    Style = (Style)FindResource("SettingsChoice"),
                    Margin = new Thickness(4)
                };
                radio.Checked += LanguageRadio_Checked;
                LanguageOptionsPanel.Children.Add(radio);
            }
        }

        /// <summary>
        /// Stores a newly picked language and refreshes every piece of UI that shows
        /// language-dependent text.
        /// </summary>
        private void LanguageRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded || _applyingSettingsUi || sender is not RadioButton radio || radio.Tag is not string code) return;
            string normalized = UiLocalization.Normalize(code);
            // Re-checking the language already in use does nothing, so nothing is saved or
            // re-translated.
            if (string.Equals(normalized, _settings.Language, StringComparison.Ordinal)) return;
            _settings.Language = normalized;
            SavePlayerSettings();
            RefreshSettingsUi();
            RefreshBindingDependentUi();
            UpdateSubtitleUi();
            // The full tree translation runs last, after the settings, binding texts and subtitle
            // UI have been rebuilt for the new language.
            ApplyUiLanguage();
            // The indicator label is translated into the new language and followed by that
            // language's native name.
            ShowIndicator(UiLocalization.Translate("Language", normalized) + ": " + UiLocalization.GetNativeName(normalized), 1800);
        }


        private static int NormalizeInterfaceScale(int requested)
        {
            return InterfaceScaleService.NormalizePercent(requested);
        }


        /// <summary>
        /// Re-applies the stored scale percent to the overlay root.
        /// </summary>
        private void ApplyInterfaceScale()
        {
            if (OverlayRoot == null)
                return;

            // NaN means Auto in WPF, so any explicit size is cleared and layout sizes the root
            // before the service applies the new percent.
            OverlayRoot.Width = double.NaN;
            OverlayRoot.Height = double.NaN;
            _interfaceScaleService.Apply(OverlayRoot, _settings.InterfaceScalePercent);
        }

        /// <summary>
        /// Applies the current scale to a single subtree, and only once settings are loaded.
        /// </summary>
        private void ApplyDynamicInterfaceScale(FrameworkElement element)
        {
            if (_settingsLoaded)
                _interfaceScaleService.ApplySubtree(element, _settings.InterfaceScalePercent);
        }

        /// <summary>
        /// Reads the chosen percent from the radio's Tag, parsed with the invariant culture; for
        /// example Tag "150" gives 150, which is then normalized and stored.
        /// </summary>
        private void InterfaceScaleRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded || _applyingSettingsUi ||
                sender is not RadioButton radio ||
                radio.Tag is not string scaleText ||
                !int.TryParse(scaleText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent))
                return;

            _settings.InterfaceScalePercent = NormalizeInterfaceScale(percent);
            ApplyInterfaceScale();
            SavePlayerSettings();
            // After the scale is applied, comparison layout and floating panels are recomputed so
            // they fit the new sizes.
            if (_comparisonActive)
                ApplyComparisonLayout();
            ClampFloatingPanels();
            ShowIndicator(Localized($"Interface scale: {_settings.InterfaceScalePercent}%", $"Масштаб интерфейса: {_settings.InterfaceScalePercent}%"), 1350);
        }

        private void VideoBrightnessSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // The value is clamped to the range -25 to 15, so a value of 40 becomes 15 and -30
            // becomes -25.
            _videoBrightnessPercent = Math.Clamp(e.NewValue, -25, 15);

            // During load or a settings refresh the new value is only applied to the picture, not
            // stored or saved.
            if (!_settingsLoaded || _applyingSettingsUi)
            {
                ApplyVideoBrightness();
                return;
            }

            // A user change always turns brightness on and stores the clamped percent.
            _videoBrightnessEnabled = true;
            _settings.VideoBrightnessEnabled = true;
            _settings.VideoBrightnessPercent = _videoBrightnessPercent;

            SavePlayerSettings();
            ApplyVideoBrightness();
        }

        private void ResetVideoBrightnessButton_Click(object sender, RoutedEventArgs e)
        {
            _videoBrightnessEnabled = true;
            _videoBrightnessPercent = 0;
            _settings.VideoBrightnessEnabled = true;
            _settings.VideoBrightnessPercent = 0;

            // Setting the slider raises ValueChanged when the value actually changes, and that
            // handler stores the same 0 again.
            VideoBrightnessSlider.Value = 0;

            SavePlayerSettings();
            ApplyVideoBrightness();

            ShowIndicator(
                Localized("Original brightness · 0%", "Исходная яркость · 0%"),
                1350);
        }
        /// <summary>
        /// Parses the stored mode ignoring case; a null or unknown value falls back to Automatic.
        /// </summary>
        private ResumePlaybackMode GetResumeMode()
        {
            return Enum.TryParse(_settings.ResumeMode, true, out ResumePlaybackMode mode)
                ? mode
                : ResumePlaybackMode.Automatic;
        }

        /// <summary>
        /// Stores the resume mode named by the radio's Tag, parsed ignoring case.
        /// </summary>
        private void ResumeModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded || _applyingSettingsUi ||
                sender is not RadioButton radio ||
                radio.Tag is not string value ||
                !Enum.TryParse(value, true, out ResumePlaybackMode mode))
                return;

            _settings.ResumeMode = mode.ToString();
            // Choosing Disabled erases every saved playback position, so switching back later
            // starts with none.
            if (mode == ResumePlaybackMode.Disabled)
            {
                _settings.PlaybackPositions.Clear();
            }

            SavePlayerSettings();
            RefreshSettingsUi();
            // The indicator text is picked by mode; the discard arm covers Disabled.
            ShowIndicator(mode switch
            {
                ResumePlaybackMode.Automatic => "Продолжение: автоматически",
                ResumePlaybackMode.Ask => "Продолжение: спрашивать",
                ResumePlaybackMode.AlwaysStart => "Продолжение: всегда сначала",
                _ => "Сохранение позиций выключено"
            }, 1350);
        }

        /// <summary>
        /// Parses the stored seek preview quality; a missing or unknown value means Fast.
        /// </summary>
        private SeekPreviewQualityMode GetSeekPreviewQualityMode()
        {
            return Enum.TryParse(_settings.SeekPreviewQuality, true, out SeekPreviewQualityMode mode)
                ? mode
                : SeekPreviewQualityMode.Fast;
        }

        /// <summary>
        /// Stores the seek preview quality named by the radio's Tag and confirms it with a
        /// localized indicator.
        /// </summary>
        private void SeekPreviewQualityRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded || _applyingSettingsUi ||
                sender is not RadioButton radio ||
                radio.Tag is not string value ||
                !Enum.TryParse(value, true, out SeekPreviewQualityMode mode))
                return;

            _settings.SeekPreviewQuality = mode.ToString();
            SavePlayerSettings();
            ShowIndicator(
                Localized(
                    mode == SeekPreviewQualityMode.Source ? "Seeking: source quality" : "Seeking: fast preview",
                    mode == SeekPreviewQualityMode.Source ? "Перемотка: исходное качество" : "Перемотка: быстрый предпросмотр"),
                2200);
        }

        /// <summary>
        /// Stores the check box state, treating an indeterminate (null) state as off, then saves
        /// and confirms.
        /// </summary>
        private void SmoothHighResolutionPlaybackChanged(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded || _applyingSettingsUi || sender is not CheckBox checkBox)
                return;

            _settings.SmoothHighResolutionPlayback = checkBox.IsChecked == true;
            SavePlayerSettings();
            ShowIndicator(Localized(
                _settings.SmoothHighResolutionPlayback
                    ? "Optimized playback will be prepared for heavy videos"
                    : "Fast original playback is enabled",
                _settings.SmoothHighResolutionPlayback
                    ? "Для тяжёлых видео будет готовиться облегчённое воспроизведение"
                    : "Включено быстрое воспроизведение оригинала"),
                2600);
        }

        /// <summary>
        /// Parses the stored frame copy mode ignoring case; a missing or unknown value means
        /// OriginalResolution.
        /// </summary>
        private FrameCopyMode GetFrameCopyMode()
        {
            return Enum.TryParse(_settings.FrameCopyMode, true, out FrameCopyMode mode)
                ? mode
                : FrameCopyMode.OriginalResolution;
        }
    }
}
