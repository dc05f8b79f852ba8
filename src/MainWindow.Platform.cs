/*
 * Drives the window's license gate, account, update and diagnostics controls by turning state from
 * the platform object into visibility, text and enabled flags. The asynchronous handlers start
 * work on the platform object, and each kind of work has its own CancellationTokenSource field
 * (account, update, diagnostics). That field doubles as the busy flag and is cleared in a finally
 * block before the matching refresh method redraws the UI. Status and error codes are kept as
 * short strings in fields and turned into English or Russian text only at display time through
 * switch expressions. Browser hand-offs for sign-in, account management, downloads and diagnostic
 * consent all go through one URI opener, which accepts only absolute HTTPS addresses or HTTP to
 * the local machine.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using LibVLCSharp.Shared;
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Updates;
using GlassVideoPlayer.Platform.Api;
using GlassVideoPlayer.Platform.Diagnostics;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinKeys = System.Windows.Forms.Keys;

namespace GlassVideoPlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decides whether the startup license gate must block the player, and forces the settings
        /// overlay open in activation mode while it does. When the gate lifts, it undoes only what
        /// it opened itself.
        /// </summary>
        private void RefreshProStartupGateUi()
        {
            // The named elements can be null before the XAML tree is ready, so the method does
            // nothing until both exist.
            if (SettingsOverlay is null || ProActivationGateNotice is null) return;

            // The policy combines the edition, whether platform initialization has finished,
            // whether the first visible license check has completed, and the latest account
            // snapshot.
            var requiresActivation = ProAccessPolicy.ShouldShowStartupGate(
                AldavelEdition.HasProFeatures,
                _aldavelPlatformInitializationCompleted,
                _settings.HasCompletedInitialVisibleLicenseCheck,
                _accountSnapshot);
            // The previous value is kept so the unlock branch below can tell a real transition
            // from a repeated refresh in which the gate was never shown.
            var priorGateState = _proStartupGateActive;
            _proStartupGateActive = requiresActivation;

            if (requiresActivation)
            {
                ProActivationGateNotice.Visibility = Visibility.Visible;
                // Until platform initialization finishes, the gate reads as a license check in
                // progress; after that it asks for activation.
                ProActivationGateTitle.Text = _aldavelPlatformInitializationCompleted
                    ? Localized("ObdeBex Pro activation required", "Требуется активация ObdeBex Pro")
                    : Localized("Checking ObdeBex Pro license…", "Проверяю лицензию ObdeBex Pro…");
                ProActivationGateText.Text = _aldavelPlatformInitializationCompleted
                    ? Localized(
                        "Sign in through the browser and activate this computer. After the first successful activation, a verified offline certificate allows ObdeBex Pro to start without an internet connection.",
                        "Войди через браузер и активируй этот компьютер. После первой успешной активации проверенный офлайн-сертификат позволит запускать ObdeBex Pro без интернета.")
                    : Localized(
                        "Loading and verifying the protected local license…",
                        "Загружаю и проверяю защищённую локальную лицензию…");
                // Hiding the close button and showing the exit button leaves the user two ways
                // out: activate, or quit through AccountExitButton_Click.
                CloseSettingsButton.Visibility = Visibility.Collapsed;
                AccountExitButton.Visibility = Visibility.Visible;
                // Marks that the gate opened the overlay, so a later unlock closes it without
                // touching an overlay the user opened on purpose.
                _settingsOpenedForProActivation = true;
                SettingsOverlay.Visibility = Visibility.Visible;
                // Clears the hard-hide flag and forces the controls visible so the gate cannot sit
                // behind a hidden interface.
                _hardInterfaceHidden = false;
                ShowControls(true, true);
                UpdateControlVisibilityByMode(true);
                return;
            }

            // While the gate is off, every refresh restores the normal close button and hides the
            // exit button.
            ProActivationGateNotice.Visibility = Visibility.Collapsed;
            CloseSettingsButton.Visibility = Visibility.Visible;
            AccountExitButton.Visibility = Visibility.Collapsed;
            // Only a true-to-false change of a gate that opened the overlay closes it and shows
            // the activated notice. Refreshes where the gate was already off change nothing beyond
            // the buttons above.
            if (priorGateState && _settingsOpenedForProActivation)
            {
                _settingsOpenedForProActivation = false;
                SettingsOverlay.Visibility = Visibility.Collapsed;
                UpdateControlVisibilityByMode(true);
                ShowIndicator(Localized("ObdeBex Pro activated", "ObdeBex Pro активирована"), 2200);
            }
        }

        /// <summary>
        /// Each flag maps to one account button: true makes it Visible, false makes it Collapsed so
        /// it takes no layout space.
        /// </summary>
        private void SetAccountButtonVisibility(
            bool signIn,
            bool cancel,
            bool retry,
            bool manage,
            bool deactivate,
            bool signOut)
        {
            AccountSignInButton.Visibility = signIn ? Visibility.Visible : Visibility.Collapsed;
            AccountCancelButton.Visibility = cancel ? Visibility.Visible : Visibility.Collapsed;
            AccountRetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            AccountManageButton.Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
            AccountDeactivateButton.Visibility = deactivate ? Visibility.Visible : Visibility.Collapsed;
            AccountSignOutButton.Visibility = signOut ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Redraws the sign-in code countdown only when the whole-second value changes, so calling
        /// it often costs little.
        /// </summary>
        private void UpdateAccountCountdown()
        {
            // There is nothing to show unless the authorization panel is visible and the snapshot
            // carries an expiry time.
            if (AccountCodeExpiryText is null
                || AccountAuthorizationPanel.Visibility != Visibility.Visible
                || _accountSnapshot?.AuthorizationExpiresAt is not { } expiresAt)
            {
                return;
            }

            // Rounding up keeps a partial second on screen: 125.3 s left gives 126, shown as 2:06.
            // A time already past, such as -4.7 s, ceils to -4 and clamps to 0, which shows Code
            // expired.
            var remaining = (int)Math.Ceiling((expiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            var secondsLeft = Math.Max(0, remaining);
            // _lastAccountCountdownSeconds caches the last value drawn, so a clamped 0 is written
            // once and skipped on later ticks.
            if (secondsLeft == _lastAccountCountdownSeconds) return;
            _lastAccountCountdownSeconds = secondsLeft;

            // Minutes are the integer quotient and seconds are padded to two digits: 59 becomes
            // 0:59 and 600 becomes 10:00.
            AccountCodeExpiryText.Text = secondsLeft == 0
                ? Localized("Code expired", "Срок действия кода истёк")
                : Localized($"Expires in {secondsLeft / 60}:{secondsLeft % 60:00}", $"Истекает через {secondsLeft / 60}:{secondsLeft % 60:00}");
        }

        /// <summary>
        /// Maps an account error code to a localized sentence. Null or empty gives an empty string,
        /// several codes share one message, and any unknown code falls to a generic failure text.
        /// </summary>
        private string GetAccountErrorMessage(string? errorCode)
        {
            return errorCode switch
            {
                null or "" => "",
                "api_not_configured" => Localized(
                    "The API address is not configured in this build.",
                    "В этой сборке не настроен адрес API."),
                "license_keys_not_configured" => Localized(
                    "No trusted license public keys are configured in this build.",
                    "В этой сборке не настроены доверенные публичные ключи лицензии."),
                "authorization_expired" => Localized(
                    "The sign-in code expired. Create a new one.",
                    "Срок действия кода истёк. Создай новый."),
                "authorization_denied" => Localized(
                    "Sign-in was declined in the browser.",
                    "Вход был отклонён в браузере."),
                "network_unavailable" or "request_timeout" => Localized(
                    "The server is unavailable. A valid offline license remains active.",
                    "Сервер недоступен. Валидная офлайн-лицензия остаётся активной."),
                "device_limit_reached" => Localized(
                    "Deactivate an old computer in your Aldavel account, then retry.",
                    "Освободи старый компьютер в аккаунте Aldavel и повтори активацию."),
                "license_not_found" => Localized("This account has no ObdeBex license.", "У этого аккаунта нет лицензии ObdeBex."),
                "invalid_app_token" or "sign_in_required" => Localized(
                    "Sign in again. The valid offline certificate was not removed.",
                    "Войди снова. Валидный офлайн-сертификат не был удалён."),
                "device_not_active" => Localized(
                    "This device is no longer active. Activate it again if a slot is available.",
                    "Это устройство больше не активно. Активируй его снова при наличии свободного слота."),
                "license_device_mismatch" => Localized(
                    "The saved certificate belongs to another Windows installation.",
                    "Сохранённый сертификат принадлежит другой установке Windows."),
                "license_generation_mismatch" or "license_certificate_invalid" or "license_product_mismatch" => Localized(
                    "The local license certificate failed verification.",
                    "Локальный сертификат лицензии не прошёл проверку."),
                "secure_state_unavailable" or "unsupported_secure_state" => Localized(
                    "Protected account data cannot be read for this Windows user.",
                    "Защищённые данные аккаунта нельзя прочитать для этого пользователя Windows."),
                "app_authorization_unavailable" => Localized(
                    "Browser sign-in is disabled on this server.",
                    "Вход через браузер отключён на этом сервере."),
                "product_unavailable" => Localized(
                    "ObdeBex is not available in the server catalog.",
                    "ObdeBex отсутствует в каталоге сервера."),
                "rate_limited" => Localized("Too many sign-in attempts. Try again later.", "Слишком много попыток входа. Повтори позже."),
                _ => Localized("The account action could not be completed.", "Не удалось завершить действие с аккаунтом."),
            };
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets WPF share it across threads and skip
        /// change tracking.
        /// </summary>
        private static SolidColorBrush AccountBrush(byte red, byte green, byte blue, byte alpha = 255)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Starts browser sign-in and device activation. The callback handed to the platform runs
        /// on the UI thread to open the verification page, and it returns a Task so the platform
        /// can await that step.
        /// </summary>
        private async void AccountSignInButton_Click(object sender, RoutedEventArgs e)
        {
            // With no platform object, the stored unavailability code is shown through the same
            // error table.
            if (_aldavelPlatform is null)
            {
                ShowIndicator(GetAccountErrorMessage(_aldavelPlatformUnavailableReason), 2800);
                return;
            }

            // Running through RunAccountOperationAsync means a second click is ignored while any
            // account action runs, and the cancel button can stop this one.
            await RunAccountOperationAsync(cancellationToken =>
                _aldavelPlatform.SignInAndActivateAsync(
                    UiLocalization.IsRussian(_settings.Language) ? "ru" : "en",
                    (authorization, _) => Dispatcher.InvokeAsync(() =>
                    {
                        // A browser that fails to start does not abort the flow; the user is told
                        // to copy the code and open the site by hand.
                        if (!TryOpenAldavelUri(authorization.VerificationUriComplete))
                        {
                            ShowIndicator(
                                Localized(
                                    "Browser could not be opened. Copy the code and open the Aldavel website manually.",
                                    "Не удалось открыть браузер. Скопируй код и открой сайт Aldavel вручную."),
                                4200);
                        }
                    }).Task,
                    cancellationToken));
        }

        /// <summary>
        /// Copies the pending sign-in user code; a blank or missing code makes the button do
        /// nothing.
        /// </summary>
        private void AccountCopyCodeButton_Click(object sender, RoutedEventArgs e)
        {
            var userCode = _accountSnapshot?.UserCode;
            if (string.IsNullOrWhiteSpace(userCode)) return;

            // Clipboard.SetText can throw when another process holds the clipboard, so any failure
            // becomes a notice instead of an exception.
            try
            {
                Clipboard.SetText(userCode);
                ShowIndicator(Localized("Code copied", "Код скопирован"), 1600);
            }
            catch
            {
                ShowIndicator(Localized("Could not copy the code", "Не удалось скопировать код"), 2200);
            }
        }

        /// <summary>
        /// Cancels the running account operation, if there is one; RunAccountOperationAsync then
        /// reports the cancellation and clears the field.
        /// </summary>
        private void AccountCancelButton_Click(object sender, RoutedEventArgs e)
        {
            _accountOperationCancellation?.Cancel();
        }

        /// <summary>
        /// Passes the platform's RetryAsync method group to the shared wrapper, which supplies the
        /// cancellation token.
        /// </summary>
        private async void AccountRetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null) return;
            await RunAccountOperationAsync(_aldavelPlatform.RetryAsync);
        }

        private void AccountManageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null) return;
            // Opens the account portal in the UI language; the result of the open attempt is
            // ignored here.
            TryOpenAldavelUri(_aldavelPlatform.GetAccountPortalUri(UiLocalization.IsRussian(_settings.Language) ? "ru" : "en"));
        }

        private async void AccountDeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null) return;
            // No is the default button, so pressing Enter does not release the license slot.
            if (MessageBox.Show(
                    Localized(
                        "Deactivate this computer and release its license slot? The local offline certificate will be removed after the server confirms the action.",
                        "Деактивировать этот компьютер и освободить слот лицензии? Локальный офлайн-сертификат будет удалён только после подтверждения сервера."),
                    AppName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                await RunAccountOperationAsync(_aldavelPlatform.DeactivateAsync);
            }
        }

        private async void AccountSignOutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null) return;
            // Sign-out uses the same wrapper, so it is skipped while another account action runs.
            await RunAccountOperationAsync(_aldavelPlatform.SignOutAsync);
        }

        private void AccountExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window is the only exit offered while the activation gate hides the
            // settings close button.
            Close();
        }

        /// <summary>
        /// Runs one account operation at a time. The token source field doubles as the busy flag,
        /// cancellation and failures become short notices, and the account UI is refreshed at the
        /// end in every case.
        /// </summary>
        private async Task RunAccountOperationAsync(Func<CancellationToken, Task> operation)
        {
            // A call made while another operation is running returns at once, without queuing.
            if (_accountOperationCancellation is not null) return;
            var cancellation = new CancellationTokenSource();
            _accountOperationCancellation = cancellation;
            try
            {
                await operation(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                ShowIndicator(Localized("Account action cancelled", "Действие с аккаунтом отменено"), 1700);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                PlaybackDiagnostics.Warning("account", "operation.failed", ("reason", ex.GetType().Name));
                ShowIndicator(Localized("Account action failed", "Не удалось выполнить действие с аккаунтом"), 2600);
            }
            finally
            {
                // The field is cleared only if it still holds this operation's source, so a
                // different source stored in the meantime is never dropped. The source is disposed
                // either way.
                if (ReferenceEquals(_accountOperationCancellation, cancellation))
                    _accountOperationCancellation = null;
                cancellation.Dispose();
                // Redrawing in finally makes the account controls match the final state after
                // success, cancellation or failure.
                RefreshAccountUi();
            }
        }

        /// <summary>
        /// Recomputes the update and diagnostics sections from the distribution mode, the busy
        /// flags, the account snapshot and the stored status codes. The update and diagnostics
        /// handlers call it whenever their state changes.
        /// </summary>
        private void RefreshPlatformFeatureUi()
        {
            if (UpdateStatusText is null || DiagnosticsStatusText is null) return;

            // An account counts as present when the snapshot has a non-blank email; update checks
            // and diagnostic uploads both require one.
            var hasAccount = !string.IsNullOrWhiteSpace(_accountSnapshot?.Email);
            var busy = _updateOperationCancellation is not null;
            var usesStore = AldavelDistribution.IsMicrosoftStore;
            var usesManualDownload = AldavelDistribution.UsesManualDownloadUpdates;
            // The channel radios apply only to in-app updates, so Store and manual-download builds
            // disable them here and collapse them below.
            UpdateStableRadio.IsEnabled = !busy && !usesStore && !usesManualDownload;
            UpdateBetaRadio.IsEnabled = !busy && !usesStore && !usesManualDownload;
            // The button is enabled by these rules in order: never while busy; always for Store
            // builds; for manual-download builds only if a download address can be built;
            // otherwise only with an account and configured updates.
            UpdateCheckButton.IsEnabled = busy
                ? false
                : usesStore
                    ? true
                : usesManualDownload
                    ? TryGetDownloadUri(out _)
                : hasAccount && _aldavelPlatform?.UpdatesConfigured == true;
            UpdateCheckButton.Content = usesStore
                ? Localized("Open Microsoft Store updates", "Открыть обновления Microsoft Store")
                : usesManualDownload
                    ? Localized("Open the latest download", "Открыть последнюю версию")
                    : Localized("Check for updates", "Проверить обновления");
            UpdateStableRadio.Visibility = usesStore || usesManualDownload ? Visibility.Collapsed : Visibility.Visible;
            UpdateBetaRadio.Visibility = usesStore || usesManualDownload ? Visibility.Collapsed : Visibility.Visible;
            // Install appears only when nothing is running and the pending result reports an
            // available update.
            UpdateInstallButton.Visibility = busy || _pendingUpdate?.UpdateAvailable != true
                ? Visibility.Collapsed
                : Visibility.Visible;
            UpdateCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatusText.Text = GetUpdateStatusText();
            // For in-app updates with a pending result, the details show its claims; a file size
            // of 52,428,800 bytes prints as 50.0 MB.
            UpdateDetailsText.Text = usesStore
                ? Localized(
                    "Microsoft Store verifies and installs ObdeBex updates automatically.",
                    "Microsoft Store автоматически проверяет и устанавливает обновления ObdeBex.")
                : usesManualDownload
                    ? Localized(
                        "Direct MSI updates are installed manually while the public installers are unsigned. The button opens the current verified download page.",
                        "Обновления Direct MSI устанавливаются вручную, пока публичные установщики не подписаны. Кнопка открывает актуальную проверенную страницу загрузки.")
                : _pendingUpdate?.Claims is { } claims
                    ? Localized(
                        $"Version {claims.Version} · {claims.Channel} · {claims.FileSize / 1024.0 / 1024.0:0.0} MB · rollout verified",
                        $"Версия {claims.Version} · {claims.Channel} · {claims.FileSize / 1024.0 / 1024.0:0.0} МБ · staged rollout проверен")
                    : Localized(
                        "Manifest, SHA-256 and the Windows signature are verified before the installer starts.",
                        "Manifest, SHA-256 и подпись Windows проверяются перед запуском installer.");

            // Diagnostics have their own busy flag, separate from the update one, so the two flags
            // never block each other's buttons.
            var diagnosticsBusy = _diagnosticOperationCancellation is not null;
            DiagnosticsSendButton.IsEnabled = !diagnosticsBusy
                                              && hasAccount
                                              && _aldavelPlatform?.DiagnosticsConfigured == true;
            DiagnosticsCancelButton.Visibility = diagnosticsBusy
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Status strings come from the send handler and from the platform's progress callback.
            // Any value not listed, including idle, shows the not-sent text.
            DiagnosticsStatusText.Text = _diagnosticStatus switch
            {
                "preparing" => Localized("Preparing the redacted manifest…", "Готовлю очищенный перечень…"),
                "pending" => Localized("Waiting for consent in the browser", "Жду согласие в браузере"),
                "approved" => Localized("Consent received", "Согласие получено"),
                "uploading" => Localized("Uploading the private bundle…", "Загружаю приватный bundle…"),
                "uploaded" => Localized("Diagnostics uploaded", "Диагностика загружена"),
                "denied" => Localized("Upload was declined", "Отправка отклонена"),
                "expired" => Localized("Consent request expired", "Запрос согласия истёк"),
                "error" => Localized("Diagnostics could not be sent", "Не удалось отправить диагностику"),
                _ => Localized("Diagnostics have not been sent", "Диагностика не отправлялась"),
            };
        }

        /// <summary>
        /// Picks the status line by precedence: Store build, manual-download build, Free edition,
        /// then a running operation, a stored code, a pending update, and finally the not-checked
        /// text.
        /// </summary>
        private string GetUpdateStatusText()
        {
            if (AldavelDistribution.IsMicrosoftStore)
            {
                return _updateStatusCode switch
                {
                    "store_updates_opened" => Localized("Microsoft Store updates are open", "Обновления Microsoft Store открыты"),
                    "store_updates_failed" => Localized("Microsoft Store could not be opened", "Не удалось открыть Microsoft Store"),
                    _ => Localized("Updates are delivered by Microsoft Store", "Обновления устанавливаются через Microsoft Store"),
                };
            }

            if (AldavelDistribution.UsesManualDownloadUpdates)
            {
                return _updateStatusCode switch
                {
                    "manual_download_opened" => Localized("The latest download page is open in your browser", "Страница последней версии открыта в браузере"),
                    "manual_download_failed" => Localized("The download page could not be opened", "Не удалось открыть страницу загрузки"),
                    _ => Localized("Installed version: " + AldavelAppVersion.Current + " · check the latest manual release on aldavel.ee", "Установленная версия: " + AldavelAppVersion.Current + " · проверь последнюю ручную сборку на aldavel.ee"),
                };
            }

            // The Free edition check comes before the busy and error checks, so a Free build only
            // ever shows its own three texts.
            if (AldavelEdition.IsFree)
            {
                return _updateStatusCode switch
                {
                    "free_download_opened" => Localized("The download page is open in your browser", "Страница загрузки открыта в браузере"),
                    "free_download_failed" => Localized("The download page could not be opened", "Не удалось открыть страницу загрузки"),
                    _ => Localized("Check the latest Free version on aldavel.ee", "Проверьте последнюю Free-версию на aldavel.ee"),
                };
            }

            // While busy, a null pending update means a check is running; a non-null one means the
            // installer is being downloaded.
            if (_updateOperationCancellation is not null)
            {
                return _pendingUpdate is null
                    ? Localized("Checking for updates…", "Проверяю обновления…")
                    : Localized("Downloading and verifying…", "Скачиваю и проверяю…");
            }

            // A stored code wins over a pending update; no_update from a check lands here as You
            // have the latest version.
            if (_updateStatusCode is not null) return GetUpdateErrorMessage(_updateStatusCode);
            if (_pendingUpdate?.Claims is { } claims)
            {
                // A result whose action is rollback is labelled as a verified rollback instead of
                // a new version.
                return _pendingUpdate.Result.Action == "rollback"
                    ? Localized("Verified rollback to " + claims.Version, "Проверенный rollback до " + claims.Version)
                    : Localized("Update " + claims.Version + " is available", "Доступно обновление " + claims.Version);
            }

            return Localized("Updates have not been checked yet", "Проверка обновлений ещё не выполнялась");
        }

        /// <summary>
        /// Maps update status codes to text; any code not listed falls to the could-not-verify
        /// message.
        /// </summary>
        private string GetUpdateErrorMessage(string? errorCode)
        {
            return errorCode switch
            {
                "no_update" => Localized("You have the latest version", "Установлена последняя версия"),
                "sign_in_required" => Localized(
                    "Sign in to check entitled updates",
                    "Войди, чтобы проверить доступные обновления"),
                "release_keys_not_configured" => Localized("Release verification keys are not configured", "Ключи проверки релизов не настроены"),
                "network_unavailable" or "request_timeout" => Localized("The update server is unavailable", "Сервер обновлений недоступен"),
                "release_blocked" or "rollback_required" => Localized("This release is blocked; a verified rollback is required", "Этот релиз заблокирован; требуется проверенный rollback"),
                "manifest_invalid" => Localized("The release manifest failed signature verification", "Manifest релиза не прошёл проверку подписи"),
                "artifact_size_mismatch" or "artifact_checksum_mismatch" => Localized("The downloaded installer does not match the manifest", "Скачанный installer не совпадает с manifest"),
                "code_signing_invalid" => Localized("The Windows publisher signature is invalid", "Подпись издателя Windows недействительна"),
                _ => Localized("The update could not be verified", "Не удалось проверить обновление"),
            };
        }

        /// <summary>
        /// Saves the channel taken from the radio's Tag. Only beta is kept as it is; any other tag
        /// becomes stable.
        /// </summary>
        private void UpdateChannelRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Skips events raised while settings are loading or being pushed into the UI, which
            // would otherwise save settings and reset update state.
            if (!_settingsLoaded
                || _applyingSettingsUi
                || sender is not RadioButton { Tag: string channel })
            {
                return;
            }

            _settings.UpdateChannel = channel == "beta" ? "beta" : "stable";
            // Clearing the pending result and the status keeps an update found on the old channel
            // from being offered under the new one.
            _pendingUpdate = null;
            _updateStatusCode = null;
            SavePlayerSettings();
            RefreshPlatformFeatureUi();
        }

        /// <summary>
        /// Store and manual-download builds only open an external page and record the outcome.
        /// Other builds run an in-app check guarded by the update token source.
        /// </summary>
        private async void UpdateCheckButton_Click(object sender, RoutedEventArgs e)
        {
            if (AldavelDistribution.IsMicrosoftStore)
            {
                _updateStatusCode = AldavelDistribution.TryOpenMicrosoftStoreUpdates()
                    ? "store_updates_opened"
                    : "store_updates_failed";
                RefreshPlatformFeatureUi();
                return;
            }

            if (AldavelDistribution.UsesManualDownloadUpdates)
            {
                // The address must be built and the browser must start for the opened status; if
                // either step fails, manual_download_failed is recorded.
                _updateStatusCode = TryGetDownloadUri(out var downloadUri)
                                    && TryOpenAldavelUri(downloadUri!)
                        ? "manual_download_opened"
                        : "manual_download_failed";
                RefreshPlatformFeatureUi();
                return;
            }

            // Ignored when there is no platform object, or while a check or install is already
            // running.
            if (_aldavelPlatform is null || _updateOperationCancellation is not null) return;
            var cancellation = new CancellationTokenSource();
            _updateOperationCancellation = cancellation;
            // Clearing state before the first refresh makes the status read Checking for updates
            // while the call runs.
            _pendingUpdate = null;
            _updateStatusCode = null;
            RefreshPlatformFeatureUi();
            try
            {
                var channel = _settings.UpdateChannel == "beta" ? "beta" : "stable";
                // The second argument is true only for the beta channel; any stored channel other
                // than beta is treated as stable.
                var result = await _aldavelPlatform.CheckForUpdatesAsync(channel, channel == "beta", cancellation.Token);
                // Only results with an available update are kept; otherwise the no_update code
                // drives the status line.
                _pendingUpdate = result.UpdateAvailable ? result : null;
                _updateStatusCode = result.UpdateAvailable ? null : "no_update";
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves no code, so the status falls back to the not-checked text.
                _updateStatusCode = null;
            }
            catch (AldavelUpdateException ex)
            {
                _updateStatusCode = ex.ErrorCode;
            }
            finally
            {
                _updateOperationCancellation = null;
                cancellation.Dispose();
                RefreshPlatformFeatureUi();
            }
        }

        /// <summary>
        /// Builds the download page address from the configured API base, using the Russian or
        /// English path. It returns false and a null URI when the options cannot be created.
        /// </summary>
        private bool TryGetDownloadUri(out Uri? uri)
        {
            uri = null;
            if (!AldavelPlatformOptions.TryCreate(out var options) || options is null) return false;
            var path = UiLocalization.IsRussian(_settings.Language) ? "download" : "en/download";
            // Uri resolves the relative path against the base: if the base ends in a slash the
            // path is appended, otherwise the base's last segment is replaced.
            uri = new Uri(options.ApiBaseUri, path);
            return true;
        }

        /// <summary>
        /// Downloads and verifies the pending update, asks for confirmation, then launches the
        /// installer and shuts the app down.
        /// </summary>
        private async void UpdateInstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null || _pendingUpdate is null || _updateOperationCancellation is not null) return;
            // A running file operation blocks installation, because the app closes once the
            // installer starts.
            if (_activeOperationCancellation is not null)
            {
                MessageBox.Show(Localized("Finish or cancel the current file operation before installing an update.", "Завершите или отмените текущую операцию с файлом перед установкой обновления."), AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var cancellation = new CancellationTokenSource();
            _updateOperationCancellation = cancellation;
            _updateStatusCode = null;
            RefreshPlatformFeatureUi();
            try
            {
                // The pending result stays set during the download, which makes the status read
                // Downloading and verifying.
                var verified = await _aldavelPlatform.DownloadAndVerifyUpdateAsync(_pendingUpdate, cancellation.Token);
                // A code-signing status of local_test gets a confirmation that mentions only the
                // manifest and checksum checks. Any other status also mentions the Windows
                // signature.
                var installConfirmation = verified.Claims.CodeSigning.Status == "local_test"
                    ? Localized(
                        $"Local test version {verified.Claims.Version} passed Ed25519 manifest and SHA-256 verification. ObdeBex will close for installation and reopen automatically. Continue?",
                        $"Локальная тестовая версия {verified.Claims.Version} прошла проверку Ed25519 manifest и SHA-256. ObdeBex закроется для установки и откроется автоматически. Продолжить?")
                    : Localized(
                        $"Version {verified.Claims.Version} passed manifest, checksum and Windows signature verification. ObdeBex will close for installation and reopen automatically. Continue?",
                        $"Версия {verified.Claims.Version} прошла проверку manifest, checksum и подписи Windows. ObdeBex закроется для установки и откроется автоматически. Продолжить?");
                // Yes is the default button here. Answering No leaves the pending update in place,
                // so Install can be pressed again.
                if (MessageBox.Show(installConfirmation, AppName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
                    == MessageBoxResult.Yes)
                {
                    await _aldavelPlatform.LaunchVerifiedUpdateAsync(verified, cancellation.Token);
                    // Shutdown is posted through BeginInvoke instead of being called inline, so
                    // the finally block below completes before the application exits.
                    _ = Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (AldavelUpdateException ex)
            {
                _updateStatusCode = ex.ErrorCode;
            }
            catch
            {
                // Any other failure is stored as update_failed, which GetUpdateErrorMessage shows
                // as the generic could-not-verify text.
                _updateStatusCode = "update_failed";
            }
            finally
            {
                // On every outcome, cancellation included, the busy flag clears and the pending
                // update is kept. Install therefore shows again, though a stored code now outranks
                // it in the status line.
                _updateOperationCancellation = null;
                cancellation.Dispose();
                RefreshPlatformFeatureUi();
            }
        }

        private void UpdateCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the running check or install; the handler that started it clears the field
            // in its finally block.
            _updateOperationCancellation?.Cancel();
        }

        /// <summary>
        /// Sends a diagnostics bundle after browser consent. While the call runs, progress strings
        /// from the platform update _diagnosticStatus on the UI thread.
        /// </summary>
        private async void DiagnosticsSendButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aldavelPlatform is null || _diagnosticOperationCancellation is not null) return;

            var cancellation = new CancellationTokenSource();
            _diagnosticOperationCancellation = cancellation;
            // The preparing status is shown at once, before the platform reports any progress.
            _diagnosticStatus = "preparing";
            RefreshPlatformFeatureUi();
            try
            {
                var result = await _aldavelPlatform.SendDiagnosticsAsync(
                    UiLocalization.IsRussian(_settings.Language) ? "ru" : "en",
                    (session, _) => Dispatcher.InvokeAsync(() =>
                    {
                        // The review page opens on the UI thread. If the open fails, the callback
                        // throws a diagnostic exception; should that propagate out of
                        // SendDiagnosticsAsync, it ends as error below.
                        if (!TryOpenAldavelUri(session.ReviewUri))
                        {
                            throw new AldavelDiagnosticException("browser_open_failed");
                        }
                    }).Task,
                    status => Dispatcher.BeginInvoke(() =>
                    {
                        // Progress is posted with BeginInvoke, so the platform's callback does not
                        // wait for the UI thread.
                        _diagnosticStatus = status;
                        RefreshPlatformFeatureUi();
                    }),
                    cancellation.Token);
                // The final status comes from the result, so it replaces whatever the last
                // progress callback set.
                _diagnosticStatus = result.Status;
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets the status to idle, which displays as not sent.
                _diagnosticStatus = "idle";
            }
            catch (AldavelDiagnosticException ex)
            {
                // Only denied and expired keep their own texts; every other diagnostic error code,
                // browser_open_failed included, becomes error.
                _diagnosticStatus = ex.ErrorCode switch
                {
                    "diagnostic_denied" => "denied",
                    "diagnostic_expired" => "expired",
                    _ => "error",
                };
            }
            finally
            {
                // Clearing the field re-enables Send, provided the account and configuration
                // checks also pass.
                _diagnosticOperationCancellation = null;
                cancellation.Dispose();
                RefreshPlatformFeatureUi();
            }
        }

        private void DiagnosticsCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the running upload, if there is one; the send handler then resets the status
            // to idle.
            _diagnosticOperationCancellation?.Cancel();
        }

        /// <summary>
        /// Opens an address in the default browser through the shell. Only absolute HTTPS
        /// addresses, or HTTP addresses that point at the local machine, are accepted.
        /// </summary>
        private static bool TryOpenAldavelUri(Uri uri)
        {
            // An HTTPS portal address passes, and so does HTTP to the local machine. HTTP to a
            // remote host, any other scheme, or a relative URI returns false without starting
            // anything.
            if (!uri.IsAbsoluteUri
                || (uri.Scheme != Uri.UriSchemeHttps
                    && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            {
                return false;
            }

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // handler; any failure to start returns false.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
