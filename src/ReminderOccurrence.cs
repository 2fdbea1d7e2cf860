/*
 * One time a reminder came due, and the calendar rules that say when that happens. An occurrence
 * keeps a copy of its reminder as it was last saved, the instant it fell due, the instant it is
 * ready to show (later after a snooze), and when it was presented and completed. ReminderSchedule
 * walks a reminder's local dates in a time zone to find the latest due instant at or before a
 * moment and the first one after it; Handled says whether a due instant is already covered by the
 * stored occurrences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionDock;

/// <summary>One due instance of a reminder, kept until it is done and then as the last completion.</summary>
public sealed class ReminderOccurrence
{
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    /// <summary>
    /// The reminder as last saved while this occurrence was open; a completed occurrence keeps the
    /// copy it was completed with, including its ScheduleId.
    /// </summary>
    public Reminder Reminder { get; set; } = new();
    public DateTimeOffset DueAt { get; set; }
    /// <summary>Equal to DueAt until a snooze moves it later.</summary>
    public DateTimeOffset ReadyAt { get; set; }
    /// <summary>Set by a snooze and cleared when the occurrence is presented again.</summary>
    public DateTimeOffset? SnoozedUntil { get; set; }
    public DateTimeOffset? PresentedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>When a reminder falls due, computed against a time zone.</summary>
public static class ReminderSchedule
{
    /// <summary>
    /// Weekday numbers run from 1 for Sunday to 7 for Saturday, like ReminderUi.Days. Dates before
    /// the reminder's own date never match, and a Once reminder matches only its own date.
    /// </summary>
    public static bool Matches(Reminder r, DateOnly date)
    {
        var start = new DateOnly(r.Time.Year, r.Time.Month, r.Time.Day);
        return r.RepeatRule switch
        {
            ReminderRepeat.Daily => date >= start,
            ReminderRepeat.Weekly => date >= start && r.Weekdays.Contains((int)date.DayOfWeek + 1),
            _ => date == start
        };
    }

    /// <summary>
    /// The first due instant strictly after now, or null for a paused reminder or one with no
    /// future date. The search starts a day before now's local date, because a daylight-saving gap
    /// can push a due time past midnight.
    /// </summary>
    public static DateTimeOffset? Next(Reminder r, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (r.Paused || !r.Time.IsRealDate) return null;
        var today = Today(now, zone);
        var start = new DateOnly(r.Time.Year, r.Time.Month, r.Time.Day);
        var from = start > today.AddDays(-1) ? start : today.AddDays(-1);
        for (var date = from; date <= from.AddDays(8); date = date.AddDays(1))
            if (Matches(r, date) && At(r, date, zone) is { } at && at > now) return at;
        return null;
    }

    /// <summary>
    /// The latest due instant at or before now, paused or not, or null when none has come yet.
    /// Only the last week is searched, so a reminder missed for longer comes due once.
    /// </summary>
    public static DateTimeOffset? Last(Reminder r, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (!r.Time.IsRealDate) return null;
        var today = Today(now, zone);
        for (var date = today.AddDays(1); date >= today.AddDays(-8); date = date.AddDays(-1))
            if (Matches(r, date) && At(r, date, zone) is { } at && at <= now) return at;
        return null;
    }

    /// <summary>
    /// A due instant is covered while the reminder has an open occurrence, by an occurrence of the
    /// same schedule due at or after it, or by any completion made at or after it; so an edited
    /// schedule does not bring back a time the user already dealt with.
    /// </summary>
    public static bool Handled(Reminder r, DateTimeOffset due, IEnumerable<ReminderOccurrence> occurrences) =>
        occurrences.Any(o => o.Reminder.Id == r.Id
            && (!o.CompletedAt.HasValue
                || (o.Reminder.ScheduleId == r.ScheduleId && o.DueAt >= due)
                || o.CompletedAt >= due));

    private static DateOnly Today(DateTimeOffset now, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);

    private static DateTimeOffset? At(Reminder r, DateOnly date, TimeZoneInfo zone) =>
        new ReminderTime(date.Year, date.Month, date.Day, r.Time.Hour, r.Time.Minute).Instant(zone);
}
