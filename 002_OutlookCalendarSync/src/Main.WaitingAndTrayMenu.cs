/*
 * Runs the form's waits between and during syncs, and its tray menu, update notice and license
 * dialogs, while keeping the form's thread responsive. Long waits poll shared flags such as
 * _cancelSyncRequested, _pauseSyncUntil and the restart flags, so tray clicks and settings changes
 * on other threads stop or redirect them. Tray menu handlers mostly set those flags and leave the
 * action to the wait loops. License dialogs, the update prompt and the recovery poll run on
 * background tasks or marshal onto the form's thread, and their callers poll until the task
 * completes. Two timers refresh the cached Outlook window handles and the user-activity flag.
 */
using Microsoft.Extensions.Logging;
using OutlookCalendarSync.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using VendorCommon = TorteTix.VendorCommon;

namespace OutlookCalendarSync
{

    public partial class Main : Form
    {

        /// <summary>
        /// Waits for the specified task to complete, but can be cancelled by user input
        /// </summary>
        private bool WaitForTaskCompletion<T>(Task<T> task, TimeSpan timeout, CancellationTokenSource cancellationToken = null)
        {
            // Pumps the message loop every 100 ms until the task completes, the timeout passes or
            // the token is cancelled, so the UI and tray menu still respond during a blocking
            // wait; a timeout gives false because the task is not completed.
            var endTime = DateTime.Now + timeout;
            while (!task.IsCompleted && DateTime.Now < endTime && (cancellationToken == null || !cancellationToken.IsCancellationRequested))
            {
                // check if user has pressed a key
                Application.DoEvents();

                // A cancel request or an active pause ends the wait at once with false, even
                // though the task keeps running in the background.
                if (_cancelSyncRequested || _pauseSyncUntil > DateTime.Now)
                {
                    // Sync was cancelled or paused
                    return false;
                }

                Thread.Sleep(100);
            }
            // When the token was cancelled, success means the task itself ended as cancelled; a
            // task still running, or one that finished normally, gives false here.
            if (cancellationToken != null && cancellationToken.IsCancellationRequested)
            {
                return task.IsCanceled;
            }
            // IsCompleted is also true for a faulted task, so true means only that the task has
            // ended.
            return task.IsCompleted;
        }

        /// <summary>
        /// Waits for the specified task to complete, but can be cancelled by user input
        /// </summary>
        private bool WaitForTaskCompletion(Task task, TimeSpan timeout, CancellationTokenSource cancellationToken = null)
        {
            // Same polling, flag checks and results as the generic overload, for tasks without a
            // result value.
            var endTime = DateTime.Now + timeout;
            while (!task.IsCompleted && DateTime.Now < endTime && (cancellationToken == null || !cancellationToken.IsCancellationRequested))
            {
                // check if user has pressed a key
                Application.DoEvents();

                if (_cancelSyncRequested || _pauseSyncUntil > DateTime.Now)
                {
                    // Sync was cancelled or paused
                    return false;
                }

                Thread.Sleep(100);
            }
            if (cancellationToken != null && cancellationToken.IsCancellationRequested)
            {
                return task.IsCanceled;
            }
            return task.IsCompleted;
        }

        /// <summary>
        /// Determines whether the synchronization should be delayed due to the Outlook process being busy, 
        /// if the current user is actively interacting with Outlook, or if the inactivity period has not yet elapsed.
        /// </summary>
        /// <returns>
        /// True if the synchronization should be delayed; otherwise, false.
        /// </returns>
        private bool ShouldDelaySync()
        {
            // Verify if the Outlook process is busy
            bool outlookIsBusy = IsUserInteractingWithOutlook();
            if (outlookIsBusy)
            {
                return true;
            }

            // Verify if the current user is actively interacting with Outlook
            bool userIsActive = false;
            // DateTime.MinValue means no interaction has been recorded yet. For example, with a
            // five-minute inactivity span and the last interaction three minutes ago, the
            // difference is below the span and the sync is delayed.
            if (_lastOutlookUserInteractionTime != DateTime.MinValue &&
                DateTime.Now - _lastOutlookUserInteractionTime < _outlookUserInactivityTimeSpan)
            {
                userIsActive = true;
            }
            if (userIsActive)
            {
                return true;
            }

            // No delay needed
            return false;
        }

