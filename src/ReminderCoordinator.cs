/*
 * Keeps at most one reminder notice active and drives the wake-up loop around the store. Start
 * opens an exclusive lock file and runs Check only if that succeeds. Check matches Active against
 * the store's pending occurrences, presents the first pending one when allowed, and then Schedule
 * works out the next delay and passes it to ScheduleCheck. Done and Snooze change the store, clear
 * Active and dismiss the notice before checking again. Store errors go through Report, which drops
 * repeats of the same message.
 */
using System.IO;

namespace CompanionDock;

/// Active notification state and the single background scheduler. The small amount of
/// UI work stays here so tests can drive due, Done and Snooze without opening a window.
public sealed class ReminderCoordinator
{
    public ReminderStore Store { get; }
    /// <summary>
    /// Every time read goes through this delegate, so replacing it moves the due, snooze and wait
    /// calculations together.
    /// </summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;
    public ReminderOccurrence? Active { get; private set; }
    public Func<bool> CanPresent { get; set; } = () => true;
    /// <summary>
    /// The flag is the result of Store.MarkPresented for a new notice, and false when the active
    /// notice is shown again with changed reminder details.
    /// </summary>
    public Action<ReminderOccurrence, bool>? OnPresent { get; set; }
    public Action? OnDismiss { get; set; }
    public Action<string>? OnError { get; set; }
    /// <summary>
    /// Check does not loop on its own; the host must call Check again after this delay.
    /// </summary>
    public Action<TimeSpan>? ScheduleCheck { get; set; }
    public TimeSpan? LastDelay { get; private set; }
    public bool Running => runner != null;

    /// <summary>
    /// While this handle stays open with FileShare.None, no other process can open the lock file,
    /// so this instance is the only checker.
    /// </summary>
    private FileStream? runner;
    /// <summary>
    /// Cleared after a successful check, so the same error can be reported again if it comes back
    /// later.
    /// </summary>
    private string? lastError;

    public ReminderCoordinator(ReminderStore store) => Store = store;

    /// Only this process gets the file lock. A second copy stays alive, but it does not
    /// create another clock or show duplicate notifications.
    public void Start()
    {
        if (runner != null) return;
        try
        {
            Directory.CreateDirectory(Store.Directory);
            runner = new FileStream(Path.Combine(Store.Directory, "reminders-runner.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Check is never called here, so this copy never schedules a wake-up.
            Report("Another Companion Dock is already checking reminders. This copy will not show duplicate alerts.");
            return;
        }
        Check();
    }

    public void Stop()
    {
        // After Stop, Check and Schedule return at once, so any pending ScheduleCheck callback
        // does nothing.
        runner?.Dispose();
        runner = null;
    }

    public void Check()
    {
        if (runner == null) return;
        try
        {
            var now = Now();
            Store.Collect(now);
            var pending = Store.Pending(now);
            if (Active != null)
            {
                // An active occurrence that is no longer pending gets dismissed; one whose
                // reminder record differs by Equals is shown again and stays active.
                var same = pending.FirstOrDefault(o => o.Id == Active.Id);
                if (same == null) { Active = null; OnDismiss?.Invoke(); }
                else if (!Equals(same.Reminder, Active.Reminder)) { Active = same; OnPresent?.Invoke(same, false); }
            }
            if (Active == null && CanPresent())
            {
                var next = pending.FirstOrDefault();
                if (next != null)
                {
                    var fresh = Store.MarkPresented(next.Id, now);
                    // Active is read back from the file after MarkPresented, so it holds the
                    // stored and marked occurrence, not the pending copy.
                    Active = Store.File.Occurrences.First(o => o.Id == next.Id);
                    OnPresent?.Invoke(Active, fresh);
                }
            }
            lastError = null;
        }
        catch (ReminderException ex) { Report(ex.Message); }
        // Runs even after a store error, so checking keeps going.
        Schedule();
    }

    public void Done()
    {
        if (Active == null) return;
        // Active is cleared only after Complete succeeds; if it throws, the notice stays.
        try { Store.Complete(Active.Id, Now()); Active = null; OnDismiss?.Invoke(); Check(); }
        catch (ReminderException ex) { Report(ex.Message); }
    }

    public void Snooze(double seconds)
    {
        if (Active == null) return;
        try { Store.Snooze(Active.Id, seconds, Now()); Active = null; OnDismiss?.Invoke(); Check(); }
        catch (ReminderException ex) { Report(ex.Message); }
    }

    private void Report(string text)
    {
        if (text == lastError) return;
        lastError = text;
        OnError?.Invoke(text);
    }

    /// One sleeping check is enough. It wakes for the exact nearest moment, bounded by a
    /// short ceiling so desktop changes and machines that skipped a timer are noticed.
    private void Schedule()
    {
        if (runner == null) return;
        var now = Now();
        var reminderTimes = Store.File.Reminders
            .Select(r => ReminderSchedule.Next(r, now, Store.Zone))
            .Where(d => d != null)
            .Select(d => d!.Value);
        var snoozed = Store.File.Occurrences
            .Where(o => !o.CompletedAt.HasValue && o.ReadyAt > now)
            .Select(o => o.ReadyAt);
        var times = reminderTimes.Concat(snoozed).ToList();
        var overdue = Active == null && Store.Pending(now).Count > 0;
        // Example: a pending occurrence with nothing active (for example when CanPresent returned
        // false) retries every 5 s. Otherwise the wait is clamped to 0.25 to 30 s: nearest time in
        // 12 s gives 12 s, in 2 minutes gives 30 s, already past gives 0.25 s, and no times gives
        // 30 s.
        var wait = overdue ? TimeSpan.FromSeconds(5)
            : TimeSpan.FromSeconds(Math.Max(0.25, Math.Min(30,
                times.Count == 0 ? 30 : (times.Min() - now).TotalSeconds)));
        LastDelay = wait;
        ScheduleCheck?.Invoke(wait);
    }
}
