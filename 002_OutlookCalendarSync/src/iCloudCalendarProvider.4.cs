using System;
using System.Linq;

namespace OutlookCalendarSync
{
    public partial class iCloudCalendarProvider : ICalendarProvider, IDisposable
    {
        private sealed partial class ce
        {
            internal bool HasNoMatchingOutlookEvent(iCloud.Dav.Calendar.DataTypes.Event candidate)
            {
                // True only when no other local appointment in the same series starts and ends
                // within the tolerance of 2 passed to DateTimesAreEqual; the current appointment
                // is skipped by reference so it never rules out its own match.
                return !this.adp.adb.outlookEvents.Any((dynamic otherOutlookEvent) =>
                    !ReferenceEquals(otherOutlookEvent, this.adp.outlookEvent)
                    && CalendarHelpers.GetRecurringSeriesPrefix(CalendarHelpers.GetStableEventIdForOutlookAppointment(otherOutlookEvent)) == this.seriesPrefix
                    && CalendarHelpers.DateTimesAreEqual(candidate.Start.Value, (DateTime)otherOutlookEvent.Start, 2)
                    && CalendarHelpers.DateTimesAreEqual(candidate.End.Value, (DateTime)otherOutlookEvent.End, 2));
            }
        }

        private sealed class cf
        {
            /// <summary>
            /// Held as dynamic, so Equals is bound at run time.
            /// </summary>
            public dynamic outlookSubjectForSeries;
            public iCloudCalendarProvider.ce seriesScope;
            public cf()
            {
            }

            internal bool MatchesSeries(iCloud.Dav.Calendar.DataTypes.Event e)
            {
                // A missing cloud summary counts as empty, so it matches only an empty local
                // subject; comparison is ordinal and case-sensitive.
                return CalendarHelpers.GetRecurringSeriesPrefix(CalendarHelpers.GetStableEventIdFromDescription(e.Description)) == this.seriesScope.seriesPrefix
                    && (e.Summary ?? string.Empty).Equals(this.outlookSubjectForSeries, StringComparison.Ordinal);
            }
        }

        private sealed partial class ci
        {
            public dynamic outlookSubject;
            public iCloudCalendarProvider.bx eventScope;
            public ci()
            {
            }
        }
    }
}
