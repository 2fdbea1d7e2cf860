/*
 * Lists every pack in Licensing.Packs with a status row and lets the user import a license,
 * install or repair a pack's download, or remove its artwork. Refresh rebuilds the rows from
 * app.Collection, keeps or restores the selection, and then calls ShowSelected to set the detail
 * text and choose which pack buttons appear. Import, Install and Remove change the collection,
 * call app.Collection.Refresh, and then call Refresh so the rows match what is on disk. The
 * downloading token source works as a shared busy flag: while it is set, Install refuses to run
 * again, the pack buttons are hidden and closing is blocked. Outside startup mode, a successful
 * install or removal restarts the app.
 */
namespace CompanionDock;

using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;

/// <summary>First-launch and manageable pack collection. Large packs are online-only downloads.</summary>
public sealed class MyPacksWindow : Window {
	private readonly App app;
	private readonly bool startup;
	private readonly TextBlock intro;
	private readonly ListBox packs;
	private readonly TextBlock detail;
	private readonly ProgressBar progress;
	private readonly Button install, remove, cancel, import, browse, pass, done;
	/// <summary>
	/// Non-null only while Install is running. Install creates it, and Install's finally block
	/// disposes it and sets it back to null; IsBusy reads it.
	/// </summary>
	private CancellationTokenSource? downloading;
	/// <summary>
	/// When set, Ask calls this hook instead of showing an OK/Cancel message box.
	/// </summary>
	internal static Func<string, string, bool>? Confirm;
	/// <summary>
	/// When set, Tell calls this hook instead of showing a message box.
	/// </summary>
	internal static Action<string, string>? Notice;

	public bool IsBusy => downloading is not null;

