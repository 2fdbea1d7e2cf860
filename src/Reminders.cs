/*
 * Keeps reminders as local calendar fields that are turned into a real instant only against a
 * given time zone. ReminderTime converts in both directions, skipping forward past daylight-saving
 * gaps and choosing an offset for repeated hours. Reminder holds one reminder's text, schedule,
 * animation and paused flag, and validates them by throwing ReminderException with a message meant
 * for the user. SameSchedule compares timing only, and Copy separates the weekday list that a
 * with-copy would otherwise share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>Thrown when a reminder fails validation.</summary>
public sealed class ReminderException : Exception
{
    public ReminderException(string message) : base(message) { }
}

/// <summary>
/// A wall-clock instant that keeps its own calendar fields. Storing an offset next
/// to the clock time would keep firing 10:00+10:00 after a daylight-saving boundary
/// changes the real offset to +11:00.
/// </summary>
public readonly record struct ReminderTime(
    int Year,
    int Month,
    int Day,
    int Hour,
    int Minute)
{
    /// <summary>
    /// Seconds and smaller units are dropped, so an instant at 09:41:59 local becomes 09:41.
    /// </summary>
    public static ReminderTime From(DateTimeOffset instant, TimeZoneInfo zone)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(instant, zone);
        return new ReminderTime(local.Year, local.Month, local.Day, local.Hour, local.Minute);
    }

    /// <summary>
    /// Month and day are padded to two digits and the year to four, so keys sort correctly as text.
    /// </summary>
    [JsonIgnore]
    public string DateKey =>
        $"{Year:0000}-{Month:00}-{Day:00}";

    /// <summary>
    /// The &amp;&amp; chain checks the year and month before DaysInMonth is called, which would
    /// throw for a month of 13 or a year of 0; day 29 passes in February only in a leap year.
    /// </summary>
    [JsonIgnore]
    public bool IsRealDate =>
        Year is >= 1900 and <= 9999
        && Month is >= 1 and <= 12
        && Day >= 1 && Day <= DateTime.DaysInMonth(Year, Month)
        && Hour is >= 0 and <= 23
        && Minute is >= 0 and <= 59;

    /// <summary>
    /// Null when the fields are not a real date.
    /// </summary>
    public DateTimeOffset? Instant(TimeZoneInfo zone)
    {
        if (!IsRealDate) return null;

        // Invalid local times do not exist. Choose the first existing minute after a DST gap.
        var candidate = new DateTime(Year, Month, Day, Hour, Minute, 0, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(candidate)) candidate = candidate.AddMinutes(1);
        // A repeated local time takes the larger offset, i.e. its first occurrence.
        TimeSpan offset = zone.IsAmbiguousTime(candidate)
            ? zone.GetAmbiguousTimeOffsets(candidate).Max()
            : zone.GetUtcOffset(candidate);
        // If the clock jumps from 02:00 to 03:00, a 02:30 reminder steps forward minute by minute
        // and fires at 03:00.
        return new DateTimeOffset(candidate, offset);
    }
}

/// <summary>One reminder: a date, a message, and the animation it plays.</summary>
public sealed record Reminder
{
    public string Id { get; set; }
    /// <summary>Stable across timed snoozes of one episode.</summary>
    public string ScheduleId { get; set; }
    public string Name { get; set; }
    public string Message { get; set; }
    public ReminderTime Time { get; set; }
    public ReminderRepeat RepeatRule { get; set; }
    /// <summary>
    /// Weekday numbers must be between 1 and 7, checked only for weekly reminders.
    /// </summary>
    public List<int> Weekdays { get; set; }
    /// <summary>Which animation the reminder plays.</summary>
    public string Animation { get; set; }
    /// <summary>An optional action the reminder plays, with its display label.</summary>
    public string? ActionId { get; set; }
    public string? ActionLabel { get; set; }
    public bool Paused { get; set; }

    // Explicit, so nothing in the shape stays on the compiler's generated default.
    public bool Equals(Reminder? o) =>
        o is not null && Id == o.Id && ScheduleId == o.ScheduleId && Name == o.Name
        && Message == o.Message && Time == o.Time && RepeatRule == o.RepeatRule
        && Weekdays.SequenceEqual(o.Weekdays) && Animation == o.Animation
        && ActionId == o.ActionId && ActionLabel == o.ActionLabel && Paused == o.Paused;
    /// <summary>
    /// Uses a subset of the fields that Equals compares, so equal reminders still hash the same.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, ScheduleId, Name, Time);
    // Gives the copy its own weekday list.
    public Reminder Copy() => this with { Weekdays = [.. Weekdays] };

    // Counts user-perceived characters (text elements), not UTF-16 code units.
    private static int Characters(string s) => new StringInfo(s).LengthInTextElements;

    /// <summary>
    /// Text is checked first with its own message; whitespace-only text counts as empty, and
    /// lengths count text elements, so an emoji made of several code units counts as one.
    /// </summary>
    public void Validate()
    {
        if (Name.Trim().Length == 0 || Characters(Name) > 100 || Message.Trim().Length == 0 || Characters(Message) > 4000)
            throw new ReminderException("Enter a reminder name (up to 100 characters) and your message (up to 4,000 characters).");
        if (!Time.IsRealDate || Id.Length == 0 || ScheduleId.Length == 0
            || Animation is not ("dance" or "dj")
            || (RepeatRule == ReminderRepeat.Weekly && (Weekdays.Count == 0
                || Weekdays.Any(d => d is < 1 or > 7))))
            throw new ReminderException("Choose a valid date, time, animation and at least one day for a weekly reminder.");
    }

    /// <summary>
    /// Compares weekdays as sets, so [1, 3] matches [3, 1, 1], while Equals compares them in order;
    /// name, message, animation and paused state are ignored.
    /// </summary>
    public bool SameSchedule(Reminder other) =>
        Time == other.Time && RepeatRule == other.RepeatRule
        && Weekdays.ToHashSet().SetEquals(other.Weekdays);

    /// <summary>
    /// The with-expression goes through this constructor, which shares the Weekdays list with the
    /// original; Copy replaces it to keep the two apart.
    /// </summary>
    private Reminder(Reminder original)
    {
        Id = original.Id;
        ScheduleId = original.ScheduleId;
        Name = original.Name;
        Message = original.Message;
        Time = original.Time;
        RepeatRule = original.RepeatRule;
        Weekdays = original.Weekdays;
        Animation = original.Animation;
        ActionId = original.ActionId;
        ActionLabel = original.ActionLabel;
        Paused = original.Paused;
    }

    /// <summary>
    /// New reminders get fresh uppercase GUIDs for both ids and the "dance" animation, so only the
    /// empty name and message fail Validate.
    /// </summary>
    public Reminder()
    {
        Id = Guid.NewGuid().ToString().ToUpperInvariant();
        ScheduleId = Guid.NewGuid().ToString().ToUpperInvariant();
        Name = "";
        Message = "";
        Weekdays = [];
        Animation = "dance";
    }
}
