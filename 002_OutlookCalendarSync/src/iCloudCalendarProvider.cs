using Ical.Net.CalendarComponents;

using iCloud.Dav.Auth;
using iCloud.Dav.Auth.Store;
using iCloud.Dav.Calendar.DataTypes;
using iCloud.Dav.Calendar.Services;
using iCloud.Dav.Core;
using iCloud.Dav.Core.Response;

using Microsoft.Extensions.Logging;

using OutlookCalendarSync.Resources;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using TorteTix.VendorCommon;

namespace OutlookCalendarSync;

/// <summary>
/// Apple iCloud Calendar provider implementation using CalendarDAV client.
/// </summary>
public partial class iCloudCalendarProvider : ICalendarProvider, IDisposable
{
    private readonly ILogger _logger;
    private FileDataStore _iCloudFileDataStore;
    private CalendarSyncSettings _calendarSyncSettings;
    private Func<LicenseInfo> _getLicenseInfo;
    private CalendarService _calendarService;
    private CalendarListEntry _calendarListEntry;
    private bool _authenticated = false;
    private bool _disposed = false;
    private readonly Form _ownerForm;

    private const int RATE_LIMIT_THRESHOLD = 3; // 3 strikes and you're out
    private int _baseDelayMs = 1000; // Start with 1 second
    private int _currentDelayMs = 1000;
    private int _rateLimitErrorCount = 0;
    private int _consecutiveSuccessfulOperations = 0;
    private const int MIN_DELAY_MS = 500;
    private const int MAX_DELAY_MS = 5000;
    private const int SUCCESS_THRESHOLD_TO_DECREASE_DELAY = 10;

