/*
 * The form runs a background scheduler that keeps the Outlook calendar synced to the chosen iCloud
 * or Google provider. InitializeCalendarProvider replaces the active provider object, clears the
 * login and calendar-check results, and starts SyncScheduler on a pool task if it is not already
 * running. The scheduler's outer loop waits until credentials, login and target calendar are all
 * valid. Its inner loop then runs SyncWorker on the UI thread, waits between syncs and restarts
 * after errors. The flags _cancelSyncRequested, _calendarProviderLoginSuccessful and
 * _targetCalendarConnectionValid connect these parts, and WndProc feeds power and input events
 * into the same state.
 */
using System.Globalization;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using OutlookCalendarSync.Resources;

using TorteTix.VendorCommon;


using MessageBox = FlexibleMessageBox.FlexibleMessageBox;
namespace OutlookCalendarSync;

public partial class Main : Form
{
  /// <summary>
  /// Performs initialization logic for the selected calendar provider.
  /// </summary>
  private void InitializeCalendarProvider(CalendarProviderType? providerType = null)
  {
    // A call that arrives while an initialization is in progress returns immediately; the flag is
    // set below and cleared in the finally block.
    if (_calendarProviderInitInProgress)
    {
      return;
    }
    // With no argument, the provider type stored in the sync settings is used.
    var selectedType = providerType ?? _calendarSyncSettings!.ProviderType;

    // When the requested type is already active, the existing provider keeps its login and
    // calendar-check results.
    if (_calendarProvider != null && _calendarProvider.ProviderType == selectedType)
    {
      return; // No changes needed
    }

    try
    {
      _logger?.LogInformation($"Initializing connection to calendar provider '{selectedType}'...");
      UpdateStatusText(UserInterfaceStrings.InitializingConnection);
      _calendarProviderInitInProgress = true;
      // The cancel request ends the scheduler's current pass, and the one-second wait follows it
      // before the provider object is replaced.
      _cancelSyncRequested = true;


      Program.WaitNonblocking(TimeSpan.FromSeconds(1));

      // Setting both results to null makes the scheduler's outer-loop condition true, so its next
      // pass authenticates and validates the calendar again with the new provider.
      _calendarProviderLoginSuccessful = null;
      _targetCalendarConnectionValid = null;
      // The iCloud case and the default fallback share this step. The new provider is assigned
      // before the old one is disposed, so the field already refers to the new object when Dispose
      // runs.
      Action setup_iCloud = () =>
      {

        // FirstOrDefault gives null when no combo item has this type, which clears the selection.
        this._cboCalendarProvider!.SelectedItem = _cboCalendarProvider.Items.OfType<CalendarProviderTypeInfo>().FirstOrDefault(p => p.Type == CalendarProviderType.Apple_iCloud);
        this._calendarSyncSettings!.ProviderType = CalendarProviderType.Apple_iCloud;
        var oldProvider = _calendarProvider;
        _calendarProvider = new iCloudCalendarProvider(_logger!, this);

        oldProvider?.Dispose();
      };
      switch (selectedType)
      {
        case CalendarProviderType.Apple_iCloud:
          setup_iCloud();
          break;
        case CalendarProviderType.Google:
          this._cboCalendarProvider!.SelectedItem = _cboCalendarProvider.Items.OfType<CalendarProviderTypeInfo>().FirstOrDefault(p => p.Type == CalendarProviderType.Google);
          this._calendarSyncSettings!.ProviderType = CalendarProviderType.Google;
          var oldProvider = _calendarProvider;
          _calendarProvider = new GoogleCalendarProvider(_logger!, this);
          oldProvider?.Dispose();
          break;
        // Any other enum value is logged together with all enum names and then falls back to
        // iCloud, so every branch of the switch leaves a new provider assigned.
        default:
          _logger?.LogError($"Unsupported calendar provider '{selectedType}'");
          string supportedProviders = string.Join(", ", Enum.GetNames(typeof(CalendarProviderType)));
          _logger?.LogInformation("Supported calendar providers: " + supportedProviders);
          UpdateStatusText(UserInterfaceStrings.ErrorUnsupportedCalendarProvider, isError: true, isFinished: true);
          _logger?.LogInformation($"Defaulting to: {CalendarProviderType.Apple_iCloud}");
          setup_iCloud();

          break;
      }
      UpdateControlsForSyncSettings();
      // The lambda reads _licenseInfo each time it is called, so the provider sees the field's
      // current value rather than a copy taken now.
      _calendarProvider!.Initialize(Program.CalendarSyncSettings!, () => _licenseInfo);



      // A missing iCloud username or password hash, or a missing Google connection hash, brings
      // the window up so login data can be entered; the scheduler waits on the same fields.
      if (_calendarProvider.ProviderType == CalendarProviderType.Apple_iCloud &&
          (string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.Username) ||
           string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.PasswordHash)))
      {
        ShowUI = true;
      }
      else if (_calendarProvider.ProviderType == CalendarProviderType.Google &&
               string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.Google.ConnectionHash))
      {
        ShowUI = true;
      }

      // DateTime.MinValue makes the scheduler's pause check treat the pause as already expired.
      _pauseSyncUntil = DateTime.MinValue;

      // SyncScheduler also checks this flag itself, so a second start returns at once.
      if (!_syncSchedulerRunning)
      {
        Task.Run(SyncScheduler);
      }
    }
    finally
    {
      // The flag is cleared in finally so that an exception during setup does not make later calls
      // return early.
      _calendarProviderInitInProgress = false;
    }
  }
  /// <summary>
  /// Power messages cancel or reset sync state, activation while minimized shows the window, and
  /// mouse and keyboard messages record the time of user input.
  /// </summary>
  protected override void WndProc(ref Message m)
  {
    if (m.Msg == 0x0218) // WM_POWERBROADCAST
    {
      // On suspend, the cancel request ends the running sync pass, and the hibernation flag makes
      // the scheduler wait three minutes instead of three seconds before it restarts.
      if ((int)m.WParam == 0x0004) // PBT_APMSUSPEND
      {
        _enteringHibernationMode = true;
        _cancelSyncRequested = true;
        _logger?.LogInformation("System is entering hibernation/sleep mode, canceling current sync");
      }
      else if ((int)m.WParam == 0x0012 || (int)m.WParam == 0x0007) // PBT_APMRESUMEAUTOMATIC or PBT_APMRESUMESUSPEND
      {
        // On resume both flags are cleared, and the reinitialization runs on a pool task so
        // message handling continues without waiting for it.
        _logger?.LogInformation("System is resuming from hibernation/sleep mode");
        _enteringHibernationMode = false;
        _cancelSyncRequested = false;

        // Perform a non-heavyweight UI reinitialization similar to _restartRequiredAfterSettingsChange
        _ = Task.Run(() =>
         {
           _logger?.LogInformation("Reinitializing application state after resuming from hibernation");
           _restartRequiredAfterSettingsChange = true;
           ReleaseOutlookComObjects();
           // With this flag set, the next completed sync is reported to UpdateSyncMonitoringState
           // as a full sync.
           _fullSyncRequiredAfterCalendarEventRemoval = true;

         });
      }
    }
    // The base handler runs first; the checks after it only read the message.
    base.WndProc(ref m);

    const int WM_ACTIVATE = 0x0006;
    if (m.Msg == WM_ACTIVATE)
    {


      if (((long)m.WParam & 0x01) == 0x01) // WA_ACTIVE
      {

        if (this.WindowState == FormWindowState.Minimized)
        {
          // The form is activated while minimized
          ShowUI = true;
        }
      }
    }


    const int WM_MOUSEMOVE = 0x0200;
    const int WM_SETCURSOR = 0x0020;
    const int WM_KEYDOWN = 0x0100;
    const int WM_KEYUP = 0x0101;
    // Each of these four messages refreshes the input timestamp that the scheduler uses to hold
    // back syncing.
    if (m.Msg == WM_MOUSEMOVE || m.Msg == WM_SETCURSOR || m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP)
    {

      OnInputEventReceived();
    }
  }

  // Makes sure to avoid synchronizing while the user interacts with the computer (e.g. while typing)
  internal static void OnInputEventReceived()
  {
    // The value is the UTC time of day in milliseconds and wraps at midnight. For example,
    // 13:00:00.250 gives 46,800,250. The range is 0 to 86,399,999, which fits in an int.
    var time = DateTime.UtcNow;

    Program.LastInputEventTimeStampMsecs = (int)time.TimeOfDay.TotalMilliseconds;


    Program.IsUserInteractivityDetected = true;
  }




  private void InitLogger()
  {
    // The helper receives this same logger, so its messages appear under the Main category.
    this._logger = Program.TheLoggerFactory.CreateLogger<Main>();
    RecurrencePatternHelpers.InitializeLogger(this._logger);
  }

  /// <summary>
  /// Each outer pass validates the provider when anything is invalid, then runs syncs in an inner
  /// loop until a cancel, a failure or exit. When the loop ends, the method closes the form and
  /// exits the program.
  /// </summary>
  private async void SyncScheduler()
  {
    if (_syncSchedulerRunning)
      return;
    try
    {
      _syncSchedulerRunning = true;
      _logger!.LogInformation("Starting sync scheduler...");
      if (Program.AppConfig == null || Program.CalendarSyncSettings == null)
      {
        this._logger?.LogError("Synchronization configuration settings are not available");
        return;
      }

      // Without classic Outlook the program shows a stop message and exits, because syncing goes
      // through Outlook's COM interface.
      if (!OutlookHelpers.IsOutlookInstalled())
      {
        this._logger?.LogError("Outlook Desktop (classic) is not installed.");
        if (OutlookHelpers.IsOutlookNewInstalled())
        {
          _logger!.LogError("It appears that the new Outlook app has been installed. Please be aware that this program cannot support the new Outlook app, as it no longer includes a COM interface. To ensure compatibility, you will need to install the classic version of Outlook alongside the new app.");

        }

        MessageBox.Show(UserInterfaceStrings.OutlookNotInstalledProgramWillExit, "Outlook Calendar Sync", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        Program.Exit();
      }
      this._logger!.LogInformation("Waiting for initialization complete...");
      // This loop polls every 500 ms until _initialized is set elsewhere.
      while (!_initialized)
      {



        Program.WaitNonblocking(TimeSpan.FromMilliseconds(500));
      }

      // Starting at null makes the first outer pass always run the validation block.
      // lastExceptions collects errors across passes and is cleared after each completed sync.
      CalendarProviderType? lastCalendarProviderType = null;
      List<Exception> lastExceptions = [];

      this._logger?.LogInformation("Entering scheduled sync loop");
      _exitAfterSync = false;
      while (!_exitAfterSync)
      {
        // Validation runs when the provider type changed since the last pass, or when the login or
        // calendar result is null or false.
        if (lastCalendarProviderType != _calendarProvider!.ProviderType || !_calendarProviderLoginSuccessful.HasValue || !_calendarProviderLoginSuccessful.Value || !_targetCalendarConnectionValid.HasValue || !_targetCalendarConnectionValid.Value)
        {
          lastCalendarProviderType = _calendarProvider!.ProviderType;

          if (_calendarProvider!.ProviderType == CalendarProviderType.Apple_iCloud &&
              (string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.Username) ||
               string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.PasswordHash)))
          {
            UpdateStatusText(UserInterfaceStrings.ErrorTargetCalendarProviderLoginInfoRequiredStatusText, isError: true);
            UpdateInputErrorStatus(_btnTargetCalendarLogin!, UserInterfaceStrings.ErrorTargetCalendarProviderLoginInfoRequiredErrorProvider);
            // This loop waits in one-second steps for credentials. A change of provider type sets
            // cancel and leaves the wait, so the remaining checks are skipped and the next pass
            // validates the new provider.
            while (!_cancelSyncRequested && (string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.Username) ||
             string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.ICloud.PasswordHash)))
            {
              if (lastCalendarProviderType != _calendarProvider!.ProviderType)
              {
                _cancelSyncRequested = true;
                break;
              }

              Program.WaitNonblocking(TimeSpan.FromMilliseconds(1000));
            }

            // The error markers are cleared whether the wait ended because credentials arrived or
            // because of a cancel.
            UpdateInputErrorStatus(_btnTargetCalendarLogin!, string.Empty);
            UpdateStatusText(string.Empty, isError: true);
          }

          if (_calendarProvider!.ProviderType == CalendarProviderType.Google &&
              string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.Google.ConnectionHash))
          {
            UpdateStatusText(UserInterfaceStrings.ErrorTargetCalendarProviderLoginInfoRequiredStatusText, isError: true);
            UpdateInputErrorStatus(_btnTargetCalendarLogin!, UserInterfaceStrings.ErrorTargetCalendarProviderLoginInfoRequiredErrorProvider);
            while (!_cancelSyncRequested && string.IsNullOrWhiteSpace(Program.CalendarSyncSettings!.Google.ConnectionHash))
            {
              if (lastCalendarProviderType != _calendarProvider!.ProviderType)
              {
                _cancelSyncRequested = true;
                break;
              }
              Program.WaitNonblocking(TimeSpan.FromMilliseconds(1000));
            }

            UpdateInputErrorStatus(_btnTargetCalendarLogin!, string.Empty);
            UpdateStatusText(string.Empty, isError: true);
          }
          if (!_cancelSyncRequested)
          {

            if (!_calendarProviderLoginSuccessful.HasValue || !_calendarProviderLoginSuccessful.Value)
            {
              this._logger!.LogInformation("Checking validity of authentication token...");
              // The result is stored in the shared field, so InitializeCalendarProvider and the
              // waits below see it.
              _calendarProviderLoginSuccessful = await _calendarProvider.AuthenticateAsync(false).ConfigureAwait(false);


              if (!_calendarProviderLoginSuccessful.Value)
              {
                if (!ShowUI)
                {
                  ShowUI = true;
                }

                UpdateStatusText(UserInterfaceStrings.ErrorInvalidTargetCalendarLoginCredentialsStatusText, isError: true);
                UpdateInputErrorStatus(_btnTargetCalendarLogin!, UserInterfaceStrings.ErrorInvalidTargetCalendarLoginCredentialsErrorProvider);
                // No new authentication happens in this loop. It ends on a cancel, on a provider
                // change, or when the login field is set true elsewhere.
                while (!_cancelSyncRequested && !_calendarProviderLoginSuccessful.Value)
                {
                  if (lastCalendarProviderType != _calendarProvider!.ProviderType)
                  {
                    _cancelSyncRequested = true;
                    break;
                  }

                  Program.WaitNonblocking(TimeSpan.FromMilliseconds(1000));
                }

                UpdateInputErrorStatus(_btnTargetCalendarLogin!, string.Empty);
                UpdateStatusText(string.Empty, isError: true);
              }
            }
          }
          var calendarName = _calendarSyncSettings!.CalendarName;
          if (!_cancelSyncRequested)
          {

            if (!_targetCalendarConnectionValid.HasValue || !_targetCalendarConnectionValid.Value)
            {
              this._logger!.LogInformation("Checking calendar access...");
              UpdateStatusText(UserInterfaceStrings.VerifyingConnectionToTheTargetCalendarStatusText);
              // A false result offers to create the calendar. When the user agrees,
              // PromptAndCreateCalendar overwrites this field with the creation result.
              _targetCalendarConnectionValid = await _calendarProvider.ValidateCalendarNameAsync(calendarName).ConfigureAwait(false);

              if (!_targetCalendarConnectionValid.Value)
              {
                await PromptAndCreateCalendar(calendarName);
              }
            }
          }


          // Nothing is done when a cancel is pending or the calendar is valid. Otherwise the name
          // field is marked, and the loop waits in 100 ms steps until a cancel, a provider change,
          // or the field turns true elsewhere.
          if (_cancelSyncRequested || (_targetCalendarConnectionValid.HasValue && _targetCalendarConnectionValid.Value))
          {
          }
          else
          {
            this.UpdateStatusText(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarStatusText, isError: true);
            this.UpdateInputErrorStatus(this._txtTargetCalendarName!,
              $"{(UserInterfaceStrings.ErrorConnectionFailedToTheSpecifiedTargetCalendarErrorProvider)} ('{calendarName}')" +
              "\n\n" + UserInterfaceStrings.NoteYouMustSaveTheSettingsForChangesToTakeEffect);

            this._logger!.LogInformation("Waiting for valid calendar connection settings (try to login again)...");
            while (!_cancelSyncRequested  && (!_targetCalendarConnectionValid.HasValue || !_targetCalendarConnectionValid.Value))
            {
              if (lastCalendarProviderType != _calendarProvider!.ProviderType)
              {
                _cancelSyncRequested = true;
                break;
              }

              Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
            }
          }
          _iterationCount = 0;
        }



        try
        {
          // When none of these conditions holds, the pass waits five seconds and continues. It
          // skips the restart delay, but the finally block still releases the COM objects. With a
          // cancel pending, the inner loop is skipped at once.
          if (_cancelSyncRequested || _pauseSyncUntil <= DateTime.Now ||
             _pauseSyncUntil <= DateTime.Now || Program.KeyPressedByUserInConsole != Program.NoKeyPressed) // shorten wait time in console mode
          {

            bool wasDelaySyncMessageShown = false;
            while (!_cancelSyncRequested)
            {


              // The default proxy is read again from system settings before every sync.
              System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();

              // The inactivity hold applies only after at least one full sync since start, so the
              // first sync is never held back by ShouldDelaySync. The log message appears once for
              // each time the inner loop is entered.
              if (_atLeastOneFullSyncWasPerformedAfterProgramStart)
              {
                while (ShouldDelaySync())
                {
                  if (!wasDelaySyncMessageShown && !_cancelSyncRequested)
                  {
                    this._logger?.LogInformation($"Delaying the next sync until the user has been inactive in Outlook for {this._outlookUserInactivityTimeSpan.TotalSeconds} seconds");
                    wasDelaySyncMessageShown = true;
                  }
                  Program.WaitNonblocking(TimeSpan.FromSeconds(1));
                }
              }
              while (Program.IsUserMouseInteractingWithForm() && !_cancelSyncRequested) // wait until user is finished with local form settings
              {

                Program.WaitNonblocking(TimeSpan.FromSeconds(1));
              }

              // A null provider or a pending cancel leaves the inner loop with cancel set, so the
              // outer loop restarts the pass.
              if (_calendarProvider is not { } || _cancelSyncRequested) // for now: restart only - no login (this might be done in the future)
              {
                _cancelSyncRequested = true;
                break;
              }

              // Authentication and the calendar check are repeated before every sync. A failure
              // sets cancel, and the false field makes the next outer pass enter the validation
              // block and its waits.
              _calendarProviderLoginSuccessful = await _calendarProvider.AuthenticateAsync(false).ConfigureAwait(false);
              if (!_calendarProviderLoginSuccessful.Value)
              {
                _cancelSyncRequested = true;
                break;
              }

              var calendarName = _calendarSyncSettings!.CalendarName;
              _targetCalendarConnectionValid = await _calendarProvider.ValidateCalendarNameAsync(calendarName).ConfigureAwait(false);

              // After the prompt the pass is cancelled even when the calendar was created, so
              // syncing starts again from the outer loop after the restart delay.
              if (!_targetCalendarConnectionValid.Value)
              {
                // Ask user whether to create the target calendar
                this._targetCalendarNameHasPotentiallyChanged = true;
                await PromptAndCreateCalendar(calendarName);


                _cancelSyncRequested = true;

                break;
              }
              if (!_delaySyncDueToApiRateLimitsRequested && _pauseSyncUntil <= DateTime.Now)
                _logger.LogInformation("Starting sync...");


              // This copy records whether the sync started under an API rate-limit delay. It
              // decides below whether the finished status is shown, and it is cleared at the end
              // of each iteration.
              this._wasDelaySyncDueToApiRateLimitsRequested = this._delaySyncDueToApiRateLimitsRequested;

              UpdateSyncMonitoringState(syncStarted: true, syncCompleted: false, isFullSync: false);

              bool finished = false;
              // SyncWorker runs on the UI thread through BeginInvoke. This task polls finished
              // every 100 ms, then EndInvoke returns the bool or rethrows the worker's exception
              // into the catch below.
              var operation = (BeginInvoke(new Func<bool>(() =>
              {
                if (Program.ClearTargetCalendarEventsAndExitRequested)
                {
                  this.Close();
                }
                try
                {
                  return SyncWorker(Program.ClearTargetCalendarEventsAndExitRequested);
                }
                finally
                {
                  // Also set when the worker throws, so the poll below ends and EndInvoke rethrows.
                  finished = true;
                }
              })));
              while (!finished)
              {

                Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
              }
              var success = (bool)EndInvoke(operation)!;

              // Only a successful, uncancelled sync that was not delayed by rate limits counts as
              // completed and clears the error history. Example: the first such sync after start
              // has _atLeastOneFullSyncWasPerformedAfterProgramStart false, so fullSync is true.
              if (success && !_cancelSyncRequested && !_delaySyncDueToApiRateLimitsRequested)
              {
                var fullSync = _fullSyncInProgress || !_atLeastOneFullSyncWasPerformedAfterProgramStart ||
                _fullSyncRequiredAfterCalendarEventRemoval;

                UpdateSyncMonitoringState(syncStarted: false, syncCompleted: true, isFullSync: fullSync);
                lastExceptions.Clear();

              }

              // A false result leaves the inner loop without setting cancel. The outer loop then
              // waits three seconds and runs the validation block only if the login or calendar
              // result is invalid.
              if (!success)
              {
                break;
              }
              if (!this._wasDelaySyncDueToApiRateLimitsRequested)
              {
                UpdateStatusText(UserInterfaceStrings.SynchronisationIsFinished, isError: false, isFinished: true);
              }

              // An interval of 0 means one run: _exitAfterSync ends both loops. Otherwise
              // WaitUntilNextSync runs on the UI thread through Invoke, and this task blocks until
              // it returns.
              if (Program.CalendarSyncSettings.SyncIntervalInMinutes == 0)
              {
                this._logger?.LogInformation("Exit after a single execution");
                this._exitAfterSync = true;
                break;
              }
              else
              {
                Invoke(this.WaitUntilNextSync);

              }
              this._wasDelaySyncDueToApiRateLimitsRequested = false;
            }
          }
          else
          {
            Program.WaitNonblocking(TimeSpan.FromSeconds(5));
            continue;
          }
        }
        catch (Exception ex)
        {
          // Cast errors are logged with a hint that Outlook was closed; every exception is
          // recorded below.
          if (ex is InvalidCastException || ex.Message.Contains("cast is not valid", StringComparison.OrdinalIgnoreCase))
          { // <= it seems this can occur while the user starts Oulook while this app is running


            _logger?.LogError("Error occurred while syncing calendars: " + ex.Message + " (Outlook closed?)");
          }
          else
          {
            _logger?.LogError("Unhandled error occurred while syncing calendars: " + ex.Message);
          }
          _logger?.LogInformation("Restarting sync...");
          // Example: four failures of the same exception type with no completed sync between them
          // give Count 4 and equal types, so the outer loop ends and the form closes. A mix of
          // types keeps retrying.
          lastExceptions.Add(ex);

          // The errors since the last completed sync are kept across passes of the outer loop.
          if (lastExceptions.Count > 3 && lastExceptions.All(e => e.GetType() == lastExceptions[0].GetType()))
          {
            _logger?.LogError("Exiting application because of repeated errors");
            break;
          }
        }
        finally
        {
          // The COM objects are released after every pass, whether it succeeded, continued or
          // threw.
          ReleaseOutlookComObjects();
        }

        if (!_exitAfterSync)
        {
          // The restart delay is three seconds, or three minutes after a suspend. The flag is then
          // cleared so that only one restart gets the long delay.
          var delay = TimeSpan.FromSeconds(3);
          if (_enteringHibernationMode)
          {
            delay = TimeSpan.FromMinutes(3);

            _enteringHibernationMode = false;
          }
          UpdateStatusText(UserInterfaceStrings.RestartingSync);

          Program.WaitNonblocking(delay);
        }
        // Cancel is cleared at the end of each pass so the next pass starts uncancelled.
        _cancelSyncRequested = false;
      }
      this._logger?.LogInformation("Current sync and sync scheduler stopped");
      if (Program.CalendarSyncSettings.SyncIntervalInMinutes == 0)
      {
        _logger?.LogInformation("Exiting after one sync... (SyncIntervalInMinutes == 0)");
        UpdateStatusText(UserInterfaceStrings.ExitingAfterOneSync, isError: true, isFinished: true);

      }

      // Close must run on the UI thread, so it goes through Invoke.
      this.Invoke(this.Close);

    }
    finally
    {

      _syncSchedulerRunning = false;
    }
    // This point is reached after the finally block, both here and after the early return for
    // missing configuration.
    Program.Exit();
  }



  /// <summary>
  /// The method shows the form if hidden and asks, with Google-specific text for Google, whether to
  /// create the missing calendar; on Yes it creates it and stores the result in
  /// _targetCalendarConnectionValid. It returns false for a blank name or a failed creation, and
  /// true otherwise, including when the user declines.
  /// </summary>
  private async Task<bool> PromptAndCreateCalendar(string calendarName)
  {
    string promptText = UserInterfaceStrings.ACalendarWithThisNameWasNotFoundWouldYouLikeToCreateIt;
    if (_calendarProvider!.ProviderType == CalendarProviderType.Google)
    {
      promptText = UserInterfaceStrings.ACalendarWithThisNameWasNotFoundWouldYouLikeToCreateItGoogle;
    }


    if (!Visible)
      ShowUI = true;
    var result = DialogResult.No;
    // A blank name shows no prompt and leaves _targetCalendarConnectionValid unchanged.
    if (!string.IsNullOrWhiteSpace(calendarName))
    {
      result =
          MessageBox.ShowAsync(this,
          promptText,
              "Outlook Calendar Sync",
              MessageBoxButtons.YesNo,
              MessageBoxIcon.Question,
              MessageBoxDefaultButton.Button1);

    }
    else
    {
      _logger?.LogInformation("Calandar name is not yet specified");
      return false;
    }


    if (result == DialogResult.Yes)
    {
      _logger?.LogInformation("Creating calandar '" + calendarName + "'...");
      _targetCalendarConnectionValid = await _calendarProvider.CreateCalendarAsync(calendarName).ConfigureAwait(false);

      // On failure the status is shown as finished with an error, and the field stays false for
      // the scheduler's checks.
      if (!_targetCalendarConnectionValid.Value)
      {
        _logger?.LogError($"Failed to create calendar '{calendarName}'");
        UpdateStatusText(UserInterfaceStrings.ErrorCalendarCouldNotBeCreated, isError: true, isFinished: true);

        return false;
      }
    }
    return true;
  }

}
