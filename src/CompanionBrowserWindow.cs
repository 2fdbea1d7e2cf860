/*
 * Builds a window that lists choices from a delegate, grouped into pack sections with "Sidekicks"
 * last, each drawn as a canvas of fixed-size cards. Fill rebuilds the pack dropdown while raising
 * the filling flag, so the selection and text handlers don't refresh mid-rebuild. Refresh then
 * filters by pack and search text, rebuilds every section, and records Shown, Headings, Buttons
 * and CardSpots. A card's button goes through Choose, which runs the choice's action and then
 * repeats Fill and Refresh so the cards show the new On state.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

internal sealed class CompanionBrowserWindow : Window
{
	private static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(0xff, 0xcc, 0x00));
	/// <summary>
	/// Invoked afresh by Fill, Refresh and Choose, so each rebuild reads the current choices rather
	/// than an earlier list.
	/// </summary>
	private System.Func<IReadOnlyList<Choice>> choices;
	private readonly App app;
	private readonly ComboBox pack = new() { IsEditable = false, Width = 170, Height = 30 };
	private readonly TextBox search = new() { Width = 220, Height = 30 };
	private readonly TextBlock searchHint = new() { Text = "Search", IsHitTestVisible = false, Margin = new(9, 0, 0, 0), Foreground = SystemColors.GrayTextBrush, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
	private readonly StackPanel body = new();
	private readonly TextBlock hint = new() { TextWrapping = TextWrapping.Wrap };
	private readonly TextBlock empty = new() { Text = "No matches", FontSize = 16d, Foreground = SystemColors.GrayTextBrush, Margin = new(0, 30, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
	private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	private readonly List<Button> buttons = [];
	private const double GridWidth = 748;
	private const double CardHeight = 196;
	/// <summary>
	/// RowStep exceeds CardHeight by 12, which leaves a gap between rows of cards.
	/// </summary>
	private const double RowStep = 208;
	/// <summary>
	/// True while Fill repopulates the dropdown; clearing and re-adding items raises selection
	/// changes, and the Filter and Search handlers ignore them while this is set.
	/// </summary>
	private bool filling;
	/// <summary>
	/// The hint on top, then the pack dropdown and search row, then the scrolling sections. Loaded
	/// runs Reset, which fills the dropdown and builds the cards.
	/// </summary>
	public CompanionBrowserWindow(App app, System.Func<IReadOnlyList<Choice>> choices)
	{
		this.app = app;
		this.choices = choices;
		Shown = Headings = [];
		CardSpots = [];
		Title = "Add Companions";
		Width = 820; Height = 720; MinWidth = 600; MinHeight = 420;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Topmost = true;
		var root = new DockPanel { Margin = new(16) };
		Content = root;
		hint.Margin = new(0, 0, 0, 10);
		DockPanel.SetDock(hint, Dock.Top);
		root.Children.Add(hint);
		pack.Margin = new(0, 0, 10, 0);
		search.VerticalContentAlignment = VerticalAlignment.Center;
		// The hint lies over the empty search box and lets clicks through to it.
		var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10), Children = { pack, new Grid { Children = { search, searchHint } } } };
		DockPanel.SetDock(filters, Dock.Top);
		root.Children.Add(filters);
		scroll.Content = new StackPanel { Children = { empty, body } };
		root.Children.Add(scroll);
		AutomationProperties.SetName(pack, "Pack");
		AutomationProperties.SetName(search, "Search companions");
		pack.SelectionChanged += Filter;
		search.TextChanged += Search;
		Loaded += Reset;
	}
	internal void Reopen(System.Func<IReadOnlyList<Choice>> next)
	{
		choices = next;
		// Before the window is loaded only the delegate is replaced; Refresh would return early
		// anyway.
		if (IsLoaded)
		{
			Fill();
			Refresh();
		}
	}
	// Shown is the names in grid reading order; Headings is the pack titles, in the same order.
	internal IReadOnlyList<string> Shown { get; private set; }
	internal IReadOnlyList<string> Headings { get; private set; }
	internal IReadOnlyList<Button> Buttons => buttons;
	// Where each card sits on its section's canvas, in reading order.
	internal IReadOnlyList<(double X, double Y)> CardSpots { get; private set; }
	internal string Query { get => search.Text; set => search.Text = value; }
	/// <summary>
	/// The getter treats no selection as "All Packs"; the setter falls back to "All Packs" for a
	/// name not in the list.
	/// </summary>
	internal string PackFilter { get => pack.SelectedItem as string ?? "All Packs"; set => pack.SelectedItem = pack.Items.Cast<string>().Contains(value) ? value : "All Packs"; }
	internal double Scrolled => scroll.VerticalOffset;
	// Layout is settled before scrolling -- a raw ScrollToVerticalOffset can clamp short of a
	// target the grid hasn't grown enough to reach yet.
	internal void ScrollTo(double y)
	{
		scroll.UpdateLayout();
		scroll.ScrollToVerticalOffset(y);
	}

	/// <summary>
	/// Sort key 1 for "Sidekicks" and 0 for all others puts that pack last; packs and the names
	/// within each then sort case-insensitively in the current culture.
	/// </summary>
	private static IEnumerable<(string Pack, List<Choice> Choices)> Sections(IEnumerable<Choice> all) =>
		all.GroupBy(c => c.Pack)
			.OrderBy(g => g.Key == "Sidekicks" ? 1 : 0)
			.ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
			.Select(g => (g.Key, g.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList()));

	private void Fill()
	{
		filling = true;
		// Captured before Items.Clear drops the selection, so a pack that still exists stays
		// selected, and one that has gone reverts to "All Packs".
		var was = PackFilter;
		hint.Text = choices().Any(c => c.Sidekick) ? "Browse your packs, then add a companion. Sidekicks are at the bottom." : "Browse your packs, then add a companion.";
		pack.Items.Clear();
		pack.Items.Add("All Packs");
		foreach (var section in Sections(choices())) pack.Items.Add(section.Pack);
		pack.SelectedItem = pack.Items.Cast<string>().Contains(was) ? was : "All Packs";
		filling = false;
	}

	// A filter or search change reloads the grid from the top; an Add/Remove keeps the user where
	// they were, unless the grid shrank below that point.
	public void Refresh(bool keepScroll = true)
	{
		if (!IsLoaded) return;
		var was = scroll.VerticalOffset;
		var query = search.Text.Trim();
		var filter = PackFilter;
		// A query matching the pack title keeps every card in that pack; otherwise only names
		// containing it stay. Sections left empty are dropped, so no heading appears without
		// cards.
		var matches = (from section in Sections(choices())
					   where filter == "All Packs" || section.Pack == filter
					   select (section.Pack, Choices: section.Choices.Where(c => query.Length == 0 || section.Pack.Contains(query, StringComparison.CurrentCultureIgnoreCase) || c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList()))
					  .Where(s => s.Choices.Count > 0).ToList();
		body.Children.Clear();
		buttons.Clear();
		Shown = matches.SelectMany(s => s.Choices.Select(c => c.Name)).ToList();
		Headings = matches.Select(s => s.Pack).ToList();
		empty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		var spots = new List<(double X, double Y)>();
		foreach (var (name, sectionChoices) in matches)
		{
			var heading = new TextBlock { Text = name, FontSize = 17, FontWeight = FontWeights.Bold, Margin = new(8, 8, 0, 8) };
			AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
			body.Children.Add(heading);
			// Sidekicks get four narrower columns, other packs three.
			var columns = name == "Sidekicks" ? 4 : 3;
			// With three columns each cell is about 249.33 wide and a card about 239.33; with
			// four, 187 and 177.
			var cell = GridWidth / columns;
			var width = cell - 10;
			// Rounds up: 7 choices in 3 columns gives (7 + 2) / 3 = 3 rows.
			var rows = (sectionChoices.Count + columns - 1) / columns;
			// An absolute grid of fixed-size tiles; a short last row is centered under the full ones.
			var grid = new Canvas { Width = GridWidth, Height = rows * RowStep, HorizontalAlignment = HorizontalAlignment.Left };
			for (var i = 0; i < sectionChoices.Count; i++)
			{
				var row = i / columns;
				var inRow = Math.Min(columns, sectionChoices.Count - row * columns);
				// The first term shifts a short row right by half the unused cells. For 7 cards in
				// 3 columns, card 6 is alone in row 2: x = (3 - 1) × 249.33 / 2 + 0 + 4 ≈ 253.33,
				// the middle slot, and y = 416.
				var x = (columns - inRow) * cell / 2 + i % columns * cell + 4;
				var y = row * RowStep;
				var tile = Card(sectionChoices[i], width);
				Canvas.SetLeft(tile, x);
				Canvas.SetTop(tile, y);
				grid.Children.Add(tile);
				spots.Add((x, y));
			}
			body.Children.Add(grid);
		}
		CardSpots = spots;
		// UpdateLayout first so ScrollableHeight reflects the new grid; clamping keeps the old
		// offset from pointing past the end of a grid that shrank.
		if (keepScroll) { scroll.UpdateLayout(); scroll.ScrollToVerticalOffset(Math.Min(was, scroll.ScrollableHeight)); }
		else scroll.ScrollToTop();
	}

	private Border Card(Choice choice, double width)
	{
		// Added choices get a 2-pixel yellow border; the others get a 1-pixel gray one.
		var tile = new Border { Width = width, Height = CardHeight, CornerRadius = new(14), Background = SystemColors.ControlLightLightBrush, BorderBrush = choice.On ? Yellow : SystemColors.ControlDarkBrush, BorderThickness = new(choice.On ? 2 : 1) };
		var layout = new Grid();
		tile.Child = layout;
		layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
		layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
		layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
		// Sidekicks carry their own picture; companions draw their neutral frame.
		if (choice.Picture is { } picture)
		{
			layout.Children.Add(new Image { Source = SidekickArt.Load(picture, 256), Stretch = Stretch.Uniform, Margin = new(10, 10, 10, 2) });
		}
		else if (app.State.Companions.FirstOrDefault(p => p.Name == choice.Name) is { } profile)
			layout.Children.Add(new Image { Source = Catalog.SquarePose(profile, "neutral-right", 120), Stretch = Stretch.Uniform, Margin = new(10, 10, 10, 2) });
		var title = new TextBlock { Text = choice.Name, FontWeight = FontWeights.Bold, FontSize = 12, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new(8, 0, 8, 2) };
		Grid.SetRow(title, 1);
		layout.Children.Add(title);
		var label = (choice.On ? "Remove " : "Add ") + (choice.Sidekick ? "Sidekick" : "Companion");
		var add = new Button { Content = label, Height = 28, Margin = new(8, 0, 8, 6), IsEnabled = choice.Enabled };
		AutomationProperties.SetName(add, label + ": " + choice.Name);
		Grid.SetRow(add, 2);
		layout.Children.Add(add);
		// The handler passes only the name; Choose looks it up again in a fresh list from the
		// delegate when clicked.
		add.Click += (_, _) => Choose(choice.Name);
		buttons.Add(add);
		return tile;
	}

	internal void Choose(string name)
	{
		var row = choices().FirstOrDefault(c => c.Name == name);
		// An unknown or disabled name skips the action but still rebuilds the dropdown and grid.
		if (row is { Enabled: true }) row.Choose();
		Fill();
		Refresh();
	}

	private void Search(object sender, TextChangedEventArgs e)
	{
		// The placeholder overlay is shown only while the box is empty.
		searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		if (!filling) Refresh(keepScroll: false);
	}

	private void Reset(object sender, RoutedEventArgs e)
	{
		Fill();
		Refresh(keepScroll: false);
		search.Focus();
	}

	private void Filter(object sender, SelectionChangedEventArgs e)
	{
		if (!filling) Refresh(keepScroll: false);
	}

	/// <summary>
	/// Choose is the action run when the card's button is used and Enabled is true; a non-null
	/// Picture makes the card load that sidekick art instead of the companion pose.
	/// </summary>
	internal sealed record Choice(string Name, string Pack, bool On, bool Enabled, Action Choose, string? Picture = null, bool Sidekick = false);
}
