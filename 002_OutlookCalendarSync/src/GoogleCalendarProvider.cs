using System.Collections.Concurrent;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Ical.Net.CalendarComponents;
using Microsoft.Extensions.Logging;
using Polly;
using TorteTix.VendorCommon;
using Event = Google.Apis.Calendar.v3.Data.Event;
using OutlookCalendarSync.Resources;

namespace OutlookCalendarSync;

public class GoogleCalendarProvider : ICalendarProvider, IDisposable
{
  private readonly ILogger _logger;
  private FileDataStore? _googleFileDataStore;
  private CalendarSyncSettings? _calendarSyncSettings;
  private Func<LicenseInfo>? _getLicenseInfo;
  private readonly Form? _ownerForm;
  private CalendarService? _calendarService;
  private Google.Apis.Calendar.v3.Data.Calendar? _calendar;
  private bool _authenticated;
  private bool _disposed;
  private string? _anonymousQuotaUser;
  
  // Static rate limiting state persists across sync operations
  private static bool _rateLimitExceededFlag;
  private static DateTime _nextSyncTime = DateTime.MinValue;
  
  // Adaptive delay constants
  private const int MIN_DELAY_MS = 500;  // Minimum delay between operations
  private const int MAX_DELAY_MS = 5000; // Maximum delay between operations
  private int _baseDelayMs = 1000;      // Starting delay (1 second)
  private const int RATE_LIMIT_THRESHOLD = 3;
  private int _rateLimitErrorCount;
  private int _consecutiveSuccessfulOperations;
  private int _currentDelayMs = 1000;  // Current active delay
  private readonly object _delayLock = new();
  private int _validationRetryCount;
  private const int SUCCESS_THRESHOLD_TO_DECREASE_DELAY = 10; // After this many successes, try reducing delay

  public GoogleCalendarProvider( ILogger logger, Form ownerForm)
  {
    _logger = logger ?? throw new ArgumentNullException( nameof( logger ) );
    CalendarHelpers.Logger = _logger;
    _ownerForm = ownerForm;
    _googleFileDataStore = new FileDataStore($"{Program.ProgramName}{Path.DirectorySeparatorChar}FileDataStore-Google");
    _anonymousQuotaUser = GenerateStableQuotaUser();
  }
  
  /// <summary>
  /// Builds a stable 40-character lowercase hex SHA-1 string from the device id and the Windows
  /// account name. It serves both as the OAuth token key in the file store and as QuotaUser, so
  /// changing it forces a new sign-in.
  /// </summary>
  private string GenerateStableQuotaUser()
  {
    string userIdentifier = DeviceIdGenerator.GenerateDeviceId() + // Include device ID for extra entropy
      System.Security.Principal.WindowsIdentity.GetCurrent().Name;
    
    using var sha1 = System.Security.Cryptography.SHA1.Create();
    var hashBytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(userIdentifier));
    // Convert to hex string with proper formatting
    var hexString = new System.Text.StringBuilder();
    foreach (var b in hashBytes)
    {
      hexString.Append(b.ToString("x2"));
    }
    return hexString.ToString();
  }

  public CalendarProviderType ProviderType => CalendarProviderType.Google;

  public bool IsReadyToSyncEvents
  {
    get
    {
      if (_calendarSyncSettings is null)
      {
        return false;
      }

      if (_calendarSyncSettings.Google is null)
      {
        return false;
      }

      if (string.IsNullOrWhiteSpace(_calendarSyncSettings.Google.ConnectionHash))
      {
        return false;
      }

      if (!_authenticated)
      {
        return false;
      }

      if (_calendar is null)
      {
        return false;
      }

      // The rate-limit state is static and is cleared by the next SyncEventsAsync call once the
      // cooldown has passed.
      if (_rateLimitExceededFlag)
      {
        return false;
      }

      if (DateTime.Now < _nextSyncTime)
      {
        return false;
      }
      
      return true;
    }
  }

  public bool Initialize( CalendarSyncSettings calendarSyncSettings, Func<LicenseInfo> getLicenseInfo )
  {
    _calendarSyncSettings = calendarSyncSettings ?? throw new ArgumentNullException( nameof( calendarSyncSettings ) );
    _getLicenseInfo = getLicenseInfo ?? throw new ArgumentNullException( nameof( getLicenseInfo ) );

    return true;
  }

  public async Task<bool> AuthenticateAsync(bool requestCredentials = false)
  {
    try
    {
      // Ensure WebRequest.DefaultWebProxy is set-up such that the IWebProxy.GetProxy and IWebProxy.IsBypassed methods are called for each web request to determine proxy auto-configuration settings.
      System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
      // This dereferences the settings without a null check, so Initialize must run first.
      if (string.IsNullOrWhiteSpace(_calendarSyncSettings.Google.ConnectionHash))
      {
        _logger.LogError(f("Connection to Google Calendar has not been established yet (login required)"));
        return false;
      }

      string googleClientCredentialsJson = PasswordHelpers.DecryptString(_calendarSyncSettings.Google.ConnectionHash);
      
      if (requestCredentials)
      {
        // Explicitly clear tokens if requested (e.g., after settings change)
        _logger.LogInformation(f("Clearing stored authentication tokens as explicitly requested by user"));
        // Clearing the store drops the cached tokens, so the AuthorizeAsync call below has to
        // prompt the user again.
        await _googleFileDataStore.ClearAsync();
        _authenticated = false;
      }

      GoogleClientSecrets googleClientSecrets;
      using (Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(googleClientCredentialsJson)))
      {
        googleClientSecrets = GoogleClientSecrets.FromStream(stream);
      }

      // CalendarAppCreated only gives access to calendars this app created, so the calendar id
      // must come from CreateCalendarAsync.
      string[] scopes = { CalendarService.Scope.CalendarAppCreated };

      // Always use the stable quotaUser identifier to ensure consistent authentication
      _logger.LogDebug(f($"Using quota user identifier: {_anonymousQuotaUser}"));
      UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
        googleClientSecrets.Secrets,
        scopes,
        _anonymousQuotaUser,
        CancellationToken.None,
        _googleFileDataStore);
      
      // Refresh the token if it is stale
      if (credential.Token.IsStale)
      {
        _logger.LogDebug(f($"Token is stale, refreshing..."));
        await credential.RefreshTokenAsync(CancellationToken.None);
      }

    BaseClientService.Initializer initializer= new BaseClientService.Initializer
      {
        HttpClientInitializer = credential,
        DefaultExponentialBackOffPolicy = ExponentialBackOffPolicy.RecommendedOrDefault
      };

      _calendarService = new CalendarService(initializer);
      _authenticated = true;
      _logger.LogInformation(f("Successfully authenticated with Google Calendar"));
      return true;
    }
    catch (Exception ex)
    {
      _logger.LogError(f($"Error occurred while authenticating with Google Calendar: {ex.Message}"));
      _authenticated = false;
      return false;
    }
  }

  public async Task<bool> ValidateCalendarNameAsync(string calendarName)
  {
    if (!_authenticated)
    {
      if (!await AuthenticateAsync(false))
      {
        return false;
      }
    }

    try
    {
        var calendarRequest = _calendarService.Calendars.Get(_calendarSyncSettings.Google.CreatedCalendarId);
        calendarRequest.QuotaUser = _anonymousQuotaUser;
        _calendar = await calendarRequest.ExecuteAsync();

        var eventsRequest = _calendarService.Events.List(_calendar.Id);
        eventsRequest.ShowDeleted = true;
        eventsRequest.QuotaUser = _anonymousQuotaUser;
        var eventsResponse = await eventsRequest.ExecuteAsync();
        _logger.LogDebug(f($"Found calendar with {eventsResponse.Items.Count()} events"));

        _validationRetryCount = 0;
        return true;
    }
    catch (Google.GoogleApiException ex) when ((ex.HttpStatusCode == (System.Net.HttpStatusCode)429 ||
                                               ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden ||
                                               ex.HttpStatusCode == System.Net.HttpStatusCode.Conflict ||
                                               ex.HttpStatusCode == (System.Net.HttpStatusCode)423 ||
                                               ex.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                                               ex.HttpStatusCode == System.Net.HttpStatusCode.InternalServerError ||
                                               ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true) &&
                                               _validationRetryCount++ < 5)
    {
      // Retried up to 5 times, 2 s apart; after that the error is handled below and validation fails.
      _logger.LogWarning(f($"Rate limit hit while validating calendar name. Waiting before retry..."));
      await Task.Delay(2000); // Wait 2 seconds before retrying
      return await ValidateCalendarNameAsync(calendarName); // Retry validation
    }
    catch (Exception ex)
    {
      _validationRetryCount = 0;
      _logger.LogError(f($"Error validating calendar name '{calendarName}': {ex.Message}"));
      return false;
    }
  }

