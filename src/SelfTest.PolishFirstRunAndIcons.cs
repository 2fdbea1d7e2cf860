/*
 * Runs three of the self-check tours, each driving the live App or its rendering helpers and
 * reporting every outcome through the Checker delegate as a name, a pass flag and a detail string.
 * PolishTour renders dock designs off-screen to measure button and target shadows, then moves and
 * widens the real dock and puts it back. FirstRunTour reads the settings of a fresh install before
 * turning the dock on, then inspects the seated lineup and the speaker's launcher. IconsTour opens
 * the shortcut editor twice to change one shortcut's icon, save it, check its launcher button,
 * then add a custom picture and return to Automatic. Each tour awaits short pauses after every UI
 * action before reading results.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Point = System.Windows.Point;

namespace CompanionDock;

internal static partial class SelfTest
{
    private static async Task PolishTour(App app, string output, Checker check)
    {
        DockDesign rabbit = DockDesign.Archived["toybox-rabbit-companion"];
        // DockPaint.Silhouettes is read as a running count, so a tour records it first and
        // compares differences rather than absolute values.
        int silhouettes = DockPaint.Silhouettes;
        // The two renderings differ only in the Clock's second argument, so any change in orange
        // pixels around the box below comes from that one value.
        RenderTargetBitmap rest = RenderDesign(rabbit, new MechanismPaint.Clock(-1, -100, -100, -1), -1);
        RenderTargetBitmap pressed = RenderDesign(rabbit, new MechanismPaint.Clock(-1, 0.4, -100, -1), -1);
        var around = new Box(70, 271, 30, 19);
        int orangeAtRest = CountOrange(rest, around);
        int orangePressed = CountOrange(pressed, around);
        SaveShot(pressed, "81-rabbit-buttons", new Int32Rect(100, 90, 300, 160), output);
        // The second identical render must leave the count unchanged; if shadows were rebuilt per
        // draw, the difference would grow beyond the two first made.
        int made = DockPaint.Silhouettes - silhouettes;
        RenderDesign(rabbit, new MechanismPaint.Clock(-1, 0.4, -100, -1), -1);
        check("each shadow is made once and reused", made == 2 && DockPaint.Silhouettes - silhouettes == made,
            $"{made} made (the fully pressed first button and the part-pressed second); {DockPaint.Silhouettes - silhouettes} after drawing the same moment again");

        BitmapImage button = Catalog.Resource("rabbit-mechanism-button0.png", 60);
        // Blur scales with the image's pixel width against a base of 30; a 60-pixel-wide button
        // gives scale 2 and an 8 × 2 = 16 blur.
        double scale = button.PixelWidth / 30.0;
        var (shadow, margin) = DockPaint.Silhouette(button, Color.FromRgb(255, 149, 0), 8 * scale);
        // Four bytes per pixel, and the stride passed to CopyPixels is width × 4, so the buffer
        // holds exactly one copy of the shadow.
        byte[] pixels = new byte[shadow.PixelWidth * shadow.PixelHeight * 4];
        shadow.CopyPixels(pixels, shadow.PixelWidth * 4, 0);
        int spread = 0, orange = 0;
        for (int y = 0; y < shadow.PixelHeight; y++)
            for (int x = 0; x < shadow.PixelWidth; x++)
            {
                // True only outside the button's own rectangle, which sits margin pixels in from
                // the shadow's corner; with margin 10 and width 60, columns 10 to 69 are the
                // button and are skipped.
                if (!(x >= margin) || !(x < margin + button.PixelWidth) || !(y >= margin) || !(y < margin + button.PixelHeight))
                {
                    int at = (y * shadow.PixelWidth + x) * 4;
                    // Bytes are read as blue, green, red, alpha; a pixel with alpha above 16
                    // counts as visible spread.
                    if (pixels[at + 3] > 16)
                    {
                        spread++;
                        // Orange here means red at least green and blue at most a third of red;
                        // the colour (blue 0, green 149, red 255) passes since 255 ≥ 149 and 0 ≤
                        // 255.
                        if (pixels[at + 2] >= pixels[at + 1] && pixels[at] * 3 <= pixels[at + 2])
                            orange++;
                    }
                }
            }
        // Passing needs over 200 spread pixels, more than 90% of them orange, and more orange near
        // the button when pressed than at rest.
        check("Stitched Rabbit's pressed buttons cast the Mac's coloured shadows: each button's own outline, blurred in its colour (orange for the first), spreading past its edges",
            spread > 200 && orange > spread * 0.9 && orangePressed > orangeAtRest,
            $"shadow pixels past the button's edges: {spread}, orange {orange}; orange around it in the dock {orangeAtRest} at rest, {orangePressed} pressed");

        DockDesign phantom = DockDesign.Archived["ghost-pirates-duelist-companion"];
        silhouettes = DockPaint.Silhouettes;
        // Only the last RenderDesign argument differs between these two renders (0.3 against −1).
        RenderTargetBitmap flared = RenderDesign(phantom, new MechanismPaint.Clock(-1, -100, -100, -1), 0.3);
        RenderTargetBitmap plain = RenderDesign(phantom, new MechanismPaint.Clock(-1, -100, -100, -1), -1);
        SaveShot(flared, "82-phantom-shadow", null, output);
        // The buffer length and 3520-byte stride are fixed, so they must match the rendered
        // bitmap's size or CopyPixels will fail.
        byte[] flaredPixels = new byte[2576640];
        flared.CopyPixels(flaredPixels, 3520, 0);
        byte[] plainPixels = new byte[2576640];
        plain.CopyPixels(plainPixels, 3520, 0);
        int changed = 0;
        // Stepping by four compares only the first byte of each pixel, and a pixel counts as
        // changed when that byte differs by more than 12.
        for (int i = 0; i < flaredPixels.Length; i += 4)
            if (Math.Abs(flaredPixels[i] - plainPixels[i]) > 12)
                changed++;
        check("the Phantom Duelist's spectral target flares with the Mac's pale-blue shadow around it",
            DockPaint.Silhouettes > silhouettes && changed > 500,
            $"shadows made {DockPaint.Silhouettes - silhouettes}; pixels changed {changed}");

        app.SetDockDesign("torq-companion", false);
        await Wait(1.2);
        DockWindow dock = app.Dock;
        DockSettings settings = app.State.Dock;
        // Bottom is taken now because widening is expected to keep the bottom edge fixed while the
        // top moves.
        var start = (dock.Left, dock.Top, dock.Width, Bottom: dock.Top + dock.Height);
        dock.MoveBy(10, 0);
        dock.MoveBy(0, -10);
        var moved = (dock.Left, dock.Top);
        // Settings are read straight after moving to confirm the dock writes its position back
        // immediately.
        var remembered = (settings.Left, settings.Top);
        dock.ResizeBy(20);
        var widened = (dock.Width, Bottom: dock.Top + dock.Height);
        double rememberedWidth = settings.Widths.GetValueOrDefault("torq-companion");
        // A huge leftward move tests the clamp: the dock must stop with its right edge at least 40
        // DIPs past the virtual screen's left side.
        dock.MoveBy(-100000, 0);
        double furthestLeft = dock.Left;
        // Each comparison allows 0.6 DIPs of rounding; after moving up 10, the widened bottom must
        // equal the original bottom minus 10.
        check("Ctrl+arrow keys move the dock 10 DIPs and Ctrl+Shift+arrow keys widen it 20, its bottom edge staying put, both remembered; it can't be moved off the screens",
            Math.Abs(moved.Left - start.Left - 10) < 0.6 && Math.Abs(moved.Top - start.Top + 10) < 0.6
                && remembered.Left == moved.Left && remembered.Top == moved.Top
                && Math.Abs(widened.Width - start.Width - 20) < 0.6 && Math.Abs(widened.Bottom - (start.Bottom - 10)) < 0.6
                && rememberedWidth == widened.Width
                && furthestLeft >= SystemParameters.VirtualScreenLeft + 40 - dock.Width - 0.6,
            $"moved {moved.Left - start.Left:F1},{moved.Top - start.Top:F1}; width {start.Width:F0} → {widened.Width:F0}; furthest left {furthestLeft:F0}");
        // Undoing the width and position leaves the dock where it began, so later tours start from
        // the same layout.
        dock.ResizeBy(-20);
        dock.MoveBy(start.Left - dock.Left, start.Top - dock.Top);
        await Wait(0.2);

        // The design drawn off-screen at twice scale at the clock's moment, as the dock paints it.
        RenderTargetBitmap RenderDesign(DockDesign design, MechanismPaint.Clock clock, double phantomAge) => Frame(design, clock, phantomAge);

        // Orange pixels inside the box, given in the design's bottom-up units: visible (alpha above
        // 16), red at least green and blue at most a third of red.
        int CountOrange(BitmapSource image, Box box)
        {
            const int scale = 2;
            int width = image.PixelWidth, height = image.PixelHeight;
            var px = new byte[width * height * 4];
            image.CopyPixels(px, width * 4, 0);
            int count = 0;
            for (int x = Math.Max(0, (int)(box.X * scale)); x < Math.Min(width, (int)(box.MaxX * scale)); x++)
                for (int y = Math.Max(0, (int)((DockDesign.Height - box.MaxY) * scale)); y < Math.Min(height, (int)((DockDesign.Height - box.Y) * scale)); y++)
                {
                    int at = (y * width + x) * 4;
                    if (px[at + 3] > 16 && px[at + 2] >= px[at + 1] && px[at] * 3 <= px[at + 2]) count++;
                }
            return count;
        }

        void SaveShot(BitmapSource image, string name, Int32Rect? crop, string folder) => Save(image, name, crop, folder);
    }

    private static async Task FirstRunTour(App app, Checker check, Action<string, Window[]> save)
    {
        Settings state = app.State;
        // These settings checks run before the dock is enabled, so they see the state exactly as a
        // fresh install created it.
        check("a new install is recognised: nothing of Companion Dock's was in its folder", state.FreshInstall, "");
        check("it starts as the Mac does: the Starter Battle Dock on with the Bolt Brigade on both sides, nobody out on the desktop, no companion holding a copy of the plain starter set, and launchers at their minimum size",
            state.Dock.Enabled && state.Dock.Design == "team"
                && state.Dock.Teams.All(t => t.SequenceEqual(FirstRun.StarterPack))
                && state.Companions.All(p => !p.Enabled) && app.Companions.Count == 0
                && state.ShortcutProfiles == 1 && state.ShortcutsFromShared.Count == 0
                && state.LauncherWidth == FirstRun.LauncherSize.Item1 && state.LauncherHeight == FirstRun.LauncherSize.Item2,
            $"{state.Dock.Design} on {state.Dock.Enabled}: {string.Join("+", state.Dock.Teams[0])} v {string.Join("+", state.Dock.Teams[1])}; on the desktop {state.Companions.Count(p => p.Enabled)}; copies {state.ShortcutsFromShared.Count}; launcher {state.LauncherWidth}x{state.LauncherHeight}");

        app.SetDockEnabled(true);
        // The pause gives the dock time to open and seat its lineup before it is read.
        await Wait(2.5);
        DockWindow dock = app.Dock;
        (string, int, bool)[] lineup = dock.Lineup;
        save("77-first-run", []);
        // Passes with ten seats, exactly five whose second field is 0, every third field true, and
        // still no desktop companions.
        check("the dock seats the pack five a side, every one a dock-only guest",
            dock.Design.Key == "team" && lineup.Length == 10 && lineup.Count(l => l.Item2 == 0) == 5
                && lineup.All(l => l.Item3) && app.Companions.Count == 0,
            string.Join(", ", lineup.Select(l => $"{l.Item1}/{l.Item2}")));

        CompanionWindow speaker = app.Speaker();
        StarterRole role = StarterRoles.For(speaker.Profile.Name);
        // AutoClose is static and shared by every launcher, so its value is kept here and restored
        // once this tour closes the launcher.
        bool autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(speaker, false);
        await Wait(0.8);
        LauncherWindow launcher = app.Launcher;
        ShortcutStore store = app.ShortcutsFor(speaker);
        var essentials = role.Essentials.Select(id => store.Item(id)?.Label).ToList();
        var wide = launcher.Buttons.Where(b => b.Wide).Select(b => b.Label).ToList();
        save("78-first-run-launcher", [speaker, launcher]);
        // The wide buttons' labels must match the role's essentials in order, as a prefix; an
        // essential missing from the store yields null and fails the match.
        check($"the companion speaking for the app ({speaker.Profile.Name}) starts from its Mac role ({role.Title}), its essentials on the wide buttons of a launcher at its minimum size",
            launcher.Heading == speaker.Profile.Name + " · " + role.Title && launcher.Grid == new LauncherGrid(2, 1, 1)
                && wide.Count > 0 && wide.SequenceEqual(essentials.Take(wide.Count))
                && !state.ShortcutsFromShared.Contains(speaker.Profile.Name),
            $"'{launcher.Heading}'; grid {launcher.Grid.Columns}x{launcher.Grid.Rows}; wide {string.Join(", ", wide)}");
        app.CloseLauncher();
        await Wait(0.3);
        LauncherWindow.AutoClose = autoClose;
    }

    private static async Task IconsTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        ShortcutStore store = app.Shortcuts;
        bool autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        CompanionWindow speaker = app.Speaker();
        app.OpenLauncher(speaker, false);
        await Wait(0.6);
        // Picks the first web shortcut with no chosen icon whose reference is not already notion,
        // so choosing Notion below is a real change to the preview.
        Shortcut webShortcut = app.Launcher.Buttons.Select(b => b.Item).OfType<Shortcut>()
            .First(s => s.Kind == ShortcutKind.Web && s.Icon == null && LauncherIcons.Reference(s) != "notion");
        app.CloseLauncher();
        await Wait(0.3);

        app.ShowShortcutEditor(null);
        await Wait(0.8);
        ShortcutEditorWindow editor = app.Windows.OfType<ShortcutEditorWindow>().First();
        editor.Select(webShortcut.Id);
        await Wait(0.3);
        IReadOnlyList<string> titles = editor.IconTitles;
        string automatic = editor.SelectedIconTitle;
        // Preview bytes are taken before and after the choice; equality would mean the preview was
        // not redrawn.
        byte[] before = Bytes(editor.Preview);
        ComboBox iconList = editor.IconList;
        AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(iconList);
        // Accessibility needs both the list's own automation name and a non-empty name on every
        // item.
        bool named = peer.GetName() == "Shortcut icon"
            && iconList.Items.OfType<ComboBoxItem>().All(i => AutomationProperties.GetName(i).Length > 0);
        editor.ChooseIcon("Notion");
        await Wait(0.3);
        byte[] after = Bytes(editor.Preview);
        string status = editor.Status;
        bool unsaved = editor.HasUnsavedChanges;
        save("73-icon-picker", [editor]);
        // 47 titles means Automatic followed by 46 icons, with Application last.
        check("Edit Shortcuts lists Automatic and the Mac's 46 icons for a shortcut, named for screen readers; " + webShortcut.Label + " starts on Automatic, and choosing Notion redraws its button preview",
            titles.Count == 47 && titles[0] == "Automatic" && titles[titles.Count - 1] == "Application" && automatic == "Automatic"
                && named && editor.SelectedIconTitle == "Notion" && !before.SequenceEqual(after)
                && unsaved && status == "Icon chosen. Save to apply.",
            $"{titles.Count} choices; then '{editor.SelectedIconTitle}', '{status}'");

        bool saved = editor.Commit();
        await Wait(0.4);
        Shortcut item = store.Item(webShortcut.Id);
        app.OpenLauncher(speaker, false);
        await Wait(0.6);
        LauncherWindow launcher = app.Launcher;
        ShortcutButton button = launcher.Buttons.FirstOrDefault(b => b.Item?.Id == webShortcut.Id);
        // The expected art comes from a throwaway web shortcut to Notion's address with no icon,
        // so a match shows the saved icon draws the same as Notion's automatic art.
        bool drawn = button is not null && Bytes(button.Icon).SequenceEqual(Bytes(LauncherArt.For(
            new Shortcut { Id = "n", Label = "n", Kind = ShortcutKind.Web, Destination = "https://www.notion.so/", Note = "" }, null, null)));
        if (button is not null)
            save("74-icon-on-button", [launcher]);
        app.CloseLauncher();
        await Wait(0.3);
        LauncherWindow.AutoClose = autoClose;
        check("saved, " + webShortcut.Label + " keeps the Notion icon in its catalog, and its launcher button draws Notion's art",
            saved && item.Icon == "notion" && LauncherIcons.Reference(item) == "notion" && drawn,
            $"icon {item.Icon}; button {button is not null}; drawn as Notion {drawn}");

        // An orange disc on a 64 × 64 transparent bitmap gives the editor a real PNG file to load
        // as a custom picture.
        string png = Path.Combine(output, "icon-picture.png");
        var picture = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
            context.DrawEllipse(Brushes.Orange, null, new Point(32, 32), 28, 28);
        picture.Render(visual);
        using (FileStream file = File.Create(png))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            encoder.Save(file);
        }
        app.ShowShortcutEditor(null);
        await Wait(0.8);
        editor = app.Windows.OfType<ShortcutEditorWindow>().First();
        editor.Select(webShortcut.Id);
        await Wait(0.2);
        editor.SelectImage(png);
        await Wait(0.3);
        // Adding a picture should grow the list from 47 to 48 with Custom Image appended at the
        // end.
        var withPicture = (Title: editor.SelectedIconTitle, Count: editor.IconTitles.Count, Last: editor.IconTitles[editor.IconTitles.Count - 1]);
        editor.ChooseIcon("Automatic");
        await Wait(0.3);
        string autoAgain = editor.SelectedIconTitle;
        editor.Commit();
        await Wait(0.4);
        // The store is read again after the second Commit so the check sees the saved icon rather
        // than the editor's copy.
        item = store.Item(webShortcut.Id);
        check("a custom picture joins the list as Custom Image; Automatic again gives " + webShortcut.Label + " its own icon back",
            withPicture.Title == "Custom Image" && withPicture.Count == 48 && withPicture.Last == "Custom Image"
                && autoAgain == "Automatic" && item.Icon == null && LauncherIcons.Reference(item) == LauncherIcons.Reference(webShortcut),
            $"{withPicture}; then {autoAgain}, saved icon {item.Icon ?? "none"}");
        // The picture is removed once the editor has saved Automatic, so the output folder keeps
        // only screenshots.
        File.Delete(png);

        // The picture's pixels as Pbgra32 bytes; none when there is no bitmap to read.
        byte[] Bytes(ImageSource? image)
        {
            if (image is not BitmapSource source) return [];
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            var px = new byte[converted.PixelWidth * converted.PixelHeight * 4];
            converted.CopyPixels(px, converted.PixelWidth * 4, 0);
            return px;
        }
    }
}
