/*
 * Supplies low-health reaction data and motion math for battle characters, and builds the dock
 * gallery window from app state. LowHealthReaction maps a character name to a profile; Active
 * decides when the reaction applies, Beat gates it in time, and Offset and HaloPace turn elapsed
 * time into displacement. The window rebuilds every card on each Refresh, reading favorites, the
 * current design, duel state and pack ownership from the app. SetTab raises the switching flag
 * while it rewrites the tabs and filter list, so their change handlers do not fire another SetTab
 * or Refresh part way through. Card clicks change app state and then call Refresh, so the
 * highlight and stars follow.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace CompanionDock;

public static class LowHealthReaction
{
    /// <summary>
    /// Motion picks a case in Offset: 1 to 3 have their own moves, and 0 or any other value takes
    /// the default. Pose is "neutral" unless given.
    /// </summary>
    public readonly record struct Profile(string Symbols, int Motion, string Description, string Pose = "neutral");
    /// <summary>
    /// Matches the exact, case-sensitive name. Any other name gives null, so callers must handle a
    /// character with no reaction.
    /// </summary>
    public static Profile? For(string name) => name switch
    {
        "Astra" => new Profile("⚡ · ⚡", 0, "Astra sputters and does a tiny emergency hover wobble"),
        "Comet" => new Profile("!  !", 1, "Comet nervously tiptoes and shakes his trident"),
        "Torq" => new Profile("Z  z", 2, "Torq nods off, then jolts awake"),
        "Nova" => new Profile("✦  ?  ✦", 3, "Nova gets the magical hiccups"),
        "Bastion" => new Profile("· · ·", 2, "Bastion ducks down and peeks out", "shy"),
        "Kairo" => new Profile("!  ✧", 1, "Kairo does startled little hops", "surprised"),
        "Fen" => new Profile("✦  ✧  ✦", 0, "Fen sways with dizzy stars", "sleepy"),
        "Flint" => new Profile("?  !", 1, "Flint nervously looks from side to side", "surprised"),
        "Orin" => new Profile("Z  z", 2, "Orin sleepily bobs, then perks up", "sleepy"),
        "Jewel Dragon" => new Profile("♨  ·", 3, "Dragon hiccups little puffs", "surprised"),
        "Jewel Phoenix" => new Profile("✧ · ✧", 2, "Phoenix droops and flickers back to life", "sleepy"),
        "Jewel Deer" => new Profile("· ✿ ·", 0, "Deer gets wobbly knees and trembling flowers", "shy"),
        "Jewel Tortoise" => new Profile("· · ?", 2, "Tortoise tucks down, then cautiously peeks out", "shy"),
        "Jewel Serpent" => new Profile("✦ ? ✦", 0, "Serpent sways in a dizzy spiral", "surprised"),
        _ => null,
    };
    /// <summary>
    /// Health must be at or below 30%: a fraction of 0.3 qualifies and 0.31 does not.
    /// </summary>
    public static bool Active(bool alive, bool battle, double fraction) => alive && battle && fraction <= 0.3;
    /// <summary>
    /// With animation on, the reaction repeats in a 3.8-second cycle and shows for the first 1.8
    /// seconds. At elapsed 5.0, 5.0 % 3.8 = 1.2, so it shows; at 6.0 the remainder is 2.2, so it
    /// hides. With animation off it always shows.
    /// </summary>
    public static bool Beat(double elapsed, bool animate) => !animate || elapsed % 3.8 < 1.8;
    public static (double X, double Y, double Roll) Offset(int motion, double phase, double size)
    {
        // The amplitude is 3.5% of size, capped at 9. A size of 200 gives 7; a size of 400 gives
        // 14, which is capped to 9.
        var amount = Math.Min(9, size * .035);
        var s = Math.Sin(phase);
        var c = Math.Cos(phase);
        // Case 1 sways sideways with Y bouncing twice per cycle and never going negative. Case 2
        // moves only Y, between 0 and -2 × amount. Case 3 is a narrower sway with a hop only while
        // sin(3 × phase) is positive. The default is a wide sway with a small Y ripple. Roll
        // scales with sin(phase) in every case.
        return motion switch
        {
            1 => (amount * s, amount * Math.Abs(Math.Sin(phase * 2)), .04 * s),
            2 => (0, -amount * (1 - c), .025 * s),
            3 => (amount * .4 * s, amount * Math.Max(0, Math.Sin(phase * 3)), .055 * s),
            _ => (amount * s, amount * .25 * c, .06 * s),
        };
    }
    public static (double X, bool Flip) HaloPace(double elapsed, double width, bool moving)
    {
        // The angle advances π every 0.65 seconds, so one back-and-forth takes 1.3 seconds. When
        // not moving, the angle is 0, so X is 0 and Flip is false.
        var angle = moving ? elapsed * Math.PI / .65 : 0;
        // The X reach is 8% of width, capped at 12. Flip is true while cos is negative, which is
        // while X is decreasing. At elapsed 0.4 the angle is about 1.93 radians and its cos is
        // about -0.36, so Flip is true.
        return (moving ? Math.Sin(angle) * Math.Min(12, width * .08) : 0, Math.Cos(angle) < 0);
    }
}

/// <summary>The design gallery. Testable view state.</summary>
internal sealed class DockGalleryWindow : Window
{
    /// <summary>
    /// The template's only visual is a Border named "Back" around the content, and the triggers
    /// target it by that name. The 2-pixel transparent border reserves space, so the yellow focus
    /// border does not shift the layout. Hover tints the background with translucent black, and
    /// disabling fades the whole button to 45%.
    /// </summary>
    private static ControlTemplate MakePictureButton()
    {
        var back = new FrameworkElementFactory(typeof(Border), "Back");
        back.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        back.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        back.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        back.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        back.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = back };
        var hover = new System.Windows.Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 0, 0, 0)), "Back"));
        var focus = new System.Windows.Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(255, 204, 0)), "Back"));
        var disabled = new System.Windows.Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, .45));
        template.Triggers.Add(hover);
        template.Triggers.Add(focus);
        template.Triggers.Add(disabled);
        return template;
    }

    private readonly App app;
    /// <summary>
    /// Built once and shared by every preview button.
    /// </summary>
    private static readonly ControlTemplate PictureButton = MakePictureButton();
    private static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(255, 204, 0));
    private static readonly Brush Badge = new SolidColorBrush(Color.FromRgb(255, 209, 56));
    private static readonly Brush BadgeText = new SolidColorBrush(Color.FromRgb(51, 26, 77));
    private readonly RadioButton companionsTab;
    private readonly RadioButton battleTab;
    private readonly ComboBox category;
    private readonly TextBox search;
    private readonly TextBlock searchHint;
    private readonly StackPanel body;
    private readonly TextBlock empty;
    /// <summary>
    /// Holds the cards in the order Refresh rendered them. ChooseButtons and StarButtons read from
    /// this list, so they see only the latest build.
    /// </summary>
    private readonly List<Border> cards = [];
    /// <summary>
    /// True while SetTab rewrites the filter items and tab check states. The event handlers skip
    /// their work while it is set.
    /// </summary>
    private bool switching;
    private readonly ScrollViewer scroll;
    private static RadioButton MakeTab(string title)
    {
        // Borrows the app's ToggleButton style, so the radio buttons look like toggle tabs while
        // GroupName keeps only one checked.
        var tab = new RadioButton { Content = title, GroupName = "DockType", Width = 370, Height = 32, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0), Style = (Style)Application.Current.FindResource(typeof(ToggleButton)) };
        System.Windows.Automation.AutomationProperties.SetName(tab, title);
        return tab;
    }
    /// <summary>
    /// Tabs on top, then the filter and search row, then the scrolling cards. The saved tab, or the
    /// Battle Docks tab when none is saved, is set without saving it again; the cards are built on
    /// Loaded, since Refresh does nothing before then.
    /// </summary>
    public DockGalleryWindow(App app)
    {
        this.app = app;
        Title = "Companion Dock Gallery";
        Width = 830; Height = 720; MinWidth = 600; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        companionsTab = MakeTab("Companion Docks");
        battleTab = MakeTab("Battle Docks");
        category = new ComboBox { Width = 220, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
        search = new TextBox { Width = 260, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        // The hint lies over the empty search box and lets clicks through to it.
        searchHint = new TextBlock { IsHitTestVisible = false, Margin = new Thickness(9, 0, 0, 0), Foreground = SystemColors.GrayTextBrush, VerticalAlignment = VerticalAlignment.Center };
        body = new StackPanel();
        empty = new TextBlock { FontSize = 16, Foreground = SystemColors.GrayTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 30, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Children = { empty, body } } };
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Children = { companionsTab, battleTab } };
        DockPanel.SetDock(tabs, Dock.Top);
        root.Children.Add(tabs);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Children = { category, new Grid { Children = { search, searchHint } } } };
        DockPanel.SetDock(filters, Dock.Top);
        root.Children.Add(filters);
        root.Children.Add(scroll);
        companionsTab.Checked += Companions_Checked;
        battleTab.Checked += Battle_Checked;
        category.SelectionChanged += Category_SelectionChanged;
        search.TextChanged += Search_TextChanged;
        Loaded += Window_Loaded;
        SetTab(app.State.Dock.GalleryTab ?? 1, remember: false);
    }
    internal int Tab { get; private set; }
    /// <summary>
    /// Any nonzero tab becomes 1. With remember set to false the tab changes without saving the
    /// preference. Refresh runs once, after switching is cleared, and the scroll reset is skipped
    /// if scroll is still null.
    /// </summary>
    internal void SetTab(int tab, bool remember = true)
    {
        switching = true;
        Tab = tab == 0 ? 0 : 1;
        companionsTab.IsChecked = Tab == 0;
        battleTab.IsChecked = Tab == 1;
        // Clearing the items raises SelectionChanged, which the switching flag suppresses. Index 0
        // then selects the first filter of the new tab.
        category.Items.Clear();
        foreach (var item in Tab == 0 ? DockDesign.CrewFilters : DockDesign.Categories) category.Items.Add(item);
        category.SelectedIndex = 0;
        System.Windows.Automation.AutomationProperties.SetName(category, Tab == 0 ? "Companion crew" : "Battle dock category");
        searchHint.Text = Tab == 0 ? "Search companion docks" : "Search battle docks";
        System.Windows.Automation.AutomationProperties.SetName(search, searchHint.Text);
        switching = false;
        if (remember) { app.State.Dock.GalleryTab = Tab; app.Save(); }
        Refresh();
        scroll?.ScrollToTop();
    }
    internal IReadOnlyList<string> Shown { get; private set; } = [];
    internal IReadOnlyList<string> Headings { get; private set; } = [];
    internal string Query { get => search.Text; set => search.Text = value; }
    internal int Category { get => category.SelectedIndex; set => category.SelectedIndex = value; }
    /// <summary>
    /// In each card's Grid, the first Button is the preview. The star is a ToggleButton, which is
    /// not a Button, so it never matches here.
    /// </summary>
    internal IEnumerable<Button> ChooseButtons => cards.Select(b => ((Grid)b.Child).Children.OfType<Button>().First());
    internal IEnumerable<ToggleButton> StarButtons => cards.Select(b => ((Grid)b.Child).Children.OfType<ToggleButton>().First());
    public void Refresh()
    {
        // Before the window loads, Refresh does nothing, so early SetTab calls only set state.
        if (!IsLoaded) return;
        var favorites = app.State.Dock.Favorites;
        // A selection of -1 is clamped to filter 0. Designs that DockListed rejects never appear,
        // even if they match the filters.
        var shown = DockDesign.Gallery(Tab == 0, Math.Max(0, category.SelectedIndex), search.Text, favorites).Where(app.Collection.DockListed).ToList();
        var current = app.State.Dock.Design;
        // A null Dock counts as not dueling. During a duel every preview is disabled.
        var locked = app.Dock?.Dueling == true;
        body.Children.Clear();
        cards.Clear();
        Shown = [.. shown.Select(d => d.Key)];
        // Index 1 gets the favorites message in either tab.
        empty.Text = shown.Count > 0 ? "" : category.SelectedIndex == 1 ? "No favorites in this tab yet. Star a dock to add one." : "No docks match this tab and its filters.";
        empty.Visibility = shown.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only the companions tab is grouped. The battle tab uses one section with an empty
        // heading, so it adds no title and Headings stays empty.
        var sections = Tab == 0 ? DockDesign.Sections(shown) : [new("", shown)];
        Headings = [.. sections.Where(x => x.Crew.Length > 0).Select(x => x.Crew)];
        foreach (var (heading, designs) in sections)
        {
            if (heading.Length > 0)
            {
                var title = new TextBlock { Text = heading, FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(8, 10, 0, 4) };
                System.Windows.Automation.AutomationProperties.SetHeadingLevel(title, System.Windows.Automation.AutomationHeadingLevel.Level2);
                body.Children.Add(title);
            }
            var wrap = new WrapPanel();
            foreach (var d in designs)
            {
                var card = Card(d, d.Key == current, favorites.Contains(d.Key), locked, app.Collection.DockAvailable(d));
                cards.Add(card);
                wrap.Children.Add(card);
            }
            body.Children.Add(wrap);
        }
    }
    private Border Card(DockDesign d, bool active, bool starred, bool locked, bool available)
    {
        var name = d.GalleryTitle;
        var b = new Border { Width = 238, Height = 178, Margin = new Thickness(5), CornerRadius = new CornerRadius(14), Background = SystemColors.ControlLightLightBrush };
        b.BorderBrush = active ? Yellow : SystemColors.ControlDarkBrush;
        b.BorderThickness = new Thickness(active ? 2 : 1);
        var face = new Grid();
        b.Child = face;
        // Enabled only when no duel is running and the pack is available; the current dock's card
        // follows the same rule.
        var preview = new Button { Width = 222, Height = 128, Margin = new Thickness(8, 8, 8, 0), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Template = PictureButton, Content = new Image { Source = DockThumbnails.For(d), Stretch = Stretch.Uniform }, ToolTip = name, IsEnabled = !locked && available };
        System.Windows.Automation.AutomationProperties.SetName(preview, "Choose " + name);
        // The lambdas capture only this key string.
        var key = d.Key;
        // Refresh discards this card and rebuilds all of them, so the yellow border moves to the
        // new choice.
        preview.Click += (_, _) => { app.SetDockDesign(key, false); Refresh(); };
        face.Children.Add(preview);
        face.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.Bold, FontSize = 12, TextWrapping = TextWrapping.Wrap, Width = 177, Margin = new Thickness(12, 0, 0, 6), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left });
        var star = new ToggleButton { Content = starred ? "★" : "☆", IsChecked = starred, FontSize = 22, Foreground = Yellow, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Width = 34, Height = 32, Margin = new Thickness(0, 0, 8, 6), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = starred ? "Remove from Favorites" : "Add to Favorites" };
        System.Windows.Automation.AutomationProperties.SetName(star, "Favorite " + name);
        // Refresh redraws the star, so its glyph, tooltip and checked state come from the updated
        // favorites rather than the toggle's own state.
        star.Click += (_, _) => { app.ToggleFavoriteDock(key); Refresh(); };
        face.Children.Add(star);
        if (d.IsNew)
        {
            var badge = new Border { Background = Badge, CornerRadius = new CornerRadius(9), Width = 62, Height = 21, Margin = new Thickness(0, 6, 10, 0), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Child = new TextBlock { Text = "✦ NEW", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = BadgeText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            System.Windows.Automation.AutomationProperties.SetName(badge, "New dock");
            face.Children.Add(badge);
        }
        // The current dock never shows "Pack required", even if unavailable. That label and
        // "Current Dock" share the top-left spot, and these conditions never let both appear.
        if (!active && !available)
            face.Children.Add(new TextBlock { Text = "Pack required", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = SystemColors.GrayTextBrush, Margin = new Thickness(12, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left });
        if (active)
            face.Children.Add(new TextBlock { Text = "✓ Current Dock", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = Yellow, Margin = new Thickness(12, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left });
        return b;
    }
    private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!switching) Refresh(); }
    /// <summary>
    /// The hint updates even while switching, so it stays in sync when the tab changes the text.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) { searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; if (!switching) Refresh(); }
    /// <summary>
    /// SetTab sets IsChecked itself, which fires this handler again; the switching flag stops that
    /// loop.
    /// </summary>
    private void Companions_Checked(object sender, RoutedEventArgs e) { if (!switching) SetTab(0); }
    private void Battle_Checked(object sender, RoutedEventArgs e) { if (!switching) SetTab(1); }
    /// <summary>
    /// Keeps the current query and category, re-runs Refresh, then moves keyboard focus to the tab
    /// that is showing.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) { Refresh(); (Tab == 0 ? (UIElement)companionsTab : battleTab).Focus(); }
}
