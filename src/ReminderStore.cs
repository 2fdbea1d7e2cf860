/*
 * Keeps reminders and their occurrences in reminders.json in the data folder. Every change reads
 * the file again, applies itself to that fresh copy, validates it and writes it through AtomicFile
 * before it becomes current, so a failed write leaves the store as it was and an edit made by
 * another copy of the program is not lost. A damaged or newer file is left untouched: its message
 * is kept in Failure and every later change throws it. Collect turns due instants into open
 * occurrences using ReminderSchedule; Pending lists the open ones that are ready to show.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>The saved reminders and the occurrences still open or last completed.</summary>
public sealed class ReminderFile
{
    public int Version { get; set; } = 1;
    public List<Reminder> Reminders { get; set; } = [];
    public List<ReminderOccurrence> Occurrences { get; set; } = [];
}

public sealed class ReminderStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private const string Damaged = "The reminders file is unreadable or from a newer version. It has been preserved.";
    private readonly string path;

    public ReminderStore(string folder)
    {
        Directory = folder;
        path = Path.Combine(folder, "reminders.json");
        // A load error stays in Failure; the store then starts empty.
        try { Reload(); } catch (ReminderException) { }
    }

    public string Directory { get; }
    /// <summary>The zone that turns reminder times into instants; the app resets it when the clock changes.</summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;
    public ReminderFile File { get; private set; } = new();
    /// <summary>The load error that keeps the file read-only, or null.</summary>
    public string? Failure { get; private set; }
    /// <summary>Raised after every successful change.</summary>
    public event Action? Changed;

    /// <summary>Reads the file again; on failure the last good data stays and the error is thrown.</summary>
    public void Reload() => File = Read();

    /// <summary>Adds an open occurrence for each unpaused reminder whose latest due instant is not yet handled.</summary>
    public void Collect(DateTimeOffset now)
    {
        Reload();
        if (Due(File, now).Any()) Commit(f => f.Occurrences.AddRange(Due(f, now).ToList()));
    }

    /// <summary>Open occurrences ready by now whose reminder still exists unpaused, earliest first.</summary>
    public List<ReminderOccurrence> Pending(DateTimeOffset now) =>
        File.Occurrences
            .Where(o => !o.CompletedAt.HasValue && o.ReadyAt <= now
                && File.Reminders.Any(r => r.Id == o.Reminder.Id && !r.Paused))
            .OrderBy(o => o.ReadyAt).ToList();

    /// <summary>
    /// True when the occurrence is shown for the first time or again after a snooze; a notice
    /// already presented, for example before a restart, gives false and is not written again.
    /// </summary>
    public bool MarkPresented(string id, DateTimeOffset now)
    {
        if (File.Occurrences.FirstOrDefault(o => o.Id == id) is not { } shown
            || (shown.PresentedAt.HasValue && !shown.SnoozedUntil.HasValue)) return false;
        Commit(f => Change(f, id, o => { o.PresentedAt = now; o.SnoozedUntil = null; }));
        return true;
    }

    /// <summary>Completes the occurrence and drops the reminder's older completions, so only the last one is kept.</summary>
    public void Complete(string id, DateTimeOffset now) => Commit(f => Change(f, id, o =>
    {
        f.Occurrences.RemoveAll(x => x.Reminder.Id == o.Reminder.Id && x.CompletedAt.HasValue);
        o.CompletedAt = now;
    }));

    public void Snooze(string id, double seconds, DateTimeOffset now) => Commit(f => Change(f, id, o =>
    {
        o.ReadyAt = now.AddSeconds(seconds);
        o.SnoozedUntil = o.ReadyAt;
    }));

    /// <summary>A paused reminder keeps its open occurrence, which is not pending until it resumes.</summary>
    public void Pause(string id, bool paused) => Commit(f =>
    {
        foreach (var r in f.Reminders.Where(r => r.Id == id)) r.Paused = paused;
    });

    /// <summary>Removes the reminder with all its occurrences.</summary>
    public void Delete(string id) => Commit(f =>
    {
        f.Reminders.RemoveAll(r => r.Id == id);
        f.Occurrences.RemoveAll(o => o.Reminder.Id == id);
    });

    /// <summary>
    /// Adds or replaces the reminder by Id. A changed schedule gets a new ScheduleId, and every
    /// open occurrence takes the saved copy, so a showing notice follows the edit.
    /// </summary>
    public void Save(Reminder reminder) => Commit(f =>
    {
        var saved = reminder.Copy();
        int at = f.Reminders.FindIndex(r => r.Id == saved.Id);
        if (at >= 0 && !f.Reminders[at].SameSchedule(saved)) saved.ScheduleId = Guid.NewGuid().ToString().ToUpperInvariant();
        if (at < 0) f.Reminders.Add(saved); else f.Reminders[at] = saved;
        foreach (var o in f.Occurrences.Where(o => o.Reminder.Id == saved.Id && !o.CompletedAt.HasValue)) o.Reminder = saved.Copy();
    });

    private IEnumerable<ReminderOccurrence> Due(ReminderFile f, DateTimeOffset now) =>
        from r in f.Reminders
        where !r.Paused
        let due = ReminderSchedule.Last(r, now, Zone)
        where due.HasValue && !ReminderSchedule.Handled(r, due.Value, f.Occurrences)
        select new ReminderOccurrence { Reminder = r.Copy(), DueAt = due.Value, ReadyAt = due.Value };

    // An occurrence gone since (deleted or changed elsewhere) leaves nothing to change.
    private static void Change(ReminderFile f, string id, Action<ReminderOccurrence> change)
    {
        if (f.Occurrences.FirstOrDefault(o => o.Id == id) is { } o) change(o);
    }

    /// <summary>Decodes the file; a missing file is an empty store. Sets or clears Failure.</summary>
    private ReminderFile Read()
    {
        try
        {
            if (!System.IO.File.Exists(path)) { Failure = null; return new(); }
            var file = JsonSerializer.Deserialize<ReminderFile>(System.IO.File.ReadAllBytes(path), Json) ?? throw new JsonException();
            if (file.Version != 1) throw new JsonException();
            foreach (var r in file.Reminders.Concat(file.Occurrences.Select(o => o.Reminder))) r.Validate();
            Failure = null;
            return file;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or NullReferenceException or ReminderException)
        { throw new ReminderException(Failure = Damaged); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new ReminderException(Failure = "The reminders file could not be read: " + e.Message); }
    }

    private void Commit(Action<ReminderFile> change)
    {
        var next = Read();
        change(next);
        foreach (var r in next.Reminders) r.Validate();
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            AtomicFile.Write(JsonSerializer.SerializeToUtf8Bytes(next, Json), path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new ReminderException("Reminders could not be saved: " + e.Message); }
        File = next;
        Changed?.Invoke();
    }
}