	public MyPacksWindow(App app, bool startup) {
		this.app = app;
		this.startup = startup;
		Title = "My Packs";
		Width = 620;
		Height = 600;
		MinWidth = 520;
		MinHeight = 520;
		Topmost = true;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// Bottom-docked children stack upward in the order they are added: actions, pack buttons,
		// progress, detail. The packs list is added last with no dock, so it fills the space that
		// remains.
		var root = new DockPanel { Margin = new Thickness(20) };
		Content = root;
		var heading = new TextBlock { Text = "Your Companion Dock collection", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
		DockPanel.SetDock(heading, Dock.Top);
		root.Children.Add(heading);
		intro = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 0, 0, 12) };
		DockPanel.SetDock(intro, Dock.Top);
		root.Children.Add(intro);
		packs = new ListBox { MinHeight = 230 };
		detail = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 10, 0, 6), MinHeight = 60 };
		progress = new ProgressBar { Height = 14, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
		install = ReminderUi.Button("_Install pack", "Install the selected pack");
		remove = ReminderUi.Button("_Remove downloaded pack…", "Remove the selected pack's downloaded art");
		cancel = ReminderUi.Button("Cancel", "Cancel the download");
		import = ReminderUi.Button("I_mport purchase license…", "Import a purchase license");
		browse = ReminderUi.Button("_Browse packs", "Open the packs on store.example");
		pass = ReminderUi.Button("Manage _Dock Pass…", "Open Dock Pass on store.example");
		done = ReminderUi.Button("Done", "Close My Packs");
		var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
		foreach (var button in new[] { import, browse, pass, done }) actions.Children.Add(button);
		DockPanel.SetDock(actions, Dock.Bottom);
		root.Children.Add(actions);
		var pack = new WrapPanel();
		foreach (var button in new[] { install, remove, cancel }) pack.Children.Add(button);
		DockPanel.SetDock(pack, Dock.Bottom);
		root.Children.Add(pack);
		DockPanel.SetDock(progress, Dock.Bottom);
		root.Children.Add(progress);
		DockPanel.SetDock(detail, Dock.Bottom);
		root.Children.Add(detail);
		root.Children.Add(packs);
		AutomationProperties.SetName(packs, "Packs");
		// Polite live setting lets screen readers announce detail changes, including download
		// progress text.
		AutomationProperties.SetLiveSetting(detail, AutomationLiveSetting.Polite);
		install.FontWeight = FontWeights.SemiBold;
		// Esc does not trigger Cancel, so a running download is stopped only by an explicit click.
		cancel.IsCancel = false;
		packs.SelectionChanged += (_, _) => ShowSelected();
		// Install quietly returns false when nothing is selected, the window is busy or the pack
		// cannot be downloaded.
		install.Click += async (_, _) => await Install(Selected);
		remove.Click += (_, _) => RemoveSelected();
		// Only signals the token. Button state and progress cleanup happen in Install's finally
		// block.
		cancel.Click += (_, _) => downloading?.Cancel();
		import.Click += (_, _) => ImportFromFile();
		browse.Click += (_, _) => ShortcutStore.Shell.Invoke("https://store.example/#battle-packs");
		pass.Click += (_, _) => ShortcutStore.Shell.Invoke("https://store.example/dock-pass.html");
		done.Click += (_, _) => Close();
		// Blocks every close path, including the title bar, while a download runs.
		Closing += (_, e) => { if (IsBusy) e.Cancel = true; };
		// Preselects the first pack that is both owned and released. If there is none, null lets
		// Refresh fall back to the first pack.
		Refresh(Licensing.Packs.Select(p => p.Id).FirstOrDefault(id => app.Collection.OwnsPack(id) && app.Collection.Released(id)));
	}

	/// <summary>Shows My Packs before the normal first-run setup.</summary>
	public static bool ShowStartup(App app) {
		new MyPacksWindow(app, startup: true).ShowDialog();
		// Reports whether any characters are usable once the dialog has closed, whatever the user
		// did in it.
		return app.Collection.AvailableCharacters.Any();
	}

	internal string? Selected => (packs.SelectedItem as ListBoxItem)?.Tag as string;
	internal string DetailText => detail.Text;
	internal string[] Rows => packs.Items.OfType<ListBoxItem>().Select(i => (string)i.Content!).ToArray();
	internal void Select(string id) => packs.SelectedItem = packs.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string?)i.Tag == id);
	/// <summary>
	/// Below 1 GiB the size is shown as whole MB, rounded down with a minimum of 1. For example,
	/// 500,000 bytes gives 0 MB, which becomes "1 MB". At 1 GiB and above it is shown with one
	/// decimal, so 1,610,612,736 bytes gives "1.5 GB".
	/// </summary>
	private static string Size(long bytes) => bytes < 1L << 30 ? $"{Math.Max(1L, bytes >> 20):N0} MB" : $"{bytes / (1024.0 * 1024 * 1024):N1} GB";
	/// <summary>
	/// Checks run in order. A pack that is unreleased and not owned is Coming Soon. An installed
	/// pack with a download entry is Installed. Otherwise an owned pack shows its download size, or
	/// Unavailable when it has no download entry. A pack that is owned but unreleased still reaches
	/// the owned branches.
	/// </summary>
	internal static string Row(Collection c, string id, string title) {
		if (!c.Released(id) && !c.OwnsPack(id)) return title + " — Coming Soon";
		if (c.Installed(id) && c.Download(id) is not null) return title + " — Installed";
		return c.OwnsPack(id) ? title + (c.Download(id) is { } d ? " — Owned · " + Size(d.Bytes) + " download" : " — Unavailable") : title + " — Import license to unlock";
	}
	private void Refresh(string? select = null) {
		// An explicit id takes precedence over the current selection, because clearing Items below
		// drops the selection.
		var keep = select ?? Selected;
		var c = app.Collection;
		// The first-time text appears only when no characters are available and no pack is owned.
		intro.Text = !c.AvailableCharacters.Any() && !Licensing.Packs.Any(p => c.OwnsPack(p.Id))
			? "Already purchased? Import the Companion-Dock-license.json file you saved after checkout to unlock your pack. Then install its artwork and start Companion Dock."
			: "Choose a pack to install or manage its download. Bought another pack? Import its purchase license to unlock it. Your purchases stay saved when you remove artwork. Dock Pass refreshes online automatically; subscription access can work offline for up to 72 hours after a successful refresh.";
		packs.Items.Clear();
		foreach (var (id, title) in Licensing.Packs) packs.Items.Add(new ListBoxItem { Content = Row(c, id, title), Tag = id, Padding = new Thickness(6, 4, 6, 4) });
		Select(keep ?? Licensing.Packs[0].Id);
		// Select finds nothing when the kept id is not among the rows, so the first row is used.
		if (packs.SelectedItem is null) packs.SelectedIndex = 0;
		// In startup mode, Done either starts the app or quits, depending on whether any character
		// is now available.
		done.Content = startup ? (c.AvailableCharacters.Any() ? "_Start Companion Dock" : "_Quit") : "Done";
		ShowSelected();
	}
	private void ShowSelected() {
		var c = app.Collection;
		var id = Selected;
		// If the id is not found, the default tuple yields a null name.
		var title = Licensing.Packs.FirstOrDefault(p => p.Id == id).Pack;
		install.Visibility = remove.Visibility = Visibility.Collapsed;
		cancel.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
		// Returning while busy leaves the detail text alone, so Install's progress text stays
		// visible while only Cancel is shown.
		if (id is null || IsBusy) return;
		if (!c.Released(id) && !c.OwnsPack(id)) { detail.Text = title + " is in development and is not available to purchase yet."; return; }
		if (!c.OwnsPack(id)) { detail.Text = "Already bought " + title + "? Import the license saved from your purchase confirmation page. You do not need to buy it again."; return; }
		var download = c.Download(id);
		if (download is null) { detail.Text = title + " isn't available to download in this version of Companion Dock."; return; }
		var installed = c.Installed(id);
		detail.Text = $"Your purchase of {title} is unlocked.\nDownload: {Size(download.Bytes)} · Installed artwork: about {Size(download.InstalledBytes)}\nYour license and shortcut setups remain saved if you remove this pack.";
		// Installed packs reuse the same button to download again as a repair. Remove is offered
		// only when the pack is installed.
		install.Content = installed ? "_Repair download" : "_Install pack";
		install.Visibility = Visibility.Visible;
		remove.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
	}
	private void Tell(string title, string text) {
		if (Notice is { } notice) notice(title, text);
		else MessageBox.Show(this, text, title);
	}
	/// <summary>
	/// The Confirm hook takes precedence. Otherwise only an OK click counts as yes.
	/// </summary>
	private bool Ask(string title, string text) => Confirm?.Invoke(title, text) ?? MessageBox.Show(this, text, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK;

	private void ImportFromFile() {
		var dialog = new OpenFileDialog { Title = "Unlock your pack or Dock Pass", Filter = "Companion Dock license (*.json)|*.json|All files|*.*", InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
		if (dialog.ShowDialog(this) != true) return;
		var fileName = dialog.FileName;
		string? text = null;
		// A file of 32 KiB or more, or a read failure, leaves text null, so Import shows the same
		// "No license imported" notice.
		try { if (new FileInfo(fileName).Length < 32 * 1024) text = File.ReadAllText(fileName); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
		Import(text);
	}
	internal PackGrant? Import(string? text) {
		// A null Licenses store also yields no grant.
		var grant = text is null ? null : app.Collection.Licenses?.Import(text, Licensing.Now);
		if (grant is null) { Tell("No license imported", "Choose an original Companion Dock license file from your purchase. If it cannot be verified, contact support."); return null; }
		// Version 2 grants also call RefreshDockPass with an 8-second span before the collection
		// is reloaded.
		if (grant.Version == 2) app.RefreshDockPass(TimeSpan.FromSeconds(8));
		app.Collection.Refresh();
		// Selects the first pack named by a "pack:" grant, or by a "companion:" grant for any of
		// its members. If none matches, null keeps the current selection.
		Refresh(Licensing.Packs.Select(p => p.Id).FirstOrDefault(id => grant.Grants.Contains("pack:" + id) || Licensing.Members(id).Any(m => grant.Grants.Contains("companion:" + Licensing.MacId(m)))));
		return grant;
	}
	internal async Task<bool> Install(string? id, HttpClient? http = null) {
		if (id is null || IsBusy || !app.Collection.OwnsPack(id) || app.Collection.Download(id) is not { } pack) return false;
		// Compares free space on the drive holding PacksRoot with the space the pack requires. If
		// probing the drive throws, the check is skipped and the download goes ahead.
		try { var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(app.Collection.PacksRoot))!); if (drive.AvailableFreeSpace < PackDownloads.RequiredSpace(pack)) { Tell("More disk space needed", "Please free at least " + Size(PackDownloads.RequiredSpace(pack)) + " for the download and safe installation."); return false; } } catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { }
		downloading = new CancellationTokenSource();
		progress.Value = 0;
		progress.Maximum = pack.Bytes;
		progress.Visibility = Visibility.Visible;
		foreach (var button in new[] { install, remove, import, done }) button.IsEnabled = false;
		// With downloading now set, ShowSelected hides Install and Remove and shows Cancel.
		ShowSelected();
		detail.Text = "Downloading " + Size(pack.Bytes) + ". You can keep using other apps. Only this pack will be installed.";
		// Progress<T> captures the UI synchronization context here, so this callback can update
		// controls. Once b reaches pack.Bytes, the text switches to the verifying message.
		var report = new Progress<long>(b => { progress.Value = b; detail.Text = b < pack.Bytes ? $"Downloaded {Size(b)} of {Size(pack.Bytes)}." : "Verifying and installing artwork…"; });
		string? failure = null;
		try {
			// A client is created and disposed here only when the caller did not pass one.
			using var own = http is null ? PackDownloads.Client(App.Version) : null;
			var token = downloading.Token;
			var root = app.Collection.PacksRoot;
			await Task.Run(() => PackDownloads.Download(pack, root, http ?? own!, true, report, token), token);
		} catch (OperationCanceledException) {
			// An empty failure marks cancellation: no notice is shown, but the rows are still
			// refreshed.
			failure = "";
		} catch (PackDownloads.PackException exception) {
			failure = exception.Message;
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException) {
			failure = exception.Message;
		} finally {
			// Runs on every outcome, so the window leaves the busy state before the collection
			// reloads.
			downloading.Dispose();
			downloading = null;
			progress.Visibility = Visibility.Collapsed;
			foreach (var button in new[] { install, remove, import, done }) button.IsEnabled = true;
		}
		// Reloads even after a failure or cancellation, so any partial on-disk state shows in the
		// rows.
		app.Collection.Refresh();
		if (failure is not null) { if (failure.Length > 0) Tell("Pack not installed", failure); Refresh(id); return false; }
		Refresh(id);
		// In startup mode there is no restart; the startup dialog carries on instead.
		if (!startup) { Tell("Pack installed", "Companion Dock will restart to load your updated collection."); app.Restart(); }
		return true;
	}
	private void RemoveSelected() {
		var id = Selected;
		var title = Licensing.Packs.FirstOrDefault(p => p.Id == id).Pack;
		// Asks only when the pack has a download entry and nothing is running. Declining leaves
		// everything unchanged.
		if (id is null || IsBusy || app.Collection.Download(id) is null || !Ask("Remove " + title + " artwork?", "This frees its disk space. Your purchase and shortcuts stay saved, and you can download it again.\n\nCompanion Dock will restart after removal so no active companion loses its artwork.")) return;
		Remove(id);
	}
	internal bool Remove(string id) {
		if (app.Collection.Download(id) is not { } pack) return false;
		// An I/O or access error reports its message and returns false before the collection is
		// reloaded.
		try { PackDownloads.Remove(pack, app.Collection.PacksRoot); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Tell("Could not remove pack", exception.Message); return false; }
		app.Collection.Refresh();
		Refresh(id);
		// The restart is skipped during startup, where the dialog stays open.
		if (!startup) { app.Restart(); }
		return true;
	}
}
