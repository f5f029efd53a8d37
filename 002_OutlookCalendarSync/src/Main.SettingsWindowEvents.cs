/*
 * Handles the main form's tray menu and settings window events: license recovery and license file
 * import, the request to clear target calendar events, hiding instead of closing, target calendar
 * login, and the individual settings controls. Most control handlers copy their value straight
 * into the working copy `_calendarSyncSettings`, which stays apart from the persisted
 * `Program.CalendarSyncSettings` until Save is clicked. Save compares the two copies to decide
 * task registration and the Google calendar id reset, then persists, reloads and reinitializes the
 * provider. Waits for provider setup, network replies and license processing poll
 * `Program.WaitNonblocking` rather than blocking, and several handlers only raise flags such as
 * `_cancelSyncRequested`, `_restartRequiredAfterSettingsChange` or
 * `ClearTargetCalendarEventsAndExitRequested` instead of doing the work themselves.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using OutlookCalendarSync.Licensing;
using OutlookCalendarSync.Resources;
using TorteTix.VendorCommon;

namespace OutlookCalendarSync
{
    public partial class Main : Form
    {
        /// <summary>
        /// Runs license recovery: it may refresh the license, shows the payment form in recovery
        /// mode, and after a confirmed recovery waits briefly and drops the cached license so a
        /// restarted sync evaluates it from scratch.
        /// </summary>
        private void OnTrayMenuRecoverLicenseClick(object sender, EventArgs e)
        {
            // Marks recovery as running until the end of this method; it is cleared whether or not
            // the payment form reports success.
            _licenseRecoveryWorkflowInProgress = true;
            // The refresh happens only when recovery is not already flagged as required and no
            // check result exists yet; otherwise the cached `_licenseInfo` is kept as it is.
            if(
                !_licenseRecoveryRequired &&
                _licenseInfo.Status == LicenseCheckResult.None)
            {
                _logger.LogInformation(WithThreadId("Checking license..."));

                //Re-check, if license is invalid, otherwise we would be skipping the refresh.
                _licenseInfo = Program.CheckLicense();
            }

            //The recovery form is shown whatever the check found
            if(ShowPaymentForm(useRecoveryWorkflow: true))
            {
                // Recovery counts as done once the payment form returns true, so the requirement
                // flag is dropped before the waiting starts.
                _licenseRecoveryRequired = false;
                // The message box runs on a worker task and is not awaited, so the wait below
                // starts at once instead of waiting for the user to close the box.
                Task.Run(() => FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.ProcessingOfTheLicenseMayTakeSeveralMinutesPreviouslyStillActive, "Outlook Calendar Sync"));

                // With 10 seconds the method spends about 10 seconds in the nonblocking wait
                // before it resets the license state.
                int sleepSeconds = 10;
                _logger.LogInformation(WithThreadId($"Starting new sync after {sleepSeconds} seconds to consider potential license change"));
                Program.WaitNonblocking(TimeSpan.FromSeconds(sleepSeconds)); //Short timeout to give the licensing service some time to process the update

                // A fresh `LicenseInfo` discards the previous status, and the restart flag asks
                // for a new sync that picks up the changed license.
                _licenseInfo = new LicenseInfo();
                _restartRequiredAfterSettingsChange = true;
            }
            _licenseRecoveryWorkflowInProgress = false;
        }

        /// <summary>
        /// Lets the user pick a license file, hands it to `Program.ImportLicenseFile`, and either
        /// adopts the returned license and starts a sync, or shows an error chosen from the import
        /// status.
        /// </summary>
        private void OnTrayMenuImportLicenseFileClick(object sender, EventArgs e)
        {
            using OpenFileDialog openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = UserInterfaceStrings.LicenseFileDialogFilter + "|*.ocslicense"
            };

            // Cancelling the dialog leaves all license state untouched.
            if(openFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            LicenseFileImportResult importResult = Program.ImportLicenseFile(openFileDialog.FileName);
            // Both conditions are needed: an `Imported` status with null `LicenseInfo` falls
            // through to the error path and, matching neither specific status, shows the generic
            // invalid file message.
            if(importResult.Status == LicenseFileImportStatus.Imported && importResult.LicenseInfo != null)
            {
                _licenseInfo = importResult.LicenseInfo;
                _licenseRecoveryRequired = false;
                // Cleared together with the recovery flag so the license state starts over from
                // the imported license.
                _licenseUserMessageShown = false;
                // Passing false re-enables the controls that a free license had disabled.
                DisableControlsForFreeLicense(false);
                _logger.LogInformation(WithThreadId("A license file was imported successfully."));
                // Not awaited, so the sync below starts while the success message is still open.
                FlexibleMessageBox.ShowAsync(
                    this,
                    UserInterfaceStrings.LicenseFileImportedSuccessfully,
                    "Outlook Calendar Sync");

                //Trigger a sync right away
                OnTrayMenuSyncNowClick(sender ?? this, e);
                // Skips the rejection handling below, which is reached only on failure.
                return;
            }

            _logger.LogWarning(WithThreadId($"License file import rejected: {importResult.Status}"));
            // Maps the import status to a message: `DeviceMismatch` and `InvalidLicense` get their
            // own texts, and every other status gets the generic invalid file text.
            string message =
                importResult.Status == LicenseFileImportStatus.DeviceMismatch ?
                UserInterfaceStrings.LicenseFileIssuedForDifferentComputer :
                importResult.Status == LicenseFileImportStatus.InvalidLicense ?
                UserInterfaceStrings.LicenseFileContainsNoValidLicense :
                UserInterfaceStrings.LicenseFileInvalid;

            FlexibleMessageBox.ShowAsync(
                this,
                message,
                "Outlook Calendar Sync",
                icon: MessageBoxIcon.Error);
        }

        /// <summary>
        /// Asks for confirmation and, only on Yes, raises the program-wide request to clear the
        /// synced events and exit; the handler itself deletes nothing.
        /// </summary>
        private async void OnTrayMenuClearTargetCalendarEventsClick(object sender, EventArgs e)
        {
            DialogResult confirmation = FlexibleMessageBox.Show(
                UserInterfaceStrings.AreYouSureYouWantToDeleteAllPreviouslySynchronizedEventsFromTheTargetCalendar + "\n\n" + UserInterfaceStrings.NoteSynchronizationWillStopAndTheProgramWillClose,
                "Outlook Calendar Sync",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if(confirmation == DialogResult.Yes)
            {
                //Ensure that periodic checks for "still running" are deactivated
                _stillRunningInfoNeeded = false;

                // Only this flag is set here; No leaves every state unchanged.
                Program.ClearTargetCalendarEventsAndExitRequested = true;
            }
        }

        /// <summary>
        /// Set the tray icon tooltip to the product name followed by the given text.
        /// </summary>
        /// <param name="text">The text to set as tooltip.</param>
        private void UpdateTrayIconToolTip(string text)
        {
            // NotifyIcon accepts at most 63 characters and throws on longer texts.
            var toolTip = "Outlook Calendar Sync" + Environment.NewLine + text;
            // On Windows the prefix plus the two-character newline takes 23 characters, so at most
            // 40 characters of the given text survive; any longer text is cut off at the 63rd
            // character.
            _trayIcon.Text = toolTip.Length > 63 ? toolTip.Substring(0, 63) : toolTip;
        }

        /// <summary>
        /// Showing the window again by restoring or maximizing it turns the UI flag back on;
        /// minimizing is ignored here.
        /// </summary>
        private void OnFormResize(object sender, EventArgs e)
        {
            if(WindowState == FormWindowState.Normal || WindowState == FormWindowState.Maximized)
            {
                if(!ShowUI)
                {
                    ShowUI = true;
                }
            }
        }

        /// <summary>
        /// Escape goes through `Close`, so `OnFormClosing` decides whether the window only hides or
        /// the program exits.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if(keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            // All other keys keep the default form handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }


        /// <summary>
        /// Prevent the form from closing and instead hide it, unless the application exits or
        /// Windows shuts down
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close is intercepted; application exit, Windows shutdown and other close
            // reasons let the form close normally.
            if(e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            // Cancelling keeps the form alive, so it is only hidden and can be shown again from
            // the tray.
            e.Cancel = true;
            ShowUI = false;

            // The program exits when the iCloud username or password hash is blank, or when the
            // provider login result is unknown (null) or false.
            if(
                string.IsNullOrWhiteSpace(Program.CalendarSyncSettings.ICloud.Username) ||
                string.IsNullOrWhiteSpace(Program.CalendarSyncSettings.ICloud.PasswordHash) ||
                !_calendarProviderLoginSuccessful.HasValue ||
                !_calendarProviderLoginSuccessful.Value)
            {
                //Stop background activities
                _syncMonitoringEnabled = false;
                // The monitor timer is stopped and released before `Program.Exit` so it cannot
                // fire during shutdown; the null-conditional calls tolerate a timer that was never
                // created.
                _syncMonitorTimer?.Stop();
                _syncMonitorTimer?.Dispose();
                // Setting the field to null keeps later code from touching the disposed timer.
                _syncMonitorTimer = null;

                Program.Exit();
            }

            // Reached on the hiding path and also after `Program.Exit` returns.
            ShowStillRunningInfoIfNeeded();
        }

        /// <summary>
        /// Click event for the target calendar login button.
        /// Connects to the selected target calendar provider to perform pre-checks.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private async void OnButtonTargetCalendarLoginClick(object sender, EventArgs e)
        {
            // The provider type is read once, so every branch and every await in this handler
            // works on the same provider even if the selection changes meanwhile.
            CalendarProviderType providerType = _calendarSyncSettings.ProviderType;
            // Waits up to 10 seconds for a matching provider; without one, the button and the
            // status line both show the connection error and nothing is authenticated.
            if(!EnsureCalendarProviderReady(providerType))
            {
                UpdateInputErrorStatus(_btnTargetCalendarLogin, UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarErrorProvider);
                UpdateStatusText(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, true);
                return;
            }

            switch(providerType)
            {
                case CalendarProviderType.Apple_iCloud:
                    // The credentials are captured first so the code can tell whether
                    // authentication changed them.
                    string oldUserName = _calendarSyncSettings.ICloud.Username;
                    string oldPasswordHash = _calendarSyncSettings.ICloud.PasswordHash;

                    // Passing true makes the provider authenticate, and the comparison below
                    // treats any change to the stored iCloud username or password hash as a new
                    // login.
                    bool isLoggedIn = await _calendarProvider.AuthenticateAsync(true);
                    // If neither value changed, nothing is saved and no status is updated, even
                    // when `isLoggedIn` is false.
                    if(oldUserName != _calendarSyncSettings.ICloud.Username || oldPasswordHash != _calendarSyncSettings.ICloud.PasswordHash)
                    {
                        // Saves the changed credentials, reloads them into the controls and
                        // rebuilds the provider; this runs before the result check, so a failed
                        // login is saved as well.
                        Program.SaveSettings(_calendarSyncSettings, true, true);
                        LoadSettings();
                        InitializeCalendarProvider(null);

                        if(isLoggedIn)
                        {
                            UpdateInputErrorStatus(_btnTargetCalendarLogin, string.Empty);

                            UpdateStatusText(string.Empty, true);
                            // A successful login asks the running sync to cancel, so the next sync
                            // uses the new login.
                            _cancelSyncRequested = true;
                        }
                        else
                        {
                            UpdateInputErrorStatus(_btnTargetCalendarLogin, UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarErrorProvider);
                            UpdateStatusText(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, true);
                        }
                    }
                    break;
                // Google needs client secrets before authentication, so they are fetched or taken
                // from the cache first.
                case CalendarProviderType.Google:
                    UpdateStatusText(UserInterfaceStrings.LoginToTargetCalendar + "...", true);

                    // Without secrets the handler shows the connection error and returns without
                    // trying to authenticate.
                    if(!await InitializeGoogleClientSecrets())
                    {
                        UpdateInputErrorStatus(_btnTargetCalendarLogin, UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarErrorProvider);
                        UpdateStatusText(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, true);
                        return;
                    }

                    // Unlike the iCloud branch, settings are saved only when the login succeeds.
                    bool loginSucceeded = await _calendarProvider.AuthenticateAsync(true);
                    if(loginSucceeded)
                    {
                        Program.SaveSettings(_calendarSyncSettings, true, true);
                        LoadSettings();
                        InitializeCalendarProvider(null);

                        UpdateInputErrorStatus(_btnTargetCalendarLogin, string.Empty);
                        UpdateStatusText(string.Empty, true);
                        _cancelSyncRequested = true;
                    }
                    else
                    {
                        UpdateInputErrorStatus(_btnTargetCalendarLogin, UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarErrorProvider);
                        UpdateStatusText(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Waits for a provider of the requested type, starting its initialization if needed, and
        /// reports whether one is now present. Both waits share one 10-second deadline and poll
        /// every 100 ms: if the first wait uses 7 seconds, the second gets at most 3.
        /// </summary>
        private bool EnsureCalendarProviderReady(CalendarProviderType providerType)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);

            // Waits for any initialization that is already running before checking the type, so a
            // second initialization is not started on top of it.
            while(_calendarProviderInitInProgress && DateTime.Now < deadline)
            {
                Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
            }

            // A new initialization is started only when there is no provider or it has a different
            // type; a matching provider is kept.
            if(_calendarProvider == null || _calendarProvider.ProviderType != providerType)
            {
                InitializeCalendarProvider(providerType);
                
                while(_calendarProviderInitInProgress && DateTime.Now < deadline)
                {
                    Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
                }
            }

            // Readiness checks only that the provider exists and has the right type;
            // initialization may still be running when the deadline passes.
            bool ready = _calendarProvider != null && _calendarProvider.ProviderType == providerType;
            if(!ready)
            {
                _logger.LogError(WithThreadId($"Calendar provider '{providerType}' is not ready"));
            }
            return ready;
        }

        /// <summary>
        /// Makes sure Google client secrets exist: they are fetched from the licensing service only
        /// when `ConnectionHash` is blank, then stored encrypted in the settings, so later calls
        /// return true without a network request.
        /// </summary>
        private async Task<bool> InitializeGoogleClientSecrets()
        {
            if(string.IsNullOrWhiteSpace(_calendarSyncSettings.Google.ConnectionHash))
            {
                try
                {
                    // The request runs on a worker task and is polled every 100 ms with
                    // `WaitNonblocking`, so the UI keeps handling messages while it waits; the
                    // query code is a decrypted value passed through unchanged.
                    Task<HttpResponseMessage> sendRequestTask = Task.Run(() => Program.SendRequestAsync(HttpMethod.Get, Program.GetLicensingServiceEndpoint() + "/GetGoogleClientCredentials?code=" + Program.Decrypt(Program.GetGoogleClientCredentialsKey)));
                    while(!sendRequestTask.IsCompleted)
                    {
                        Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
                    }
                    // `Result` no longer blocks because the task has completed; a faulted request
                    // throws here and ends in the catch below.
                    HttpResponseMessage response = sendRequestTask.Result;
                    if(!response.IsSuccessStatusCode)
                    {
                        // A non-success status is turned into an exception so every failure goes
                        // through the single catch and returns false.
                        throw new ApplicationException("Failed to get connection info for Google Calendar");
                    }

                    string clientSecrets = await response.Content.ReadAsStringAsync();
                    // The response body is encrypted before it is stored, and then saved at once
                    // so the next call finds it cached.
                    _calendarSyncSettings.Google.ConnectionHash = PasswordHelpers.EncryptString(clientSecrets);
                    Program.SaveSettings(_calendarSyncSettings, true, true);
                }
                catch(Exception)
                {
                    // Any failure, whether network, HTTP status, decryption or saving, leads here;
                    // the exception details are not logged, and false makes the caller show the
                    // connection error.
                    _logger.LogError(WithThreadId("Error occurred while getting connection info for Google Calendar"));
                    return false;
                }
            }

            // True means the secrets were already cached or have just been fetched and saved.
            return true;
        }

        /// <summary>
        /// Apply the transformation patterns for one calendar event entry.
        /// </summary>
        /// <param name="title">The entry title to modify</param>
        /// <returns>The transformed title</returns>
        private string ApplyTransformationPatterns(string title)
        {
            // Passes the current license status along with the patterns, so the helper can take
            // the license into account when transforming titles.
            return CalendarHelpers.ApplyTransformationPatterns(title, _calendarSyncSettings.TransformationPatterns, _licenseInfo.Status);
        }

        /// <summary>
        /// Handle changing the replace all titles toggle state.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnCbReplaceAllTitlesCheckedChanged(object sender, EventArgs e)
        {
            // Checks whether the replace all entry is present, matching on
            // `Program.ReplaceAllPatternSearch`.
            bool replaceAllPatternExists = _calendarSyncSettings.TransformationPatterns.Any(p => p.Search.Equals(Program.ReplaceAllPatternSearch));

            // Adding happens only when the box is checked and the entry is missing, so toggling
            // never creates duplicates; the entry goes to index 0 ahead of the user's patterns,
            // with the busy text as its replacement.
            if(_cbReplaceAllTitles.Checked && !replaceAllPatternExists)
            {
                //Add a search and replace pattern in the transformation list
                _calendarSyncSettings.TransformationPatterns.Insert(0, new TransformationPattern { Search = Program.ReplaceAllPatternSearch, Replace = UserInterfaceStrings.Busy });
            }
            else if(!_cbReplaceAllTitles.Checked && replaceAllPatternExists)
            {
                //Remove all counterparts of the search and replace pattern in the transformation list
                int index;
                // `FindIndex` is repeated after each removal because `RemoveAt` shifts the later
                // entries; the loop ends when it returns -1.
                while((index = _calendarSyncSettings.TransformationPatterns.FindIndex(p => p.Search.Equals(Program.ReplaceAllPatternSearch))) >= 0)
                {
                    _calendarSyncSettings.TransformationPatterns.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Handle changing the replace all titles toggle state with a disclaimer.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private async void OnCbReplaceAllTitlesCheckedChangedWithDisclaimer(object sender, EventArgs e)
        {
            //Only perform on deactivation, not on activation
            if(!_cbReplaceAllTitles.Checked)
            {
                // The `finally` block restores the checkbox both after a confirmed change and
                // after a revert.
                try
                {
                    // The checkbox is disabled while the disclaimer is open so it cannot be
                    // toggled again in the meantime.
                    _cbReplaceAllTitles.Enabled = false;
                    // The dialog runs on a worker task; `ConfigureAwait(true)` resumes on the UI
                    // thread, which the control access below requires.
                    if(await Task.Run(() => FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.DisclaimerTitleMayContainSensitiveInfo, "Outlook Calendar Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)).ConfigureAwait(true) == DialogResult.Yes)
                    {
                        // Yes applies the unchecked state, which removes the replace all entries.
                        OnCbReplaceAllTitlesCheckedChanged(sender, e);
                        return; //If confirmed, keep the state
                    }
                    else
                    {
                        // No reverts the box; setting `Checked` raises `CheckedChanged` again with
                        // the box checked, and the pattern list is left unchanged.
                        _cbReplaceAllTitles.Checked = true;
                    }
                }
                finally
                {
                    _cbReplaceAllTitles.Enabled = true;
                    _cbReplaceAllTitles.Focus();
                }
            }
            else
            {
                //Keep the state
                OnCbReplaceAllTitlesCheckedChanged(sender, e);
            }
        }

        /// <summary>
        /// Handle changing the don't remove earlier state.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnCbDontRemoveOlderPastEventsCheckedChanged(object sender, EventArgs e)
        {
            // Copies the checkbox state straight into the working settings.
            _calendarSyncSettings.DontRemoveOlderPastEvents = _cbDontRemoveOlderPastEvents.Checked;
        }

        /// <summary>
        /// Handle changing the don't update earlier state.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnCbDontUpdatePastEventsAtAllCheckedChanged(object sender, EventArgs e)
        {
            // "Don't update past events at all" implies the older option, so that option is forced
            // on and locked while this one is checked.
            if(_cbDontUpdatePastEventsAtAll.Checked)
            {
                //Force start date to today. By default this option means to NOT delete/update events before today.
                _cbDontRemoveOlderPastEvents.Checked = true;
                // The value is also written here directly, so the settings match the forced
                // checkbox state.
                _calendarSyncSettings.DontRemoveOlderPastEvents = _cbDontRemoveOlderPastEvents.Checked;
                _cbDontRemoveOlderPastEvents.Enabled = false;
            }
            else
            {
                // Unchecking only unlocks the other option and leaves it checked; the user has to
                // clear it separately.
                _cbDontRemoveOlderPastEvents.Enabled = true;
            }

            // Written last so this holds for both branches.
            _calendarSyncSettings.DontUpdatePastEventsAtAll = _cbDontUpdatePastEventsAtAll.Checked;
        }

        /// <summary>
        /// Handle clicking on the sync days fixed value links.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnLnkNumDaysLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            //Past days
            if(sender == _lnkNumPastDaysOneWeek)
            {
                // Setting `Value` raises the control's `ValueChanged`, and NumericUpDown throws if
                // the value lies outside its Minimum–Maximum range, so every preset must fit the
                // control's limits.
                _numPastDays.Value = 7;
            }
            else if(sender == _lnkNumPastDaysOneMonth)
            {
                // The month preset uses the shared warning threshold constant, the same one the
                // future month link uses.
                _numPastDays.Value = Constants.FutureSyncDaysWarningThreshold;
            }
            else if(sender == _lnkNumPastDaysSixMonths)
            {
                _numPastDays.Value = 180;
            }
            else if(sender == _lnkNumPastDaysOneYear)
            {
                _numPastDays.Value = 365;
            }
            else if(sender == _lnkNumPastDaysAllTime)
            {
                // The all time preset is 100 × 365 = 36,500 days, so the control's Maximum must
                // allow at least that.
                _numPastDays.Value = 100 * 365;
            }

            //Future days
            else if(sender == _lnkNumFutureDaysOneWeek)
            {
                _numFutureDays.Value = 7;
            }
            else if(sender == _lnkNumFutureDaysOneMonth)
            {
                // Since this equals the threshold and the warning below checks for a strictly
                // greater value, this preset alone does not trigger the long period warning.
                _numFutureDays.Value = Constants.FutureSyncDaysWarningThreshold;
            }
            else if(sender == _lnkNumFutureDaysSixMonths)
            {
                _numFutureDays.Value = 180;
            }
            else if(sender == _lnkNumFutureDaysOneYear)
            {
                _numFutureDays.Value = 365;
            }
            else if(sender == _lnkNumFutureDaysAllTime)
            {
                // 36,500 days, the same as the past all time preset.
                _numFutureDays.Value = 100 * 365;
            }
        }

        /// <summary>
        /// Handle hitting the reset button.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnButtonResetClick(object sender, EventArgs e)
        {
            //Restore the current configuration data
            LoadSettings();
        }

        /// <summary>
        /// Handling hitting the save button. Saves all settings and restarts the syncing.
        /// </summary>
        private async void OnButtonSaveClick(object sender, EventArgs e)
        {
            //Always visual feedback - even when not syncing right now
            UpdateStatusText(UserInterfaceStrings.SavingSettings, false, true, TimeSpan.FromSeconds(1));

            // Validity is read from the error provider: any non-empty error text on either ignore
            // box blocks the save further down.
            bool isValidSubjectIgnore = true;
            bool isValidOrganizerIgnore = true;
            isValidSubjectIgnore = string.IsNullOrEmpty(_errorProvider.GetError(_txtSubjectIgnore));
            isValidOrganizerIgnore = string.IsNullOrEmpty(_errorProvider.GetError(_txtOrganizerIgnore));
            // Stays true in this handler; it is part of the final condition.
            bool targetCalendarConnectionValid = true;

            //Register/unregister task
            if(_calendarSyncSettings.RegisterAsTask && !Program.CalendarSyncSettings.RegisterAsTask)
            {
                // The task is registered only when the working copy turns the option on and the
                // persisted settings still have it off, so saving without a change does not
                // register it again.
                try
                {
                    // A false result unchecks the box and the save goes on; an exception instead
                    // shows the error and stops the whole save.
                    if(!TaskSchedulerHelpers.RegisterTask(false, false))
                    {
                        _cbRegisterAsTask.Checked = false;
                    }
                }
                catch(Exception ex)
                {
                    _logger.LogError(WithThreadId("Error occurred while registering the task: " + ex.Message));
                    UpdateInputErrorStatus(_cbRegisterAsTask, UserInterfaceStrings.ErrorOccurredWhileRegisteringTheTask);
                    UpdateStatusText(string.Empty, false);
                    _cbRegisterAsTask.Checked = false;
                    // Returning here leaves every setting unsaved.
                    return;
                }
            }
            else if(!_calendarSyncSettings.RegisterAsTask && Program.CalendarSyncSettings.RegisterAsTask)
            {
                // The mirror case: unregistering happens only when the option goes from on to off.
                try
                {
                    // A false result checks the box again and the save goes on.
                    if(!TaskSchedulerHelpers.UnregisterTask())
                    {
                        _cbRegisterAsTask.Checked = true;
                    }
                }
                catch(Exception ex)
                {
                    _logger.LogError(WithThreadId("Error occurred while unregistering the task: " + ex.Message));
                    UpdateInputErrorStatus(_cbRegisterAsTask, UserInterfaceStrings.ErrorOccurredWhileUnregisteringTheTask);
                    UpdateStatusText(string.Empty, false);
                    _cbRegisterAsTask.Checked = true;
                    // As with registration, an exception stops the whole save.
                    return;
                }
            }

            // Only Google needs this: `CreatedCalendarId` ties the settings to a calendar, so it
            // must be cleared whenever a different calendar may be meant.
            if(_calendarSyncSettings.ProviderType == CalendarProviderType.Google)
            {
                // Clears the id in both the working and the persisted copy and sets the connection
                // check back to unknown (null).
                Action resetCreatedCalendarId = () =>
                {
                    _calendarSyncSettings.Google.CreatedCalendarId = string.Empty;
                    Program.CalendarSyncSettings.Google.CreatedCalendarId = string.Empty;
                    _targetCalendarConnectionValid = null;
                };

                // A name that differs from the persisted one always drops the stored id.
                if(!_calendarSyncSettings.CalendarName.Equals(Program.CalendarSyncSettings.CalendarName))
                {
                    resetCreatedCalendarId();
                }
                else if(_targetCalendarNameHasPotentiallyChanged)
                {
                    // The default is No, so with no stored id the reset still runs; it only clears
                    // values that are already blank.
                    DialogResult useExistingCalendarRes = DialogResult.No;
                    if(!string.IsNullOrWhiteSpace(_calendarSyncSettings.Google.CreatedCalendarId))
                    {
                        // With a stored id and a possibly re-entered name, the user chooses to
                        // reuse that calendar or drop the id.
                        useExistingCalendarRes = FlexibleMessageBox.Show(UserInterfaceStrings.ACalendarWithThisNameAlreadyExistsWouldYouLikeToUseIt, "Outlook Calendar Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    }
                    if(useExistingCalendarRes == DialogResult.No)
                    {
                        resetCreatedCalendarId();
                    }
                }
            }

            // If either ignore box has an error, nothing is saved and the only feedback is the
            // saving status, which was shown for one second.
            if(isValidSubjectIgnore && isValidOrganizerIgnore && targetCalendarConnectionValid)
            {
                //All ok -> save -> potentially with all errors marked
                UpdateInputErrorStatus(_txtTargetCalendarName, string.Empty);
                // Clears old errors on the calendar name and login button, since a save that gets
                // this far counts as valid.
                UpdateInputErrorStatus(_btnTargetCalendarLogin, string.Empty);

                //Save the new settings 

                Program.SaveSettings(_calendarSyncSettings, false, false);
                // Reset after the save so the next Save does not ask about reusing the calendar
                // unless the name box is entered again.
                _targetCalendarNameHasPotentiallyChanged = false;
                // Reloading and rebuilding the provider make the controls and the provider follow
                // the settings that were just saved.
                LoadSettings();
                InitializeCalendarProvider(null);
                UpdateStatusText(string.Empty);
            }
        }

        /// <summary>
        /// Hande hitting the hide button.
        /// </summary>
        private void OnButtonCloseClick(object sender, EventArgs e)
        {
            // Hides the window without closing it, like the user-close path in `OnFormClosing` but
            // with no exit check.
            ShowUI = false;

            ShowStillRunningInfoIfNeeded();
        }

        /// <summary>
        /// The instance handler forwards to the static one, so other forms can use the same link
        /// handling.
        /// </summary>
        internal void OnRichTextBoxLinkClicked(object sender, LinkClickedEventArgs e)
        {
            OnRichTextBoxLinkClickedShared(sender, e);
        }

        internal static void OnRichTextBoxLinkClickedShared(object sender, LinkClickedEventArgs e)
        {
            // Opens the clicked link text through the shell with the "open" verb, the user profile
            // loaded and a fixed working directory.
            Process.Start(new ProcessStartInfo { FileName = e.LinkText, UseShellExecute = true, Verb = "open", LoadUserProfile = true, WorkingDirectory = @"C:\Windows\System32" });
        }

        /// <summary>
        /// Handle adding list entries to the organizer ignore list.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnTxtOrganizerIgnoreTextChanged(object sender, EventArgs e)
        {
            // Splits on `Environment.NewLine` and drops empty lines, so "a\r\n\r\nb" becomes ["a",
            // "b"]; lines holding only spaces are kept as patterns.
            _calendarSyncSettings.OrganizerIgnorePatterns = _txtOrganizerIgnore.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Handle adding list entries to the subject ignore list.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnTxtSubjectIgnoreTextChanged(object sender, EventArgs e)
        {
            // Split the same way as the organizer list, so blank lines are dropped and
            // whitespace-only lines are kept.
            _calendarSyncSettings.SubjectIgnorePatterns = _txtSubjectIgnore.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Handle entering text into the target calendar name box.
        /// Important for Google, so that the calendar change can be populated for
        /// the new calendar settings.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnTxtTargetCalendarNameEnter(object sender, EventArgs e)
        {
            // Entering the box counts as a possible change even without typing, so the next Google
            // save asks whether to reuse the stored calendar.
            _targetCalendarNameHasPotentiallyChanged = true;
        }

        /// <summary>
        /// Handle susbsequent entering of the same target calendar name again.
        /// Important for Google, so that the calendar change can be populated for
        /// the new calendar settings.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnTxtTargetCalendarTextChanged(object sender, EventArgs e)
        {
            // Typing also sets the flag and copies the name, so Save can compare it with the
            // persisted name.
            _targetCalendarNameHasPotentiallyChanged = true;
            _calendarSyncSettings.CalendarName = _txtTargetCalendarName.Text;

            //Populate tooltip
            _toolTip.SetToolTip(_txtTargetCalendarName, UserInterfaceStrings.NameOfTheTargetCalendarToSyncToToolTip + "'" + _txtTargetCalendarName.Text + "'");
        }

        /// <summary>
        /// Changing the number of future days to sync.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnNumFutureDaysValueChanged(object sender, EventArgs e)
        {
            // The decimal value is cast to int, which drops any fraction.
            _calendarSyncSettings.FutureDaysToSync = (int)_numFutureDays.Value;
            //Populate tooltip
            _toolTip.SetToolTip(_numFutureDays, UserInterfaceStrings.TheNumberOfFutureDaysToSyncEventsForToolTip + _numFutureDays.Value.ToString() + UserInterfaceStrings.Days);

            //Show a message box to inform the user about potential performance impacts when choosing periods that are too long.
            if(_numFutureDays.Value > Constants.FutureSyncDaysWarningThreshold && !_syncLongPeriodWarningShown)
            {
                // `_syncLongPeriodWarningShown` is shared with the past days handler, so the
                // warning appears once in total, not once per control.
                _syncLongPeriodWarningShown = true;
                // The handler returns before the dialog opens: a worker task marshals the `Show`
                // call back to the UI thread with `Invoke`, and the worker stays blocked until the
                // dialog is closed.
                _ = Task.Run(() => Invoke(new MethodInvoker(() => FlexibleMessageBox.Show(UserInterfaceStrings.LongSyncPeriodSlowsProcessAndImpactsDataPrivacy, "Outlook Calendar Sync", icon: MessageBoxIcon.Warning))));
            }
        }

        /// <summary>
        /// Changing the number of past days to sync.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnNumPastDaysValueChanged(object sender, EventArgs e)
        {
            // Same pattern as the future days handler, but compared against
            // `PastSyncDaysWarningThreshold`.
            _calendarSyncSettings.PastDaysToSync = (int)_numPastDays.Value;
            //Populate tooltip
            _toolTip.SetToolTip(_numPastDays, UserInterfaceStrings.TheNumberOfPastDaysToSyncEventsForToolTip + _numPastDays.Value.ToString() + UserInterfaceStrings.Days);

            //Show a message box to inform the user about potential performance impacts when choosing periods that are too long.
            if(_numPastDays.Value > PastSyncDaysWarningThreshold && !_syncLongPeriodWarningShown)
            {
                _syncLongPeriodWarningShown = true;
                // Shows the same single warning as the future days handler, through the same
                // worker and Invoke path.
                _ = Task.Run(() => Invoke(new MethodInvoker(() => FlexibleMessageBox.Show(UserInterfaceStrings.LongSyncPeriodSlowsProcessAndImpactsDataPrivacy, "Outlook Calendar Sync", icon: MessageBoxIcon.Warning))));
            }
        }

        private void OnDtpSyncEndTimeValueChanged(object sender, EventArgs e)
        {
            // `TimeOnly.FromDateTime` keeps only the time of day, so the picker's date part is
            // ignored.
            _calendarSyncSettings.SyncEndTime = TimeOnly.FromDateTime(_dtpSyncEndTime.Value);
            //Populate tooltip
            _toolTip.SetToolTip(_dtpSyncEndTime, UserInterfaceStrings.TimeOfDayToEndRegularSyncsToolTip + _dtpSyncEndTime.Value.ToShortTimeString());
        }

        private void OnDtpSyncStartTimeValueChanged(object sender, EventArgs e)
        {
            // Same conversion as the end time: the date part of the picker value is dropped.
            _calendarSyncSettings.SyncStartTime = TimeOnly.FromDateTime(_dtpSyncStartTime.Value);
            //Populate tooltip
            _toolTip.SetToolTip(_dtpSyncStartTime, UserInterfaceStrings.TimeOfDayToStartRegularSyncsToolTip + _dtpSyncStartTime.Value.ToShortTimeString());
        }

        private void OnNumSyncIntervalValueChanged(object sender, EventArgs e)
        {
            // The decimal value is cast to int, which drops any fraction.
            _calendarSyncSettings.SyncIntervalInMinutes = (int)_numSyncInterval.Value;
            //Populate tooltip
            _toolTip.SetToolTip(_numSyncInterval, UserInterfaceStrings.SyncIntervalInMinutesToolTip + _numSyncInterval.Value.ToString() + UserInterfaceStrings.Minutes);
        }

        private void OnCboCalendarProviderSelectedValueChanged(object sender, EventArgs e)
        {
            // The selection can be null, for example while the list is being filled, and then
            // there is nothing to store.
            if(_cboCalendarProvider.SelectedItem == null)
            {
                return;
            }

            // The items are expected to be `CalendarProviderTypeInfo`; any other item type makes
            // this cast throw.
            CalendarProviderTypeInfo selectedProvider = (CalendarProviderTypeInfo)_cboCalendarProvider.SelectedItem;
            _calendarSyncSettings.ProviderType = selectedProvider.Type;

            // iCloud gets a configure text because its login is set up through its own dialog, and
            // every other provider gets the generic login text.
            if(_calendarSyncSettings.ProviderType == CalendarProviderType.Apple_iCloud)
            {
                _btnTargetCalendarLogin.Text = UserInterfaceStrings.ConfigureICloudLogin;
            }
            else
            {
                _btnTargetCalendarLogin.Text = UserInterfaceStrings.LoginToTargetCalendar;
            }
        }

        private void OnCbExcludeLocationsCheckedChanged(object sender, EventArgs e)
        {
            _calendarSyncSettings.ExcludeLocations = _cbExcludeLocations.Checked;
        }

        /// <summary>
        /// Same disclaimer flow as the replace all titles box: only unchecking asks for
        /// confirmation, and No checks the box again.
        /// </summary>
        private async void OnCbExcludeLocationsCheckedChangedWithDisclaimer(object sender, EventArgs e)
        {
            //Only perform on deactivation, not on activation
            if(!_cbExcludeLocations.Checked)
            {
                try
                {
                    _cbExcludeLocations.Enabled = false;
                    // `ConfigureAwait(true)` brings execution back to the UI thread before the
                    // checkbox is changed.
                    if(await Task.Run(() => FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.DisclaimerLocationMayContainSensitiveInfo, "Outlook Calendar Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)).ConfigureAwait(true) == DialogResult.Yes)
                    {
                        OnCbExcludeLocationsCheckedChanged(sender, e);
                        return; //If confirmed, keep the state
                    }
                    else
                    {
                        _cbExcludeLocations.Checked = true;
                    }
                }
                finally
                {
                    _cbExcludeLocations.Enabled = true;
                    _cbExcludeLocations.Focus();
                }
            }
            else
            {
                //Keep the state
                OnCbExcludeLocationsCheckedChanged(sender, e);
            }
        }

        private void OnCbRegisterAsTaskCheckedChanged(object sender, EventArgs e)
        {
            // Any toggle clears the error set by a failed registration or unregistration in
            // `OnButtonSaveClick`.
            _errorProvider.SetError(_cbRegisterAsTask, string.Empty);
            _calendarSyncSettings.RegisterAsTask = _cbRegisterAsTask.Checked;
        }
    }
}
