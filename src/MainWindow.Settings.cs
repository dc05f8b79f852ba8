/*
 * Handles saved player settings, shortcut profile files and the account panel for the main window.
 * LoadPlayerSettings reads the JSON settings file and repairs, clamps or migrates each section.
 * ApplySettingsToPlayer then pushes those values into controls and player state, and
 * SavePlayerSettings writes _settings back. Binding import builds and validates a complete map
 * before CommitBindingChanges, so a bad file is rejected before any shortcut is replaced. For the
 * account, InitializeAldavelPlatform creates the service, InitializeAldavelPlatformAsync runs its
 * startup, and snapshot changes are moved onto the UI thread before RefreshAccountUi redraws the
 * card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using GlassVideoPlayer.Platform;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Writes one entry per binding definition, keyed by Id. An unbound action is written as null
    /// rather than left out, so on import it clears that action instead of keeping the base
    /// preset's gesture.
    /// </summary>
    private void ExportBindingProfile()
    {
        var dialog = new SaveFileDialog
        {
            Title = UiLocalization.Translate("Export shortcut profile", _settings.Language),
            Filter = Localized("ObdeBex bindings|*.barobinds.json|JSON|*.json", "Бинды ObdeBex|*.barobinds.json|JSON|*.json"),
            DefaultExt = ".barobinds.json",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = $"ObdeBex-bindings-{DateTime.Now:yyyy-MM-dd}.barobinds.json"
        };
        // ShowDialog returns a nullable bool, and only an explicit true continues. Cancelling
        // returns without writing anything.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The dictionary is built with OrdinalIgnoreCase, so ToDictionary throws if two
            // definition Ids differ only by case. The catch block below reports that as an export
            // failure.
            var profile = new KeyBindingProfile
            {
                Name = _settings.BindingPreset,
                Bindings = _bindingDefinitions.ToDictionary(
                    definition => definition.Id,
                    definition => _activeBindings.TryGetValue(definition.Id, out var gesture) ? gesture?.ToStorageString() : null,
                    StringComparer.OrdinalIgnoreCase)
            };
            var value = JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, value, Encoding.UTF8);
            ShowIndicator("Профиль биндов экспортирован", 1350);
        }
        catch (Exception ex)
        {
            ShowUserError(
                "Профиль не экспортирован",
                "Не удалось записать профиль биндов.",
                ex,
                "Выбери другую папку или проверь права доступа.",
                false);
        }
    }

    private void ImportBindingProfile()
    {
        var dialog = new OpenFileDialog
        {
            Title = UiLocalization.Translate("Import shortcut profile", _settings.Language),
            Filter = Localized(
                "ObdeBex bindings|*.barobinds.json;*.json|All files|*.*",
                "Бинды ObdeBex|*.barobinds.json;*.json|Все файлы|*.*"),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var file = new FileInfo(dialog.FileName);
            // Files that are missing, empty or larger than 1048576 bytes (1 MiB) are rejected
            // before ReadAllText, so an oversized file is never loaded into memory.
            if (!file.Exists || file.Length <= 0 || file.Length > 1048576)
            {
                throw new InvalidDataException("Файл профиля пустой или слишком большой.");
            }
            var value = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            // Deserialize returns null for a JSON literal null, and the check on the next
            // condition handles that case.
            var profile = JsonSerializer.Deserialize<KeyBindingProfile>(
                value,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // profile?.Version is null when profile is null, and null != 1 is true. A null profile
            // and any version other than 1 are therefore rejected by the same test.
            if (profile?.Version != 1 || profile.Bindings == null)
            {
                throw new InvalidDataException("Это не поддерживаемый профиль ObdeBex.");
            }
            // The deserializer builds a dictionary with the default ordinal comparer. Copying it
            // into an OrdinalIgnoreCase dictionary lets a key like "Seek.Forward" match the Id
            // "seek.forward". JSON keys that differ only by case make this copy throw, and the
            // generic catch reports that.
            profile.Bindings = new Dictionary<string, string?>(
                profile.Bindings,
                StringComparer.OrdinalIgnoreCase);

            // The imported values are laid over the map returned by CreateBindingPreset(false).
            // Any action the file does not mention keeps the value from that map.
            var map = CreateBindingPreset(false);
            foreach (var definition in _bindingDefinitions)
            {
                // A missing key leaves the base value in place. A key that is present but blank
                // unbinds the action.
                if (!profile.Bindings.TryGetValue(definition.Id, out var text)) continue;
                if (string.IsNullOrWhiteSpace(text))
                {
                    map[definition.Id] = null;
                }
                else if (HotkeyGesture.TryParse(text, out var gesture))
                {
                    map[definition.Id] = gesture;
                }
                else
                {
                    // A single gesture that cannot be parsed rejects the whole profile, so a file
                    // is never half applied.
                    throw new InvalidDataException($"Повреждён бинд действия «{definition.DisplayName}».");
                }
            }

            // The whole map is validated before anything is committed. The validator's message
            // travels as an InvalidDataException so the catch block shows it to the user as
            // written.
            if (!ValidateBindingMap(map, out var error)) throw new InvalidDataException(error);
            var presetName = profile.Name?.Trim() ?? string.Empty;
            // The saved name is trimmed and cut to 40 characters. For example, "  Editing  "
            // becomes "Imported · Editing", while a null or blank name becomes just "Imported".
            var shortName = presetName.Length == 0 ? "Imported" : "Imported · " + presetName[..Math.Min(presetName.Length, 40)];
            CommitBindingChanges(map, shortName, "Профиль биндов импортирован");
        }
        catch (Exception ex)
        {
            // InvalidDataException messages are the user-facing texts thrown above. Any other
            // exception is turned into text by UserFacingErrors.Describe, with a generic
            // read-failure fallback.
            var detail = ex is InvalidDataException ? ex.Message : UserFacingErrors.Describe(ex, "Не удалось прочитать профиль биндов.");
            ShowUserError("Профиль не применён", UiLocalization.Translate(detail, _settings.Language) + "\n\n" + UiLocalization.Get(_settings.Language, "The current shortcuts have not been changed."), null, "Проверь файл профиля или экспортируй его заново.", false);
        }
    }

    /// <summary>
    /// If the settings file does not exist, the current _settings object is kept. Unreadable or
    /// malformed JSON replaces it with defaults. In both cases every section is then normalized
    /// below, so later code can rely on non-null sub-objects and values within range.
    /// </summary>
    private void LoadPlayerSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var value = File.ReadAllText(SettingsPath, Encoding.UTF8);
                // A file containing the JSON literal null also falls back to defaults.
                _settings = JsonSerializer.Deserialize<PlayerSettings>(value) ?? new PlayerSettings();
            }
        }
        catch
        {
            _settings = new PlayerSettings();
        }

        _settings.Volume = Math.Clamp(_settings.Volume, 0, 100);
        // The ??= covers a JSON null. Rebuilding the dictionary switches its comparer to
        // OrdinalIgnoreCase, so path keys match regardless of case.
        _settings.PlaybackPositions ??= new Dictionary<string, PlaybackPositionState>();
        _settings.PlaybackPositions = new Dictionary<string, PlaybackPositionState>(
            _settings.PlaybackPositions,
            StringComparer.OrdinalIgnoreCase);
        _settings.AudioTrackSelections ??= new Dictionary<string, int>();
        _settings.AudioTrackSelections = new Dictionary<string, int>(
            _settings.AudioTrackSelections,
            StringComparer.OrdinalIgnoreCase);
        _settings.VideoMarkers ??= new Dictionary<string, List<VideoMarker>>();
        // Blank keys are dropped, and keys that differ only by case are merged; GroupBy keeps the
        // first spelling it meets. The combined lists go through VideoMarkerService.Normalize, and
        // emptied entries are removed before Max runs, so Max never sees an empty list. Only the
        // 500 videos with the most recent marker are kept. For example, "C:\a.mp4" and "c:\A.MP4"
        // end up as one entry.
        _settings.VideoMarkers = _settings.VideoMarkers
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new KeyValuePair<string, List<VideoMarker>>(
                group.Key,
                VideoMarkerService.Normalize(group.SelectMany(pair => pair.Value ?? Enumerable.Empty<VideoMarker>()))))
            .Where(pair => pair.Value.Count > 0)
            .OrderByDescending(pair => pair.Value.Max(marker => marker.CreatedUtc))
            .Take(500)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        _settings.ClipExport ??= new ClipExportSettings();
        // Any value other than "mkv" in any casing, null included, becomes "mp4".
        _settings.ClipExport.Container = string.Equals(_settings.ClipExport.Container, "mkv", StringComparison.OrdinalIgnoreCase) ? "mkv" : "mp4";
        // Any value other than "exact" in any casing becomes "copy".
        _settings.ClipExport.Mode = string.Equals(_settings.ClipExport.Mode, "exact", StringComparison.OrdinalIgnoreCase) ? "exact" : "copy";
        // NaN, infinity, zero, negative values and anything above 100000 MiB reset the target size
        // to 50.
        if (!double.IsFinite(_settings.ClipExport.TargetSizeMiB) || _settings.ClipExport.TargetSizeMiB <= 0 || _settings.ClipExport.TargetSizeMiB > 100000)
            _settings.ClipExport.TargetSizeMiB = 50;
        _settings.FrameExport ??= new FrameExportSettings();
        // The enum check only validates; it ignores case and does not rewrite the casing of a
        // value that parses. Only a value that fails to parse is replaced with Png.
        if (!Enum.TryParse<FrameImageFormat>(_settings.FrameExport.Format, true, out _))
            _settings.FrameExport.Format = nameof(FrameImageFormat.Png);
        if (!Enum.TryParse<FrameExportMode>(_settings.FrameExport.Mode, true, out _))
            _settings.FrameExport.Mode = nameof(FrameExportMode.Current);
        // A blank template falls back to "{video}". Other templates are kept with surrounding
        // whitespace trimmed.
        _settings.FrameExport.NameTemplate = string.IsNullOrWhiteSpace(_settings.FrameExport.NameTemplate)
            ? "{video}"
            : _settings.FrameExport.NameTemplate.Trim();
        // The interval is held between 0.04 seconds and 86400 seconds, which is one day.
        _settings.FrameExport.IntervalSeconds = Math.Clamp(_settings.FrameExport.IntervalSeconds, 0.04, 86400);
        _settings.FrameExport.Count = Math.Clamp(_settings.FrameExport.Count, 1, FrameExportService.MaximumSeriesFrames);
        _settings.FrameExport.ContactColumns = Math.Clamp(_settings.FrameExport.ContactColumns, 1, 10);
        _settings.QuickScreenshot ??= new QuickScreenshotSettings();
        if (!Enum.TryParse<FrameImageFormat>(_settings.QuickScreenshot.Format, true, out _))
            _settings.QuickScreenshot.Format = nameof(FrameImageFormat.Jpeg);
        _settings.QuickFileActions ??= new QuickFileActionSettings();
        _settings.QuickFileActions.ActionFolders ??= new List<string>();
        // The folder list is cut to FileActionFolderSlots and each entry is normalized. The loop
        // after it pads the list with nulls, so its length always equals the slot count exactly.
        _settings.QuickFileActions.ActionFolders = _settings.QuickFileActions.ActionFolders
            .Take(FileActionFolderSlots)
            .Select(NormalizeConfiguredActionFolder)
            .ToList();
        while (_settings.QuickFileActions.ActionFolders.Count < FileActionFolderSlots)
            _settings.QuickFileActions.ActionFolders.Add(null);
        // A saved user preset that no longer restores against the current binding definitions is
        // discarded.
        if (_settings.UserBindingPreset != null &&
            !KeyBindingPresetService.TryRestore(_settings.UserBindingPreset, _bindingDefinitions, out _, out _))
        {
            _settings.UserBindingPreset = null;
        }
        _settings.Subtitles ??= new SubtitleSettings();
        // The subtitle delay is limited to plus or minus 60 seconds.
        _settings.Subtitles.DelayMs = Math.Clamp(_settings.Subtitles.DelayMs, -60000, 60000);
        if (!Enum.TryParse<FrameCopyMode>(_settings.FrameCopyMode, true, out _))
            _settings.FrameCopyMode = nameof(FrameCopyMode.OriginalResolution);
        if (!Enum.TryParse<SeekPreviewQualityMode>(_settings.SeekPreviewQuality, true, out _))
            _settings.SeekPreviewQuality = nameof(SeekPreviewQualityMode.Fast);
        _settings.InterfaceScalePercent = NormalizeInterfaceScale(_settings.InterfaceScalePercent);
        // Version 1 introduced a cinema preset with -8%; treat that exact
        // default/untouched state as neutral. User-adjusted values stay intact.
        if (_settings.DisplayDefaultsVersion < 1)
        {
            // Only a value of exactly -8, within 0.001 to allow for floating point, is reset to 0.
            // Any other value, such as -7.5, is kept.
            if (Math.Abs(_settings.VideoBrightnessPercent + 8) < 0.001)
                _settings.VideoBrightnessPercent = 0;
            _settings.DisplayDefaultsVersion = 1;
        }

        // This migration step runs once. It turns brightness on for files below version 2, and
        // later loads keep whatever the user chose. A file at version 0 passes through both
        // migration steps in order.
        if (_settings.DisplayDefaultsVersion < 2)
        {
            _settings.VideoBrightnessEnabled = true;
            _settings.DisplayDefaultsVersion = 2;
        }
        // The brightness clamp runs after the migrations, so a migrated value is checked as well.
        _settings.VideoBrightnessPercent = Math.Clamp(_settings.VideoBrightnessPercent, -25, 15);
        // Bindings are loaded after the preset check above, so LoadBindingsFromSettings only sees
        // a preset that passed TryRestore.
        LoadBindingsFromSettings();

        if (!Enum.TryParse<ResumePlaybackMode>(_settings.ResumeMode, true, out _))
            _settings.ResumeMode = nameof(ResumePlaybackMode.Automatic);
        _settings.Language = UiLocalization.Normalize(_settings.Language);
        // The loaded flag is set last, once every field has been normalized.
        _settingsLoaded = true;
    }

    /// <summary>
    /// LoadPlayerSettings must run first, because this method reads _settings.Subtitles without a
    /// null check.
    /// </summary>
    private void ApplySettingsToPlayer()
    {
        VolumeSlider.Value = Math.Clamp(_settings.Volume, 0, 100);
        _comparisonSharedTransform = _settings.ComparisonSharedTransform;
        _videoBrightnessEnabled = _settings.VideoBrightnessEnabled;
        // The brightness is clamped again here, since _settings can change after loading.
        _videoBrightnessPercent = Math.Clamp(_settings.VideoBrightnessPercent, -25, 15);
        ApplyInterfaceScale();
        ApplyVideoBrightness();
        _subtitlesEnabled = _settings.Subtitles.Enabled;
        _subtitleDelayMs = _settings.Subtitles.DelayMs;
        // The player starts silent and muted whatever volume was saved; the saved volume only sets
        // the slider at this point.
        _player.Volume = 0;
        _player.IsMuted = true;
        UpdateSubtitleUi();
        RefreshSettingsUi();
        ApplyUiLanguage();
    }

    private void SavePlayerSettings()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this write also
            // works on first run.
            Directory.CreateDirectory(_settingsDirectory);
            var value = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, value, Encoding.UTF8);
        }
        catch
        {
            // Settings persistence must not block video playback.
        }
    }

    /// <summary>
    /// Editions without accounts record "free_edition" and return without refreshing the account
    /// UI. If the platform cannot be created, or comes back null, the snapshot is cleared and the
    /// unavailable state is shown. On success the method subscribes to SnapshotChanged before the
    /// first refresh.
    /// </summary>
    private void InitializeAldavelPlatform()
    {
        if (!AldavelEdition.HasAccountAndLicensing)
        {
            _aldavelPlatformUnavailableReason = "free_edition";
            _accountSnapshot = null;
            return;
        }
        if (!AldavelPlatformService.TryCreate(_settingsDirectory, out _aldavelPlatform, out _aldavelPlatformUnavailableReason)
            || _aldavelPlatform == null)
        {
            _accountSnapshot = null;
            RefreshAccountUi();
            return;
        }
        _accountSnapshot = _aldavelPlatform.Snapshot;
        _aldavelPlatform.SnapshotChanged += AldavelPlatform_SnapshotChanged;
        RefreshAccountUi();
    }

    /// <summary>
    /// Runs after InitializeAldavelPlatform and passes in whether a visible license check has
    /// already been completed. Failures are recorded as "initialization_failed" and logged with the
    /// exception type name only. The finally block marks initialization complete and refreshes the
    /// startup gate whether or not InitializeAsync succeeded.
    /// </summary>
    private async Task InitializeAldavelPlatformAsync()
    {
        // With no platform there is nothing to await, so this path sets the completion flag and
        // refreshes the UI directly.
        if (_aldavelPlatform == null)
        {
            _aldavelPlatformInitializationCompleted = true;
            RefreshAccountUi();
            RefreshProStartupGateUi();
            return;
        }
        try
        {
            await _aldavelPlatform.InitializeAsync(
                CancellationToken.None,
                _settings.HasCompletedInitialVisibleLicenseCheck);
        }
        catch (Exception ex)
        {
            _aldavelPlatformUnavailableReason = "initialization_failed";
            PlaybackDiagnostics.Warning("account", "initialization.failed", ("reason", ex.GetType().Name));
            RefreshAccountUi();
        }
        finally
        {
            _aldavelPlatformInitializationCompleted = true;
            RefreshProStartupGateUi();
        }
    }

    /// <summary>
    /// The event may arrive on a worker thread. In that case the handler posts itself to the
    /// Dispatcher with the same snapshot and returns, so all field and UI updates below happen on
    /// the UI thread.
    /// </summary>
    private void AldavelPlatform_SnapshotChanged(AldavelAccountSnapshot snapshot)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => AldavelPlatform_SnapshotChanged(snapshot)));
            return;
        }
        _accountSnapshot = snapshot;
        // The first valid offline license sets the flag and saves settings once. Later snapshots
        // skip this because the flag is already true.
        if (snapshot.HasValidOfflineLicense && !_settings.HasCompletedInitialVisibleLicenseCheck)
        {
            _settings.HasCompletedInitialVisibleLicenseCheck = true;
            SavePlayerSettings();
        }
        EnforceProAccessState();
        _lastAccountCountdownSeconds = int.MinValue;
        PlaybackDiagnostics.Info(
            "account",
            "state.changed",
            ("status", snapshot.Status),
            ("error", snapshot.ErrorCode));
        RefreshAccountUi();
    }

    /// <summary>
    /// The method returns early while AccountStatusText is null, so it can be called before the
    /// named elements exist.
    /// </summary>
    private void RefreshAccountUi()
    {
        if (AccountStatusText == null) return;
        var snapshot = _accountSnapshot;
        // A missing platform or snapshot shows the unavailable card with every account button
        // hidden. It still refreshes the feature and startup-gate UI before returning.
        if (_aldavelPlatform == null || snapshot == null)
        {
            AccountStatusText.Text = Localized("Account connection is unavailable", "Подключение аккаунта недоступно");
            AccountIdentityText.Text = Localized("This build has no production API or license public key configured.", "В этой сборке не настроен production API или публичный ключ лицензии.");
            AccountLicenseText.Text = Localized("Debug builds use the local Aldavel Website environment.", "Debug-сборка использует локальное окружение Aldavel Website.");
            AccountDeviceText.Text = "";
            AccountSyncText.Text = "";
            AccountErrorText.Text = GetAccountErrorMessage(_aldavelPlatformUnavailableReason);
            AccountErrorText.Visibility = Visibility.Visible;
            AccountStatusDot.Fill = AccountBrush(122, 140, 160, 255);
            AccountCard.BorderBrush = AccountBrush(76, 94, 114, 110);
            AccountAuthorizationPanel.Visibility = Visibility.Collapsed;
            SetAccountButtonVisibility(false, false, false, false, false, false);
            RefreshPlatformFeatureUi();
            RefreshProStartupGateUi();
            return;
        }

        // Each status maps to a localized title and an accent colour. Any status not listed falls
        // through to the red failure wording.
        var (title, accent) = snapshot.Status switch
        {
            AldavelAccountStatus.SignedOut => (Localized("Not signed in", "Вход не выполнен"), AccountBrush(150, 164, 181, 255)),
            AldavelAccountStatus.Authorizing => (Localized("Waiting for browser approval", "Жду подтверждение в браузере"), AccountBrush(79, 166, 226, 255)),
            AldavelAccountStatus.Activating => (Localized("Activating this device…", "Активирую это устройство…"), AccountBrush(79, 166, 226, 255)),
            AldavelAccountStatus.SignedInNoLicense => (Localized("Signed in · license is not active", "Вход выполнен · лицензия не активна"), AccountBrush(238, 177, 76, 255)),
            AldavelAccountStatus.ActiveOnline => (Localized("License active · synchronized", "Лицензия активна · синхронизирована"), AccountBrush(66, 204, 153, 255)),
            AldavelAccountStatus.ActiveOffline => (Localized("License active · offline mode", "Лицензия активна · офлайн-режим"), AccountBrush(73, 190, 177, 255)),
            AldavelAccountStatus.Refreshing => (Localized("Synchronizing license…", "Синхронизирую лицензию…"), AccountBrush(79, 166, 226, 255)),
            AldavelAccountStatus.Deactivating => (Localized("Deactivating this device…", "Деактивирую это устройство…"), AccountBrush(79, 166, 226, 255)),
            AldavelAccountStatus.DeviceLimit => (Localized("Two device slots are already in use", "Оба слота устройств уже заняты"), AccountBrush(238, 177, 76, 255)),
            AldavelAccountStatus.Revoked => (Localized("License revoked", "Лицензия отозвана"), AccountBrush(239, 104, 122, 255)),
            _ => (Localized("Account action failed", "Ошибка аккаунта"), AccountBrush(239, 104, 122, 255))
        };

        AccountStatusText.Text = title;
        AccountStatusDot.Fill = accent;
        // The accent is cloned before its Opacity is set. Changing the shared brush would also dim
        // the status dot, and a frozen brush cannot be modified at all.
        AccountCard.BorderBrush = accent.CloneCurrentValue();
        AccountCard.BorderBrush.Opacity = 0.48;
        AccountIdentityText.Text = string.IsNullOrWhiteSpace(snapshot.Email)
            ? Localized("No account connected", "Аккаунт не подключён")
            : Localized($"Account: {snapshot.Email}", $"Аккаунт: {snapshot.Email}");
        // Text is chosen in this priority order: Revoked, then SignedInNoLicense, then whether a
        // license number is present.
        AccountLicenseText.Text = snapshot.Status == AldavelAccountStatus.Revoked
            ? Localized("The server confirmed that this license is revoked.", "Сервер подтвердил отзыв этой лицензии.")
            : snapshot.Status == AldavelAccountStatus.SignedInNoLicense
                ? Localized("Account connected. Issue a ObdeBex license on the website, then retry activation.", "Аккаунт подключён. Выдай лицензию ObdeBex на сайте, затем повтори активацию.")
                : string.IsNullOrWhiteSpace(snapshot.LicenseNumber)
                    ? Localized("License is not activated", "Лицензия не активирована")
                    : Localized($"License {snapshot.LicenseNumber} · perpetual · {snapshot.MaxDevices} devices", $"Лицензия {snapshot.LicenseNumber} · бессрочная · {snapshot.MaxDevices} устройства");
        AccountDeviceText.Text = string.IsNullOrWhiteSpace(snapshot.DeviceId)
            ? Localized("Device is not activated yet", "Устройство ещё не привязано")
            : snapshot.HardwareBound
                ? Localized("Current device · protected Windows fingerprint", "Текущее устройство · защищённый Windows fingerprint")
                : Localized("Current device · protected installation ID fallback", "Текущее устройство · защищённый резервный installation ID");
        // The { } pattern unwraps the nullable timestamp, which is shown in local time using the
        // short "g" format.
        AccountSyncText.Text = snapshot.LastSuccessfulSyncAt is { } synced
            ? Localized($"Last sync: {synced.ToLocalTime():g}", $"Последняя синхронизация: {synced.ToLocalTime():g}")
            : Localized("Not synchronized yet", "Синхронизация ещё не выполнялась");
        AccountErrorText.Text = GetAccountErrorMessage(snapshot.ErrorCode);
        // The error line is hidden when the snapshot carries no error code.
        AccountErrorText.Visibility = string.IsNullOrWhiteSpace(snapshot.ErrorCode) ? Visibility.Collapsed : Visibility.Visible;
        // The user-code panel is shown only while authorizing and only when a code exists;
        // otherwise the code text falls back to a dash.
        var showAuthorization = snapshot.Status == AldavelAccountStatus.Authorizing && !string.IsNullOrWhiteSpace(snapshot.UserCode);
        AccountAuthorizationPanel.Visibility = showAuthorization ? Visibility.Visible : Visibility.Collapsed;
        AccountUserCodeText.Text = snapshot.UserCode ?? "—";
        UpdateAccountCountdown();

        // Which account buttons are visible comes entirely from AccountActionAvailability.Resolve;
        // only the button captions are decided here.
        var availability = AccountActionAvailability.Resolve(snapshot);
        AccountSignInButton.Content = string.IsNullOrWhiteSpace(snapshot.LicenseNumber)
            ? Localized("Sign in with browser", "Войти через браузер")
            : Localized("Sign in / switch account", "Войти / сменить аккаунт");
        AccountDeactivateButton.Content = Localized("Deactivate and remove license", "Деактивировать и удалить лицензию");
        AccountSignOutButton.Content = Localized("Disconnect account · keep offline license", "Отключить аккаунт · сохранить офлайн-лицензию");
        SetAccountButtonVisibility(
            availability.SignIn,
            availability.Cancel,
            availability.Retry,
            availability.Manage,
            availability.Deactivate,
            availability.SignOut);
        RefreshPlatformFeatureUi();
        RefreshProStartupGateUi();
    }
}
