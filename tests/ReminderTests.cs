/*
 * Exercises ReminderStore persistence and ReminderSchedule rules against a fixed clock, with the
 * store's zone set to UTC. The store saves reminders, and Collect turns due times into
 * occurrences. Those can be listed as pending, marked presented, snoozed, completed or hidden by a
 * pause. ReminderSchedule decides which dates match a rule, the last and next due instants around
 * now, and whether an occurrence already covers a due instant. A damaged file is kept untouched
 * and makes the store refuse changes.
 */
using CompanionDock;
using Xunit;

public class ReminderTests : IDisposable
{
    // Wednesday 6 March 2030, 10:00 UTC.
    private static readonly DateTimeOffset Now = new(2030, 3, 6, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A fresh GUID folder for each test instance, which Dispose deletes afterwards.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "reminders-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// A daily reminder starting 1 March 2030 at the given hour, on the hour.
    /// </summary>
    private static Reminder Daily(int hour) => new()
    {
        Name = "Stretch", Message = "Stand up", RepeatRule = ReminderRepeat.Daily,
        Time = new ReminderTime(2030, 3, 1, hour, 0)
    };

    /// <summary>
    /// UTC as the zone makes reminder clock times equal to the UTC test clock.
    /// </summary>
    private ReminderStore Store() => new(folder) { Zone = TimeZoneInfo.Utc };

    [Fact]
    public void SavedReminderAndCollectedOccurrenceSurviveReopening()
    {
        // Adds weekdays and action fields to a daily rule, so the round-trip equality checks that
        // every field is persisted.
        var reminder = Daily(9) with { Weekdays = [2, 4], ActionId = "A", ActionLabel = "Mail" };
        var store = Store();
        store.Save(reminder);
        store.Collect(Now);

        var reopened = Store();
        Assert.Null(reopened.Failure);
        Assert.Equal(reminder, Assert.Single(reopened.File.Reminders));
        var due = Assert.Single(reopened.Pending(Now));
        // 9:00 today is the last due time before 10:00, so it is due one hour back.
        Assert.Equal(Now.AddHours(-1), due.DueAt);
        Assert.Equal(reminder, due.Reminder);
    }

    [Fact]
    public void DamagedFileIsPreservedAndRefusesChanges()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "reminders.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(path, "{ \"version\": 1, \"reminders\": [");

        var store = Store();
        Assert.NotNull(store.Failure);
        Assert.Throws<ReminderException>(() => store.Save(Daily(9)));
        Assert.Throws<ReminderException>(() => store.Collect(Now));
        // The damaged file is left exactly as written.
        Assert.Equal("{ \"version\": 1, \"reminders\": [", File.ReadAllText(path));
    }

    [Theory]
    [InlineData(ReminderRepeat.Once, 1, true)]    // its own date
    [InlineData(ReminderRepeat.Once, 2, false)]   // a Once reminder matches no other date
    [InlineData(ReminderRepeat.Daily, 28, false)] // no date before the start (28 February)
    [InlineData(ReminderRepeat.Weekly, 6, true)]  // Wednesday is listed
    [InlineData(ReminderRepeat.Weekly, 7, false)] // Thursday is not
    public void MatchesOnlyTheRulesDates(ReminderRepeat rule, int day, bool expected)
    {
        var reminder = Daily(9) with { RepeatRule = rule, Weekdays = [4] };
        // Day 28 stands for 28 February, which falls before the 1 March start.
        var date = day == 28 ? new DateOnly(2030, 2, 28) : new DateOnly(2030, 3, day);
        Assert.Equal(expected, ReminderSchedule.Matches(reminder, date));
    }

    [Fact]
    public void NextAndLastBracketNow()
    {
        var due = Daily(10);
        // A due instant exactly now is the last one, and the next is a day later.
        Assert.Equal(Now, ReminderSchedule.Last(due, Now, TimeZoneInfo.Utc));
        // Next is strictly after now, so a due time equal to now yields tomorrow's.
        Assert.Equal(Now.AddDays(1), ReminderSchedule.Next(due, Now, TimeZoneInfo.Utc));
        // A paused reminder has no next time.
        Assert.Null(ReminderSchedule.Next(due with { Paused = true }, Now, TimeZoneInfo.Utc));
        // A Once reminder missed for more than a week no longer comes due.
        Assert.Null(ReminderSchedule.Last(due with { RepeatRule = ReminderRepeat.Once, Time = new ReminderTime(2030, 2, 20, 10, 0) },
            Now, TimeZoneInfo.Utc));
    }

