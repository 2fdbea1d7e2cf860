/*
 * Drives the party-movement feature through one scripted run and reports each outcome through the
 * supplied checker. It records the dock settings and turns docking off. It then enables only robot
 * characters, clears saved teams, and notes each enabled companion's saved position. The steps run
 * in a fixed order: leader strolls, keyboard menu, team change, drag-drop, launcher hold, docking,
 * the settings checkbox and reduced motion. Each step expects the team line-up left by the step
 * before it. At the end it compares the saved homes and restores the dock and party state.
 */
using System;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Forms = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// The check delegate takes a description, a pass flag and a detail string. The save delegate
    /// receives a label and the windows to capture.
    /// </summary>
    static async Task PartyMovement(App app, Checker check, Action<string, Window[]> save)
    {
        var party = app.Party;
        // Both dock values are kept so the cleanup after the last check can restore them.
        var dockWasOn = app.State.Dock.Enabled;
        var designBefore = app.State.Dock.Design;
        app.SetDockEnabled(false);
        foreach (var companion in app.State.Companions)
        {
            // Each companion's enabled flag is set from whether its character is a robot, so only
            // robots take part.
            companion.Enabled = Characters.Find(companion.Name).Robot;
        }
        // With no saved team assignments, every robot starts on Team 1.
        app.State.PartyTeams.Clear();
        app.RebuildCompanions();
        await Wait(1.2);
        // Positions are read after the rebuild has settled. Keying by name means two enabled
        // companions with the same name would make ToDictionary throw.
        var homes = app.State.Companions.Where(p => p.Enabled)
            .ToDictionary(p => p.Name, p => (p.X, p.Y));
        app.SetPartyMovement(true);
        await Wait(5);
        var left = party.Team(1);
        check(
            "with Party Movement on, the robots walk as one party: Torq leads into the left half of the screen, and Comet, Astra, Halo and Nova line up behind him, feet level, holding their own strolls",
            party.Running && left.Select(c => c.Profile.Name).SequenceEqual(["Torq", "Comet", "Astra", "Halo", "Nova"])
                && left.All(c => InHalf(c, 1)) && FeetLevel(left) && left.Skip(1).All(c => c.PartyHeld && !c.IsFollowing)
                && left[0].PartyHeld is false,
            PartyLine(left));

        // Torq strolls. Everyone else lets him pass, walks after him, and strolls with him.
        var torq = left[0];
        int strolls = 0;
        bool sawFollowing = false;
        string heldReason = "";
        // There are at most five strolls, and the loop stops early once any Team Left companion is
        // no longer enabled.
        for (int stroll = 0; stroll < 5 && EveryonePresent(); stroll++)
        {
            // A refused walk means the leader is held. The reason is kept for the detail text, and
            // if this happens on the first pass, strolls stays 0 and the next check fails.
            if (!torq.BeginWalk(0.9, -1))
            {
                heldReason = torq.HoldReason + (torq.IsWalking ? " walking" : "");
                break;
            }
            strolls++;
            // This polls every 0.1 s, at most 120 times (about 12 s), until the leader has stopped
            // and no follower is still following.
            for (int i = 0; i < 120 && (torq.IsWalking || left.Skip(1).Any(c => c.IsFollowing)); i++)
            {
                // This accumulates, so following seen on any poll of any stroll counts.
                sawFollowing |= left.Skip(1).Any(c => c.IsFollowing);
                await Wait(0.1);
            }
        }
        await Wait(0.8);
        save("70-party-line", [.. left]);
        // Left edges are sorted, so the gaps are between neighbours on screen, not in party order.
        // For example, 100, 300 and 520 give gaps of 200 and 220, both inside the accepted
        // 160–520.
        var xs = left.Select(c => c.Left).OrderBy(x => x).ToList();
        var gaps = xs.Zip(xs.Skip(1), (a, b) => b - a).ToList();
        check(
            "when the leader strolls, the others walk after him and line up on the side he came from, 0.82 of a width apart once there's room",
            strolls > 0 && sawFollowing && torq.Facing < 0 && FeetLevel(left) && left.All(c => InHalf(c, 1))
                && gaps.All(Gap),
            $"{strolls} strolls{(heldReason.Length > 0 ? $" (then held: {heldReason})" : "")}; {PartyLine(left)}; gaps {string.Join(", ", gaps.Select(g => g.ToString("F0")))}");

        // Keyboard: the context-menu key opens the focused companion's menu.
        var halo = app.Companion("Halo")!;
        // The companion needs keyboard focus before the Apps key is pressed, so the key opens its
        // menu.
        halo.FocusFromKeyboard();
        await Wait(0.2);
        Press(System.Windows.Input.Key.Apps);
        await Wait(0.4);

        // Party / Team lists the teams; Team Right moves Halo there, and Nova is sent after him.
        MenuItem? teamMenu = FindMenuItem(halo.Menu, "Party / Team");
        // Entries are read before Team Right is clicked, so their checked states show the layout
        // before the move.
        var entries = teamMenu?.Items.OfType<MenuItem>().Select(i => (i.Header as string, i.IsChecked)).ToList();
        FindMenuItem(halo.Menu, "Party / Team", "Team Right")?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        halo.Menu.IsOpen = false;
        // Nova is assigned to team 2 directly, without the menu.
        app.SetPartyTeam("Nova", 2);
        await Wait(5);
        var right = party.Team(2);
        left = party.Team(1);
        // The item status read through the automation peer is the text a screen reader announces.
        var haloState = UIElementAutomationPeer.CreatePeerForElement(halo.FaceElement).GetItemStatus();
        var followerState = UIElementAutomationPeer.CreatePeerForElement(app.Companion("Nova")!.FaceElement).GetItemStatus();
        check(
            "Party / Team › Team Right sends Halo, then Nova, to the right half: Halo leads, Nova follows, and a screen reader says so",
            entries?.Contains(("Team Left", true)) == true && entries.Contains(("Team Right", false))
                && entries.Contains(("Party Movement", true))
                && right.Select(c => c.Profile.Name).SequenceEqual(["Halo", "Nova"]) && right.All(c => InHalf(c, 2)) && FeetLevel(right)
                && left.Select(c => c.Profile.Name).SequenceEqual(["Torq", "Comet", "Astra"])
                && FeetLevel(left) && app.State.PartyTeams.Count == 2 && haloState == "on the desktop, Team Right, leading"
                && followerState == "on the desktop, Team Right, following Halo",
            $"{PartyLine(right)} | {PartyLine(left)}; '{haloState}', '{followerState}'");

        // Dropping Comet on the right half of the screen puts him on Team Right, ahead of Halo and Nova.
        var comet = app.Companion("Comet")!;
        // Bounds come from the screen holding Comet's window. A drop 50 px inside its right edge
        // lands on the right half.
        var screen = Forms.Screen.FromHandle(new WindowInteropHelper(comet).Handle).Bounds;
        party.AssignAfterDrop(comet, screen.Right - 50, screen.Left, screen.Right);
        await Wait(5);
        right = party.Team(2);
        left = party.Team(1);
        check(
            "dropping Comet on the right half of the screen puts him on Team Right, which he now leads",
            right.Select(c => c.Profile.Name).SequenceEqual(["Comet", "Halo", "Nova"]) && right.All(c => InHalf(c, 2)) && FeetLevel(right)
                && left.Select(c => c.Profile.Name).SequenceEqual(["Torq", "Astra"]),
            $"{PartyLine(right)} | {PartyLine(left)}");

        // A companion whose shortcuts are open stops following; when they close, it joins in again.
        var followerWindow = app.Companion("Astra")!;
        // The auto-close preference is turned off so the launcher stays open through the wait. It
        // is put back after closing.
        bool launcherPref = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(followerWindow, false);
        await Wait(0.6);
        // Stepping aside needs both flags off: the follower is neither held in line nor ready to
        // rejoin.
        bool stepsAside = !followerWindow.PartyHeld && !followerWindow.PartyReady;
        app.CloseLauncher();
        await Wait(0.8);
        LauncherWindow.AutoClose = launcherPref;
        check(
            "a follower with its shortcuts open leaves the line, and rejoins once they close",
            stepsAside && followerWindow.PartyHeld,
            $"released {stepsAside}, back {followerWindow.PartyHeld}");

        // A companion on the dock leaves its party.
        app.SetDockDesign("torq-companion", false);
        app.SetDockEnabled(true);
        await Wait(1.5);
        // With Torq docked, Team Left (Torq and Astra) should be led by Astra.
        bool docked = torq.Dock is not null;
        var leader = party.Leader(1);
        check(
            "a companion on the dock leaves its party: with Torq docked, Astra leads Team Left",
            docked && leader == followerWindow && !torq.PartyHeld && !torq.IsFollowing,
            $"leader {leader?.Profile.Name}");
        // Docking is turned off again so the settings and reduced-motion steps run without a
        // docked companion.
        app.SetDockEnabled(false);

        // Settings has the choice, and turning it off stops everyone.
        await Wait(1);
        app.ShowSettings(null);
        await Wait(0.8);
        var settings = app.Windows.OfType<SettingsWindow>().First();
        // The checkbox is found by its automation name. If none matches, box stays null and the
        // check fails without throwing.
        var box = Descendants(settings).OfType<CheckBox>().FirstOrDefault(e => AutomationProperties.GetName(e) == "Party movement");
        bool boxWasOn = box?.IsChecked == true;
        if (box is not null) box.IsChecked = false;
        await Wait(0.5);
        // All three must hold: the party loop stopped, no companion held or following, and the
        // saved setting off.
        bool released = !party.Running && app.Companions.All(c => !c.PartyHeld && !c.IsFollowing) && !app.State.PartyMovement;
        var nova = app.Companion("Nova")!;
        var whole = nova.WorkArea();
        var used = party.Area(nova, whole);
        // Only the first two components of the party area and the work area are compared.
        bool useWhole = used.Item1 == whole.Item1 && used.Item2 == whole.Item2;
        settings.Close();
        check(
            "Settings › Party movement shows the choice; turning it off releases everyone, and strolls use the whole screen again",
            box is not null && boxWasOn && released && useWhole,
            $"box {box is not null} on {boxWasOn}; released {released}; whole screen {useWhole}");

        // Reduced motion stops the party and keeps it still.
        app.SetPartyMovement(true);
        await Wait(0.3);
        bool startedWhenAllowed = party.Running;
        // Setting the flag alone is not enough; MovementChanged applies it, and it is called again
        // after the flag is cleared.
        app.State.ReducedMotion = true;
        app.MovementChanged();
        await Wait(0.3);
        bool stoppedByPolicy = !party.Running && !party.On && app.Companions.All(c => !c.PartyHeld);
        app.State.ReducedMotion = false;
        app.MovementChanged();
        check("reduced motion stops parties walking", startedWhenAllowed && stoppedByPolicy, "");

        // The homes never changed: checked after everything above, not during a stroll.
        bool homesIntact = app.State.Companions.Where(HomeCheck).All(HomeSafe);
        check("walking in a party never changes a companion's saved home", homesIntact, "");

        app.State.PartyTeams.Clear();
        app.State.PartyMovement = false;
        app.MovementChanged();
        app.State.Dock.Design = designBefore;
        // Enabling the dock is used when it was on; otherwise the companions are rebuilt directly.
        if (dockWasOn) app.SetDockEnabled(true); else app.RebuildCompanions();
        await Wait(1.2);
        // This return ends the run before the local helper functions that follow.
        return;

        (double? x, double? y) At(string name) => homes[name];
        bool HomeCheck(Profile p) => p.Enabled;
        bool HomeSafe(Profile p) => p.X == At(p.Name).x && p.Y == At(p.Name).y;
        // Both bounds are inclusive.
        bool Gap(double g) => g >= 160 && g <= 520;
        // This reads the current left list. The list is reassigned later, but this helper is only
        // called in the stroll loop.
        bool EveryonePresent() => left.All(c => c.Profile is { Enabled: true });
        // The companion's visible body, Body.X to Body.MaxX of its width, lies within its team's
        // half of the work area, allowing one unit either side.
        bool InHalf(CompanionWindow c, int team)
        {
            var (areaLeft, areaRight) = c.WorkArea();
            var half = Parties.Half(areaLeft, areaRight, team);
            return c.Left + c.Body.X * c.Width >= half.Left - 1 && c.Left + c.Body.MaxX * c.Width <= half.Right + 1;
        }
        // Feet level: every member's feet line (top plus the body's bottom fraction of its height)
        // within 2.5 units of the leader's.
        bool FeetLevel(List<CompanionWindow> g) =>
            g.All(c => Near(c.Top + c.Body.MaxY * c.Height, g[0].Top + g[0].Body.MaxY * g[0].Height, 2.5));
        string PartyLine(List<CompanionWindow> g) => DescribeLefts(g);
        void Press(Key key) => PressKey(key);
        IEnumerable<DependencyObject> Descendants(DependencyObject root) => LogicalTree(root);
    }
}