public async Task<bool> CreateCalendarAsync(string calendarName)
{
  if (!_authenticated)
  {
    if (!await AuthenticateAsync(false))
    {
      return false;
    }
  }

  try
  {
    var newCalendar = new Google.Apis.Calendar.v3.Data.Calendar
    {
      Summary = calendarName,
      Description = $"{UserInterfaceStrings.CreatedBy} Outlook Calendar Sync",
      TimeZone = VTimeZone.FromLocalTimeZone().TzId
    };

    // Create the calendar
    try
    {
      var insertRequest = _calendarService.Calendars.Insert(newCalendar);
      insertRequest.QuotaUser = _anonymousQuotaUser;
      var response = await insertRequest.ExecuteAsync();

      // The id is written both to this instance's settings and to the program-wide settings, then
      // persisted below.
      _calendarSyncSettings.Google.CreatedCalendarId = response.Id;
      Program.CalendarSyncSettings.Google.CreatedCalendarId = response.Id;
      _logger.LogInformation(f($"Google calendar '{calendarName}' created successfully"));
    }
    catch (Exception)
    {
      _logger.LogError(f($"Error creating Google calendar '{calendarName}'"));
      return false;
    }

    Program.SaveSettings(_calendarSyncSettings, true, true);
    return true;
  }
  catch (Exception ex)
  {
    _logger.LogError(f($"Error creating Google calendar '{calendarName}': {ex.Message}"));
    return false;
  }
}


    public async Task<SyncResult> SyncEventsAsync(
      List<object> outlookEvents,
      DateTime startDate,
      DateTime endDate,
      CalendarSyncOptions options,
      bool skipRemovalOfSuperfluousEvents = false)
{
  // Log the received startDate and endDate
  _logger.LogDebug(f($"Entering SyncEventsAsync with startDate: {startDate}, endDate: {endDate}, isLocal: {startDate.Kind == DateTimeKind.Local}, isUtc: {startDate.Kind == DateTimeKind.Utc}"));
  // As in the iCloud provider: while the cooldown is in force no request is made; once it has
  // passed, the rate-limit state is reset and this call returns without syncing.
  if (_rateLimitExceededFlag)
  {
    if (DateTime.Now < _nextSyncTime)
    {
      _logger.LogWarning(f($"Google API rate limit was previously exceeded, skipping syncs until {_nextSyncTime:yyyy-MM-dd HH:mm:ss}"));
      return SyncResult.RateLimitExceeded;
    }
    _rateLimitExceededFlag = false;
    _nextSyncTime = DateTime.MinValue;
    _rateLimitErrorCount = 0;
    _currentDelayMs = Math.Min(_baseDelayMs * 2, MAX_DELAY_MS);
    _consecutiveSuccessfulOperations = 0;
    return SyncResult.RateLimitRecovered;
  }
  // Being authenticated does not prove a calendar was loaded. _calendar can still be null here,
  // unlike the check in ClearAllEventsAsync.
  if (!_authenticated)
  {
    string? calendarName = _calendarSyncSettings.CalendarName;
    if( !await ValidateCalendarNameAsync( calendarName ) )
    {
      _logger.LogError(f($"Could not get Google calendar '{calendarName}'"));
      return SyncResult.CalendarNotFound;
    }
  }

  var stopwatch = System.Diagnostics.Stopwatch.StartNew();
  Google.Apis.Calendar.v3.Data.Events existingGoogleEvents;

  try
  {
 
    // Adaptive delay retry policy - handles different error types
    var retryPolicy = Polly.Policy
      .Handle<Google.GoogleApiException>(ex =>
          ex.HttpStatusCode != System.Net.HttpStatusCode.Gone &&
          // Common transient HTTP status codes and errors to retry on
          (ex.HttpStatusCode == (System.Net.HttpStatusCode)429 ||
          ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden ||
          ex.HttpStatusCode == System.Net.HttpStatusCode.Conflict ||
          ex.HttpStatusCode == (System.Net.HttpStatusCode)423 ||
          ex.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
          ex.HttpStatusCode == System.Net.HttpStatusCode.InternalServerError ||
          ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true))
      .Or<Exception>(ex =>
          ex.Message.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase))
      .WaitAndRetryAsync(
          5,
          retryAttempt => {
            var backoff = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
            var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));
            // Delay for attempt n is 2^n seconds plus up to 1 s of jitter, capped at 30 s. For
            // attempts 1 to 5 that is about 2, 4, 8, 16 and 32 s, so the fifth wait is clamped to
            // 30 000 ms.
            return TimeSpan.FromMilliseconds(Math.Min((backoff + jitter).TotalMilliseconds, 30000));
          },
          (exception, timeSpan, retryCount, context) => {
            var errorMessage = $"Error processing event: {exception.Message}. Attempt {retryCount} of 5.";
            
            if (retryCount < 3)
            {
              _logger.LogDebug(f(errorMessage));
            }
            else
            {
              _logger.LogWarning(f(errorMessage));
            }
            
            // Adjust delay based on error type
            if (exception is Google.GoogleApiException gex &&
                gex.HttpStatusCode == (System.Net.HttpStatusCode)429 ||
                exception.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true)
            {
              // Rate limiting - increase delay more aggressively
              Interlocked.Increment(ref _rateLimitErrorCount);
              // Doubling from 1000 gives 2000, 4000, then 5000 because of the cap. The success
              // path later shrinks it again by 20% steps. The removal phase retries in parallel.
              lock (_delayLock)
              {
                _currentDelayMs = Math.Min(_currentDelayMs * 2, MAX_DELAY_MS);
                _consecutiveSuccessfulOperations = 0;
              }
              _logger.LogWarning(f($"Rate limit hit, increasing delay to {_currentDelayMs}ms"));
              
              // If rate limits are consistently being hit, implement cooldown
              if (_rateLimitErrorCount >= RATE_LIMIT_THRESHOLD)
              {
                // Random.Next's upper bound is exclusive, so the cooldown lasts 1 to 13 minutes.
                // The flag and time are static, so every provider instance stops reporting ready
                // until then.
                int delayMinutes = new Random().Next(1, 14);
                _nextSyncTime = DateTime.Now.AddMinutes(delayMinutes);
                _rateLimitExceededFlag = true;
                _logger.LogWarning(f($"Delaying sync for {delayMinutes} minutes due to Google API rate limit errors..."));
                // Throwing from onRetry ends the Polly retry loop. The fallback policy and the
                // per-event catch let this cancellation pass, so it reaches the outer catch that
                // returns RateLimitExceeded.
                throw new OperationCanceledException("Rate limit exceeded, sync operation canceled");
              }
            }
            
            return Task.CompletedTask;
          });

    // Fallback policy for permanently failed events
    var fallbackPolicy = Polly.Policy
      .Handle<Google.GoogleApiException>(ex => ex.HttpStatusCode != System.Net.HttpStatusCode.Gone)
      .Or<Exception>(ex => ex is not OperationCanceledException && ex.Message?.Contains("Resource has been deleted", StringComparison.OrdinalIgnoreCase) == false)
      .FallbackAsync(
          ct => {
            _logger.LogError(f($"Event could not be processed"));
            return Task.CompletedTask;
          });

    // The fallback is the outer policy and wraps the retry policy. Retries run first, and only an
    // exception still thrown after them reaches the fallback, which logs it and lets the loop move
    // on to the next event; the rate-limit cancellation from onRetry ends the sync instead.
    var combinedPolicy = Polly.Policy.WrapAsync(fallbackPolicy, retryPolicy);

    // Get all existing events
    existingGoogleEvents = await ListAllEventsAsync();
    _logger.LogDebug(f($"Found {existingGoogleEvents.Items.Count()} existing events in Google calendar"));

    // Build dictionaries for quick lookup
    var googleEventsBySID = new ConcurrentDictionary<string, Event>();
    var googleEventsByLegacyEID = new ConcurrentDictionary<string, Event>();

    foreach (var googleEvent in existingGoogleEvents.Items)
    {
      if (googleEvent.Description != null)
      {
        // Store by stable ID (SID) - full ID with creation time
        if (googleEvent.Description.Contains("SID_"))
        {
          string stableId = CalendarHelpers.GetStableEventIdFromDescription(googleEvent.Description);
          if (!string.IsNullOrEmpty(stableId))
          {
            googleEventsBySID[stableId] = googleEvent;
          }
        }

        // Also index by legacy EID for backward compatibility
        if (googleEvent.Description.Contains("EID_") && !googleEvent.Description.Contains("SID_"))
        {
          string legacyEid = CalendarHelpers.GetLegacyEventIdFromDescription(googleEvent.Description);
          if (!string.IsNullOrEmpty(legacyEid))
          {
            googleEventsByLegacyEID[legacyEid] = googleEvent;
          }
        }
      }
    }

    // Process each Outlook event
    int processedCount = 0;

    foreach (object outlookEvent in outlookEvents)
    {
      try
      {
        // Generate both old and new format stable IDs
        string outlookStableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(outlookEvent);
        string outlookLegacyEid = CalendarHelpers.GetLegacyEventIdForOutlookAppointment(outlookEvent);
        
        // Also create a legacy format with "EID_" prefix for direct lookups
        string outlookLegacyEidPrefix = "EID_" + outlookLegacyEid;

        // Handle recurring events differently from non-recurring events
        bool isRecurring = CalendarHelpers.IsRecurringStableId(outlookStableId);

        Event? matchingGoogleEvent = null;

        // Try to find a matching event by stable ID first
        if (googleEventsBySID.TryGetValue(outlookStableId, out var eventBySID))
        {
          matchingGoogleEvent = eventBySID;
        }
        else
        {
          // For recurring events, try direct lookup with the precise stable ID
          if (isRecurring)
          {
            // For recurring events and contained events, try to find an exact match first
            var exactMatch = existingGoogleEvents.Items.FirstOrDefault(e =>
              CalendarHelpers.DescriptionContainsStableId(e.Description, outlookStableId));
                
            if (exactMatch != null)
            {
              matchingGoogleEvent = exactMatch;
              _logger.LogDebug(f($"Found exact stable ID match for recurring event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
            }
            else
            {
              // If no exact match, try a matching based on the creation time which can help identify related recurring events
              var recurrenceMatch = existingGoogleEvents.Items.FirstOrDefault(e => 
                  CalendarHelpers.StableIdsHaveSameNonRecurringCreationTime(
                      CalendarHelpers.GetStableEventIdFromDescription(e.Description),
                      outlookStableId));
                  
              if (recurrenceMatch != null)
              {
                matchingGoogleEvent = recurrenceMatch;
                _logger.LogDebug(f($"Found creation time match for recurring event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
              }
            }
          }
        }
          
        // If still no match, try by legacy EID formats
        if (matchingGoogleEvent == null)
        {
          // A substring match on the raw legacy id can also hit an event whose description merely
          // contains it, so the first event in list order wins.
          matchingGoogleEvent = existingGoogleEvents.Items.FirstOrDefault(e =>
              !string.IsNullOrEmpty(e.Description) && e.Description.Contains(outlookLegacyEid));
            
          if (matchingGoogleEvent == null)
          {
            matchingGoogleEvent = existingGoogleEvents.Items.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.Description) && e.Description.Contains(outlookLegacyEidPrefix));
          }
        }

        if (matchingGoogleEvent != null)
        {
          // Check if an update is needed
          bool needsUpdate = false;
            
          // Each occurrence of a recurring series comes as its own item, so it is compared as a
          // single event is: properties and times
          if (isRecurring)
          {
            needsUpdate = CalendarHelpers.AreEventsDifferent(outlookEvent, matchingGoogleEvent);
              
            // Only update recurring events if there's a meaningful change
            if (needsUpdate)
            {
              _logger.LogDebug(f($"Updating recurring event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
            }
            else
            {
              _logger.LogDebug(f($"Skipping recurring event update (no meaningful changes): {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
            }
          }
          else
          {
            // For single events we check both properties and timestamps
            needsUpdate = CalendarHelpers.AreEventsDifferent(outlookEvent, matchingGoogleEvent);
              
            if (needsUpdate)
            {
              _logger.LogDebug(f($"Updating single event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
            }
          }

          // A matched event that was removed (Google keeps it as cancelled) is brought back
          needsUpdate |= string.Equals(matchingGoogleEvent.Status, "cancelled", StringComparison.OrdinalIgnoreCase);

          if (needsUpdate)
          {
            var newEvent = CalendarHelpers.CreateGoogleEvent(
              outlookEvent, _getLicenseInfo, options, _calendarService);

            matchingGoogleEvent.Summary = newEvent.Summary;
            matchingGoogleEvent.Description = newEvent.Description;
            matchingGoogleEvent.Start = newEvent.Start;
            matchingGoogleEvent.End = newEvent.End;
            matchingGoogleEvent.Location = newEvent.Location;
            matchingGoogleEvent.Recurrence = newEvent.Recurrence;
            // Forced to "confirmed" because the list includes deleted events (ShowDeleted), so
            // updating a matched cancelled event brings it back.
            matchingGoogleEvent.Status = "confirmed";
            matchingGoogleEvent.Reminders = newEvent.Reminders;

            await combinedPolicy.ExecuteAsync(async () =>
            {
              var updateRequest = _calendarService.Events.Update(
                matchingGoogleEvent, _calendar.Id, matchingGoogleEvent.Id);
              updateRequest.QuotaUser = _anonymousQuotaUser;
              await updateRequest.ExecuteAsync();
            });
            _logger.LogDebug(f($"Updated event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
            
            // Record success for adaptive delay calculation
            RecordSuccessfulOperation();
          }
          else
          {
            _logger.LogDebug(f($"Event unchanged: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
          }
        }
        else
        {
          // Create new event
          var newEvent = CalendarHelpers.CreateGoogleEvent(
            outlookEvent, _getLicenseInfo, options, _calendarService);

          await combinedPolicy.ExecuteAsync(async () =>
          {
            var insertRequest = _calendarService.Events.Insert(
              newEvent, _calendar.Id);
            insertRequest.QuotaUser = _anonymousQuotaUser;
            await insertRequest.ExecuteAsync();
          });
          _logger.LogDebug(f($"Created new event: {CalendarHelpers.GetEditorUrlForAppointment(outlookEvent)}"));
        }
      }
      catch (Exception ex) when (ex is not OperationCanceledException)
      {
        _logger.LogWarning(f($"Error processing event"));
        _logger.LogWarning(f($"msg: {ex.Message}"));
      }

      Program.ApplicationDoEvents();

      // Report progress
      processedCount++;
      _logger.LogDebug(f($"Synced {processedCount} of {outlookEvents.Count} events"));

      // Adaptive delay between processing events to avoid rate limiting
      // Start with a higher delay and reduce it gradually over time
      // This avoids rate limiting while still maintaining reasonable speed
      if (_consecutiveSuccessfulOperations >= SUCCESS_THRESHOLD_TO_DECREASE_DELAY && _currentDelayMs > MIN_DELAY_MS)
      {
        // After many successful operations, try to decrease the delay
        _currentDelayMs = (int)(_currentDelayMs * 0.8); // Reduce by 20%
        _consecutiveSuccessfulOperations = 0;
        _logger.LogDebug(f($"Decreasing delay to {_currentDelayMs}ms after 10 successful operations"));
      }
      
      // This wait runs after every Outlook event, including unchanged ones, so a run of N events
      // takes at least N times the current delay.
      await Task.Delay(_currentDelayMs);
    }

    Program.ApplicationDoEvents();

    // Log sync time for performance tracking
    System.Diagnostics.Debug.WriteLine($"Total sync time: {stopwatch.ElapsedMilliseconds} ms");
    
    // Remove superfluous events if needed
    if (!skipRemovalOfSuperfluousEvents)
    {
      // Check Outlook events against Google Calendar events
      var outlookStableIds = outlookEvents
        .Select(CalendarHelpers.GetStableEventIdForOutlookAppointment)
        .ToList();
    
      var outlookLegacyEids = outlookEvents
        .Select(CalendarHelpers.GetLegacyEventIdForOutlookAppointment)
        .ToList();
    
      _logger.LogDebug(f($"Processing {outlookStableIds.Count} current Outlook events for superfluous event removal"));
    
      // Find Google Calendar events that don't match any current Outlook event
      List<Event> superfluousGoogleEvents = new List<Event>();
    
      // Process each Google Calendar event
      foreach (var googleEvent in existingGoogleEvents.Items)
      {
        // Check if this is one of our app-created events based on naming patterns
        bool isOurEvent = CalendarHelpers.IsAppCreatedEvent(googleEvent.Description);
              
        // Only process events we or other instance(s) of us created
        if (!isOurEvent)
        {
          continue;
        }
      
        // Extract IDs from this Google event
        string googleEventSid = CalendarHelpers.GetStableEventIdFromDescription(googleEvent.Description);
        string googleEventLegacyEid = CalendarHelpers.GetLegacyEventIdFromDescription(googleEvent.Description);

        // As in the iCloud provider: a partial pass only removes events of the given
        // GlobalAppointmentIDs, and the past-event options keep older events
        if (!CalendarHelpers.MatchesAnyGlobalAppointmentId(googleEventSid, googleEventLegacyEid, options.RemoveEventsOnlyForGlobalIds))
        {
          continue;
        }
        DateTime googleEventStart = googleEvent.Start.DateTimeDateTimeOffset!.Value.LocalDateTime;
        bool excludedByStartDate = options.DontRemoveOlderPastEvents && googleEventStart.Date < startDate.Date;
        bool excludedByStartUpdate = options.DontUpdatePastEventsAtAll && googleEventStart.Date < DateTime.Now.Date;
          
        // Check for direct match with an Outlook event
        bool hasDirectMatch = outlookStableIds.Any(id => googleEventSid == id) || 
                             outlookLegacyEids.Any(id => googleEventLegacyEid != null && 
                                                     googleEventLegacyEid.StartsWith("EID_" + id, StringComparison.OrdinalIgnoreCase));
          
        // Check for matches based on creation time and structure
        // This will catch events with same creation time but modified durations
        bool hasStructuralMatch = outlookStableIds.Any(sid => 
            CalendarHelpers.StableIdsMatchByLegacyCreationTime(googleEventSid, sid));
          
        // Additional check - consider recurring event pattern matching
        bool hasRecurringPatternMatch = false;
        // Recurring stable IDs look like "ID_R2_RID_mEhg1MwAAA==". Both "_R" and "_RID_" must be
        // present before the series prefix is extracted.
        if (googleEventSid != null && googleEventSid.Contains("_R") && googleEventSid.Contains("_RID_"))
        {
          // Extract the prefix pattern from recurring events (e.g. ID_R%)
          // Format: ID_R2_RID_mEhg1MwAAA==
          string seriesPrefix = CalendarHelpers.GetRecurringSeriesPrefix(googleEventSid);
          if (!string.IsNullOrEmpty(seriesPrefix))
          {
            // Check if we have any occurrences of this event in our Outlook events
            hasRecurringPatternMatch = outlookEvents.Any(e =>
                CalendarHelpers.GetRecurringSeriesPrefix(CalendarHelpers.GetStableEventIdForOutlookAppointment(e)) == seriesPrefix
                    && ((DateTime)((dynamic)e).Start).Equals(googleEvent.Start.DateTimeDateTimeOffset.Value.DateTime) &&
                    ((DateTime)((dynamic)e).End).Equals(googleEvent.End.DateTimeDateTimeOffset.Value.DateTime));
          }
        }
          
        // Check if we have a "new event" placeholder that's been updated
        bool isNewEventPlaceholderMatch = false;
        if (CalendarHelpers.IsNewEventPlaceholderTitle(googleEvent.Summary) && 
            googleEventSid != null && !googleEventSid.Contains("_R"))
        {
          // Try to find a match among non-recurring outlook events that might have been updated
          isNewEventPlaceholderMatch = outlookEvents.Any(e => {
              string sid = CalendarHelpers.GetStableEventIdForOutlookAppointment(e);
              bool sameSid = CalendarHelpers.StableIdsHaveSameNonRecurringCreationTime(googleEventSid, sid);
              
              return sameSid && 
                     !CalendarHelpers.IsNewEventPlaceholderTitle((string)((dynamic)e).Subject) &&
                     CalendarHelpers.DateTimesAreEqual(googleEvent.Start.DateTimeDateTimeOffset.Value.DateTime, (DateTime)((dynamic)e).Start, 2) &&
                     CalendarHelpers.DateTimesAreEqual(googleEvent.End.DateTimeDateTimeOffset.Value.DateTime, (DateTime)((dynamic)e).End, 2);
            });
        }
          
        // If there's no match to any current event, it's superfluous
        if (!hasDirectMatch && !hasStructuralMatch && !hasRecurringPatternMatch && !isNewEventPlaceholderMatch && !excludedByStartDate && !excludedByStartUpdate)
        {
          _logger.LogDebug(f($"Found superfluous event '{googleEvent.Summary}' " +
                           $"({googleEvent.Start.DateTimeDateTimeOffset.Value.DateTime}, location: {googleEvent.Location})"));
          superfluousGoogleEvents.Add(googleEvent);
        }
        else
        {
          _logger.LogDebug(f($"Keeping event '{googleEvent.Summary}' " +
                           $"({googleEvent.Start.DateTimeDateTimeOffset.Value.DateTime}, location: {googleEvent.Location})"));
            
          // Log the match type for diagnostics
          _logger.LogDebug(f($"Match type: " +
                            $"{(hasDirectMatch ? "Direct" : "")}" +
                            $"{(hasStructuralMatch ? "Structural" : "")}" +
                            $"{(hasRecurringPatternMatch ? "RecurringPattern" : "")}" +
                            $"{(isNewEventPlaceholderMatch ? "NewEventPlaceholder" : "")} " +
                            $"(The creation time of these can differ slightly whilst not causing problems)"));
              
          if (googleEventSid != null && googleEventSid.Contains("_R"))
          {
            // This is a recurring event instance
            _logger.LogDebug(f($"Recurring pattern: {CalendarHelpers.GetRecurringSeriesPrefix(googleEventSid)}"));
          }
        }
      }
    
      // Remove superfluous events
      if (superfluousGoogleEvents.Count > 0)
      {
        _logger.LogInformation(f($"Removing {superfluousGoogleEvents.Count} superfluous events"));
  
        // Each delete is started synchronously with .Wait() inside Parallel.ForEach. This blocks
        // one worker thread per event while it runs its retries.
        Parallel.ForEach( superfluousGoogleEvents, ( googleEvent, cancellationToken ) =>
        {
          Program.ApplicationDoEvents();
  
          // Checked again so that only events carrying this app's markers are ever deleted, even
          // if the candidate list were built differently.
          if( !CalendarHelpers.IsAppCreatedEvent(googleEvent.Description) )
          {
            return;
          }
              
          // Since Google Calendar events times are most likely in UTC and the app no longer is in charge
          // to adjust, will make the conversion here
          DateTime eventStartLocal = googleEvent.Start.DateTimeDateTimeOffset!.Value.LocalDateTime;
          _logger.LogInformation(f($"Removing calendar item '{googleEvent.Summary ?? string.Empty}' " +
                                  $"({eventStartLocal}, location: {googleEvent.Location ?? string.Empty})"));
  
          combinedPolicy.ExecuteAsync(async () =>
          {
            try
            {
              var deleteRequest = _calendarService.Events.Delete(_calendar.Id, googleEvent.Id);
              deleteRequest.QuotaUser = _anonymousQuotaUser;
              await deleteRequest.ExecuteAsync();
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
            {
              // Event was already deleted, this is actually a success case
              _logger.LogDebug(f($"Event '{googleEvent.Summary}' was already deleted"));
            }
            catch (Exception ex) when (ex.Message?.Contains("Resource has been deleted", StringComparison.OrdinalIgnoreCase) == true)
            {
              // Event was already deleted, this is actually a success case
              _logger.LogDebug(f($"Event '{googleEvent.Summary}' was already deleted"));
            }
          }).Wait();
  
          _logger.LogDebug($"Removed event: {CalendarHelpers.GetEditorUrlForAppointment(googleEvent)}");
            });
          }
          else
          {
            _logger.LogDebug(f("No superfluous events found - all Google Calendar events match Outlook events"));
          }
        }   

        // Final step: Clean up any remaining duplicate events across the entire calendar
        await CleanupDuplicateEventsAsync();
        
        _logger.LogInformation(f($"Sync completed in {stopwatch.ElapsedMilliseconds}ms"));
      }
      // The removal phase's parallel deletions hand the cancellation on wrapped in AggregateExceptions.
      catch (Exception ex) when (ex.GetBaseException() is OperationCanceledException canceled && canceled.Message.Contains("Rate limit exceeded"))
      {
        _logger.LogWarning(f($"Sync operation cancelled due to rate limiting. Will retry later."));
        return SyncResult.RateLimitExceeded;
      }
      catch (Exception ex)
      {
        _logger.LogError(f($"Error syncing with Google calendar '{this._calendarSyncSettings.CalendarName}': {ex.Message}"));
        return SyncResult.Failed;
      }

      stopwatch.Stop();

      // Check if the calendar was out of date
      var latestModifiedTime = outlookEvents.Count > 0 ? 
          outlookEvents.Max(e => CalendarHelpers.SafeGetLastModificationTime(e)) : 
          DateTime.Now.AddMinutes(-30);  // Reference time if no events
          
      var syncResult = SyncResult.Success;
      
      // If there are Google calendar events that were just created (in the last minute) 
      // but the Outlook events haven't changed recently (more than 30 minutes old),
      // then this likely indicates the Google calendar was out of sync
      if (latestModifiedTime < DateTime.Now.AddMinutes(-30))
      {
        var recentlyCreatedEvents = existingGoogleEvents.Items
          .Where(e => e.Created.HasValue && e.Created.Value > DateTime.Now.AddMinutes(-1))
          .ToList();
        
        if (recentlyCreatedEvents.Count > 0)
        {
          _logger.LogInformation(f($"Calendar '{_calendarSyncSettings.CalendarName}' was out of sync (found {recentlyCreatedEvents.Count} recently created events while Outlook events are not recently modified)"));
          syncResult = SyncResult.CalendarUpdated;
        }
      }
      
      return syncResult;
    }

    /// <summary>
    /// Every 10 recorded successes cut the delay by 20%, down to MIN_DELAY_MS. The counter is reset
    /// even when the delay is already at the floor.
    /// </summary>
    private void RecordSuccessfulOperation()
    {
      // Record success for adaptive delay calculation
      _consecutiveSuccessfulOperations++;
      
      // If we've had successful operations for a while, reduce the delay
      if (_consecutiveSuccessfulOperations >= SUCCESS_THRESHOLD_TO_DECREASE_DELAY)
      {
        // Clamped to MIN_DELAY_MS. From 1000 the steps are 800, 640, 512, then 500 stays 500.
        int newDelay = Math.Max((int)(_currentDelayMs * 0.8), MIN_DELAY_MS);
        if (newDelay != _currentDelayMs)
        {
          _currentDelayMs = newDelay;
          _logger.LogDebug(f($"Decreasing delay to {_currentDelayMs}ms after {_consecutiveSuccessfulOperations} successful operations"));
        }
        _consecutiveSuccessfulOperations = 0;
      }
    }
    
    private async Task CleanupDuplicateEventsAsync()
    {
      try
      {
        _logger.LogInformation(f($"Looking for duplicate events to clean up across the entire calendar..."));

        // Adaptive delay retry policy - handles different error types
        var retryPolicy = Polly.Policy
          .Handle<Google.GoogleApiException>(ex =>
              // Common transient HTTP status codes and errors to retry on
              ex.HttpStatusCode == (System.Net.HttpStatusCode)429 ||
              ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden ||
              ex.HttpStatusCode == System.Net.HttpStatusCode.Conflict ||
              ex.HttpStatusCode == (System.Net.HttpStatusCode)423 ||
              ex.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
              ex.HttpStatusCode == System.Net.HttpStatusCode.InternalServerError ||
              ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true)
          .Or<Exception>(ex =>
              ex.Message.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase))
          .WaitAndRetry(
              5,
              retryAttempt => {
                var backoff = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));
                return TimeSpan.FromMilliseconds(Math.Min((backoff + jitter).TotalMilliseconds, 30000));
              },
              (exception, timeSpan, retryCount, context) => {
                var errorMessage = $"Error processing event during cleanup: {exception.Message}. Attempt {retryCount} of 5.";
                
                if (retryCount < 3)
                {
                  _logger.LogDebug(f(errorMessage));
                }
                else
                {
                  _logger.LogWarning(f(errorMessage));
                }
              });

        // Deletes one duplicate with retries; one that is already gone counts as deleted.
        void DeleteDuplicate(Event duplicate) => retryPolicy.Execute(() => {
          try {
            var deleteRequest = _calendarService.Events.Delete(_calendar.Id, duplicate.Id);
            deleteRequest.QuotaUser = _anonymousQuotaUser;
            deleteRequest.Execute();
          }
          catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
          {
            // Event was already deleted, this is actually a success case
            _logger.LogDebug(f($"Event '{duplicate.Summary}' was already deleted"));
          }
        });

        // Get all events from Google Calendar with pagination
        var allEvents = new List<Event>();
        string pageToken = null;
        
        do
        {
          var listRequest = _calendarService.Events.List(_calendar.Id);
          listRequest.ShowDeleted = true;
          // 2500 is the page size requested. Pages are fetched until NextPageToken is null, with
          // MIN_DELAY_MS between requests.
          listRequest.MaxResults = 2500;
          listRequest.PageToken = pageToken;
          listRequest.QuotaUser = _anonymousQuotaUser;
          var events = await listRequest.ExecuteAsync();
          allEvents.AddRange(events.Items);
          pageToken = events.NextPageToken;
          
          _logger.LogInformation(f($"Retrieved {events.Items.Count} events from Google Calendar, total so far: {allEvents.Count}"));
          
          // Add a small delay between pagination requests
          if (pageToken != null)
          {
            await Task.Delay(MIN_DELAY_MS);
          }
        } while (pageToken != null);
        
        _logger.LogInformation(f($"Total Google calendar events: {allEvents.Count}"));

        // Group events by stable ID (SID) - global identifier
        var eventsBySID = allEvents
          .Where(e => e.Description != null && e.Description.Contains("SID_"))
          .GroupBy(e => CalendarHelpers.GetStableEventIdFromDescription(e.Description))
          .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1)
          .ToList();
        
        if (eventsBySID.Count > 0)
        {
          _logger.LogWarning(f($"Found {eventsBySID.Count} groups of events with duplicate SIDs"));
          
          foreach (var group in eventsBySID)
          {
            var duplicates = group.ToList();
            _logger.LogInformation(f($"Found {duplicates.Count} events with SID {group.Key}"));
            
            // Keep the first event, delete the rest
            var eventToKeep = duplicates.FirstOrDefault(e => string.IsNullOrEmpty(e.Status) || !e.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase)) ?? duplicates.First();
            
            foreach (var duplicate in duplicates.Where(e => e.Id != eventToKeep.Id))
            {
              if (!string.IsNullOrEmpty(duplicate.Status) && duplicate.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase))
              {
                // Skip already cancelled events
                continue;
              }
              
              _logger.LogInformation(f($"Deleting duplicate event '{duplicate.Summary}' with SID {group.Key}"));
              DeleteDuplicate(duplicate);
            }
          }
        }
        else
        {
          _logger.LogInformation(f("No events with duplicate SIDs found"));
        }
        
        // Find duplicates with legacy EIDs (that don't have SIDs)
        var legacyEidGroups = allEvents
          .Where(e => e.Description != null && e.Description.Contains("EID_") && !e.Description.Contains("SID_"))
          .GroupBy(e => CalendarHelpers.GetLegacyEventIdFromDescription(e.Description))
          .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1);
          
        // legacyEidGroups is a deferred query, so each Count() and the foreach regroup allEvents
        // again.
        if (legacyEidGroups.Count() > 0)
        {
          _logger.LogWarning(f($"Found {legacyEidGroups.Count()} groups of events with duplicate legacy EIDs"));
          
          foreach (var group in legacyEidGroups)
          {
            var duplicates = group.ToList();
            _logger.LogInformation(f($"Found {duplicates.Count} events with EID {group.Key}"));
            
            // Keep the first event, delete the rest
            var eventToKeep = duplicates.FirstOrDefault(e => string.IsNullOrEmpty(e.Status) || !e.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase)) ?? duplicates.First();
            
            foreach (var duplicate in duplicates.Where(e => e.Id != eventToKeep.Id))
            {
              if (!string.IsNullOrEmpty(duplicate.Status) && duplicate.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase))
              {
                // Skip already cancelled events
                continue;
              }
              
              _logger.LogInformation(f($"Deleting duplicate event '{duplicate.Summary}' with EID {group.Key}"));
              DeleteDuplicate(duplicate);
            }
          }
        }
        else
        {
          _logger.LogInformation(f("No events with duplicate legacy EIDs found"));
        }
        
        // Find exact duplicates (same title and time) that don't have EIDs/SIDs
        var exactDuplicates = allEvents
          .Where(e => e.Summary != null && e.Start != null && e.End != null && e.Start.DateTimeDateTimeOffset.HasValue && e.End.DateTimeDateTimeOffset.HasValue)
          .Where(e => string.IsNullOrEmpty(e.Status) || !e.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase)) // Skip already cancelled events
          .Where(e => !CalendarHelpers.IsAppCreatedEvent(e.Description)) // The app's own events are matched by their SID/EID above
          .GroupBy(e => new { 
            Summary = e.Summary, 
            StartTime = RoundToMinute(e.Start.DateTimeDateTimeOffset.Value), 
            EndTime = RoundToMinute(e.End.DateTimeDateTimeOffset.Value)
          })
          .Where(g => g.Count() > 1);
          
        if (exactDuplicates.Count() > 0)
        {
          _logger.LogWarning(f($"Found {exactDuplicates.Count()} groups of events with same title and time"));
          
          foreach (var group in exactDuplicates)
          {
            var duplicates = group.ToList();
            _logger.LogInformation(f($"Found {duplicates.Count} events with title '{group.Key.Summary}' at {group.Key.StartTime:yyyy-MM-dd HH:mm}"));
            
            // Keep the first event that has an SID, or the oldest event
            var eventToKeep = duplicates.Where(e => e.Description != null && e.Description.Contains("SID_"))
                                        .OrderBy(e => e.CreatedDateTimeOffset).FirstOrDefault() ??
                             duplicates.Where(e => e.Description != null && e.Description.Contains("EID_"))
                                        .OrderBy(e => e.CreatedDateTimeOffset).FirstOrDefault() ??
                             duplicates.OrderBy(e => e.CreatedDateTimeOffset).FirstOrDefault();
            
            foreach (var duplicate in duplicates.Where(e => e.Id != eventToKeep.Id))
            {
              _logger.LogInformation(f($"Deleting duplicate event '{duplicate.Summary}' at {group.Key.StartTime:yyyy-MM-dd HH:mm}"));
              DeleteDuplicate(duplicate);
            }
          }
        }
        else
        {
          _logger.LogInformation(f("No events with duplicate title and time found"));
        }
        
        _logger.LogInformation(f($"Duplicate event cleanup completed"));
      }
      catch (Exception ex)
      {
        _logger.LogError(f($"Error cleaning up duplicate events: {ex.Message}"));
      }
    }
    
    /// <summary>
    /// Every event of the calendar, read page by page as Google pages event lists. ShowDeleted is
    /// set so that cancelled copies are matched and reused instead of being inserted again.
    /// </summary>
    private async Task<Google.Apis.Calendar.v3.Data.Events> ListAllEventsAsync()
    {
      var listRequest = _calendarService.Events.List(_calendar.Id);
      listRequest.ShowDeleted = true;
      listRequest.QuotaUser = _anonymousQuotaUser;
      var allEvents = await listRequest.ExecuteAsync();
      for (var page = allEvents; page.NextPageToken != null;)
      {
        listRequest.PageToken = page.NextPageToken;
        page = await listRequest.ExecuteAsync();
        foreach (var googleEvent in page.Items)
        {
          allEvents.Items.Add(googleEvent);
        }
      }
      return allEvents;
    }

    private DateTimeOffset RoundToMinute(DateTimeOffset dateTime)
    {
      // Seconds and sub-seconds are dropped while the offset is kept. For example, 10:30:45+02:00
      // becomes 10:30:00+02:00, so events that differ only by seconds fall into the same group.
      return new DateTimeOffset(
        dateTime.Year, dateTime.Month, dateTime.Day,
        dateTime.Hour, dateTime.Minute, 0,
        dateTime.Offset
      );
    }

  public async Task<SyncResult> ClearAllEventsAsync()
  {
    if (!_authenticated || _calendar == null)
    {
      string? calendarName = _calendarSyncSettings.CalendarName;
      if (!await ValidateCalendarNameAsync(calendarName))
      {
        _logger.LogError(f($"Could not get Google calendar '{calendarName}'"));
        return SyncResult.CalendarNotFound;
      }
    }

    try
    {
      // Use a more resilient retry policy for Google API rate limits
      var combinedPolicy = Polly.Policy.WrapAsync(
          Polly.Policy
              .Handle<Google.GoogleApiException>(ex =>
                  ex.HttpStatusCode != System.Net.HttpStatusCode.Gone)
              .Or<Exception>(ex =>
                  ex.Message?.Contains("Resource has been deleted", StringComparison.OrdinalIgnoreCase) == false)
              .FallbackAsync(ct =>
              {
                _logger.LogError(f($"Event could not be removed"));
                return Task.CompletedTask;
              }),
          Polly.Policy
              .Handle<Google.GoogleApiException>(ex => 
                ex.HttpStatusCode != System.Net.HttpStatusCode.Gone &&
                // Common transient HTTP status codes and errors to retry on
                (ex.HttpStatusCode == (System.Net.HttpStatusCode)429 ||
                ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden ||
                ex.HttpStatusCode == System.Net.HttpStatusCode.Conflict ||
                ex.HttpStatusCode == (System.Net.HttpStatusCode)423 ||
                ex.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                ex.HttpStatusCode == System.Net.HttpStatusCode.InternalServerError ||
                ex.Message?.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase) == true))
              .Or<Exception>(ex =>
                  ex.Message.Contains("Rate Limit Exceeded", StringComparison.OrdinalIgnoreCase))
              .WaitAndRetryAsync(
                  5,
                  retryAttempt => {
                    // Exponential backoff with jitter
                    var backoff = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                    var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1000));
                    return TimeSpan.FromMilliseconds(Math.Min((backoff + jitter).TotalMilliseconds, 30000));
                  },
                  (exception, timeSpan, retryCount, context) => {
                    var errorMessage = $"Error processing event: {exception.Message}. Attempt {retryCount} of 5.";
                    
                    if (retryCount < 3)
                    {
                      _logger.LogDebug(f(errorMessage));
                    }
                    else
                    {
                      _logger.LogWarning(f(errorMessage));
                    }

                    return Task.CompletedTask;
                  }));

      _logger.LogInformation(f("Removing all previously synched events from the Google calendar..."));

      var googleEvents = await ListAllEventsAsync();

      // When the calendar has no events, the message box is shown without being awaited and
      // Failed is returned.
      if (googleEvents.Items.Count == 0)
      {
        _logger.LogInformation(
          f("No events found in Google Calendar. " +
            "If events are expected, please try again later. " +
            "If outdated events persist, consider deleting the calendar to allow creation of a new one."));

        FlexibleMessageBox.ShowAsync(_ownerForm,
            UserInterfaceStrings.NoEventsFoundInGoogleCalendarIfEventsAreExpectedPleaseTryAgainLaterIfOutdatedEventsPersistConsiderDeletingTheCalendarToAllowCreationOfANewOne,
            "Outlook Calendar Sync",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);
        return SyncResult.Failed;
      }

      var getEventsCommand = 
        new ParallelOptions { MaxDegreeOfParallelism = System.Diagnostics.Debugger.IsAttached ? 1 : 1 };

      Parallel.ForEach(googleEvents.Items, getEventsCommand, (googleEvent, cancellationToken) =>
      {
        Program.ApplicationDoEvents();

        // Only events carrying this app's markers are removed. Other events in the calendar are
        // left alone.
        if (!CalendarHelpers.IsAppCreatedEvent(googleEvent.Description))
        {
          return;
        }

        DateTime eventStartLocal = googleEvent.Start.DateTimeDateTimeOffset!.Value.LocalDateTime;
        _logger.LogInformation(
          f($"Removing calendar item '{googleEvent.Summary ?? string.Empty}' " +
            $"({eventStartLocal}, location: {googleEvent.Location ?? string.Empty})"));

        combinedPolicy.ExecuteAsync(async () =>
        {
          try
          {
            var deleteRequest = _calendarService.Events.Delete(_calendar.Id, googleEvent.Id);
            // ETag matching is skipped so that a changed event is still deleted rather than
            // rejected.
            deleteRequest.ETagAction = Google.Apis.ETagAction.Ignore;
            deleteRequest.QuotaUser = _anonymousQuotaUser;
            await deleteRequest.ExecuteAsync();
          }
          // This is not an error, it just means that the item was already deleted
          catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
          {
            // Event already deleted, no further action needed
          }
          catch (Exception ex) when (ex.Message?.Contains("Resource has been deleted", StringComparison.OrdinalIgnoreCase) == true)
          {
            // Event already deleted, no further action needed
          }
        }).Wait();
      });

      return SyncResult.Success;
    }
    catch (Exception ex)
    {
      _logger.LogError(f($"Error clearing events from Google calendar: {ex.Message}"));
      return SyncResult.Failed;
    }
  }

  // Implement IDisposable pattern for proper resource release
  public void Dispose()
  {
    // Disposing more than once does nothing. Only the service is released, and the token store is
    // left in place.
    if (!_disposed)
    {
      _calendarService?.Dispose();
      _calendarService = null;
      _disposed = true;
    }
  }

  /// <summary>
  /// Prefixes the managed thread id so that interleaved Parallel.ForEach log lines can be told
  /// apart.
  /// </summary>
  private static string f(string logMessage)
  {
    return $"[{Thread.CurrentThread.ManagedThreadId}] {logMessage}";
  }
}