    /// <summary>
    /// Initializes the iCloud Calendar provider.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public iCloudCalendarProvider(ILogger logger, Form ownerForm)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // This sets a shared static logger, so the most recently created provider decides where
        // CalendarHelpers writes its logs.
        CalendarHelpers.Logger = _logger;
        _ownerForm = ownerForm;
        // The credential store lives in a folder named after the program. The second argument is
        // false, so the path is not treated as absolute.
        _iCloudFileDataStore = new FileDataStore($"{Program.ProgramName}{System.IO.Path.DirectorySeparatorChar}FileDataStore-iCloud", false);
    }

    /// <summary>
    /// Gets the provider type.
    /// </summary>
    public CalendarProviderType ProviderType => CalendarProviderType.Apple_iCloud;

    /// <summary>
    /// Gets whether the provider is ready to sync events.
    /// </summary>
    public bool IsReadyToSyncEvents
    {
        get
        {
            if (_calendarSyncSettings == null)
                return false;

            if (_calendarSyncSettings.ICloud == null)
                return false;

            if (string.IsNullOrWhiteSpace(_calendarSyncSettings.ICloud.Username) ||
                string.IsNullOrWhiteSpace(_calendarSyncSettings.ICloud.PasswordHash))
                return false;

            if (!_authenticated)
                return false;

            if (_calendarListEntry == null)
                return false;

            // Syncing is also held back while rate limiting is flagged or before the next allowed
            // sync time.
            if (_rateLimitExceededFlag || DateTime.Now < _nextSyncTime)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Initializes the provider with the given settings.
    /// </summary>
    /// <param name="calendarSyncSettings">The calendar synchronization settings.</param>
    /// <param name="getLicenseInfo">The function to get the license information.</param>
    /// <exception cref="ArgumentNullException">Thrown when calendarSyncSettings or getLicenseInfo is null.</exception>
    /// <returns>True if initialization succeeds, false otherwise.</returns>
    public bool Initialize(CalendarSyncSettings calendarSyncSettings, Func<LicenseInfo> getLicenseInfo)
    {
        // Only stores the arguments; later calls rely on settings having a non-null ICloud
        // section.
        _calendarSyncSettings = calendarSyncSettings ?? throw new ArgumentNullException(nameof(calendarSyncSettings));
        _getLicenseInfo = getLicenseInfo ?? throw new ArgumentNullException(nameof(getLicenseInfo));

        return true;
    }

    /// <summary>
    /// Authenticates with Apple iCloud Calendar.
    /// </summary>
    /// <param name="requestCredentials">Indicates whether credentail should be requested from the user.</param>
    /// <returns>Task returning True if authentication succeeds, false otherwise.</returns>
    public async Task<bool> AuthenticateAsync(bool requestCredentials = false)
    {
        try
        {
            // Uses the system proxy for all later requests, so sign-in works behind the same proxy
            // as the rest of Windows.
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();

            var username = _calendarSyncSettings.ICloud.Username;
            var encryptedPassword = PasswordHelpers.DecryptString(_calendarSyncSettings.ICloud.PasswordHash);

            if (requestCredentials || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(encryptedPassword))
            {
                var loginResult = await ShowLoginDialogAsync();
                if (!loginResult)
                {
                    // Cancelling the dialog keeps an existing session: if an earlier sign-in
                    // succeeded, the provider stays usable.
                    if (_authenticated)
                        return true;

                    _logger.LogError("iCloud login failed: No credentials provided");
                    return false;
                }

                // The credentials are read again because a successful dialog has just replaced
                // them in settings.
                username = _calendarSyncSettings.ICloud.Username;
                encryptedPassword = PasswordHelpers.DecryptString(_calendarSyncSettings.ICloud.PasswordHash);
            }

            var credentials = new NetworkCredential(username, encryptedPassword);

            var credential = await AuthorizationBroker.AuthorizeAsync(
                "user",
                credentials,
                _iCloudFileDataStore,
                CancellationToken.None);

            var iCloudClientService = new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential
            };

            _calendarService = new CalendarService(iCloudClientService);
            // Listing calendars is the real credential check; if it throws, the catch clears the
            // authenticated flag.
            _ = await _calendarService.Calendars.List().ExecuteAsync();

            _authenticated = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error occurred while authenticating with iCloud: " + ex.Message);
            _authenticated = false;
            return false;
        }
    }

    private async Task<bool> ShowLoginDialogAsync()
    {
        if (_ownerForm == null)
            return false;

        var tcs = new TaskCompletionSource<bool>();

        // Ensure we're on the UI thread
        _ownerForm.BeginInvoke(() =>
        {
            var loginDialog = new iCloudLoginDialog(
                _calendarSyncSettings.ICloud.Username,
                PasswordHelpers.DecryptString(_calendarSyncSettings.ICloud.PasswordHash),
                _ownerForm);

            try
            {
                loginDialog.ValidatingCredentials += (sender, e) =>
                {
                    var tempCredentials = new NetworkCredential(e.UserName, e.Password);
                    try
                    {
                        // The dialog reads e.Cancel as soon as this handler returns, so the check
                        // runs to its end here while the UI keeps pumping messages.
                        var validation = Task.Run(async () =>
                        {
                            // The data store is cleared before each trial sign-in so a credential
                            // stored earlier cannot make the check pass for different input.
                            await _iCloudFileDataStore.ClearAsync();

                            // Get WebDAV credential
                            var tempCredential = await AuthorizationBroker.AuthorizeAsync(
                                "tempuser",
                                tempCredentials,
                                _iCloudFileDataStore,
                                CancellationToken.None).ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext);

                            // Create a temporary CalendarService to validate credentials by listing calendars
                            var tempClientService = new BaseClientService.Initializer()
                            {
                                HttpClientInitializer = tempCredential
                            };
                            var tempCalendarService = new CalendarService(tempClientService);
                            _ = await tempCalendarService.Calendars.List().ExecuteAsync();
                        });
                        while (!validation.IsCompleted)
                        {
                            Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
                        }
                        validation.GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                        // Setting Cancel keeps the dialog open when the trial listing throws, so
                        // wrong credentials are never accepted or saved.
                        e.Cancel = true;
                    }
                };

                loginDialog.FormClosed += async (sender, e) =>
                {
                    var result = loginDialog.DialogResult == DialogResult.OK;

                    if (result)
                    {
                        // Values are trimmed before the blank check, so input made only of spaces
                        // is treated as missing and yields false rather than being stored.
                        var newUsername = loginDialog.UserName?.Trim() ?? string.Empty;
                        var newPassword = loginDialog.Password?.Trim() ?? string.Empty;

                        if (!string.IsNullOrWhiteSpace(newUsername) && !string.IsNullOrWhiteSpace(newPassword))
                        {

                            _calendarSyncSettings.ICloud.Username = newUsername;
                            // Only the encrypted form is kept in settings; every reader calls
                            // DecryptString before building a NetworkCredential.
                            _calendarSyncSettings.ICloud.PasswordHash = PasswordHelpers.EncryptString(newPassword);
                            // Settings are saved before the result is set, so the caller reads the
                            // new username and password back from settings right after the await.
                            Program.SaveSettings(_calendarSyncSettings, true, true);

                            tcs.SetResult(true);
                        }
                        else
                        {
                            tcs.SetResult(false);
                        }
                    }
                    else
                    {
                        tcs.SetResult(false);
                    }
                };
                loginDialog.StartPosition =
                    FormStartPosition.CenterParent;
                // Show the dialog non-modally so BeginInvoke can continue processing
                loginDialog.Show();

                // Wait for the dialog to complete while keeping UI responsive
                // Using a polling approach with non-blocking waits to keep UI responsive
                while (!tcs.Task.IsCompleted)
                {
                    // The polling loop runs inside the BeginInvoke callback on the UI thread, so
                    // it must pump messages while waiting; a blocking wait here would freeze the
                    // dialog and the result would never be set.
                    Program.WaitNonblocking(TimeSpan.FromMilliseconds(100));
                }
            }
            finally
            {
                loginDialog?.Dispose();
            }
        });

        // Completes only when the dialog closes and FormClosed sets the result; with no owner form
        // the method already returned false, so this never waits on a dialog that cannot appear.
        return await tcs.Task;
    }

    /// <summary>
    /// Validates whether a calendar exists.
    /// </summary>
    /// <param name="calendarName">The name of the calendar to validate.</param>
    /// <returns>Task returning True if the calendar exists, false otherwise.</returns>
    public async Task<bool> ValidateCalendarNameAsync(string calendarName)
    {
        if (!_authenticated)
        {
            if (!await AuthenticateAsync(false))
                return false;
        }

        try
        {
            CalendarList calendarList = await this._calendarService.Calendars.List().ExecuteAsync();
            // Only calendars that support VEVENT and have a name are matched, and the name must
            // match exactly, including case. When nothing matches, the entry is cleared, so
            // IsReadyToSyncEvents turns false.
            this._calendarListEntry = calendarList.Items.FirstOrDefault(x => x.SupportedCalendarComponents.Contains(@"VEVENT") && x.Summary != null && x.Summary.Equals(calendarName, StringComparison.InvariantCulture));
            return this._calendarListEntry is not null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error validating iCloud calendar '{calendarName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Creates a calendar if it does not exist.
    /// </summary>
    /// <param name="calendarName">The name of the calendar to create.</param>
    /// <returns>Task returning True if the calendar exists or was created successfully, false otherwise.</returns>
    public async Task<bool> CreateCalendarAsync(string calendarName)
    {
        if (!_authenticated)
        {
            if (!await AuthenticateAsync(false))
                return false;
        }

        try
        {
            CalendarList calendarList = await this._calendarService.Calendars.List().ExecuteAsync();
            // Uses the same filter as ValidateCalendarNameAsync so both methods agree on which
            // calendar counts as existing.
            var existingCalendars = calendarList.Items.Where(x => x.SupportedCalendarComponents.Contains(@"VEVENT") && x.Summary != null).ToList();

            var existingCalendar = existingCalendars.FirstOrDefault(x => x.Summary.Equals(calendarName, StringComparison.InvariantCulture));
            if (existingCalendar != null)
            {
                // Stores the found calendar so IsReadyToSyncEvents can turn true without another
                // lookup.
                this._calendarListEntry = existingCalendar;
                _logger.LogInformation($"iCloud calendar '{calendarName}' already exists");
                return true;
            }

            var calendarCount = existingCalendars.Count;
            var timezone = VTimeZone.FromLocalTimeZone();

            var newCalendar = new CalendarListEntry
            {
                // Guid ID is always uppercase on Apple's servers, so let's enforce that.
                Id = System.Guid.NewGuid().ToString().ToUpperInvariant(),
                Summary = calendarName,
                Description = $"{UserInterfaceStrings.CreatedBy} Outlook Calendar Sync",
                TimeZone = timezone,
                Color = @"#dfd3c3",
                Order = calendarCount + 1
            };
            newCalendar.SupportedCalendarComponents.Add(@"VEVENT");

            // The created entry is not kept in _calendarListEntry, so syncing stays off until
            // ValidateCalendarNameAsync finds it.
            await this._calendarService.Calendars.Insert(newCalendar).ExecuteAsync();

            _logger.LogInformation($"iCloud calendar '{calendarName}' created successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error creating iCloud calendar '{calendarName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Lowers the request delay after a run of successes. Nothing in this method raises the delay;
    /// at most the code only makes it smaller.
    /// </summary>
    private void RecordSuccessfulOperation()
    {
        _consecutiveSuccessfulOperations++;

        // After a number of successful operations, try to gradually decrease the delay
        if (_consecutiveSuccessfulOperations >= SUCCESS_THRESHOLD_TO_DECREASE_DELAY)
        {
            var previousDelay = _currentDelayMs;
            // Each step cuts the delay by a fifth and never goes below 500 ms: 1000 becomes 800,
            // then 640, then 512, then 500.
            _currentDelayMs = Math.Max((int)(_currentDelayMs * 0.8), MIN_DELAY_MS);

            if (_currentDelayMs != previousDelay)
            {
                _logger.LogDebug($"Decreasing delay to {_currentDelayMs}ms after {_consecutiveSuccessfulOperations} successful operations");
            }

            // The counter resets even when the delay is already at its floor, so every reduction
            // needs another ten successes in a row.
            _consecutiveSuccessfulOperations = 0;
        }
    }
}