        /// <summary>
        /// Disposes the cancellation token associated with the specified key and removes it from the dictionary.
        /// </summary>
        /// <param name="key">Key of the cancellation token to dispose and remove.</param>
        private void DisposeAndRemoveCancellationToken(string key)
        {
            // TryRemove lets only the caller that actually removed the entry cancel and dispose
            // it; an unknown key does nothing.
            if (_cancellationTokens.TryRemove(key, out var cancellationTokenSource))
            {
                // Cancelling before disposing lets waits on the token, such as Task.Delay in the
                // license recovery poll, end with a cancellation instead of running on.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
        }
        /// <summary>
        /// Disposes all cancellation tokens in the dictionary and clears the dictionary.
        /// </summary>
        private void DisposeAllCancellationTokens()
        {
            // Each key goes through the remove-and-dispose path, so every source is cancelled
            // before it is disposed; Clear then empties anything still left in the dictionary.
            foreach (var key in _cancellationTokens.Keys)
            {
                DisposeAndRemoveCancellationToken(key);
            }
            _cancellationTokens.Clear();
        }

        /// <summary>
        /// Shows the payment form and manages the payment process.
        /// </summary>
        /// <returns>True if the payment form returned DialogResult.OK; otherwise, False.</returns>
        /// <remarks>The method shows a modal dialog while allowing non-blocking wait.</remarks>
        private bool ShowPaymentForm(bool useRecoveryWorkflow = false)
        {
            // The using declaration disposes the form when the method returns, after the dialog
            // has closed and its result has been read.
            using var paymentForm = new PaymentForm(useRecoveryWorkflow);

            // Subscribe to License Recovery event if in recovery mode
            if (useRecoveryWorkflow)
            {
                // The handler is attached only for recovery, so OnLicenseRecoveryApproved runs
                // only from a recovery dialog.
                paymentForm.LicenseRecoveryApproved += OnLicenseRecoveryApproved;
            }

            // ShowDialog must run on the form's thread, so the background task blocks in Invoke
            // until the modal dialog closes; with no visible form it has no owner window.
            Task showDialogTask = Task.Run(() =>
            {
                Invoke((MethodInvoker)delegate
                {
                    paymentForm.ShowDialog(Visible ? this : null);
                });
            });
            // Program.WaitNonblocking in 100 ms steps keeps this caller waiting until the dialog
            // task ends.
            while (!showDialogTask.IsCompleted)
            {
                Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
            }
            // A restored license re-reads the license, clears the recovery and message flags and
            // re-enables the restricted controls; it returns false so callers don't treat it as a
            // new order.
            if (paymentForm.LicenseRestored)
            {
                _licenseInfo = Program.CheckLicense(forceOnlineCheck: false);
                _licenseRecoveryRequired = false;
                _licenseUserMessageShown = false;
                DisableControlsForFreeLicense(disabled: false);
                FlexibleMessageBox.ShowAsync(
                    this, UserInterfaceStrings.PaidLicenseAlreadyExistsAndWasRestored, "Outlook Calendar Sync",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return false;
            }
            // True only when the dialog closed with OK, which OnTrayMenuBuyLicenseClick treats as
            // a created order.
            return paymentForm.DialogResult == DialogResult.OK;
        }

        /// <summary>
        /// Gets invoked when the license recovery was approved.
        /// </summary>
        /// <param name="sender">The PaymentForm instance.</param>
        /// <param name="e">Event args providing the customer's e-mail address.</param>
        private void OnLicenseRecoveryApproved(object sender, LicenseRecoveryApprovedEventArgs e)
        {
            // Runs on a thread-pool thread so the recovery and its polling don't block the payment
            // dialog or the form's thread.
            Task.Run(async () =>
            {
                var cancellationToken = GetCancellationToken(nameof(OnLicenseRecoveryApproved));
                try
                {
                    _licenseInfo = Program.RecoverLicense(e.Email);
                    _licenseAcquiringCancelled = false;
                    _licenseInvalidForMoreThanGracePeriod = false;
                    // After the recovery request, an online check gives the first status; the loop
                    // below then rechecks offline.
                    _licenseInfo = Program.CheckLicense(forceOnlineCheck: true);
                    _licenseRecoveryRequired = _licenseInfo.RecoveryRequired;
                    DateTime start = DateTime.Now;
                    // Polls every 5 seconds until the status is Paid, two minutes have passed or
                    // the token is cancelled, which gives at most about 24 rechecks.
                    while (_licenseInfo.Status != VendorCommon.LicenseCheckResult.Paid && DateTime.Now - start < TimeSpan.FromMinutes(2) && !cancellationToken.IsCancellationRequested)
                    {
                        // A cancelled token makes Task.Delay throw, so a cancelled recovery ends
                        // in the catch block and shows the could-not-be-restored message.
                        await Task.Delay(5000, cancellationToken);
                        _licenseInfo = Program.CheckLicense(forceOnlineCheck: false);
                        _licenseRecoveryRequired = _licenseInfo.RecoveryRequired;
                    }
                    _licenseUserMessageShown = false;
                    DisableControlsForFreeLicense(disabled: false);
                    FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.PaidLicenseAlreadyExistsAndWasRestored,
                        "Outlook Calendar Sync", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                catch (Exception ex)
                {
                    // Any failure, including cancellation, is logged with its full exception text
                    // and reported to the user in a message box.
                    _logger.LogError(ex.ToString());
                    FlexibleMessageBox.ShowAsync(
                        this, UserInterfaceStrings.PaidLicenseCouldNotBeRestoredDetail,
                        "Outlook Calendar Sync", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                finally
                {
                    // Runs on every path, so the trial message is refreshed and the named token is
                    // always cancelled, disposed and removed from the dictionary.
                    SetFreeTrialMessageVisibility();
                    DisposeAndRemoveCancellationToken(nameof(OnLicenseRecoveryApproved));
                }
            });
        }

        /// <summary>
        /// Disables or enables synchronization-related UI controls depending on the license mode.
        /// </summary>
        /// <param name="disabled">
        /// True to disable free (trial-restricted) controls; false to enable them (paid license case).
        /// </param>
        private void DisableControlsForFreeLicense(bool disabled)
        {
            // All twelve day-range controls take the same state; passing false enables them for a
            // paid license.
            _numPastDays.Enabled = !disabled;
            _numFutureDays.Enabled = !disabled;
            _lnkNumPastDaysOneWeek.Enabled = !disabled;
            _lnkNumPastDaysOneMonth.Enabled = !disabled;
            _lnkNumPastDaysSixMonths.Enabled = !disabled;
            _lnkNumPastDaysOneYear.Enabled = !disabled;
            _lnkNumPastDaysAllTime.Enabled = !disabled;
            _lnkNumFutureDaysOneWeek.Enabled = !disabled;
            _lnkNumFutureDaysOneMonth.Enabled = !disabled;
            _lnkNumFutureDaysSixMonths.Enabled = !disabled;
            _lnkNumFutureDaysOneYear.Enabled = !disabled;
            _lnkNumFutureDaysAllTime.Enabled = !disabled;
        }

        /// <summary>
        /// Waits until the next synchronization interval to start a new sync.
        /// </summary>
        private void WaitUntilNextSync()
        {
            // Computes when the next sync may start, registers or unregisters Outlook event
            // handlers as pause and sync window change, and then polls until that time or until a
            // flag asks for an earlier sync.
            var syncStartTime = Program.CalendarSyncSettings.SyncStartTime;
            int syncIntervalMinutes = Program.CalendarSyncSettings.SyncIntervalInMinutes;
            // After an API rate-limit hit the interval is forced to one minute, so the retry comes
            // soon.
            if (_delaySyncDueToApiRateLimitsRequested) syncIntervalMinutes = 1;

            // Sanitize interval
            if (syncIntervalMinutes < 1) syncIntervalMinutes = 10;
            // Values below 1 become 10 minutes and values above 10080 minutes (7 × 24 × 60, one
            // week) are capped; for example 20000 becomes 10080.
            if (syncIntervalMinutes > 7 * 24 * 60) syncIntervalMinutes = 7 * 24 * 60;
            // This is the default target, replaced below by the next window start when the current
            // time lies outside the sync window.
            DateTime nextScheduledSync = DateTime.Now.AddMinutes(syncIntervalMinutes);
            TimeSpan currentTime = DateTime.Now.TimeOfDay;

            // Check if it's outside the defined sync time window
            if (!IsInSyncTimeWindow(DateTime.Now, Program.CalendarSyncSettings))
            {
                if (_delaySyncDueToApiRateLimitsRequested)
                {
                    // Immediately sync again after API rate limit
                }
                else
                {
                    // Calculate the exact next start time within the defined start/end times
                    var nextSyncStartTime = new DateTime(
                        DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                        syncStartTime.Hour, syncStartTime.Minute, syncStartTime.Second);
                    // A start time already passed today moves to tomorrow: with a start of 07:00,
                    // a current time of 22:30 gives tomorrow 07:00, while 05:00 gives today 07:00.
                    // A rate-limit retry skips this and keeps the one-minute target.
                    if (currentTime > syncStartTime.ToTimeSpan())
                    {
                        nextSyncStartTime = nextSyncStartTime.AddDays(1);
                    }
                    nextScheduledSync = nextSyncStartTime;
                }
            }

            // Wait until the next sync start
            Program.ApplicationDoEvents();
            // Outlook events are watched only when no pause is active and the current time lies in
            // the sync window.
            bool outlookMonitoringActive = _pauseSyncUntil <= DateTime.Now && IsInSyncTimeWindow(DateTime.Now, Program.CalendarSyncSettings);
            if (outlookMonitoringActive)
            {
                RegisterOutlookEventHandlers();
            }
            else
            {
                UnregisterOutlookEventHandlers();
                _logger.LogDebug($"Outlook event monitoring disabled - pause: {_pauseSyncUntil > DateTime.Now}, outside sync window: {!IsInSyncTimeWindow(DateTime.Now, Program.CalendarSyncSettings)}");
            }
            Program.ApplicationDoEvents();
            // The next-sync time is logged and shown only when no rate-limit delay is requested
            // now or was requested before.
            if (!_delaySyncDueToApiRateLimitsRequested && !_wasDelaySyncDueToApiRateLimitsRequested)
            {
                _logger.LogInformation($"Next scheduled sync will start at {nextScheduledSync.ToString("g")}");
                UpdateStatusText(UserInterfaceStrings.NextSyncAtStatusText + nextScheduledSync.ToString("g"), isError: false);
            }
            // Resetting here discards a console key or Sync Now click from before the wait, so
            // only input during the wait ends it.
            Program.KeyPressedByUserInConsole = Program.NoKeyPressed;
            // Polls every 500 ms, or every 5 seconds during a pause, until the target time or
            // until one of the flags checked below breaks out early.
            while (DateTime.Now < nextScheduledSync)
            {
                var now = DateTime.Now;

                // Check if Outlook monitoring should be re-enabled during the wait loop
                bool shouldMonitorOutlook = _pauseSyncUntil <= now && IsInSyncTimeWindow(now, Program.CalendarSyncSettings);
                // Handlers are registered or unregistered only when the state changes, not on
                // every pass of the loop.
                if (shouldMonitorOutlook != outlookMonitoringActive)
                {
                    outlookMonitoringActive = shouldMonitorOutlook;
                    if (outlookMonitoringActive)
                    {
                        RegisterOutlookEventHandlers();
                        _logger.LogDebug($"Outlook event monitoring enabled");
                    }
                    else
                    {
                        UnregisterOutlookEventHandlers();
                        _logger.LogDebug($"Outlook event monitoring disabled - pause: {_pauseSyncUntil > now}, outside sync window: {!IsInSyncTimeWindow(now, Program.CalendarSyncSettings)}");
                    }
                }

                // If sync is paused, ensure Outlook COM objects are released
                if (_pauseSyncUntil > DateTime.Now)
                {
                    if (IsOutlookConnected())
                    {
                        _logger.LogDebug($"Releasing Outlook COM objects during pause period");
                        ReleaseOutlookComObjects();
                    }
                }

                // During a pause the loop skips the exit checks below, so cancel, restart and Sync
                // Now requests take effect only after the pause ends or is cleared.
                if (_pauseSyncUntil > DateTime.Now)
                {
                    Program.WaitNonblocking(TimeSpan.FromSeconds(5));
                    continue;
                }

                // Check if the user is currently interacting with Outlook
                IsUserInteractingWithOutlook();

                // Check whether the app should exit or the sync cancelled or should restart
                if (_cancelSyncRequested || _restartRequiredAfterSettingsChange ||
                    _partialSyncRequiredAfterCalendarEventChange || _fullSyncRequiredAfterCalendarEventRemoval ||
                    Program.ClearTargetCalendarEventsAndExitRequested || Program.KeyPressedByUserInConsole != Program.NoKeyPressed)
                {
                    // Any of these flags, or a key other than NoKeyPressed, ends the wait early so
                    // the caller can start, restart or stop the sync.
                    break;
                }

                Program.WaitNonblocking(TimeSpan.FromMilliseconds(500));
            }
        }

        internal void NotifyUpdateAvailable()
        {
            // Shows a system toast and, if the form is visible, asks whether to download and run
            // the setup; _wasUpdateNotificationShown records whether that prompt happened.
            _logger.LogInformation($"A program update is available for download on the web page: {Program.AppWebpageUrl}");
            // False means notified but not yet asked; OnVisibleChanged uses this to ask again, two
            // seconds after the form next becomes visible.
            _wasUpdateNotificationShown = false;

            // Define notification content
            string title = UserInterfaceStrings.UpdateAvailable;
            string message = $"{UserInterfaceStrings.ANewVersionIsAvailable}{Environment.NewLine}{UserInterfaceStrings.YouCanDownloadFromTheWebPage}";
            string appId = "Outlook Calendar Sync";

            // Create and show the notification. The notification will appear in the system notification area.
            string appIconFilePath = Path.Combine(Program.AppDataFolder, "appIcon.png");
            // The form icon is written as a PNG once, because the toast image needs a file path;
            // later calls reuse the existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(appIconFilePath));
            if (!File.Exists(appIconFilePath))
                using (var ms = new MemoryStream())
                {
                    Icon.Save(ms);
                    using (Bitmap b = new Bitmap(ms)) { b.Save(appIconFilePath, System.Drawing.Imaging.ImageFormat.Png); }
                };
            // This template has two text elements, filled with title and message, and one image
            // element, whose src gets the icon's file URI.
            XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText02);
            XmlNodeList toastTextElements = toastXml.GetElementsByTagName("text");
            toastTextElements[0].AppendChild(toastXml.CreateTextNode(title));
            toastTextElements[1].AppendChild(toastXml.CreateTextNode(message));
            string uri = "file:///" + Path.GetFullPath(appIconFilePath);
            ((XmlElement)toastXml.GetElementsByTagName("image")[0]).Attributes.GetNamedItem("src").NodeValue = uri;
            ToastNotification toast = new ToastNotification(toastXml);
            ToastNotificationManager.CreateToastNotifier(appId).Show(toast);

            // The prompt only appears on the visible form; otherwise the flag stays false for a
            // later prompt.
            if (Visible)
            {
                _wasUpdateNotificationShown = true;
                // The dialog and the download run on a background task while the caller polls
                // below, once a second, until the user answers and any download has finished.
                Task showDialogTask = Task.Run(async () =>
                {
                    // Ask user whether to download and install
                    var result = FlexibleMessageBox.ShowAsync(
                        this,
                        UserInterfaceStrings.ANewVersionOfThisApplicationIsAvailableWouldYouLikeToDownloadAndInstallTheUpdateNow + Environment.NewLine + Environment.NewLine +
                        UserInterfaceStrings.NoteTheUpdateWillRestartTheApplication,
                        "Outlook Calendar Sync",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);
                    if (result == DialogResult.Yes)
                    {
                        _logger.LogInformation($"User accepted the update installation");
                        try
                        {
                            // Download the setup executable to a temporary folder
                            var tempFolder = Path.GetTempPath();
                            Directory.CreateDirectory(tempFolder);
                            // The $(VERSION) placeholder in the setup URL is replaced by the
                            // available version, and the file keeps the URL's file name in the
                            // temp folder.
                            string setupFileUrl = Program.UpdateSetupFileUrl.Replace("$(VERSION)", Program.ProductVersionUpdateAvailable);
                            var setupExecutable = Path.Combine(tempFolder, Path.GetFileName(setupFileUrl));
                            _logger.LogInformation($"Downloading update setup executable from {setupFileUrl} to {setupExecutable} ...");
                            using (var httpClient = new HttpClient())
                            {
                                using (var response = await httpClient.GetAsync(setupFileUrl, HttpCompletionOption.ResponseHeadersRead))
                                {
                                    response.EnsureSuccessStatusCode();
                                    using (var inputStream = await response.Content.ReadAsStreamAsync())
                                    using (var outputStream = new FileStream(setupExecutable, FileMode.Create, FileAccess.Write, FileShare.None))
                                    {
                                        await inputStream.CopyToAsync(outputStream);
                                    }
                                }
                            }
                            _logger.LogInformation($"Update setup executable downloaded successfully. Starting now...");
                            // The download is streamed to disk from the response headers onward;
                            // any HTTP error status throws before the file is created.
                            Process.Start(setupExecutable);
                            // Only a started setup ends the sync and the program.
                            _exitAfterSync = true;
                            _cancelSyncRequested = true;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"The setup executable couldn’t be downloaded or run. You can either download it manually from the homepage or use WinGet for manual installation.\n\nError: {ex.Message}");
                            FlexibleMessageBox.ShowAsync(
                                this,
                                UserInterfaceStrings.SetupExecutableCouldnTBeDownloadedOrRun,
                                "Outlook Calendar Sync",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1);
                        }
                    }
                    else
                    {
                        _logger.LogInformation($"User declined the update installation");
                        return;
                    }
                });
                // Program.WaitNonblocking in one-second steps keeps this caller waiting until the
                // prompt task ends.
                while (!showDialogTask.IsCompleted)
                {
                    Program.WaitNonblocking(TimeSpan.FromSeconds(1));
                }
            }
        }

        internal void NotifyCalendarSyncSettingsChanged()
        {
            // The provider type is read before LoadSettings replaces the settings, so the old and
            // new providers can be compared.
            var oldCalendarProviderType = _calendarProviderTypeBeforeSave;
            LoadSettings();
            _logger.LogInformation($"Restarting the sync after Program.CalendarSyncSettings change");
            // A new provider type is set up again on the form's thread; otherwise the current sync
            // is cancelled so the next one uses the new settings.
            if (_calendarSyncSettings.ProviderType != oldCalendarProviderType)
            {
                Invoke(new Action(() =>
                {
                    InitializeCalendarProvider();
                }));
            }
            else
            {
                _cancelSyncRequested = true;
            }
        }

        /// <summary>
        /// Handles the form's handle creation event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Set only once the window handle exists, which Invoke and BeginInvoke need.
            _initialized = true;
        }

        /// <summary>
        /// Shows the settings UI.
        /// </summary>
        /// <param name="visible">Whether the settings UI should be visible.</param>
        internal void ShowSettingsUI(bool visible = true)
        {
            // Calls from other threads are queued onto the form's thread and return at once,
            // without waiting for the change.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    ShowSettingsUI(visible);
                }));
                return;
            }
            // Change UI state only in the UI/STA thread
            ShowUI = visible;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the UI should be shown.
        /// </summary>
        private bool ShowUI
        {
            get
            {
                return _showUI;
            }
            set
            {
                // _showUI is set before Visible, because OnVisibleChanged forces Visible back to
                // ShowUI.
                _showUI = value;
                Visible = value;
                if (Visible)
                {
                    // Opening the form counts as user input, then the window is restored unless
                    // maximized and brought to the front.
                    OnInputEventReceived();
                    Show();
                    if (WindowState != FormWindowState.Maximized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    _btnClose.Focus();
                    BringToFront();
                    UpdateTaskbarIcon();
                    // Setting TopMost and clearing it at once raises the window above other
                    // windows without keeping it on top.
                    TopMost = true;
                    TopMost = false;
                }
                else
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Updates the taskbar icon with the passed text.
        /// </summary>
        public void UpdateTaskbarIcon()
        {
            // Queued onto the form's thread; draws a status mark on an icon-sized bitmap and makes
            // it the form icon.
            BeginInvoke(new Action(() =>
            {
                // Create a font and brush for drawing the text
                var textBrush = _licenseInfo.Status == VendorCommon.LicenseCheckResult.Paid ? Brushes.White : (Regex.IsMatch(_textBoxEntryLicenseLevel.Text, "(free)", RegexOptions.IgnoreCase) ? Brushes.MediumSpringGreen : Brushes.OrangeRed);
                // A paid license draws a white mark on dark red; otherwise the mark is green when
                // the license level text contains "free" in any case, and orange-red when it
                // doesn't.
                using (var font = new System.Drawing.Font("Arial", 8, System.Drawing.FontStyle.Bold))
                using (var overlayBmp = new Bitmap(base.Icon.Width, base.Icon.Height))
                using (var overlayGraphics = Graphics.FromImage(overlayBmp))
                {
                    // Draw the text onto the overlay bitmap
                    if (_licenseInfo.Status == VendorCommon.LicenseCheckResult.Paid)
                    {
                        using var background = new SolidBrush(System.Drawing.Color.DarkRed);
                        overlayGraphics.FillRectangle(background, 0, 0, overlayBmp.Width, overlayBmp.Height);
                    }
                    // The text is centred on a point 2 pixels right and below the bitmap's centre;
                    // for a 32 × 32 icon that is (18, 18).
                    overlayGraphics.DrawString(
                        _licenseInfo.Status == VendorCommon.LicenseCheckResult.Paid ? "＋" : "！",
                        font,
                        textBrush,
                        new PointF(overlayBmp.Width / 2 + 2, overlayBmp.Height / 2 + 2),
                        new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }
                    );

                    // Use the modified overlay bitmap as ICON for the taskbar
                    IntPtr hIcon = overlayBmp.GetHicon();
                    try
                    {
                        // FromHandle does not own the handle destroyed below, so the form keeps a copy.
                        Icon = (Icon)Icon.FromHandle(hIcon).Clone();
                    }
                    finally
                    {
                        DestroyIcon(hIcon);
                    }
                }
                Invalidate();
            }));
        }

        /// <summary>
        /// Handles the form's visible changed event.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // Any visibility change not made through ShowUI is reverted, so the form only shows
            // when ShowUI is true.
            if (Visible != ShowUI)
            {
                Visible = ShowUI;
            }
            base.OnVisibleChanged(e);

            if (ShowUI)
            {
                // Load settings each time the UI is opened to ensure the latest configuration is displayed
                LoadSettings();

                // Ensure keyboard focus is set after the UI is fully initialized to prevent focus issues on startup
                Task.Delay(50).ContinueWith(t =>
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        _dtpSyncStartTime.Focus();
                        _btnClose.Focus();
                    }));
                });

                if (string.IsNullOrWhiteSpace(Program.CalendarSyncSettings.ICloud.Username) ||
                    string.IsNullOrWhiteSpace(Program.CalendarSyncSettings.ICloud.PasswordHash))
                {
                    BeginInvoke(new Action(() =>
                    {
                        OnButtonTargetCalendarLoginClick(this, new EventArgs());
                    }));
                }

                // A null value means no update notice so far; false means the notice came while
                // the form was hidden, so the prompt is repeated two seconds after opening.
                if (_wasUpdateNotificationShown != null && !_wasUpdateNotificationShown.Value)
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        _ = Task.Delay(2000).ContinueWith(t =>
                        {
                            NotifyUpdateAvailable();
                        });
                    }));
                }
            }
        }

        private void ObserveUserInteractivity()
        {
            // Initialize the time stamp of the last input event
            DateTime now = DateTime.UtcNow;
            // The stamp stores milliseconds since UTC midnight and is updated elsewhere on input;
            // the timers below read it.
            Program.LastInputEventTimeStampMsecs = (int)now.TimeOfDay.TotalMilliseconds;

            // Initialize the Outlook window handle update timer
            _outlookWindowHandleUpdateTimer = new System.Timers.Timer(30 * 1000); // 30 seconds
            // Both timers raise Elapsed on thread-pool threads, not the form's thread; this one
            // refreshes the Outlook window list every 30 seconds.
            _outlookWindowHandleUpdateTimer.Elapsed += UpdateOutlookWindowHandle;
            _outlookWindowHandleUpdateTimer.AutoReset = true;
            _outlookWindowHandleUpdateTimer.Start();

            // Initialize the inactivity timer
            _inactivityTimer = new System.Timers.Timer(5000); // 5 seconds
            // Every 5 seconds the time since the last input is checked.
            _inactivityTimer.Elapsed += (s, e) =>
            {
                DateTime now = DateTime.UtcNow;
                // The time stamp is the time of day, so an input before midnight is a day earlier.
                int elapsedMilliseconds = ((int)now.TimeOfDay.TotalMilliseconds - Program.LastInputEventTimeStampMsecs + 86400000) % 86400000;
                // Integer division counts whole seconds, so 4999 ms counts as input and 5000 ms
                // does not. An open tray menu always counts. For example, input at 86,399,000 ms
                // and now at 2,000 ms gives (2,000 − 86,399,000 + 86,400,000) mod 86,400,000 =
                // 3,000 ms.
                Program.IsUserInteractivityDetected = (elapsedMilliseconds / 1000 < 5) || _trayMenu.Visible;
            };
            _inactivityTimer.AutoReset = true;
            _inactivityTimer.Start();
        }

        private void UpdateOutlookWindowHandles(List<IntPtr> listOfWindowHandles)
        {
            // Cleared first, so the list stays empty when no Outlook process runs or an error
            // occurs before enumeration.
            listOfWindowHandles.Clear();
            try
            {
                var processes = Process.GetProcessesByName("OUTLOOK");
                if (processes.Length == 0)
                {
                    return;
                }
                // Only the first process returned is used when several Outlook processes exist.
                int outlookPid = processes[0].Id;
                // EnumWindows visits top-level windows; returning true keeps it going, so every
                // window of that process is collected.
                EnumWindows((hWnd, lParam) =>
                {
                    uint pid;
                    GetWindowThreadProcessId(hWnd, out pid);
                    if (pid == outlookPid)
                    {
                        listOfWindowHandles.Add(hWnd);
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }
        }

        private void UpdateOutlookWindowHandle(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Without an Outlook COM connection the cache is just emptied. Exceptions are
                // ignored so the timer callback never throws on its thread.
                if (_outlookApp != null)
                {
                    UpdateOutlookWindowHandles(_cachedOutlookWindowHandles);
                }
                else
                {
                    _cachedOutlookWindowHandles.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnTrayMenuOpening(object sender, CancelEventArgs e)
        {
            // The console item's text is set each time the menu opens, to match the current
            // console visibility.
            if (Program.IsConsoleWindowVisible)
            {
                _consoleTrayMenuItem.Text = UserInterfaceStrings.HideConsoleTrayMenuItem;
            }
            else
            {
                _consoleTrayMenuItem.Text = UserInterfaceStrings.ShowConsoleTrayMenuItem;
            }
        }

        private void OnTrayMenuVisibleChanged(object sender, EventArgs e)
        {
            // Opening the tray menu counts as user input, like the visible-menu check in the
            // inactivity timer.
            if (_trayMenu.Visible)
            {
                OnInputEventReceived();
            }
        }

        private async void OnTrayMenuPauseSyncClick(object sender, EventArgs e)
        {
            var menuItem = (ToolStripMenuItem)sender;
            int pauseDurationHours = 1;
            try
            {
                // The digits in the item text give the hours: "Pause 24 hours" gives 24. Text
                // without digits, or a number too large for int.Parse, keeps the default of 1.
                var digitsText = new string((menuItem.Text.Where(char.IsDigit).ToArray()));
                if (digitsText.Length > 0)
                {
                    pauseDurationHours = int.Parse(digitsText);
                }
            }
            catch
            {
            }
            _logger.LogInformation($"User requested sync pause for {pauseDurationHours} hour(s)");

            // First cancel any ongoing sync
            _cancelSyncRequested = true;

            // Set the pause time
            _pauseSyncUntil = DateTime.Now + TimeSpan.FromHours(pauseDurationHours);

            // Force immediate Outlook COM release to prevent freezing
            // Use a fire-and-forget approach with Task.Run but ensure COM objects are released quickly
            _ = Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"Forcing immediate release of Outlook COM objects due to sync pause");
                    // Give a moment for any ongoing operations to complete
                    Thread.Sleep(1000);
                    // Runs one second after the cancel request; it releases the Outlook COM
                    // objects, drops queued Outlook changes and cancels all tokens, then updates
                    // the status on the form's thread.
                    ReleaseOutlookComObjects();
                    _changedOutlookEvents.Clear();
                    DisposeAllCancellationTokens();

                    _logger.LogInformation($"Sync paused until {_pauseSyncUntil.ToString("g")}");
                    Invoke(new Action(() =>
                    {
                        UpdateStatusText(UserInterfaceStrings.SyncPausedUntil + " " + _pauseSyncUntil.ToString("g"), false);
                    }));
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error during sync pause setup: " + ex.Message);
                }
            });
        }

        private void OnTrayMenuEndPauseClick(object sender, EventArgs e)
        {
            // Clearing the pause lets the wait loop leave its pause branch. Half a second later
            // the full-sync flag is set, which ends the wait and starts a sync.
            _pauseSyncUntil = DateTime.MinValue;
            _cancelSyncRequested = false;
            _logger.LogInformation($"Sync pause ended manually by user");

            // Trigger immediate sync by waking from any wait states
            _ = Task.Run(() =>
            {
                // Give a moment for UI updates to complete
                Thread.Sleep(500);

                // Trigger sync to run immediately
                _fullSyncRequiredAfterCalendarEventRemoval = true;
                _logger.LogInformation($"Triggering immediate sync after pause ended");
            });

            // Update UI to show sync is about to resume
            UpdateStatusText(UserInterfaceStrings.SynchronizationInProgress);
        }

        private async void OnTrayMenuSyncNowClick(object sender, EventArgs e)
        {
            _logger.LogInformation($"Synching now...");
            // Any value other than Program.NoKeyPressed ends the WaitUntilNextSync loop, as a
            // console key would.
            Program.KeyPressedByUserInConsole = ' ';
        }

        private void OnTrayMenuSettingsClick(object sender, EventArgs e)
        {
            // Opening settings from the tray menu clears _stillRunningInfoNeeded.
            _stillRunningInfoNeeded = false;
            ShowUI = true;
        }

        private void OnTrayMenuShowConsoleClick(object sender, EventArgs e)
        {
            Program.ShowConsoleWindow(!Program.IsConsoleWindowVisible);
        }

        private void OnTrayMenuAboutClick(object sender, EventArgs e)
        {
            var aboutBox = AboutBox.GetInstance();
            aboutBox.Show(Visible ? this : null);
        }

        private void OnTrayMenuQuitClick(object sender, EventArgs e)
        {
            Program.Exit();
        }

        private void OnTrayMenuFeedbackClick(object sender, EventArgs e)
        {
            // Opens the issue page in the default browser through the shell.
            var info = new ProcessStartInfo
            {
                FileName = "https://issues.example/OutlookCalendarSync/issues",
                UseShellExecute = true,
                Verb = "open",
                LoadUserProfile = true,
                WorkingDirectory = @"C:\Windows\System32"
            };
            Process.Start(info);
        }

        private void OnTrayMenuBuyLicenseClick(object sender, EventArgs e)
        {
            // A cached non-paid status is re-read offline first, so a license paid in the meantime
            // is found before a new order.
            if (_licenseInfo.Status != VendorCommon.LicenseCheckResult.Paid)
            {
                _logger.LogInformation($"Checking license...");
                _licenseInfo = Program.CheckLicense(forceOnlineCheck: false);
            }
            if (_licenseInfo.Status == VendorCommon.LicenseCheckResult.Paid)
            {
                _logger.LogInformation($"A paid license is already active");
                AboutBox.GetInstance().Show(Visible ? this : null);
                return;
            }
            // An existing paid license that needs recovery goes to the recovery workflow instead
            // of a new purchase.
            if (_licenseInfo.RecoveryRequired)
            {
                _logger.LogInformation($"A paid license is already existing");
                _logger.LogInformation($"Starting license recovery...");
                OnTrayMenuRecoverLicenseClick(sender, e);
                return;
            }
            // A new order waits 10 seconds, empties the license info and requests a restart, so
            // the next sync checks the license again.
            var orderCreated = ShowPaymentForm(useRecoveryWorkflow: false);
            if (orderCreated)
            {
                FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.ProcessingOfTheLicenseMayTakeSeveralMinutesPreviouslyStillActive,
                    "Outlook Calendar Sync", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                UpdateStatusText(UserInterfaceStrings.SynchronizationStoppedUntilNextSuccessfulLicenseCheck, false, true);
                int delaySeconds = 10;
                _logger.LogInformation($"Starting new sync after {delaySeconds} seconds to consider potential license change");
                Program.WaitNonblocking(TimeSpan.FromSeconds(delaySeconds));
                _licenseInfo = new VendorCommon.LicenseInfo();
                _restartRequiredAfterSettingsChange = true;
            }
        }
    }
}