    [Fact]
    public void HandledByOpenOccurrenceSameScheduleOrLaterCompletion()
    {
        var r = Daily(9);
        var due = Now.AddHours(-1);
        // Builds an occurrence that became ready at its due instant, completed or still open.
        ReminderOccurrence Done(Reminder copy, DateTimeOffset dueAt, DateTimeOffset? completed) =>
            new() { Reminder = copy, DueAt = dueAt, ReadyAt = dueAt, CompletedAt = completed };
        var edited = r with { ScheduleId = "NEW" };

        // An open occurrence from the day before covers the reminder, and so does one completed at
        // the same due instant.
        Assert.True(ReminderSchedule.Handled(r, due, [Done(r, due.AddDays(-1), null)]));
        Assert.True(ReminderSchedule.Handled(r, due, [Done(r, due, due.AddDays(-1))]));
        // After a schedule change, an old occurrence still counts when its completion is not
        // earlier than the new due instant.
        Assert.True(ReminderSchedule.Handled(edited, due, [Done(r, due.AddDays(-1), due)]));
        // A completion before the due instant of a changed schedule does not cover it.
        Assert.False(ReminderSchedule.Handled(edited, due, [Done(r, due, due.AddMinutes(-1))]));
        // Other reminders' occurrences never count.
        Assert.False(ReminderSchedule.Handled(r, due, [Done(Daily(9), due, null)]));
    }

    [Fact]
    public void OccurrenceIsCollectedOncePresentedSnoozedAndCompleted()
    {
        var store = Store();
        store.Save(Daily(9));
        store.Collect(Now);
        // A second Collect at the same time must not duplicate the occurrence.
        store.Collect(Now);
        var id = Assert.Single(store.Pending(Now)).Id;

        Assert.True(store.MarkPresented(id, Now));
        // Presenting it again without a snooze in between reports false.
        Assert.False(store.MarkPresented(id, Now));
        // 300 seconds hides it at +4 minutes and brings it back at +5 minutes.
        store.Snooze(id, 300, Now);
        Assert.Empty(store.Pending(Now.AddMinutes(4)));
        // Presented again after the snooze counts as a new notice.
        Assert.True(store.MarkPresented(Assert.Single(store.Pending(Now.AddMinutes(5))).Id, Now.AddMinutes(5)));

        store.Complete(id, Now.AddMinutes(6));
        // Once completed, a later Collect on the same day does not bring it back.
        store.Collect(Now.AddMinutes(7));
        Assert.Empty(store.Pending(Now.AddMinutes(7)));
        // The next day's time comes due again; completing it keeps only that last completion.
        store.Collect(Now.AddDays(1));
        var next = Assert.Single(store.Pending(Now.AddDays(1)));
        store.Complete(next.Id, Now.AddDays(1));
        Assert.Equal(next.Id, Assert.Single(store.File.Occurrences).Id);
    }

    [Fact]
    public void PauseHidesOccurrenceAndScheduleEditFollowsIntoIt()
    {
        var store = Store();
        var reminder = Daily(9);
        store.Save(reminder);
        store.Collect(Now);

        // Pausing hides the open occurrence, and unpausing restores it for the later edit.
        store.Pause(reminder.Id, true);
        Assert.Empty(store.Pending(Now));
        store.Pause(reminder.Id, false);

        // Moving the time to 8:00 gives a new schedule id, and the pending occurrence now carries
        // the saved reminder.
        store.Save(reminder with { Time = reminder.Time with { Hour = 8 }, Paused = false });
        var saved = Assert.Single(store.File.Reminders);
        Assert.NotEqual(reminder.ScheduleId, saved.ScheduleId);
        Assert.Equal(saved, Assert.Single(store.Pending(Now)).Reminder);
        // A text-only edit keeps the schedule id.
        store.Save(saved with { Name = "Walk" });
        Assert.Equal(saved.ScheduleId, Assert.Single(store.File.Reminders).ScheduleId);
    }
}
