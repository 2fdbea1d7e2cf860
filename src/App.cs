/*
 * Hosts the whole desktop companion program as one WPF application. Main chooses a self-test, soak
 * or normal run, keeps one instance per data folder with a named mutex, wakes an already running
 * instance through a named event, and relaunches the process when a restart is requested.
 * OnStartup loads the collection, resolves pack assets, applies first-run choices and loads the
 * shared shortcut store, then builds the tray menu, companion windows, dock, reminders and mouse
 * hook. Most public methods change State, call Save, then rebuild or refresh the affected windows.
 * Single-instance windows live in fields that their Closed handlers clear, and shortcut stores are
 * cached per companion name.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Forms = System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CompanionDock;

public sealed partial class App : Application
{
    private Forms.NotifyIcon? tray;
    private Forms.ToolStripMenuItem? dockItem;
    private MouseHook? hook;
    private SettingsWindow? settings;
    /// <summary>
    /// Rotation index for desktop double-click effects; Trigger takes it modulo the visible count
    /// and RebuildCompanions resets it to zero.
    /// </summary>
    private int next;
    private ShortcutEditorWindow?editor;
    public Settings State { get; } = Settings.Load();
    public Collection Collection { get; internal set; } = Collection.Development();
    private readonly List<CompanionWindow> companions = [];
    private readonly List<AbilityWindow> effects = [];
    private readonly List<Window> buttonEffects = [];
    public DockWindow? Dock { get; private set; }
    internal SidekickHost? Sidekicks { get; private set; }
    /// <summary>
    /// Both ability windows and button effects, so callers can enumerate every transient effect
    /// window without knowing which list holds it.
    /// </summary>
    internal IEnumerable<Window> EffectWindows => effects.Cast<Window>().Concat(buttonEffects);
    internal void TrackEffect(Window effect)
    {
        // The Closed handler removes the window again, so the list only ever holds effects that
        // are still open.
        buttonEffects.Add(effect);
        effect.Closed += (_, _) => buttonEffects.Remove(effect);
    }
    public void ButtonEffect(CompanionWindow companion, Rect target)
    {
        // Dash is tried first; birds are sent only when Dash returns false.
        if (!companion.Dash(target)) companion.SendBirds(target);
    }
    private static string selfTest = null;
    /// <summary>The --self-test or --soak output folder; null on an ordinary run.</summary>
    internal static string? SelfTestFolder => selfTest;
    private static string instance = "Local\\CompanionDock.Windows";
    /// <summary>
    /// Computed on each read so it picks up the data-folder suffix that Main may append to instance
    /// before the event is created or opened.
    /// </summary>
    private static string ShowSignal => instance + ".Show";
    private EventWaitHandle? showSignal;
    private RegisteredWaitHandle? showWait;
    [STAThread] public static void Main(string[] args)
    {
        // Self-test and soak runs skip the single-instance mutex entirely and keep their settings
        // under a "settings" folder inside the given output folder, so they never touch the user's
        // own data.
        if (args.Length is 2 or 3 && args[0] == "--self-test")
        {
            selfTest = Path.GetFullPath(args[1]);
            selfTestOnly = args.Length == 3 ? args[2] : null;
            CompanionDock.Settings.UseFolder(Path.Combine(selfTest, "settings"));
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
            return;
        }
        if (args.Length is 2 or 3 && args[0] == "--soak")
        {
            selfTest = Path.GetFullPath(args[1]);
            soakPacks = args.Length == 3 && args[2] == "packs";
            // The third argument is either the word "packs" or a round count; a missing,
            // non-numeric or non-positive count falls back to 10 rounds, so "--soak out packs"
            // runs 10 rounds with packs.
            soakRounds = args.Length == 3 && int.TryParse(args[2], out var rounds) && rounds > 0 ? rounds : 10;
            CompanionDock.Settings.UseFolder(Path.Combine(selfTest, "settings"));
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
            return;
        }
        if (args.Length == 2 && args[0] == "--data")
        {
            string folder = Path.GetFullPath(args[1]);
            CompanionDock.Settings.UseFolder(folder);
            // Gives each data folder its own mutex and show-event names: the first 12 hex
            // characters of the SHA-256 of the lower-cased full path are appended, so two copies
            // using different folders can run side by side while a second launch on the same
            // folder is still refused.
            instance += "." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder.ToLowerInvariant()))).Substring(0, 12);
        }
        // The mutex is requested as initially owned; created is false when another process already
        // holds this name, which makes this launch a second instance.
        var mutex = new Mutex(true, instance, out bool created);
        try
        {
            if (!created)
            {
                try
                {
                    // A second launch only signals the running instance to show its settings and
                    // then exits; AllowSetForegroundWindow(-1) lets any process take the
                    // foreground so the running instance can bring its window forward. If the
                    // event does not exist yet, the launch exits quietly.
                    using var signal = EventWaitHandle.OpenExisting(ShowSignal);
                    AllowSetForegroundWindow(-1);
                    signal.Set();
                }
                catch (WaitHandleCannotBeOpenedException)
                {}
                return;
            }
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Run();
            if (app.restartRequested)
            {
                // The mutex is released before the new process starts so that process becomes the
                // first owner instead of finding this one and exiting as a duplicate.
                mutex.Dispose();
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
                // The new process gets the same arguments, so a "--data" folder carries over to
                // the restarted instance.
                foreach (string?argument in args) start.ArgumentList.Add(argument!);
                var restarted = System.Diagnostics.Process.Start(start);
                if (restarted is null) return;
                restarted.Dispose();
            }
        }
        finally
        {
            mutex?.Dispose();
        }
    }
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int process);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AddStyles();
        // For customers the development collection is replaced by one built from the data folder
        // and licence key and applied before anything reads it. Outside self-tests, startup stops
        // here if OpenCollection reports nothing usable.
        if (Edition.Customer) Collection = Collection.ForCustomer(Settings.DataFolder, Edition.LicenseKey);
        if (Edition.Customer) { Collection.Apply(); }
        if (Edition.Customer && selfTest == null && !OpenCollection()) { Shutdown(); return; }
        // Pack asset paths must be set before any companion or dock window is built below, because
        // those windows are created later in this method.
        ToyMechanics.GhostPartsPath = PackAssets.Resolve("ghost-pirate-mechanisms.json");
        ToyMechanics.CandyPartsPath = PackAssets.Resolve("candy-mechanisms.json");
        GuardianFxCatalog.ManifestPath = PackAssets.Resolve("GuardianFX/manifest.json", "jewels");
        if (State.FreshInstall && (selfTest == null || selfTestOnly == "first-run")) ApplyFirstRun();
        // The saved dock design is swapped for whatever the collection allows to start with, and
        // saved only when it actually changed.
        string startingDock = Collection.StartingDock(State.Dock.Design);
        if (startingDock != State.Dock.Design) { State.Dock.Design = startingDock; Save(); }
        // The shared store must exist before MigrateShortcutProfiles, because loading a mirroring
        // companion's store can copy from SharedShortcuts.
        SharedShortcuts = LoadShortcuts();
        MigrateShortcutProfiles();
        Favorites = new ClipboardFavoritesStore(Settings.DataFolder);
        Layering.Start(this);
        if (!Edition.Customer) Sidekicks = new SidekickHost(this);
        // Self-test and soak runs build companions and reminders but return before the tray icon,
        // show-event, mouse hook and welcome window are created.
        if (selfTest != null)
        {
            State.Welcomed = true;
            RebuildCompanions();
            StartReminders();
            if (soakRounds is { } rounds)
                SelfTest.Soak(this, selfTest, rounds, soakPacks);
            else
                SelfTest.Run(this, selfTest, selfTestOnly);
            return;
        }

        tray = new Forms.NotifyIcon { Icon = TrayIcon(), Text = Edition.Name, Visible = true };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Shortcuts", null, (_, _) => OpenLauncherFromMenu());
        menu.Items.Add("Go to Companions", null, (_, _) => FocusCompanion(null));
        menu.Items.Add("Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Edit Shortcuts…", null, (_, _) => ShowShortcutEditor());
        menu.Items.Add("Reminders…", null, (_, _) => ShowReminderList());
        menu.Items.Add("Clipboard…", null, (_, _) => ShowClipboard());
        if (Sidekicks != null) menu.Items.Add(Sidekicks.TrayMenu());
        dockItem = new Forms.ToolStripMenuItem("Companion Dock") { CheckOnClick = false };
        dockItem.Click += (_, _) => SetDockEnabled(!State.Dock.Enabled);
        menu.Items.Add(dockItem);
        // The check mark is re-read from State each time the menu opens, because the dock can also
        // be toggled from settings.
        menu.Opening += (_, _) => dockItem.Checked = State.Dock.Enabled;
        menu.Items.Add("Bring companions back", null, (_, _) =>
        {
            foreach (var c in companions) c.ResetPosition();
            Dock?.BringBack();
        });
        menu.Items.Add("Quit", null, (_, _) => Quit());
        tray.ContextMenuStrip = menu;
        if (Edition.Customer)
            menu.Items.Insert(0, new Forms.ToolStripMenuItem("My Packs…", null, (_, _) => ShowMyPacks()));
        tray.DoubleClick += (_, _) => ShowSettings();
        RebuildCompanions();
        if (State.Dock.Enabled) SetDockEnabled(true);
        Sidekicks?.Start();
        StartReminders();
        // Queued at ContextIdle so the greeting runs after the queued startup work at higher
        // priority.
        _ = Dispatcher.InvokeAsync(() => CompanionReaction("wave"), DispatcherPriority.ContextIdle);

        // Auto-reset, so each Set from a second launch wakes exactly one wait. The wait has no
        // timeout and is not one-shot, so every signal runs the callback on a pool thread, which
        // hands ShowSettings to the UI thread.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        showWait = ThreadPool.RegisterWaitForSingleObject(showSignal, (_, _) =>
            Dispatcher.BeginInvoke(() => ShowSettings()), null, -1, false);
        try
        {
            hook = new MouseHook();
            // The hook reports double-clicks off the UI thread, so Trigger is marshalled through
            // the dispatcher.
            hook.DoubleClicked += (x, y) => Dispatcher.BeginInvoke(() => Trigger(x, y));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Desktop double-click detection could not start. Companions still work.\n" + ex.Message,
                "Companion Dock");
        }
        // The welcome settings window appears only once; Welcomed is saved before the window
        // opens.
        if (!State.Welcomed)
        {
            State.Welcomed = true;
            Save();
            ShowSettings();
        }
    }

    internal static Icon TrayIcon()
    {
        using Stream?stream = typeof(App).Assembly.GetManifestResourceStream("CompanionDock.app.ico");
        // Falls back to the stock application icon when the embedded icon resource is missing.
        return stream == null ? SystemIcons.Application : new Icon(stream, Forms.SystemInformation.SmallIconSize);
    }

    private void ApplyFirstRun()
    {
        // With a starter pack, the dock is seeded from it, every desktop companion is turned off
        // and the launcher gets the first-run size. Otherwise exactly the first available
        // character is enabled; for example, with available [X, Y] and profiles X, Y, Z only X
        // stays enabled, and with nothing available no profile matches.
        var keys = Collection.StarterPack;
        if (keys is not null)
        {
            FirstRun.SeedDock(State.Dock, keys);
            foreach (Profile profile in State.Companions) profile.Enabled = false;
            (State.LauncherWidth, State.LauncherHeight) = FirstRun.LauncherSize;
            Save();
            return;
        }
        foreach (Profile profile in State.Companions)
        {
            profile.Enabled = Collection.AvailableCharacters.FirstOrDefault()?.Name == profile.Name;
        }
        Save();
    }

    public void Quit()
    {
        Save();
        // A hook, when set, replaces Shutdown entirely, though settings are still saved first.
        if (QuitHook != null) QuitHook();
        else Shutdown();
    }
    internal System.Action QuitHook;

    private bool restartRequested;
    public void Restart()
    {
        if (RestartHook != null) RestartHook();
        else { restartRequested = true; Quit(); }
    }
    internal System.Action RestartHook;
    internal static readonly string Version = typeof(App).Assembly.GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{version.Build}" : "0";
    private HttpClient purchases;
    private MyPacksWindow myPacks;
    private DispatcherTimer subscription;


    /// <summary>
    /// The HTTP client is created on first use and then reused for every pass refresh.
    /// </summary>
    private HttpClient Purchases => purchases ??= PackDownloads.Client(Version);

    public void ShowMyPacks()
    {
        // Only one My Packs window exists; a second request just activates it, and the Closed
        // handler clears the field so the next request builds a fresh one.
        if (myPacks != null) { myPacks.Activate(); return; }
        myPacks = new MyPacksWindow(this, false);
        myPacks.Closed += (_, _) => myPacks = null;
        myPacks.Show();
    }

    private bool OpenCollection()
    {
        // Gives the online pass refresh up to 8 seconds. If no character is available afterwards
        // and the startup packs dialog returns false, OnStartup shuts the app down; otherwise the
        // subscription monitor starts.
        RefreshDockPass(TimeSpan.FromSeconds(8));
        if (!Collection.AvailableCharacters.Any() && !MyPacksWindow.ShowStartup(this)) return false;
        StartSubscriptionMonitor();
        return true;
    }

    public void RefreshDockPass(TimeSpan wait)
    {
        if (Collection.Licenses is not { } licenses) return;
        // Wait returns false on timeout without throwing, so a slow refresh simply carries on in
        // the background; a faulted refresh surfaces as AggregateException and is ignored.
        // Collection.Refresh runs in every case.
        try { Task.Run(() => licenses.RefreshDockPass(Purchases)).Wait(wait); }
        catch (AggregateException) {}
        Collection.Refresh();
    }

    private void StartSubscriptionMonitor()
    {
        if (Collection.Licenses is not { } licenses) return;
        // Snapshot of the grants valid now; each tick compares against it, so only grants that
        // disappear matter.
        var observed = licenses.Grants(Licensing.Now).ToHashSet();
        var lastRefresh = DateTime.UtcNow;
        subscription = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        subscription.Tick += async (_, _) =>
        {
            var current = licenses.Grants(Licensing.Now);
            // Any grant seen before but missing now ends the session: observed {a, b} with current
            // {a} quits, while current {a, c} just widens the snapshot to {a, c}.
            if (observed.Except(current).Any())
            {
            // The timer stops before the modal message box so further ticks do not fire while it
            // is open.
            subscription.Stop();
            MessageBox.Show("Your subscription access has ended or needs an internet connection to refresh. Purchased packs and saved settings are preserved. Reopen Companion Dock to use your available collection. You can manage your subscription at vendor.example/dock-pass.html.", "Dock Pass access has changed");
            Quit();
            return;
            }
            observed = current.ToHashSet();
            // An online refresh at most once an hour. lastRefresh is updated before the await so
            // ticks that arrive while the request is still running do not start another one.
            if (DateTime.UtcNow - lastRefresh > TimeSpan.FromHours(1))
            {
                lastRefresh = DateTime.UtcNow;
                await licenses.RefreshDockPass(Purchases);
                Collection.Refresh();
            }
        };
        subscription.Start();
    }

    public void Save()
    {
        string?problem = State.Save();
        // Save failures never throw here; the reason goes into the tray tooltip through
        // SetTrayNotice.
        if (problem != null) SetTrayNotice("Companion Dock couldn't save your settings: " + problem);
    }

    private CompanionWindow?settingsCompanion;
    internal CompanionWindow?SettingsCompanion => settingsCompanion;

    public void ShowSettings(CompanionWindow? near = null)
    {
        if (settings != null)
        {
            // With settings already open, a different visible companion takes over the "settings
            // open" state from the current one and the window is retargeted to it; the same or a
            // hidden requester only activates the window.
            if (near is { IsVisible: true } requester && requester != settingsCompanion)
            {
                settingsCompanion?.SetSettingsOpen(false);
                settingsCompanion = requester;
                requester.SetSettingsOpen(true);
                settings.ShowFor(requester);
            }
            settings.Activate();
            return;
        }
        // A hidden or missing requester falls back to the current speaker. The Closed handler
        // clears both the window and the companion's settings-open state.
        var speaker = near is { IsVisible: true } ? near : Speaker();
        settingsCompanion = speaker;
        settings = new SettingsWindow(this);
        settings.Closed += (_, _) => { settings = null; settingsCompanion?.SetSettingsOpen(false); settingsCompanion = null;};
        PlaceBeside(settings, near);
        settings.Show();
        speaker?.SetSettingsOpen(true);
    }

    public void ShowShortcutEditor(CompanionWindow? near = null)
    {
        // The editor targets the requesting companion, or else the speaker's name. An open editor
        // switches companion only when an explicit requester is given.
        string target = near?.Profile.Name ?? SpeakerName;
        if (editor != null) { editor.Activate(); if (near != null) editor.ShowCompanion(target); return; }
        editor = new ShortcutEditorWindow(this, target);
        editor.Closed += (_, _) => { editor = null; settings?.RefreshShortcuts(); };
        PlaceBeside(editor, near ?? Companion(target));
        editor.Show();
    }

    internal void PlaceBeside(Window window, CompanionWindow?near)
    {
        var speaker = near is { IsVisible: true } ? near : Speaker();
        // Windows sized Auto report NaN Width or Height and keep their default startup position.
        if (speaker == null || double.IsNaN(window.Width) || double.IsNaN(window.Height)) return;
        var body = speaker.Body;
        // Body is held as fractions of the companion window, so it is scaled into screen units:
        // Left 100, Width 200, body.X 0.25 and body.W 0.5 give a box starting at 150 and 100 wide.
        var companion = new Box(speaker.Left + body.X * speaker.Width, speaker.Top + body.Y * speaker.Height,
            body.W * speaker.Width, body.H * speaker.Height);
        // The visible dock is treated as an obstacle to avoid, unless the speaker sits in one of
        // its seats, in which case the dock is part of the companion's own area.
        Box[] obstructions = Dock is { IsVisible: true } resident && !resident.SeatWindows.Contains(speaker)
            ? [new(resident.Left, resident.Top, resident.ActualWidth, resident.ActualHeight)]
            : [];
        (double left, double top) = LauncherPlacement.UtilityOrigin(
            companion, (window.Width, window.Height), LauncherWindow.WorkArea(speaker), obstructions);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = left; window.Top = top;
    }

    private FileDropWindow? fileDrop;
    internal FileDropWindow?FileDrop => fileDrop;
    /// <summary>
    /// Only a busy drop window blocks new drops; no window, or an idle one, accepts them.
    /// </summary>
    public bool CanTakeFiles => fileDrop is not { IsBusy: true };
    public bool FilesDropped(CompanionWindow companion, IEnumerable<string> paths)
    {
        if (!CanTakeFiles) return false;
        CloseLauncher();
        if (fileDrop == null)
        {
            var window = new FileDropWindow(this);
            fileDrop = window;
            // The identity check stops an older window's Closed event from clearing a newer drop
            // window stored in the field.
            window.Closed += (_, _) => {
                if (fileDrop == window) fileDrop = null;
                window.Companion?.UpdateMovement();
            };
        }
        return fileDrop.Present(companion, paths);
    }

    private static KnownFolders Folders() => new(
        Native.Downloads(),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        Environment.SystemDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    /// <summary>
    /// Starter presets receive File.Exists, so they can check which targets are present on this
    /// machine.
    /// </summary>
    internal List<Shortcut> StarterShortcuts() =>
        ShortcutPresets.Starter(Folders(), File.Exists);

    private ShortcutStore LoadShortcuts()
    {
        var legacy = State.Shortcuts;
        // The factory supplies default contents: starter shortcuts when settings hold no legacy
        // list, otherwise the legacy label and target pairs converted. The legacy list is also
        // passed serialized as JSON bytes.
        return new ShortcutStore(new ShortcutRepository(Settings.DataFolder), () => legacy == null
            ? StarterShortcuts()
            : ShortcutPresets.FromLegacy(legacy.Select(s => (s.Label, s.Target)), Directory.Exists, File.Exists),
            legacy == null ? null : JsonSerializer.SerializeToUtf8Bytes(legacy));
    }

    public LauncherWindow?Launcher { get; private set; }

    public void OpenLauncher(CompanionWindow companion, bool keyboard = false)
    {
        // One launcher at a time: the same companion reuses and activates it, while a different
        // companion dismisses it before a new one opens.
        if (Launcher is { Dismissed: false } existing)
        {
            if (existing.Companion == companion) { existing.Activate(); if (keyboard) existing.FocusFirst(); return; }
            existing.Dismiss();
        }
        var window = new LauncherWindow(this, companion);
        Launcher = window;
        // Launcher is cleared only if it still points at this window, and the companion stays
        // engaged only while its settings are open.
        window.Closed += (_, _) => { if (Launcher == window) Launcher = null; companion.SetEngaged(companion.SettingsOpen); };
        window.Reveal();
        window.Show();
        companion.SetEngaged(true);
        // Opened from the keyboard, the launcher takes focus and Escape returns focus to the
        // companion.
        if (keyboard) { window.AfterEscape = companion.FocusFromKeyboard; window.Activate(); window.FocusFirst(); }
    }

    internal void FocusCompanion(CompanionWindow?from, bool backwards = false) => FocusNext(from, backwards);

    internal void FocusNext(Window?from, bool backwards = false)
    {
        // Keyboard focus cycles over visible, non-transparent companions plus the dock when it is
        // shown and not tucked; CompanionKeys.Next picks by window centre, starting from -1 when
        // nothing is focused.
        var order = Windows.OfType<CompanionWindow>()
            .Where(w => w.IsVisible && w.Opacity > 0)
            .Cast<Window>()
            .ToList();
        if (Dock is { IsVisible: true, IsTucked: false } dock) order.Add(dock);
        var choice = CompanionKeys.Next(
            order.Select(w => (w.Left + w.Width / 2, w.Top + w.Height / 2)).ToList(),
            from == null ? -1 : order.IndexOf(from), backwards);
        // A negative choice means there is nothing to move focus to.
        if (choice < 0) return;
        if (order[choice] is CompanionWindow companion) companion.FocusFromKeyboard();
        else if (order[choice] is DockWindow docked) docked.FocusFromKeyboard();
    }

    internal bool PlayAbility(CompanionWindow owner, int x, int y)
    {
        // Desktop effects need the user setting on, reduced motion off and system client-area
        // animation enabled.
        if (!State.DesktopEffects || State.ReducedMotion || !SystemParameters.ClientAreaAnimation) return false;
        try
        {
            var effect = new AbilityWindow(owner, x, y);
            effects.Add(effect);
            effect.Closed += (_, _) => effects.Remove(effect);
            effect.Show();
            return true;
        }
        catch (Exception)
        {
            // If the effect window cannot be created, the owner's opacity is set back to 1 and
            // false tells the caller nothing played.
            owner.Opacity = 1; return false;
        }
    }

    public void AddCompanion(CompanionWindow from, string name)
    {
        if (!Collection.Available(name)) return;
        // Adding depends on where the source sits: a normal dock gains a member, a battle dock
        // gains a team member on the source's side (side 0 when it has none), and on the desktop a
        // disabled profile is enabled.
        if (from.Dock is { Design: { Battle: false } }) SetDockMember(name, true);
        else if (from.Dock is { } dock) SetTeamMember(dock.SideOf(from).GetValueOrDefault(), name, true);
        else if (State.Companions.FirstOrDefault(p => p.Name == name) is { Enabled: false } profile)
            _ = Dispatcher.BeginInvoke(() =>
            {
                profile.Enabled = true; Save(); RebuildCompanions(); settings?.RefreshDock();
            });
    }

    public void RemoveCompanion(string name)
    {
        if (State.Companions.FirstOrDefault(p => p.Name == name) is not { Enabled: true } profile) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            profile.Enabled = false; Save(); RebuildCompanions(); settings?.RefreshDock();
        });
    }

    public void SetCompanionColor(string name, string color)
    {
        if (State.Companions.FirstOrDefault(p => p.Name == name) is not { } profile) return;
        // Colours not in the catalogue are ignored, so no unknown value reaches the profile.
        if (!Catalog.Colors.Contains(color)) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            profile.Color = color; Save(); RebuildCompanions(); settings?.RefreshDock();
        });
    }

    public void CloseLauncher() => Launcher?.Dismiss();

    public void OpenLauncherFromMenu()
    {
        if (companions.FirstOrDefault(c => c.IsVisible) is { } present) OpenLauncher(present, true);
        else ShowShortcutEditor();
    }

    public void SetLauncherScale(double scale)
    {
        // Changes smaller than 0.001 are ignored to avoid resetting sizes for no reason.
        if (Math.Abs(State.LauncherScale - scale) < 0.001) return;
        State.LauncherScale = scale;
        // Every stored launcher size, global and per companion, is dropped so each launcher is
        // laid out again at the new scale; the open launcher is closed for the same reason.
        State.LauncherWidth = null; State.LauncherHeight = null;
        foreach (Profile profile in State.Companions)
        {
            profile.LauncherWidth = null;
            profile.LauncherHeight = null;
            profile.LauncherExpandedWidth = null;
            profile.LauncherExpandedHeight = null;
        }
        Save();
        CloseLauncher();
    }

    public CompanionWindow?Companion(string name) => companions.FirstOrDefault(c => c.Profile.Name == name);
    /// <summary>
    /// For the self-test: the saved profile of the companion with this name.
    /// </summary>
    internal Profile Profile(string name) => State.Companions.First(p => p.Name == name);
    /// <summary>
    /// Falls back to the speaker when no companion is given. Robot characters and companions
    /// without a known character never react, and the result is false when nothing played.
    /// </summary>
    public bool CompanionReaction(string role, CompanionWindow? companion = null) =>
        (companion ??= Speaker()) is { } actor &&
        Characters.Find(actor.Profile.Name) is { Robot: false } character &&
        actor.React(role);
    internal IReadOnlyList<CompanionWindow> Companions => companions;

    internal void SetTrayNotice(string text)
    {
        // Long notices are cut to 117 characters plus an ellipsis, so a 150-character message
        // shows as 118 characters.
        if (tray != null) tray.Text = text.Length > 120 ? text[..117] + "…" : text;
    }

    public void RebuildCompanions()
    {
        // Effects and the launcher belong to companion windows, so they close first. The dock then
        // releases its seats before every companion window is closed.
        foreach (var effect in effects.ToArray()) effect.Close();
        foreach (var effect in buttonEffects.ToArray()) effect.Close();
        CloseLauncher();
        Dock?.Release(false);
        foreach (var c in companions) c.Close();
        companions.Clear();
        next = 0;
        // Only enabled profiles whose character the collection makes available get a window, each
        // told its position in the new list.
        foreach (var profile in State.Companions.Where(c => c.Enabled && Collection.Available(c.Name)))
        {
            var companion = new CompanionWindow(this, profile, companions.Count);
            companions.Add(companion);
            companion.Show();
        }
        // The dock seats the fresh windows again, and party walking is refreshed for the new set.
        Dock?.Acquire();
        Party.Refresh();
    }

    public void SetDockEnabled(bool on)
    {
        State.Dock.Enabled = on;
        Save();
        if (on)
        {
            var design = DockDesign.Find(State.Dock.Design) ?? DockDesign.Default;
            var own = State.Dock.ResidentFor(design);
            // When the dock's resident is one of the design's members but disabled on the desktop,
            // it is enabled and companions are rebuilt before the dock window is created.
            if (State.Dock.MembersFor(design).Contains(own))
            {
                var profile = State.Companions.FirstOrDefault(p => p.Name == own);
                if (profile is { Enabled: false })
                {
                    profile.Enabled = true; Save(); RebuildCompanions();
                }
            }
            if (Dock == null) { Dock = new DockWindow(this, design); Dock.Show(); }
        }
        else if (Dock != null) { var dock = Dock; Dock = null; dock.Release(true); dock.Close(); Sidekicks?.SyncDock(); }
        settings?.RefreshDock();
    }

    public void SetDockDesign(string key, bool archived = false)
    {
        // Ignored for an unknown design, the current design, or a retired design unless opened
        // from the archive. An unavailable design or a dueling dock only refreshes settings.
        if (DockDesign.Find(key) is not { } design || State.Dock.Design == key ||
            design.Retired && !archived) return;
        if (!Collection.DockAvailable(design)) { settings?.RefreshDock(); return; }
        if (Dock is { Dueling: true }) { settings?.RefreshDock(); return; }
        State.Dock.Design = key;
        if (Dock != null) {
            // Keeps the dock's bottom edge in place: the new top is the bottom minus the clamped
            // width times the design's aspect, so bottom 900, width 2000 (clamped to 1400) and
            // aspect 0.25 give a top of 550.
            double bottom = Dock.Top + Dock.Height;
            State.Dock.Left = Dock.Left;
            State.Dock.Top = bottom - Math.Clamp(State.Dock.WidthFor(design), 180, 1400) * design.DesignAspect;
        }
        Save();
        if (State.Dock.Enabled)
        {
            // Companions standing on the old dock that the new design will not keep are collected
            // before the old dock closes, then disabled and removed by LeaveWithDock;
            // SetDockEnabled then builds the new dock.
            if (Dock != null) { var old = Dock; Dock = null; var leaving = State.Dock.Leaving(old.Standing, design).ToHashSet(); old.Release(true, leaving); old.Close(); LeaveWithDock(leaving); }
            SetDockEnabled(true);
        }
        settings?.RefreshDock();
        gallery?.Refresh();
    }
    private void LeaveWithDock(IReadOnlyCollection<string> names)
    {
        if (names.Count == 0) return;
        foreach (var name in names)
        {
            if (State.Companions.FirstOrDefault(p => p.Name == name) is { } profile) profile.Enabled = false;
            if (Companion(name) is { } companion)
            {
                // A launcher owned by a departing companion closes before that companion's window
                // does.
                if (Launcher?.Companion == companion) CloseLauncher();
                companions.Remove(companion);
                companion.Close();
            }
        }
        Save();
        Party.Refresh();
    }

    public void SetDockMember(string name, bool on)
    {
        // Membership changes only apply to a live, non-battle dock that is not dueling, and only
        // when SetMember reports a change; nothing is saved otherwise.
        if (Dock is not { Design.Battle: false, Dueling: false } dock || !State.Dock.SetMember(dock.Design, name, on)) return;
        Save();
        dock.Acquire();
        settings?.RefreshDock();
    }

    private DockGalleryWindow?gallery;
    public void ShowDockGallery()
    {
        // A loaded gallery is refreshed and reused instead of opening a second one.
        if (gallery is { IsLoaded: true }) { gallery.Refresh(); gallery.Activate(); return; }
        gallery = new DockGalleryWindow(this);
        gallery.Closed += (_, _) => gallery = null;
        gallery.Show();
    }

    private CompanionBrowserWindow? companionBrowser;
    internal DockGalleryWindow?Gallery => gallery;
    internal CompanionBrowserWindow?CompanionBrowser => companionBrowser;

    internal void ShowCompanionBrowser(Func<IReadOnlyList<CompanionBrowserWindow.Choice>> choices)
    {
        // A loaded browser is reopened with the new choice list instead of creating another
        // window.
        if (companionBrowser is { IsLoaded: true }) { companionBrowser.Reopen(choices); companionBrowser.Activate(); return; }
        companionBrowser = new CompanionBrowserWindow(this, choices);
        companionBrowser.Closed += (_, _) => companionBrowser = null;
        companionBrowser.Show();
    }

    public void ToggleFavoriteDock(string key)
    {
        if (DockDesign.Find(key) == null) return;
        var favorites = State.Dock.Favorites;
        // Remove returns false when the key is absent, so one call both adds and removes.
        if (!favorites.Remove(key)) favorites.Add(key);
        Save();
    }

    public void SetLayer(Layer layer)
    {
        if (State.Layer == layer) return;
        State.Layer = layer;
        Save();
        Layering.Set(layer);
        Dock?.LayerChanged();
        settings?.RefreshDock();
    }

    public void SidekicksChanged()
    {
        Save();
        foreach (var companion in companions) companion.UpdateSidekick();
    }

    public void MovementChanged()
    {
        Save();
        foreach (var companion in companions) companion.UpdateMovement();
        Party.Refresh();
    }

    private PartyWalk? party;
    internal PartyWalk Party => party ??= new PartyWalk(this);
    public void SetPartyTeam(string name, int team)
    {
        if (Characters.Find(name) == null || Parties.Team(State.PartyTeams, name) == team) return;
        // Only the right team (2) is stored; any other team removes the entry, so asking for team 1
        // deletes it. The early return skips unknown characters and unchanged teams.
        if (team == Parties.Right) State.PartyTeams[name] = Parties.Right; else State.PartyTeams.Remove(name);
        Save(); Party.Refresh();
    }

    public void SetPartyMovement(bool on)
    {
        if (State.PartyMovement == on) return;
        State.PartyMovement = on;
        Save(); Party.Refresh();
        foreach (var companion in companions) companion.UpdateMovement();
        settings?.RefreshDock();
    }

    public void SetTeamMember(int side, string name, bool on)
    {
        // The name is removed first and appended again when on, so the list never holds it twice
        // and a re-added member moves to the end.
        var team = State.Dock.Teams[side].Where(n => n != name).ToList();
        if (on) team.Add(name);
        // A battle dock applies the team live; without one the team is stored directly and saved.
        if (Dock is { Design.Battle: true } dock) dock.SetTeam(side, team);
        else { State.Dock.Teams[side] = team.ToArray(); Save(); }
        settings?.RefreshDock();
    }

    internal void TeamsChanged()
    {
        Save();
        settings?.RefreshDock();
    }

    public void SetDockSize(string name, bool copy, double value)
    {
        if (Dock is { Dueling: true }) return;
        // A live dock applies the size itself; without a dock the stored size is saved only if
        // SetSize reports a change. A dueling dock blocks changes.
        if (Dock is { } dock) dock.SetCompanionScale(name, copy, value);
        else if (State.Dock.SetSize(name, copy, value)) Save();
        settings?.RefreshDock();
    }

    internal MenuItem DockSizeMenu((string name, bool copy, string title) who, CompanionWindow?near = null)
    {
        var menu = new MenuItem { Header = "Change Companion Size" };
        menu.Items.Add(new MenuItem { Header = "On Dock Size · " + who.title, IsEnabled = false });
        bool locked = Dock?.Dueling ?? false;
        double current = State.Dock.SizeFor(who.name, who.copy);
        foreach (var preset in CompanionSize.Presets)
        {
            string label = preset.Name;
            // DockValue is the dock percentage; an entry is checked when the current scale is within
            // half a percent, so a scale of 0.75 checks the 75 entry.
            int value = preset.DockValue;
            double scale = value / 100.0;
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(current * 100 - value) < 0.5, IsEnabled = !locked };
            item.Click += (_, _) => SetDockSize(who.name, who.copy, scale);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var adjust = new MenuItem { Header = "Adjust On Dock Size…" };
        adjust.Click += (_, _) => { ShowSettings(near); settings?.ChooseDockSize(who.name, who.copy); };
        menu.Items.Add(adjust);
        return menu;
    }

    internal MenuItem DesktopSizeMenu(CompanionWindow companion)
    {
        var menu = new MenuItem { Header = "Change Companion Size" };
        menu.Items.Add(new MenuItem { Header = "Off-dock Size · this companion", IsEnabled = false });
        int current = CompanionSize.DesktopLevel(DesktopSize(companion.Profile));
        foreach (var preset in CompanionSize.Presets)
        {
            string label = preset.Name;
            // Desktop presets use DesktopValue as a size level, compared exactly with the level of
            // the companion's current desktop size.
            int value = preset.DesktopValue;
            double size = CompanionSize.DesktopSize(value);
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = current == value };
            item.Click += (_, _) => SetDesktopSize(companion.Profile.Name, size);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var adjust = new MenuItem { Header = "Adjust Size…" };
        adjust.Click += (_, _) => { ShowSettings(companion); settings?.ChooseDesktopSize(companion.Profile.Name); };
        menu.Items.Add(adjust);
        return menu;
    }

    internal double DesktopSize(Profile profile) => CompanionSize.Desktop(profile.Size, State.Size);

    public void SetDesktopSize(string name, double size)
    {
        // Unknown names and non-finite sizes are ignored; the requested size is clamped before it
        // is stored.
        if (State.Companions.FirstOrDefault(p => p.Name == name) is not { } profile || !double.IsFinite(size)) return;
        double old = DesktopSize(profile);
        double clamped = CompanionSize.Desktop(size);
        profile.Size = clamped;
        // A live companion that is off the dock resizes its own window. Otherwise a saved position
        // is re-anchored from the old size to the new one so the body stays in place.
        if (Companion(name) is { Dock: null } live) live.ResizeOnDesktop(clamped);
        else if (profile.X is { } left && profile.Y is { } top)
        {
            (double x, double y) = CompanionSize.Anchored(left, top, old, clamped, Catalog.Body(profile, "neutral-right"));
            profile.X = x; profile.Y = y;
        }
        Save();
        settings?.RefreshDock();
    }

    internal void BattleChanged()
    {
        settings?.RefreshDock();
        Sidekicks?.SyncDock();
    }

    public void TriggerFromDock(int x, int y) => Trigger(x, y, fromDock: true);

    private void Trigger(int x, int y, bool fromDock = false)
    {
        // The same motion gates as PlayAbility, plus at least one companion must exist.
        if (!State.DesktopEffects || State.ReducedMotion || !SystemParameters.ClientAreaAnimation || companions.Count == 0) return;
        // Double-clicks on this app's own windows are ignored unless the dock reported them.
        if (!fromDock && Native.IsOurWindowAt(x, y)) return;
        var visible = companions.Where(c => c.Dock is not { IsTucked: true }).ToList();
        if (visible.Count == 0) return;
        // Any running ability effect closes first, so only one plays at a time.
        foreach (var effect in effects.ToArray()) effect.Close();
        // Companions take turns: with 3 eligible and next at 4, the one at index 1 reacts and next
        // becomes 5.
        var chosen = visible[next++ % visible.Count];
        // This one companion pounces instead of showing an ability window; the hook's device-pixel
        // position is divided by the DPI scale, so x 300 at 150% becomes 200.
        if (chosen.Profile.Name == "Astra") { var scale = System.Windows.Media.VisualTreeHelper.GetDpi(chosen); chosen.CatPounce(new System.Windows.Point(x / scale.DpiScaleX, y / scale.DpiScaleY)); return; }
        try
        {
            var effect = new AbilityWindow(chosen, x, y);
            effects.Add(effect);
            effect.Closed += (_, _) => effects.Remove(effect);
            effect.Show();
        }
        catch (Exception)
        {
            // On failure the chosen companion's opacity is set back to 1.
            chosen.Opacity = 1;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Teardown stops the hook, layering, effects, reminders and the show-event wait before the
        // final save; the tray icon is disposed last so it does not linger in the notification
        // area.
        hook?.Dispose();
        Layering.Stop();
        foreach (var effect in effects.ToArray()) effect.Close();
        StopReminders();
        showWait?.Unregister(null);
        showSignal?.Dispose();
        Save();
        tray?.Dispose();
        base.OnExit(e);
    }

    private static string? selfTestOnly;
    private static bool soakPacks;
    private static int? soakRounds;

    public ClipboardFavoritesStore Favorites { get; private set; } = default!;
    /// <summary>
    /// Replaceable clipboard writer; the default retries through WriteClipboard.
    /// </summary>
    public Func<string, bool> CopyToClipboard { get; set; } = WriteClipboard;
    private ClipboardWindow? clipboardWindow;
    internal ClipboardWindow?ClipboardWindow => clipboardWindow;

    // Clipboard writes race with other apps; retry briefly rather than failing on the first refusal.
    private static bool WriteClipboard(string text)
    {
        // Five attempts with a 50 ms pause after each refusal, so a clipboard held by another app
        // fails after about 250 ms and returns false.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try { System.Windows.Clipboard.SetText(text); return true; }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                System.Threading.Thread.Sleep(50);
            }
        }
        return false;
    }

    public void ShowClipboard(CompanionWindow? near = null)
    {
        if (clipboardWindow != null) { clipboardWindow.Activate(); return; }
        clipboardWindow = new ClipboardWindow(this);
        clipboardWindow.Closed += (_, _) => clipboardWindow = null;
        PlaceBeside(clipboardWindow, near);
        clipboardWindow.Show();
    }

    public ReminderStore Reminders { get; private set; } = default!;
    public Func<DateTimeOffset> ReminderNow { get; set; } = () => DateTimeOffset.Now;
    private readonly System.Windows.Threading.DispatcherTimer reminderTimer = new();
    private ReminderCoordinator? reminderCoordinator;
    private ReminderBubbleWindow? bubble;
    private ReminderListWindow? reminderList;
    private ReminderEditorWindow? reminderEditor;
    private Reminder? previewReminder;

    internal ReminderBubbleWindow?Bubble => bubble;
    internal ReminderOccurrence?ActiveReminder => reminderCoordinator?.Active;

    private void StartReminders()
    {
        Reminders = new ReminderStore(Settings.DataFolder);
        // The coordinator decides what is due; these callbacks connect it to the app. Presentation
        // waits while a preview is showing, and ScheduleCheck turns the timer into a one-shot
        // alarm for the next due time.
        reminderCoordinator = new ReminderCoordinator(Reminders)
        {
            Now = () => ReminderNow(),
            CanPresent = () => previewReminder == null,
            OnPresent = (occurrence, animate) => ShowBubble(occurrence.Reminder, false, animate),
            OnDismiss = HideBubble,
            OnError = text => SetTrayNotice("Companion Dock reminders need attention: " + text),
            ScheduleCheck = delay =>
            {
                reminderTimer.Stop();
                reminderTimer.Interval = delay;
                reminderTimer.Start();
            }
        };
        // The tick stops the timer before checking, so each check fires once and the coordinator
        // schedules the next.
        reminderTimer.Tick += (_, _) => { reminderTimer.Stop(); reminderCoordinator.Check(); };
        // Clock and power events are raised outside the UI thread, so their handlers hand work to
        // the dispatcher. StopReminders unsubscribes them.
        Microsoft.Win32.SystemEvents.TimeChanged += OnClockChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChanged;
        reminderCoordinator.Start();
    }

    private void StopReminders()
    {
        Microsoft.Win32.SystemEvents.TimeChanged -= OnClockChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChanged;
        reminderTimer.Stop();
        reminderCoordinator?.Stop();
    }

    private void OnClockChanged(object sender, EventArgs e) =>
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Cached zone data is cleared so TimeZoneInfo.Local reflects a changed zone before
            // reminders are checked again.
            TimeZoneInfo.ClearCachedData();
            Reminders.Zone = TimeZoneInfo.Local;
            CheckReminders();
            reminderList?.Refresh();
        });

    private void OnPowerChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only resume matters: reminders that fell due during sleep are checked and the bubble is
        // placed again against the current work area.
        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
        _ = Dispatcher.InvokeAsync(() =>
        {
            CheckReminders();
            PlaceBubble();
        });
    }

    public void CheckReminders() => reminderCoordinator?.Check();

    public void ShowReminderList(CompanionWindow? near = null)
    {
        if (reminderList != null) { reminderList.Activate(); return; }
        reminderList = new ReminderListWindow(this);
        reminderList.Closed += (_, _) => reminderList = null;
        PlaceBeside(reminderList, near);
        reminderList.Show();
    }

    public void ShowReminderEditor(Reminder? reminder = null)
    {
        if (reminderEditor != null) { reminderEditor.Activate(); return; }
        reminderEditor = new ReminderEditorWindow(this, reminder);
        reminderEditor.Closed += (_, _) =>
        {
            reminderEditor = null;
            // Closing the editor ends any preview it started, so the coordinator can present real
            // reminders again.
            if (previewReminder != null) { previewReminder = null; HideBubble(); }
            CheckReminders();
        };
        reminderEditor.Show();
    }

    public void PreviewReminder(Reminder reminder, ReminderEditorWindow editor)
    {
        // A preview is refused while a real reminder is active, because both use the single bubble
        // window.
        if (reminderCoordinator?.Active != null) { editor.ShowStatus("Finish or snooze the current reminder before previewing another."); return; }
        previewReminder = reminder;
        ShowBubble(reminder, true, true);
    }

    private CompanionWindow?Presenter()
    {
            // Unlike Speaker, this untucks a tucked dock so its resident can present; otherwise
            // the first visible, non-transparent companion presents.
            if (Dock is { IsTucked: true }) Dock.ToggleTuck();
            if (Dock?.Resident is { IsVisible: true } resident) return resident;
        return companions.FirstOrDefault(c => c.IsVisible && c.Opacity > 0);
    }

    private void ShowBubble(Reminder reminder, bool preview, bool animate)
    {
        // The bubble window and its callbacks are created once and reused for every reminder and
        // preview.
        if (bubble == null)
        {
            bubble = new ReminderBubbleWindow();
            bubble.OnDone = () =>
            {
            // Done on a preview only ends the preview; a real reminder is completed through the
            // coordinator and triggers the completion reaction.
            if (bubble.IsPreview) { previewReminder = null; HideBubble(); CheckReminders(); return; }
                reminderCoordinator?.Done();
                CompanionReaction("reminder-completed");
            };
            bubble.OnSnooze = seconds => reminderCoordinator?.Snooze(seconds);
            bubble.OnAction = OpenReminderAction;
        }
        bubble.Display(reminder, preview);
        if (!bubble.IsVisible) bubble.Show();
        PlaceBubble();
        Native.RaiseTopmost(bubble);
        bubble.Announce(reminder);
        // The hop is a fallback: it runs only when no reaction played and motion is allowed.
        if (animate && !CompanionReaction("reminder-due") && !State.ReducedMotion && SystemParameters.ClientAreaAnimation) Presenter()?.Hop();
    }

    private void PlaceBubble()
    {
        if (bubble is not { IsVisible: true }) return;
        var work = SystemParameters.WorkArea;
        var presenter = Presenter();
        // Without a presenter the bubble anchors to a zero-height 200-wide strip 20 from the right
        // edge of the work area and 10 above its bottom.
        var anchor = presenter == null
            ? new Rect(work.Right - 220, work.Bottom - 10, 200, 0)
            : new Rect(presenter.Left, presenter.Top, presenter.Width, presenter.Height);
        bubble?.PlaceAbove(anchor, work);
    }

    private void HideBubble() => bubble?.Hide();

    private void OpenReminderAction()
    {
        // Actions run only for a real reminder that is active and has an action id; the id is
        // looked up in the current speaker's shortcut store.
        if (bubble is not { IsPreview: false } ||
            reminderCoordinator?.Active?.Reminder?.ActionId is not { } id) return;
        if (Shortcuts.Item(id) is not { IsActive: true } shortcut)
        {
            bubble.ShowStatus("That shortcut is unavailable. Edit this reminder to choose another.");
            return;
        }
        try { Shortcuts.Open(shortcut); }
        catch (CatalogException error) { bubble.ShowStatus(error.Message); }
    }

    public ShortcutStore SharedShortcuts { get; private set; } = default!;

    public static string ProfileFolder(string companion) =>
        Path.Combine(CompanionDock.Settings.DataFolder, "Companions", companion);

    internal CompanionWindow?Speaker()
    {
        // The dock's resident speaks while the dock is untucked; otherwise the first visible,
        // non-transparent companion does.
        if (Dock is { IsTucked: false } dock && dock.Resident is { IsVisible: true } resident) return resident;
        return companions.FirstOrDefault(c => c.IsVisible && c.Opacity > 0);
    }

    /// <summary>
    /// Name falls back to the first enabled profile, then to a fixed default name.
    /// </summary>
    private string SpeakerName => Speaker()?.Profile.Name ?? State.Companions.FirstOrDefault(p => p.Enabled)?.Name ?? "Astra";

    public ShortcutStore Shortcuts => ShortcutsFor(SpeakerName);

    public ShortcutStore ShortcutsFor(CompanionWindow companion) => ShortcutsFor(companion.Profile.Name);

    public ShortcutStore ShortcutsFor(string companion)
    {
        // Stores are cached per name, so each companion's shortcuts load from disk only once per
        // run.
        if (shortcutProfiles.TryGetValue(companion, out var loaded)) return loaded;
        string folder = ProfileFolder(companion);
        bool brandNew = !File.Exists(Path.Combine(folder, "shortcuts.json"));
        bool mirrors = State.ShortcutsFromShared.Contains(companion);
        loaded = new ShortcutStore(new ShortcutRepository(folder),
            mirrors ? () => SharedShortcuts.Shortcuts.Select(s => s with { }).ToList() : StarterShortcuts);
        shortcutProfiles[companion] = loaded;
        // Seeding runs only for a store with no shortcuts.json yet that can be written.
        if (brandNew && loaded.Writable) SeedShortcuts(companion, loaded);
        return loaded;
    }

    internal LauncherAssignmentStore PositionsFor(string companion, LauncherGrid grid)
    {
        if (profilePositions.TryGetValue(companion, out var loaded)) return loaded;
        var shortcutSet = ShortcutsFor(companion);
        // Positions are cached per name, so the grid passed on the first call is the one the store
        // keeps.
        return profilePositions[companion] = new LauncherAssignmentStore(shortcutSet.Directory, shortcutSet.Shortcuts, grid);
    }

    internal LauncherAssignmentStore PositionsFor(string companion) =>
        PositionsFor(companion, Launcher is { Dismissed: false } launcher && launcher.Companion.Profile.Name == companion
            ? launcher.Grid : LauncherGrid.Standard(State.LauncherScale));

    private readonly Dictionary<string, ShortcutStore> shortcutProfiles = new();
    private readonly Dictionary<string, LauncherAssignmentStore> profilePositions = new();

    /// <summary>
    /// Shared shortcuts count only when the file exists and holds at least one entry.
    /// </summary>
    public bool HasSharedShortcuts => File.Exists(Path.Combine(SharedShortcuts.Directory, "shortcuts.json"))
        && SharedShortcuts.Shortcuts.Count > 0;

    internal ShortcutSetup SharedSetup() => SharedShortcuts.ExportSetup(
        LauncherAssignmentStore.Read(SharedShortcuts.Directory, SharedShortcuts.Shortcuts, LauncherGrid.Standard(State.LauncherScale)));

    private void MigrateShortcutProfiles()
    {
        // One-time migration: every enabled companion is marked as mirroring shared shortcuts, the
        // version is saved, then each store is loaded so new ones are seeded.
        if (State.ShortcutProfiles >= 1) return;
        foreach (var profile in State.Companions.Where(p => p.Enabled))
            if (!State.ShortcutsFromShared.Contains(profile.Name)) State.ShortcutsFromShared.Add(profile.Name);
        State.ShortcutProfiles = 1;
        Save();
        foreach (string name in State.ShortcutsFromShared) ShortcutsFor(name);
    }

    internal static void CopyShared(ShortcutStore shared, ShortcutStore store, LauncherAssignmentStore positions, LauncherGrid grid)
    {
        // The shared shortcuts and their positions are restored into the store. Saved setups are
        // then copied across only where the destination has no file of the same name, so existing
        // setups are never overwritten.
        store.RestoreSetup(shared.ExportSetup(LauncherAssignmentStore.Read(shared.Directory, shared.Shortcuts, grid)), positions);
        string source = ShortcutSetupLibrary.Folder(shared.Directory), destination = ShortcutSetupLibrary.Folder(store.Directory);
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source, "*.json"))
        {
            string target = Path.Combine(destination, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    private void SeedShortcuts(string companion, ShortcutStore store)
    {
        var positions = PositionsFor(companion, LauncherGrid.Standard(State.LauncherScale));
        try
        {
            // Mirroring companions copy the shared setup; others get the starter preset whose name
            // matches their role title.
            if (State.ShortcutsFromShared.Contains(companion)) CopyShared(SharedShortcuts, store, positions, LauncherGrid.Standard(State.LauncherScale));
            else
            {
                var role = StarterRoles.For(companion);
                store.RestoreSetup(ShortcutSetupLibrary.Presets(StarterShortcuts()).First(p => p.Name == role.Title).Preset, positions);
            }
        }
        catch (Exception error) when (error is CatalogException or IOException or UnauthorizedAccessException) { }
    }
}
