/*
 * Keeps the main form's status line, its two regex ignore lists and its settings controls in step
 * with program state, and connects to Outlook over COM. Status and input-error updates can come
 * from any thread; UpdateStatusText and UpdateInputErrorStatus re-run themselves on the UI thread
 * before touching controls. LoadSettings builds the form's settings object and then fills every
 * control from it through UpdateControlsForSyncSettings. InitializeOutlookComObjects fills
 * _outlookApp, _outlookNamespace and _calendarFolder in that order, and IsOutlookConnected needs
 * all three set and a live application before it reports a connection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using OutlookCalendarSync.Resources;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OutlookCalendarSync
{
    public partial class Main : Form
    {
        #region UI Controls

        private void OnTxtStatusTextTextChanged(object sender, EventArgs e)
        {
            // Runs on every text change, so the status box grows or shrinks to fit each new
            // message.
            AdjustTextBoxHeight(_txtStatusText);
        }

        private void AdjustTextBoxHeight(TextBox textBox)
        {
            // Width is fixed to the box's current width and height is unbounded, so with WordBreak
            // the measured height counts the wrapped lines; a measured 45 gives a box 55 high.
            var preferredSize = TextRenderer.MeasureText(textBox.Text, textBox.Font, new Size(textBox.Width, int.MaxValue), TextFormatFlags.WordBreak);
            textBox.Height = preferredSize.Height + 10; // Adding some padding
        }

        private void OnTxtSubjectIgnoreValidating(object sender, CancelEventArgs e)
        {
            bool inputIsValid = true;
            string invalidPattern = string.Empty;

            try
            {
                // Each line is one pattern; empty lines are dropped here and whitespace-only lines
                // are skipped below.
                foreach (var p in _txtSubjectIgnore.Text.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    // The pattern is stored before it is tested, so after an exception this
                    // variable holds the line that failed.
                    invalidPattern = p;
                    // An invalid pattern makes Regex.IsMatch throw, which ends the loop at the
                    // first bad line; the match result itself is discarded.
                    _ = Regex.IsMatch("Test", p); // Only for checking regular expression validity
                }
            }
            catch (Exception)
            {
                inputIsValid = false;
                _logger.LogError("Invalid regular expression in the subject ignore patterns");
            }

            if (!inputIsValid)
            {
                UpdateInputErrorStatus(_txtSubjectIgnore, UserInterfaceStrings.InvalidRegularExpressionPatternErrorProvider);

                // Cancelling validation keeps focus in the text box until the patterns are
                // corrected.
                e.Cancel = true;
                // Highlights the first occurrence of the failing pattern's text in the box.
                _txtSubjectIgnore.Select(_txtSubjectIgnore.Text.IndexOf(invalidPattern), invalidPattern.Length);
            }
            else
            {
                UpdateInputErrorStatus(_txtSubjectIgnore, string.Empty);
            }
        }

        private void OnTxtSubjectIgnoreValidated(object sender, EventArgs e)
        {
            // Validated is raised only when Validating was not cancelled, so any earlier error
            // mark is cleared here.
            UpdateInputErrorStatus(_txtSubjectIgnore, string.Empty);
        }

        private void OnTxtOrganizerIgnoreValidating(object sender, CancelEventArgs e)
        {
            bool inputIsValid = true;
            string invalidPattern = string.Empty;

            try
            {
                // Same check as the subject list: each non-blank line must be a valid regular
                // expression.
                foreach (var p in _txtOrganizerIgnore.Text.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    invalidPattern = p;
                    _ = Regex.IsMatch("Test", p); // Only for checking regular expression validity
                }
            }
            catch (Exception)
            {
                inputIsValid = false;
                _logger.LogError("Invalid regular expression in the organizer ignore patterns");
            }

            if (!inputIsValid)
            {
                UpdateInputErrorStatus(_txtOrganizerIgnore, UserInterfaceStrings.InvalidRegularExpressionPatternErrorProvider);

                e.Cancel = true;
                _txtOrganizerIgnore.Select(_txtOrganizerIgnore.Text.IndexOf(invalidPattern), invalidPattern.Length);
            }
            else
            {
                UpdateInputErrorStatus(_txtOrganizerIgnore, string.Empty);
            }
        }

        private void OnTxtOrganizerIgnoreValidated(object sender, EventArgs e)
        {
            UpdateInputErrorStatus(_txtOrganizerIgnore, string.Empty);
        }
        #endregion UI Controls

        /// <summary>
        /// Updates the text in the status text box.
        /// </summary>
        /// <param name="text">The new status text.</param>
        /// <param name="isError">Determines whether to skip the login check.</param>
        /// <param name="isFinished">Determines whether to wait for a certain time after updating the status.</param>
        /// <param name="waitTime">Determines the status time to wait.</param>
        private void UpdateStatusText(string text, bool isError = false, bool isFinished = false, TimeSpan waitTime = default)
        {
            // The default TimeSpan is zero, so passing TimeSpan.Zero explicitly also yields the
            // two-second wait.
            if (waitTime == default)
            {
                waitTime = TimeSpan.FromSeconds(2); // Default wait time
            }

            if (InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so a background caller does not
                // wait for the text update or the finished wait.
                BeginInvoke(new Action(() => { UpdateStatusText(text, isError, isFinished, waitTime); }));
                return;
            }

            // The tray tooltip is updated before the login check, so it still shows the text when
            // the status box is suppressed.
            UpdateTrayIconToolTip(text);

            // A null value means no login result yet; only an explicit failed login hides
            // non-error statuses.
            if (_calendarProviderLoginSuccessful.HasValue && !_calendarProviderLoginSuccessful.Value && !isError)
            {
                // Login failed, so no real status is visible
                return;
            }

            // The colour depends only on the error prefix appearing anywhere in the text, ignoring
            // case; isError does not affect it.
            if (text.Contains(UserInterfaceStrings.ErrorStatusTextPrefix, StringComparison.OrdinalIgnoreCase))
            {
                _txtStatusText.ForeColor = Color.Red;
            }
            else
            {
                _txtStatusText.ForeColor = SystemColors.ControlText;
            }

            _txtStatusText.Text = text;

            if (isFinished)
            {
                // Only finished statuses pass waitTime on, after the text has been set.
                Program.WaitNonblocking(waitTime);
            }
        }

        private void UpdateInputErrorStatus(Control control, string message)
        {
            // A null control is ignored instead of reaching the error provider.
            if (control == null) return;

            if (InvokeRequired)
            {
                // Invoke is synchronous, unlike UpdateStatusText, so the error mark is set before
                // this call returns.
                Invoke(new Action(() => { UpdateInputErrorStatus(control, message); }));
                return;
            }

            // The message is trimmed; an empty string removes the error mark from the control.
            _errorProvider.SetError(control, message.Trim());
        }

        private void ShowStillRunningInfoIfNeeded()
        {
            // The flag is cleared after the message is scheduled, so later calls return here.
            if (!_stillRunningInfoNeeded) return;

            var msg = ApplicationProductName + UserInterfaceStrings.ProgramStillRunningDisclaimer;
            // The message box is started on a pool thread and not awaited, so this method returns
            // without waiting for the user.
            _ = Task.Run(() => FlexibleMessageBox.ShowAsync(null, msg, ApplicationProductName, MessageBoxButtons.OK, MessageBoxIcon.Information));

            _stillRunningInfoNeeded = false;
        }

        #region Form methods

        /// <summary>
        /// Loads all available settings and configures respective UI controls.
        /// </summary>
        private void LoadSettings()
        {

            // The form works on a new settings instance constructed from the program-wide
            // settings.
            _calendarSyncSettings = new CalendarSyncSettings(Program.CalendarSyncSettings);

            // Either period above its threshold marks the long-period warning as already shown;
            // past and future days use separate thresholds.
            if (_calendarSyncSettings.PastDaysToSync > PastSyncDaysWarningThreshold) _syncLongPeriodWarningShown = true;
            if (_calendarSyncSettings.FutureDaysToSync > Constants.FutureSyncDaysWarningThreshold) _syncLongPeriodWarningShown = true;


            // The provider type as loaded is recorded in its own field.
            _calendarProviderTypeBeforeSave = _calendarSyncSettings.ProviderType;

            UpdateControlsForSyncSettings();
        }

        /// <summary>
        /// Updates conrols according to <see cref="CalendarSyncSettings"/>.
        /// </summary>
        private void UpdateControlsForSyncSettings()
        {
            Action action = () =>
            {
                _numSyncInterval.Value = _calendarSyncSettings.SyncIntervalInMinutes;
                // The pickers need a full DateTime, so the stored time of day is placed on today's
                // date.
                _dtpSyncStartTime.Value = DateOnly.FromDateTime(DateTime.Now).ToDateTime(_calendarSyncSettings.SyncStartTime);
                _dtpSyncEndTime.Value = DateOnly.FromDateTime(DateTime.Now).ToDateTime(_calendarSyncSettings.SyncEndTime);
                _numPastDays.Value = _calendarSyncSettings.PastDaysToSync;
                _cbDontRemoveOlderPastEvents.Checked = _calendarSyncSettings.DontRemoveOlderPastEvents;
                _cbDontUpdatePastEventsAtAll.Checked = _calendarSyncSettings.DontUpdatePastEventsAtAll;
                _numFutureDays.Value = _calendarSyncSettings.FutureDaysToSync;
                _txtTargetCalendarName.Text = _calendarSyncSettings.CalendarName;
                // A null pattern list becomes an empty list, giving an empty text box.
                _txtSubjectIgnore.Text = string.Join(Environment.NewLine, _calendarSyncSettings.SubjectIgnorePatterns ?? new(0));
                _txtOrganizerIgnore.Text = string.Join(Environment.NewLine, _calendarSyncSettings.OrganizerIgnorePatterns ?? new(0));
                _cbRegisterAsTask.Checked = _calendarSyncSettings.RegisterAsTask;
                // Checked when any transformation pattern's search text equals the program's
                // replace-all search value.
                _cbReplaceAllTitles.Checked = _calendarSyncSettings.TransformationPatterns.Any(p => p.Search.Equals(Program.ReplaceAllPatternSearch));
                _cbExcludeLocations.Checked = _calendarSyncSettings.ExcludeLocations;

                // If no listed provider matches the settings type, FirstOrDefault returns null and
                // nothing is selected.
                _cboCalendarProvider.SelectedItem = _cboCalendarProvider.Items.OfType<CalendarProviderTypeInfo>().FirstOrDefault(p => p.Type == _calendarSyncSettings.ProviderType);

                if (_calendarSyncSettings.ProviderType == CalendarProviderType.Apple_iCloud)
                {
                    _btnTargetCalendarLogin.Text = UserInterfaceStrings.ConfigureICloudLogin;
                }
                else
                {
                    _btnTargetCalendarLogin.Text = UserInterfaceStrings.LoginToTargetCalendar;
                }
            };

            // Invoke needs a window handle; before the handle exists, the updates run directly on
            // the calling thread.
            if (IsHandleCreated)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }
        #endregion Form methods

        #region Synchronization methods

        /// <summary>
        /// Determines whether Outlook is running and still operating.
        /// </summary>
        /// <returns><c>true</c> if Outlook is accessible; otherwise <c>false</c>.</returns>
        private bool IsOutlookConnected()
        {
            // All three COM references must be set; any null means no usable connection.
            if (_outlookApp == null) return false;
            if (_outlookNamespace == null) return false;
            if (_calendarFolder == null) return false;

            try
            {
                // Reading a property forces a call into Outlook: COMException is caught when that
                // call fails, InvalidComObjectException when the object has been separated from
                // its COM object.
                _ = _outlookApp.Version; // Check whether Outlook is still running
            }
            catch (COMException)
            {
                return false;
            }
            catch (InvalidComObjectException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the user is currently interacting with Outlook.
        /// </summary>
        /// <returns><c>true</c> if the user is currently interacting with Outlook; otherwise <c>false</c>.</returns>
        private bool IsUserInteractingWithOutlook()
        {
            if (_outlookApp == null) return false;

            var now = DateTime.Now;
            // An interaction detected within the tolerance window still counts, without querying
            // the window system again.
            if (now - _lastOutlookUserInteractionTime < _outlookUserInteractionTimeTolerance) return true;

            try
            {
                // Only the cached Outlook window handles are compared, so an empty cache means no
                // interaction.
                if (_cachedOutlookWindowHandles.Count == 0) return false;

                var foregroundWindow = GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero) return false;

                if (!_cachedOutlookWindowHandles.Contains(foregroundWindow)) return false;

                var plii = new LASTINPUTINFO();
                // cbSize must be set to the structure's size before GetLastInputInfo is called.
                plii.cbSize = (uint)Marshal.SizeOf(plii);
                if (!GetLastInputInfo(ref plii)) return false;

                // Both values are millisecond tick counts; the uint cast keeps the difference
                // right across tick wrap-around. With TickCount 10000 and dwTime 9500, 500 ms have
                // passed, which counts as interaction if the tolerance exceeds 500 ms.
                var isInteracting = (uint)(Environment.TickCount - plii.dwTime) < _outlookUserInteractionTimeTolerance.TotalMilliseconds;

                if (isInteracting)
                {
                    // Recording the time lets calls within the tolerance window return true at the
                    // earlier check.
                    _lastOutlookUserInteractionTime = now;
                }

                return isInteracting;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Initializes instances for interaction with Outlook.
        /// </summary>
        private bool InitializeOutlookComObjects()
        {
            try
            {
                // Any earlier Outlook objects are released before new ones are created.
                ReleaseOutlookComObjects();

                _logger.LogInformation("Starting or connecting to Outlook...");

                _logger.LogDebug("Creating Outlook COM objects");


                var type = OutlookHelpers.GetOutlookType();


                if (type == null)
                {
                    _logger.LogError("Failed to get Outlook application type");
                    return false;
                }

                _outlookApp = Activator.CreateInstance(type);

                // The dialog watcher starts right after the application instance exists and before
                // the namespace and folder are requested.
                StartOutlookModalDialogWatcher();

                Program.WaitNonblocking(TimeSpan.FromSeconds(1));

                _logger.LogInformation("Get access to Outlook calendar...");

                _logger.LogDebug("Retrieving Outlook namespace");
                _outlookNamespace = _outlookApp.GetNamespace("MAPI");

                _logger.LogDebug("Retrieving Outlook calendar folder");
                _calendarFolder = _outlookNamespace.GetDefaultFolder(9); // olFolderCalendar

                // Recurring appointments are included in the calendar items.
                _calendarFolder.Items.IncludeRecurrences = true;


                // Event handlers are registered only after the namespace and calendar folder were
                // obtained.
                RegisterOutlookEventHandlers();

            }
            catch (Exception ex)
            {
                // Any failure in the sequence returns false; fields assigned before the failure
                // keep their values.
                _logger.LogError("Outlook COM objects could not be initialized successfully (" + ex.Message + ")");

                return false;
            }

            return true;
        }
        #endregion Synchronization methods
    }
}
