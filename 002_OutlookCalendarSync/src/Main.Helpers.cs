/*
 * Helper members of the main form cover four jobs: ignore-pattern matching, deciding whether two
 * Outlook items are the same event, downloading and launching an update setup, and setting the
 * window icons. The event comparison first tries stable IDs and falls back to subject plus
 * creation time. The update path sets shared form flags, _exitAfterSync and _cancelSyncRequested,
 * which end the current sync and the program once the setup has been started.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using OutlookCalendarSync.Resources;

namespace OutlookCalendarSync;

public partial class Main : Form
{
    /// <summary>
    /// Polling timings: 500 ms over the 30 s burst allows up to 60 polls, after which the interval
    /// is 10 s.
    /// </summary>
    private static readonly TimeSpan OutlookModalWatcherStartupBurstDuration = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan OutlookModalWatcherStartupPollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan OutlookModalWatcherBackgroundPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Forwards to CalendarHelpers.ShouldIgnore; the canceled-event flag defaults to false.
    /// </summary>
    private bool MatchesIgnorePattern(string text, List<string> ignorePatterns, bool dontIgnoreCanceledEvents = false)
    {
        return CalendarHelpers.ShouldIgnore(text, ignorePatterns, dontIgnoreCanceledEvents);
    }

    internal static bool AreSameOutlookEvent(dynamic? changedEvent, dynamic? candidateEvent)
    {
        // Any exception from the stable-ID lookup is swallowed so the subject and creation-time
        // fallback below still runs.
        try
        {
            var changedStableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(changedEvent);
            var candidateStableId = CalendarHelpers.GetStableEventIdForOutlookAppointment(candidateEvent);

            if (
                !string.IsNullOrEmpty(changedStableId) &&
                !string.IsNullOrEmpty(candidateStableId) &&
                CalendarHelpers.StableIdsHaveSameNonRecurringCreationTime(changedStableId, candidateStableId)
            )
            {
                return true;
            }
        }
        catch
        {
        }

        //Fallback only.
        try
        {
            // A null Subject becomes empty and is trimmed, so " Review" and "Review" match, but
            // the ordinal comparison keeps "review" and "Review" distinct.
            string changedSubject = ((string)(changedEvent.Subject ?? string.Empty))
                .Trim();
            string candidateSubject = ((string)(candidateEvent.Subject ?? string.Empty))
                .Trim();

            DateTime changedCreationTime = changedEvent.CreationTime;
            DateTime candidateCreationTime = candidateEvent.CreationTime;

            return
                changedCreationTime == candidateCreationTime &&
                changedSubject.Equals(candidateSubject, StringComparison.Ordinal);
        }
        catch
        {
            // Null events or missing properties make the dynamic access throw, which is reported
            // as "not the same event".
            return false;
        }
    }

    // Asks the user whether to install the available update, then downloads and runs its setup.
    private async Task PromptAndInstallUpdateAsync()
    {
        if (FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.ANewVersionOfThisApplicationIsAvailableWouldYouLikeToDownloadAndInstallTheUpdateNow + Environment.NewLine + Environment.NewLine + UserInterfaceStrings.NoteTheUpdateWillRestartTheApplication, "Outlook Calendar Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            _logger.LogInformation(WithThreadId($"User accepted the update installation"));
            try
            {
                string tempDir = Path.GetTempPath();
                // CreateDirectory does nothing if the temp folder already exists.
                Directory.CreateDirectory(tempDir);

                // The "$(VERSION)" placeholder in the URL template is replaced with the available
                // version string.
                string downloadUrl = Program.UpdateSetupFileUrl.Replace("$(VERSION)", Program.ProductVersionUpdateAvailable);
                // The local file name is the last segment of the download URL, placed in the temp
                // folder.
                string setupExecutable = Path.Combine(tempDir, Path.GetFileName(downloadUrl));

                _logger.LogInformation(WithThreadId($"Downloading update setup executable from {downloadUrl} to {setupExecutable} ..."));

                using (HttpClient httpclient = new())
                {
                    // ResponseHeadersRead lets the body be streamed to disk instead of being
                    // buffered in memory first.
                    HttpResponseMessage response = await httpclient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                    // A non-success status throws here, and the catch below logs it and shows the
                    // error dialog.
                    response.EnsureSuccessStatusCode();
                    using FileStream fs = new(setupExecutable, FileMode.Create, FileAccess.Write, FileShare.None);
                    {
                        using Stream stream = await response.Content.ReadAsStreamAsync();
                        {
                            await stream.CopyToAsync(fs);
                        }
                    }
                }

                _logger.LogInformation(WithThreadId($"Update setup executable downloaded successfully. Starting now..."));
                _ = Process.Start(setupExecutable);
                // Only a started setup ends the sync and the program.
                _exitAfterSync = true;
                _cancelSyncRequested = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(WithThreadId($"The setup executable couldn’t be downloaded or run. You can either download it manually from the homepage or use WinGet for manual installation.\n\nError: {ex.Message}"));
                // The error dialog is not awaited, so the method returns while it is still open.
                _ = FlexibleMessageBox.ShowAsync(this, UserInterfaceStrings.SetupExecutableCouldnTBeDownloadedOrRun, "Outlook Calendar Sync", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }
        else
        {
            _logger.LogInformation(WithThreadId($"User declined the update installation"));
        }
    }

    private void SetWindowIcons()
    {
        // Sends the form's Icon handle to its own window twice, first with wParam 0 and then with
        // 1, and discards both results.
        _ = SendMessage(Handle, 0x0080, (IntPtr)0, Icon.Handle);
        _ = SendMessage(Handle, 0x0080, (IntPtr)1, Icon.Handle);
    }
}
