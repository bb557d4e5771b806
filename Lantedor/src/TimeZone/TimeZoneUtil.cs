/*
 * Watches every system time zone and raises a static event when one of them enters or leaves
 * daylight saving time. A single one-shot timer, armed by Start, runs OnDaylightTimerTick. Each
 * tick fires the event for every due entry at the front of a UTC-sorted list. When the list is
 * empty it rebuilds it from transitions in the next 24 hours, then rearms itself for the earliest
 * entry, or for 23:59:59 local time tomorrow (at most 24 hours ahead) if nothing is pending. TimeZoneUtil does the
 * transition math: it picks the adjustment rule covering a date, turns its start or end
 * TransitionTime into a wall-clock moment for a year, and converts that to UTC. It also converts
 * between UTC and a zone's local time. Dispose releases the timer, after which Start and Stop
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Lantedor.TimeZone
{
    /// <summary>
    /// Signal daylight saving time change. When timer ticks, if the time matchs
    /// with daylight saving time transition time, an event will be raised.
    /// </summary>
    public static class DaylightSavingTimeChangeScheduler
    {
        /// <summary>
        /// One-shot timer that reschedules itself at the end of every tick; set to null by Dispose,
        /// which Start and Stop check under s_timerLock.
        /// </summary>
        private static Timer s_daylightTimer;
        private static readonly object s_timerLock = new object();
        private static readonly object s_tickLock = new object();
        private static bool s_running;
        /// <summary>
        /// Pending notifications as (UTC instant, zone) pairs, kept ascending by InsertTimeZone so
        /// the earliest is always at index 0; filled and drained only from the tick path.
        /// </summary>
        private readonly static List<KeyValuePair<DateTime, System.TimeZoneInfo>> s_notifications;

        static DaylightSavingTimeChangeScheduler()
        {
            s_notifications = new List<KeyValuePair<DateTime, TimeZoneInfo>>();
            // Both due time and period are Infinite, so no tick runs until Start is called.
            s_daylightTimer = new Timer(OnDaylightTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static event EventHandler<DaylightSavingTimeChangeEventArgs> DaylightSavingTimeChange;

        public static void Dispose()
        {
            lock (s_timerLock)
            {
                s_daylightTimer.Change(Timeout.Infinite, Timeout.Infinite);
                s_daylightTimer.Dispose();
                // Nulling the field is what makes later Start or Stop calls throw
                // ObjectDisposedException instead of touching a disposed timer.
                s_daylightTimer = null;
            }
        }

        public static void Start()
        {
            lock (s_timerLock)
            {
                if (s_daylightTimer == null)
                {
                    throw new ObjectDisposedException("s_daylightTimer");
                }
                // Due time 0 runs a tick at once on a thread-pool thread; period Infinite makes it
                // fire once, and the tick itself sets the next due time.
                s_running = true;
                s_daylightTimer.Change(0, Timeout.Infinite);
            }
        }

        public static void Stop()
        {
            lock (s_timerLock)
            {
                if (s_daylightTimer == null)
                {
                    throw new ObjectDisposedException("s_daylightTimer");
                }
                // Only cancels the pending tick; the notification list is kept, so after a later
                // Start any entries whose time passed meanwhile fire on the first tick.
                s_running = false;
                s_daylightTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch with at most one transition per zone, the entering one if
        /// it falls within [utcNow, utcNow + 1 day], otherwise the leaving one if that does.
        /// </summary>
        private static void ComputeNotificationList(DateTime utcNow)
        {
            DateTime dtTomorrow = utcNow.AddDays(1);

            s_notifications.Clear();

            foreach (TimeZoneInfo tzInfo in TimeZoneInfo.GetSystemTimeZones())
            {
                //  
                //  Entering daylight saving time transition
                //  
                DateTime? dtDaylightStart = TimeZoneUtil.GetDaylightTransitionUtcTime(TimeZoneUtil.DaylightTimeTransitionType.ToDaylightTime, tzInfo, utcNow);

                // A null start means no adjustment rule covers the date, in which case the end
                // lookup would also be null, so the zone is skipped.
                if (dtDaylightStart != null)
                {
                    // Both bounds are inclusive: with utcNow at 06:00 on day D, a transition at
                    // 07:00 on D is kept, one at exactly 06:00 on D+1 is kept, and one at 06:30 on
                    // D+1 is not.
                    if (DateTime.Compare(utcNow, (DateTime)dtDaylightStart) <= 0 && DateTime.Compare(dtTomorrow, (DateTime)dtDaylightStart) >= 0)
                    {
                        InsertTimeZone((DateTime)dtDaylightStart, tzInfo);
                    }
                    else
                    {
                        //  
                        //  Exiting daylight saving time transition
                        //  
                        DateTime? dtDaylightEnd = TimeZoneUtil.GetDaylightTransitionUtcTime(TimeZoneUtil.DaylightTimeTransitionType.FromDaylightTime, tzInfo, utcNow);

                        if (dtDaylightEnd != null && DateTime.Compare(utcNow, (DateTime)dtDaylightEnd) <= 0 && DateTime.Compare(dtTomorrow, (DateTime)dtDaylightEnd) >= 0)
                        {
                            InsertTimeZone((DateTime)dtDaylightEnd, tzInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry while keeping the list sorted by UTC time; Unspecified input is rejected
        /// because ToUniversalTime would silently treat it as local.
        /// </summary>
        private static void InsertTimeZone(DateTime notificationTime, TimeZoneInfo timeZone)
        {
            if (notificationTime.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("Notification time must be local or utc.");
            }

            // Local values are converted with the machine's zone; Utc values pass through
            // unchanged.
            notificationTime = notificationTime.ToUniversalTime();

            //  Insert in sorted order
            for (int i = 0; i < s_notifications.Count; i++)
            {
                // Using <= puts a new entry ahead of existing entries with the same instant, so
                // the earliest key stays at index 0.
                if (DateTime.Compare(notificationTime, s_notifications[i].Key) <= 0)
                {
                    s_notifications.Insert(i, new KeyValuePair<DateTime, TimeZoneInfo>(notificationTime, timeZone));
                    return;
                }
            }
            s_notifications.Add(new KeyValuePair<DateTime, TimeZoneInfo>(notificationTime, timeZone));
        }

        private static void OnDaylightSavingTimeChange(TimeZoneInfo timeZone)
        {
            // Raised with a null sender because the scheduler is static; handlers run on the
            // timer's thread-pool thread.
            if (DaylightSavingTimeChange != null)
            {
                DaylightSavingTimeChange(null, new DaylightSavingTimeChangeEventArgs(timeZone));
            }
        }

        private static void OnDaylightTimerTick(object state)
        {
            lock (s_tickLock)
            try
            {
                // Captured once so every due check and the list rebuild use the same instant.
                DateTime dtNow = DateTime.UtcNow;

                //  Process notifications
                for (; s_notifications.Count > 0; )
                {
                    bool processed = false;
                    try
                    {
                        // Only the head is examined; because the list is sorted, the first entry
                        // that is not due means nothing behind it is due either.
                        processed = DateTime.Compare(s_notifications[0].Key, dtNow) <= 0;
                        if (processed)
                        {
                            OnDaylightSavingTimeChange(s_notifications[0].Value);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Removal sits in finally and the catch is empty, so a handler that throws
                        // still consumes its entry instead of being re-raised on every loop pass.
                        if (processed) s_notifications.RemoveAt(0);
                    }

                    if (!processed)
                    {
                        break;
                    }
                }

                //  Compute new notifications
                if (s_notifications.Count == 0)
                {
                    // The list is rebuilt only after every entry has fired, so partially drained
                    // lists just wait for their next entry.
                    ComputeNotificationList(dtNow);
                }

                // Schedule the next callback
                DateTime dtTimerNow = DateTime.Now;
                DateTime nextTickTime;

                if (s_notifications.Count > 0)
                {
                    nextTickTime = s_notifications[0].Key;
                }
                else
                {
                    DateTime tomorrow = dtTimerNow.AddDays(1.0);
                    // With nothing pending, the next wake is 23:59:59 on the following local day,
                    // but no later than the end of the 24-hour rebuild window; at 10:00 on the 5th
                    // that gives 10:00 on the 6th.
                    nextTickTime = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 23, 59, 59, CultureInfo.InvariantCulture.Calendar);
                    if (nextTickTime.ToUniversalTime() > dtNow.AddDays(1.0))
                    {
                        nextTickTime = dtNow.AddDays(1.0);
                    }
                }

                // Converts the gap to whole milliseconds for Timer.Change.
                int delay = Convert.ToInt32((nextTickTime.ToUniversalTime() - dtTimerNow.ToUniversalTime()).TotalMilliseconds);

                // A target already in the past gives a negative delay; 0 makes the timer fire at
                // once, whereas -1 would mean never and lower values are rejected by Timer.Change.
                if (delay < 0)
                {
                    delay = 0;
                }

                // Rearms as one-shot again, so ticks never overlap through the timer itself.
                lock (s_timerLock)
                {
                    if (s_running && s_daylightTimer != null)
                    {
                        s_daylightTimer.Change(delay, Timeout.Infinite);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Carries the zone whose transition has just passed; it is the only payload of
    /// DaylightSavingTimeChange.
    /// </summary>
    public class DaylightSavingTimeChangeEventArgs : EventArgs
    {
        public TimeZoneInfo TimeZone { get; private set; }

        public DaylightSavingTimeChangeEventArgs(TimeZoneInfo timeZone)
        {
            this.TimeZone = timeZone;
        }
    }

    public static class TimeZoneUtil
    {
        /// <summary>
        /// Direction of a transition: ToDaylightTime is the start of daylight time and
        /// FromDaylightTime is its end.
        /// </summary>
        public enum DaylightTimeTransitionType
        {
            FromDaylightTime = 0,
            ToDaylightTime,
        }

        /// <summary>
        /// Get the day light saving rule that applies for the given <b>timeZone</b> and <b>referencedDate</b>.
        /// </summary>
        /// <param name="timeZone">Time zone for which we want to find an ajustment rule</param>
        /// <param name="date">Date that should exists within the time zone adjustment rule range. The <b>date</b> must be in <b>timeZone</b> time.</param>
        /// <returns>An adjustment rule if found, otherwise null.</returns>
        public static TimeZoneInfo.AdjustmentRule GetDaylightSavingRule(TimeZoneInfo timeZone, DateTime date)
        {
            // A null zone gives null rules, and the method then returns null.
            TimeZoneInfo.AdjustmentRule[] rules = timeZone?.GetAdjustmentRules();

            // Matches on the date part only, with both rule bounds inclusive; the first rule that
            // contains the date wins, and null is returned if none does.
            return rules?.FirstOrDefault(rule => rule != null && rule.DateStart <= date.Date && rule.DateEnd >= date.Date);
        }

        /// <summary>
        /// Resolves the rule that covers referencedDate and computes the transition in that date's
        /// year.
        /// </summary>
        public static DateTime? GetDaylightTransitionLocalTime(
            DaylightTimeTransitionType transitionType,
            TimeZoneInfo timeZone,
            DateTime referencedDate)
        {
            TimeZoneInfo.AdjustmentRule rule = GetDaylightSavingRule(timeZone, referencedDate);
            return GetDaylightTransitionLocalTime(transitionType, rule, referencedDate.Year);
        }

        /// <summary>
        /// Returns the wall-clock transition for the given year, or null when there is no rule; the
        /// result's Kind comes from GetDateTime (Unspecified for fixed rules, Local for floating
        /// ones).
        /// </summary>
        public static DateTime? GetDaylightTransitionLocalTime(
            DaylightTimeTransitionType transitionType,
            TimeZoneInfo.AdjustmentRule rule,
            int year)
        {
            if (rule == null)
            {
                return null;
            }

            TimeSpan span = rule.DaylightDelta;
            DateTime dtTransition;

            if (transitionType == DaylightTimeTransitionType.ToDaylightTime)
            {
                dtTransition = GetDateTime(rule.DaylightTransitionStart, year);
                // The start is moved forward by DaylightDelta, so a 02:00 start with a one-hour
                // delta yields 03:00.
                dtTransition = dtTransition.Add(span);

            }
            else
            {
                dtTransition = GetDateTime(rule.DaylightTransitionEnd, year);
                // The end is moved back by DaylightDelta, so a 02:00 end with a one-hour delta
                // yields 01:00.
                dtTransition = dtTransition.Add(-span);
            }

            return dtTransition;
        }

        public static DateTime? GetDaylightTransitionUtcTime(
            DaylightTimeTransitionType transitionType,
            TimeZoneInfo timeZone,
            TimeZoneInfo.AdjustmentRule rule,
            int year)
        {
            if (rule == null)
            {
                return null;
            }

            DateTime? transitionLocalTime = GetDaylightTransitionLocalTime(transitionType, rule, year);

            if (transitionLocalTime == null)
            {
                return null;
            }

            // Rebuilt with Kind Unspecified because ConvertTimeToUtc rejects a Local-kind value
            // when the source zone is not TimeZoneInfo.Local, and floating rules produce
            // Local-kind values.
            DateTime unspecifiedKindDateTime = new DateTime(
                                                    ((DateTime)transitionLocalTime).Year,
                                                    ((DateTime)transitionLocalTime).Month,
                                                    ((DateTime)transitionLocalTime).Day,
                                                    ((DateTime)transitionLocalTime).Hour,
                                                    ((DateTime)transitionLocalTime).Minute,
                                                    ((DateTime)transitionLocalTime).Second,
                                                    ((DateTime)transitionLocalTime).Millisecond,
                                                    CultureInfo.InvariantCulture.Calendar,
                                                    DateTimeKind.Unspecified);

            return TimeZoneInfo.ConvertTimeToUtc(unspecifiedKindDateTime, timeZone);
        }

        /// <summary>
        /// Convenience overload: resolves the rule from referencedDate and uses that date's year.
        /// </summary>
        public static DateTime? GetDaylightTransitionUtcTime(
            DaylightTimeTransitionType transitionType,
            TimeZoneInfo timeZone,
            DateTime referencedDate)
        {
            TimeZoneInfo.AdjustmentRule rule = GetDaylightSavingRule(timeZone, referencedDate);
            return GetDaylightTransitionUtcTime(transitionType, timeZone, rule, referencedDate.Year);
        }

        /// <summary>
        /// Local-kind input is returned unchanged; Utc and Unspecified input are both treated as
        /// UTC and shifted into tz.
        /// </summary>
        public static DateTime ToLocalTime(this DateTime dtUtc, TimeZoneInfo tz)
        {
            if (dtUtc.Kind == DateTimeKind.Local)
            {
                return dtUtc;
            }

            // Use local time by default.
            if (tz == null)
            {
                // A null zone falls back to the machine's local zone.
                tz = TimeZoneInfo.Local;
            }

            return TimeZoneInfo.ConvertTimeFromUtc(dtUtc, tz);
        }

        /// <summary>
        /// Utc-kind input is returned unchanged; any other input is read as wall-clock time in tz.
        /// </summary>
        public static DateTime ToUniversalTime(this DateTime dtLocal, TimeZoneInfo tz)
        {
            if (dtLocal.Kind == DateTimeKind.Utc)
            {
                return dtLocal;
            }

            // Use local time by default.
            if (tz == null)
            {
                tz = TimeZoneInfo.Local;
            }

            // Dropping the Kind keeps a Local-kind value from being rejected by ConvertTimeToUtc
            // for a non-local zone and makes it count as wall time in tz.
            DateTime dtUnspecified = new DateTime(dtLocal.Ticks, DateTimeKind.Unspecified);

            TimeZoneInfo.AdjustmentRule rule = GetDaylightSavingRule(tz, dtUnspecified);

            // Use daylight saving if the given time is invalid (missing hour).
            if (rule != null && tz.IsInvalidTime(dtUnspecified))
            {
                // A wall time inside the skipped hour does not exist and ConvertTimeToUtc would
                // throw; on a spring-forward day 02:30 with a one-hour delta becomes 03:30.
                dtUnspecified = dtUnspecified.Add(rule.DaylightDelta);
            }

            return TimeZoneInfo.ConvertTimeToUtc(dtUnspecified, tz);
        }

        /// <summary>
        /// Only a missing zone maps to null; a null id or a corrupt zone definition still throws.
        /// </summary>
        public static TimeZoneInfo TryFindSystemTimeZoneById(string id)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a rule's TransitionTime into a concrete date and time in the given year. Fixed
        /// rules use their month and day directly; floating rules give a week number (5 meaning the
        /// last) and a weekday.
        /// </summary>
        private static DateTime GetDateTime(TimeZoneInfo.TransitionTime transitionTime, int year)
        {
            DateTime dateTime;

            if (transitionTime.IsFixedDateRule)
            {
                dateTime = new DateTime(
                        year,
                        transitionTime.Month,
                        transitionTime.Day,
                        transitionTime.TimeOfDay.Hour,
                        transitionTime.TimeOfDay.Minute,
                        transitionTime.TimeOfDay.Second,
                        transitionTime.TimeOfDay.Millisecond);
            }
            else
            {
                Calendar cal = CultureInfo.InvariantCulture.Calendar;
                int week = transitionTime.Week;
                // Week n begins on day 7n-6 (1, 8, 15, 22, 29); its weekday is the reference point
                // for the offset.
                int firstDayOfWeek = (int)cal.GetDayOfWeek(new DateTime(year, transitionTime.Month, (week * 7) - 6));
                int dayOfWeek = (int)transitionTime.DayOfWeek;
                int day;

                // Example: week 2, Sunday, March 2024. Day 8 is a Friday (5), which is greater
                // than Sunday (0), so day = 8 + (7 - 5 + 0) = 10, and 10 March 2024 is a Sunday.
                if (firstDayOfWeek <= dayOfWeek)
                {
                    day = (week * 7) - 6 + (dayOfWeek - firstDayOfWeek);
                }
                else
                {
                    day = (week * 7) - 6 + (7 - firstDayOfWeek + dayOfWeek);
                }

                if (day > cal.GetDaysInMonth(year, transitionTime.Month))
                {
                    // Handles week 5 as "last": for Sunday in October 2024, day 29 is a Tuesday,
                    // which gives 29 + 5 = 34; that exceeds 31, so the result steps back to 27.
                    day -= 7;
                }

                // Kind is Local here while the fixed branch leaves it Unspecified;
                // GetDaylightTransitionUtcTime strips the Kind before converting for this reason.
                dateTime = new DateTime(
                                year,
                                transitionTime.Month,
                                day,
                                transitionTime.TimeOfDay.Hour,
                                transitionTime.TimeOfDay.Minute,
                                transitionTime.TimeOfDay.Second,
                                transitionTime.TimeOfDay.Millisecond,
                                CultureInfo.InvariantCulture.Calendar,
                                DateTimeKind.Local);
            }

            return dateTime;
        }
    }
}
