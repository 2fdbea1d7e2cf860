/*
 * Runs one scripted pass over the running app and reports each outcome through the check callback,
 * passing windows to save for pictures. It first counts pose and picture coverage from the catalog
 * and the pack folders. It then switches dock designs and enabled companions and drives launcher
 * clicks, shortcut reactions, clipboard copies, reminder previews, a stroll and a duel. Between
 * steps it waits with Pause so timed reactions can play out. Later checks depend on earlier steps:
 * the per-service pose cycles carry on from earlier presses, and the 2.6-second waits let earlier
 * reactions end. At the end it restores the shell opener, launcher auto-close and a robots-only
 * Torq dock.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CompanionDock;

/// <summary>
/// The headless self-check: every robot in all five colours has a pose for every reaction, every pack companion has
/// its own shortcut pictures, a launcher button opens its target and has its companion react and hop back, and copies,
/// reminders, strolls and duels get the reactions they should -- and the companions' poses are saved for review.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// check takes a label, a pass condition and a detail string. save takes a picture name and the
    /// windows to capture.
    /// </summary>
    public static async Task CoverageTour(App app, Checker check, Action<string, Window[]> save)
    {
        // --- the store, and pose coverage: every robot reaction in every colour, every pack reaction, for every
        //     pack companion (a missing pose would render the app's own placeholder -- flag every one)
        var store = app.Shortcuts;
        // Collects one text entry per absent robot pose, short shortcut folder or pack role that
        // falls back to idle art; entries found in artGaps are forgiven.
        var missing = new List<string>();
        // Both counters are compared against expected totals, so a catalog that shrinks fails even
        // when nothing is reported missing.
        int poseChecks = 0, packPoseChecks = 0;
        // Each listed robot is paired with every colour in Catalog.Colors, and every role from
        // Reactions.RobotPoses is looked up for both facings.
        foreach (var name in new[] { "Astra", "Comet", "Torq", "Nova", "Halo" })
        {
            foreach (var color in Catalog.Colors)
            {
                var profile = new Profile { Name = name, Color = color };
                foreach (var role in Reactions.RobotPoses(name))
                {
                    // A role needs a separate picture per facing, so a role named copy is looked
                    // up as copy-left and copy-right and counts as two checks.
                    foreach (var side in new[] { "-left", "-right" })
                    {
                        poseChecks++;
                        if (!Catalog.HasPose(profile, role + side))
                        {
                            missing.Add($"{name} {color} {role}{side}");
                        }
                    }
                }
            }
        }
        // Only non-robot characters are checked here; their shortcut pictures are the png files in
        // their shortcuts folder, and a missing folder counts as zero.
        foreach (var pack in Characters.All.Where(c => !c.Robot))
        {
            var dir = PackAssets.Resolve($"Characters/{pack.Folder}/shortcuts");
            int shortcuts = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png").Length : 0;
            packPoseChecks += shortcuts;
            // A short folder adds a single entry for the whole pack, not one per absent picture.
            if (shortcuts < 53)
            {
                missing.Add($"{pack.Name} has {shortcuts} shortcut pictures");
            }
            // These roles must each have art of their own for every pack companion.
            var ownArtRoles = new[] { "copy", "reminder-created", "reminder-completed", "reminder-due", "action-error", "wave", "action-app", "action-music", "action-click" };
            foreach (var role in ownArtRoles)
            {
                // PoseFiles yields candidate file names in order, and the first that exists on
                // disk is used; if none exists, First throws and the run stops here.
                var first = Characters.PoseFiles(pack, role).Select(f => PackAssets.Resolve($"Characters/{pack.Folder}/{f}")).First(File.Exists);
                // Landing on the base idle picture means the role has no art of its own, so it is
                // reported as missing.
                if (first.EndsWith("standing-or-base-idle.png"))
                {
                    missing.Add($"{pack.Name} {role}");
                }
            }
        }
        // The colours whose full-size art has an opaque backdrop, and the poses a pack's art is known to lack.
        var backdrops = new[] { "red", "orange", "yellow" }.SelectMany(color => new[] { "torq", "toybox-knight", "earth-guard" }.Select(baseName => $"{baseName}-{color}")).ToHashSet();
        // Entries must match a missing string exactly, in the "name role" form built above.
        var artGaps = new HashSet<string>() { "Triceratops action-app" };
        var list = missing.Where(m => !artGaps.Contains(m) && !new[] { "red", "orange", "yellow" }.Any(color => m.StartsWith($"Astra {color} action-x-5") || m.StartsWith($"Astra {color} action-x-6"))).ToList();
        // The detail lists at most 12 of the remaining failures, so a long list stays readable.
        check("every robot reaction pose in all five colours (but for Astra's 12 X poses on an opaque backdrop), and every pack companion's shortcut pictures and copy, reminder, error and hello poses (but for the Triceratops's app pose, which its art lacks)",
              list.Count == 0 && missing.Count == 12 + artGaps.Count && poseChecks == Catalog.Colors.Length * 2 * 291 && packPoseChecks >= 1060,
              $"{poseChecks - missing.Count} of {poseChecks} robot poses, {packPoseChecks} pack pictures; missing: {string.Join(", ", list.Take(12))}");

        // --- on Torq's dock, with the robots and four pack companions out
        var packs = new[] { "Bastion", "Jewel Dragon", "Windup Knight", "Ghost Captain" };
        // Robots and the four named pack companions are enabled; every other profile is disabled
        // before the rebuild.
        app.SetDockDesign("torq-companion", false);
        foreach (var profile in app.State.Companions)
        {
            profile.Enabled = Characters.Find(profile.Name).Robot || packs.Contains(profile.Name);
        }
        app.RebuildCompanions();
        await Pause(2);
        // Holds the companions whose profile is enabled after the rebuild; this list is kept
        // and reused for the group picture and its check later.
        var seated = app.Companions.Where(c => c.Profile.Enabled).ToList();

        // --- a launcher button opens its shortcut and its companion reacts with his own picture for it, and a hop
        var opened = new List<string>(); var previousOpener = ShortcutStore.Shell; ShortcutStore.Shell = url => opened.Add(url); bool autoClose = LauncherWindow.AutoClose; LauncherWindow.AutoClose = false;
        var bastion = Companion("Bastion");
        app.OpenLauncher(bastion, false);
        await Pause(0.7);
        // First throws if the launcher has no YouTube button.
        var firstButton = app.Launcher.Buttons.First(b => b.Item?.Id == "youtube");
        var item = firstButton.Item;
        var picture = LauncherIcons.Reference(item);
        // The expected role is computed with the same Reactions.PackRole call, from the button's
        // picture reference, a file-existence test, its label and its web address.
        var packRole = Reactions.PackRole(picture, name => File.Exists(PackAssets.Resolve($"Characters/{Characters.Find("Bastion").Folder}/shortcuts/{name}.png")), item.Label, ShortcutCatalog.WebUrl(item.Destination).AbsoluteUri);
        // Screen Top shrinks as a window rises, so the hop is top minus the lowest Top seen; for
        // example, top 700 and lowest 688 give a 12-pixel hop, and the check asks for at least 1.
        double top = bastion.Top, lowest = top;
        EventHandler onHop = (_, _) => lowest = Math.Min(lowest, bastion.Top);
        bastion.LocationChanged += onHop;
        firstButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Pause(0.7);
        // The handler is detached so later moves cannot change lowest.
        bastion.LocationChanged -= onHop;
        string pose = bastion.CurrentPose, reaction = bastion.Reaction!;
        // The pose must be the role plus the facing suffix from Side. Dismissed != false passes
        // when the launcher is gone or dismissed.
        check($"pressing a launcher button opens the shortcut and its companion reacts: Bastion shows his own picture for it, with a hop",
              opened.Count == 1 && opened[0] == app.ShortcutsFor(bastion).Resolve(item) && reaction == packRole && packRole.StartsWith("action-") && pose == packRole + Side(bastion) && top - lowest >= 1 && app.Launcher?.Dismissed != false,
              $"{item.Label}: {reaction} shown as {pose}; hop {top - lowest:F1}; opened {string.Join(",", opened)}");

        // --- by then the hop is done, and the companion is back in his resting pose
        await Pause(2.6);
        // Top must return to within half a pixel of where it was before the hop.
        check("after 2.5 seconds the companion is back in its resting pose",
              bastion.Reaction == null && !bastion.IsReacting && bastion.CurrentPose == bastion.RestRole + Side(bastion) && Math.Abs(bastion.Top - top) < 0.5,
              $"{bastion.CurrentPose}, top {bastion.Top - top:F1}");

        // --- Astra runs YouTube twice: her poses cycle per service, and Comet's cycle too
        var astra = Companion("Astra");
        var comet = Companion("Comet");
        // Reaction is read straight after the call, so the call must set it at once.
        astra.ReactToShortcut(Target("youtube"));
        string first1 = astra.Reaction!;
        await Pause(0.3);
        astra.ReactToShortcut(Target("youtube"));
        string second = astra.Reaction!;
        comet.ReactToShortcut(Target("instagram"));
        string cometPose = comet.CurrentPose;
        // Cycles are kept per companion: Comet's first Instagram press starts at 1, whatever Astra
        // has pressed.
        check("Astra and Comet cycle their poses for a service (YouTube 1, then 2); Comet's Instagram",
              first1 == "action-youtube-1" && second == "action-youtube-2" && astra.CurrentPose == "action-youtube-2" + Side(astra) && comet.Reaction == "action-instagram-1" && cometPose == "action-instagram-1" + Side(comet),
              $"{first1}, {second}; Comet {cometPose}");

        // --- robots in opaque colours: in red Astra skips her X poses 5 and 6 and loops 1 2 3 4 1, and comes out the
        //     same after the switch straight back
        string home = astra.Profile.Color;
        astra.Profile.Color = "red";
        astra.SetSize(astra.Width + 1);   // the computed size, as the store refresh and the picker apply one
        astra.SetSize(astra.Width - 1);
        // Five presses in red are expected to give 1, 2, 3, 4 and then wrap back to 1, with poses
        // 5 and 6 never shown.
        var redX = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            astra.ReactToShortcut(Target("x"));
            redX.Add(astra.Reaction!);
        }
        astra.Profile.Color = home;
        // StopAction ends the red-coloured reaction so it does not carry into the next steps.
        astra.StopAction();
        astra.SetSize(astra.Width + 1);   // back to her own colour's count as well
        astra.SetSize(astra.Width - 1);
        check("in red, Astra's X cycle skips her 5th and 6th poses (left out for their opaque backdrop)",
              redX.SequenceEqual(new[] { "action-x-1", "action-x-2", "action-x-3", "action-x-4", "action-x-1" }),
              string.Join(", ", redX));

        // --- robots speak for services: Nova presses a button before her YouTube pose; Halo cycles 1 2
        var nova = Companion("Nova");
        // Sampling 18 times, 0.05 s apart (about 0.9 s), catches the frames of the press
        // animation; the set keeps each distinct pose once.
        var seenPoses = new HashSet<string>();
        nova.ReactToShortcut(Target("youtube"));
        string firstPose = nova.Reaction!;
        for (int i = 0; i < 18; i++)
        {
            seenPoses.Add(nova.CurrentPose);
            await Pause(0.05);
        }
        // After the press animation, Reaction is expected to switch from the click to the service
        // role.
        await Pause(0.3);
        var click = nova.Reaction!;
        string clickPose = nova.CurrentPose;
        check("Nova presses a button (five frames over 0.95 s), then shows her YouTube pose",
              firstPose == "action-click" && seenPoses.Count(p => p.StartsWith("action-click")) >= 4 && click == "action-youtube" && clickPose == "action-youtube" + Side(nova),
              string.Join(",", seenPoses) + " then " + clickPose);

        var halo = Companion("Halo");
        halo.ReactToShortcut(Target("youtube-studio"));
        // The pause lets each press play before the next one, and the cycle advances once per
        // press: first Studio 1, then Studio 2.
        await Pause(1.1);
        string studio1 = halo.Reaction!;
        halo.ReactToShortcut(Target("youtube-studio"));
        await Pause(1.1);
        string studio2 = halo.Reaction!;
        check("Halo cycles his YouTube Studio poses after each press",
              studio1 == "action-youtube-studio-1" && studio2 == "action-youtube-studio-2",
              $"{studio1}, {studio2}");

        // Then every companion reacts to a service at once, each in his own way
        await Pause(2.6);
        // Halo's YouTube is expected at 1 even after his two Studio presses, because each service
        // keeps its own count.
        var services = new[] { ("Bastion", "youtube"), ("Jewel Dragon", "instagram"), ("Windup Knight", "tiktok"), ("Ghost Captain", "downloads"), ("Astra", "youtube-studio"), ("Comet", "x"), ("Nova", "gmail"), ("Halo", "youtube") };
        foreach (var (name, service) in services)
        {
            Companion(name).ReactToShortcut(Target(service));
        }
        await Pause(1.2);
        // Used only for the detail text; the pass condition inspects individual companions.
        var reactions = seated.Select(c => $"{c.Profile.Name} -> {c.Reaction}").ToList();
        // The collection expression spreads the companions into the Window array that save
        // expects.
        save("52-shortcut-reactions", [.. seated.Cast<Window>()]);
        check("every companion reacts at once with its own pose: pack pictures for YouTube, Instagram, TikTok and Downloads; Astra's Studio, Comet's X, Nova's mail, Halo's YouTube",
              services.All(s => Companion(s.Item1).Reaction != null) && Companion("Windup Knight").Reaction == "action-tiktok" && Companion("Nova").Reaction == "action-email" && Companion("Comet").Reaction == "action-x-1" && Companion("Halo").Reaction == "action-youtube-1",
              string.Join("; ", reactions));

        // --- reduce motion: keeps the reaction pose, drops the hop and the press animation
        await Pause(2.6);
        app.State.ReducedMotion = true;
        // moved becomes the largest vertical shift of either Nova or Astra while the handlers are
        // attached.
        double moved = 0, novaTop = nova.Top, astraTop = astra.Top;
        EventHandler onNovaMove = (_, _) => moved = Math.Max(moved, Math.Abs(nova.Top - novaTop));
        EventHandler onAstraMove = (_, _) => moved = Math.Max(moved, Math.Abs(astra.Top - astraTop));
        nova.LocationChanged += onNovaMove;
        astra.LocationChanged += onAstraMove;
        nova.ReactToShortcut(Target("youtube"));
        // With reduced motion, Nova's pose right after the call is expected to be the last press
        // frame, action-click-5, with no frames before it.
        string still = nova.CurrentPose;
        await Pause(1.2);
        string stillOnce = nova.Reaction!;
        // Astra's YouTube count continues from her two earlier presses, so this third press should
        // give action-youtube-3.
        astra.ReactToShortcut(Target("youtube"));
        await Pause(0.7);
        nova.LocationChanged -= onNovaMove;
        astra.LocationChanged -= onAstraMove;
        // Reduced motion is switched back off before the check runs.
        app.State.ReducedMotion = false;
        check("reduce motion keeps the reaction poses without the hop or the press animation",
              still == "action-click-5" + Side(nova) && stillOnce == "action-youtube" && moved < 0.5 && astra.Reaction == "action-youtube-3",
              $"press {still}, then {stillOnce}; moved {moved:F1}; Astra {astra.Reaction}");

        // --- a reaction ends a stroll: start one, react, and by the end he has stopped where he is
        await Pause(2.6);
        // Bastion walks away from the nearer side: left (-1) when Left is past 800, right
        // otherwise. BeginWalk returns whether a walk started.
        bool walked = bastion.BeginWalk(0.1, bastion.Left > 800 ? -1 : 1);
        await Pause(0.3);
        // The reaction is aimed at Bastion himself while he is walking.
        app.CompanionReaction("copy", bastion);
        check("a reaction ends a stroll",
              walked && !bastion.IsWalking && bastion.Reaction == "copy",
              $"walked {walked}, walking {bastion.IsWalking}, {bastion.Reaction}");
        // Lets the copy reaction end before the next step.
        await Pause(2.6);

        // --- a robot speaking for the app: on his dock Torq doesn't react to copies and reminders
        var torq = Companion("Torq");
        // Reactions is read as a count and must be unchanged after the copy cue.
        int reactionsBefore = torq.Reactions;
        // With no companion given, the app picks one; the returned flag says whether any reaction
        // was shown.
        bool shown = app.CompanionReaction("copy", null);
        check("a robot speaking for the app (Torq on his dock) doesn't react to copies or reminders, as on the Mac",
              !shown && torq.Reactions == reactionsBefore && app.Dock?.Resident == torq,
              "");

        // --- a pack dock: rebuilt with the Windup Knight, a favorite that's copied shows his copy pose
        app.SetDockDesign("toybox-knight-companion", false);
        await Pause(1.5);
        var knight = Companion("Windup Knight");
        var realCopy = app.CopyToClipboard;
        List<string> copied = [];
        // The clipboard write is replaced by a delegate that records the text and reports success;
        // the real one is restored after the check.
        app.CopyToClipboard = text => { copied.Add(text); return true; };
        var favorite = new ClipboardFavorite { Name = "Reaction test", Text = "Hello" };
        // The favorite is saved so the clipboard window can select it, and it is deleted again
        // once the check is done.
        app.Favorites.Save(favorite);
        app.ShowClipboard();
        await Pause(0.8);
        var clipboardWindow = app.ClipboardWindow!;
        // Refresh with the favorite's id selects it, which CopySelected needs.
        clipboardWindow.Refresh(favorite.Id);
        clipboardWindow.CopySelected();
        await Pause(0.2);
        string knightPose = knight.CurrentPose;
        check("copying a clipboard favorite: the Windup Knight on his dock shows his copy pose",
              copied.SequenceEqual(["Hello"]) && knight.Dock != null && knight.Reaction == "copy" && knightPose.StartsWith("copy"),
              $"{knight.Reaction} {knightPose}");
        clipboardWindow.Close();
        app.CopyToClipboard = realCopy;
        app.Favorites.Delete(favorite);
        await Pause(2.6);

        // --- a reminder showing: the preview in a pack reminder window is his reminder pose too
        app.ShowReminderEditor();
        await Pause(0.8);
        // If no editor window opened, the same check is recorded as failed with "no editor".
        if (app.Windows.OfType<ReminderEditorWindow>().FirstOrDefault() is { } reminderWindow)
        {
            // The reminder's time is the app's current reminder time in the reminders' own zone.
            app.PreviewReminder(new Reminder { Name = "Reaction test", Message = "Nothing here is saved.", Time = ReminderTime.From(app.ReminderNow(), app.Reminders.Zone) }, reminderWindow);
            await Pause(0.3);
            check("a reminder showing: the Knight shows his reminder pose",
                  knight.Reaction == "reminder-due", $"{knight.Reaction} {knight.CurrentPose}");
            reminderWindow.Close();
            await Pause(0.3);
        }
        else
        {
            check("a reminder showing: the Knight shows his reminder pose", false, "no editor");
        }

        // The pack companions' own poses, each through the app's reaction.
        foreach (var (name, cue) in new[] { ("Bastion", "reminder-completed"), ("Jewel Dragon", "copy"), ("Ghost Captain", "action-error"), ("Windup Knight", "wave") })
        {
            // Each pack companion gets a different cue, so one picture shows four distinct poses.
            app.CompanionReaction(cue, Companion(name));
        }
        await Pause(0.3);
        // The picture holds the dock, the Knight and the robots found in seated.
        save("53-pack-reactions", [app.Dock!, knight, .. seated.Where(c => Characters.Find(c.Profile.Name).Robot)]);
        check("the pack companions' own poses: reminder done, copy, a troubled error and hello",
              Companion("Bastion").Reaction == "reminder-completed" && Companion("Jewel Dragon").Reaction == "copy" && Companion("Ghost Captain").Reaction == "action-error" && knight.Reaction == "wave",
              string.Join("; ", packs.Select(name => $"{name} -> {Companion(name).Reaction}")));
        await Pause(2.6);

        // --- a battle: a companion in a duel doesn't react
        app.SetDockDesign("robot-battle", false);
        await Pause(1.5);
        var battleDock = app.Dock!;
        // The duel is started and given a second before React is tried on the first seat.
        battleDock.StartDuel();
        await Pause(1);
        var seat = battleDock.SeatWindows.First();
        bool reactedDuring = seat.React("copy");
        // The duel is ended before the check, so a failure does not leave it running.
        battleDock.EndDuel();
        await Pause(0.5);
        check("a companion in a battle doesn't react",
              !reactedDuring, seat.Profile.Name ?? "");

        // Back to Torq, the surface the rest of the pass was set up on.
        ShortcutStore.Shell = previousOpener;
        LauncherWindow.AutoClose = autoClose;
        app.SetDockDesign("torq-companion", false);
        foreach (var profile in app.State.Companions)
        {
            // This time only robots are enabled; every pack companion is disabled.
            profile.Enabled = Characters.Find(profile.Name).Robot;
        }
        app.RebuildCompanions();
        await Pause(1.5);
        // Passes only if Torq is the dock's resident and every companion left is a robot.
        check("back on Torq's dock with only the robots out",
              app.Dock?.Resident?.Profile.Name == "Torq" && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot), "");

        // The named companion's window as the app holds it now.
        CompanionWindow Companion(string name) => app.Companion(name)!;
        // The facing suffix a pose takes: "-left" or "-right".
        string Side(CompanionWindow companion) => companion.Facing < 0 ? "-left" : "-right";
        // The shortcut with this id in the store read at the start.
        Shortcut Target(string id) => store.Item(id)!;
    }
}
