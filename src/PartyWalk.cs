/*
 * Moves visible, undocked companions as two walking teams on a 50 ms dispatcher timer. Refresh
 * starts or stops the timer from the party settings and the current members. Each Tick re-reads
 * the team order and sends each leader toward a spot inside its team's half of the work area.
 * Every later member trails the one before it along the leader's ground line. Companions that are
 * docked or hidden, or all of them when the feature turns off, are released through LeaveParty.
 */
using System.Windows;
using System.Windows.Threading;

namespace CompanionDock;

/// <summary>Runs Party as one simulation.</summary>
internal sealed class PartyWalk
{
    private readonly App app;

    private readonly DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50),
    };

    private readonly System.Diagnostics.Stopwatch clock = new();
    /// <summary>
    /// Elapsed stopwatch seconds at the previous Tick. Refresh resets it together with the
    /// stopwatch, so the first step after a restart does not jump.
    /// </summary>
    private double last;

    public PartyWalk(App app)
    {
        this.app = app;
        timer.Tick += (_, _) => Tick();
    }

    internal bool Running => timer.IsEnabled;

    /// <summary>
    /// All three must hold: the party setting on, reduced motion off, and Windows client-area
    /// animation enabled.
    /// </summary>
    internal bool On =>
        app.State.PartyMovement
        && !app.State.ReducedMotion
        && SystemParameters.ClientAreaAnimation;

    internal List<CompanionWindow> Members =>
        [.. app.Companions.Where(c => c.IsVisible && c.Dock is null)];

    internal int TeamOf(CompanionWindow c) =>
        Parties.Team(app.State.PartyTeams, c.Profile.Name);

    /// <summary>
    /// Orders members by the name sequence Parties.Formation returns, taking the first window with
    /// each name. The head of the list is treated as the leader.
    /// </summary>
    internal List<CompanionWindow> Team(int team)
    {
        var members = Members.Where(c => TeamOf(c) == team).ToList();

        return Parties.Formation(members.Select(c => c.Profile.Name))
            .Select(name => members.First(c => c.Profile.Name == name))
            .ToList();
    }

    internal CompanionWindow? Leader(int team) => Team(team).FirstOrDefault();

    /// <summary>
    /// Gives the whole screen when the party is off or the companion is docked, otherwise the half
    /// that belongs to its team.
    /// </summary>
    internal (double Left, double Right) Area(CompanionWindow c, (double Left, double Right) screen) =>
        !On || c.Dock is not null ? screen : Parties.Half(screen.Left, screen.Right, TeamOf(c));

    /// <summary>
    /// The clock restarts only when the timer was stopped, so repeated calls keep it running. When
    /// the party is off or empty, every companion leaves the party, not just members.
    /// </summary>
    public void Refresh()
    {
        if (On && Members.Count > 0)
        {
            if (!timer.IsEnabled)
            {
                clock.Restart();
                last = 0;
                timer.Start();
            }

            return;
        }

        timer.Stop();
        foreach (var companion in app.Companions) companion.LeaveParty();
    }

    private void Tick()
    {
        if (!On || Members.Count == 0)
        {
            Refresh();
            return;
        }

        var elapsed = clock.Elapsed.TotalSeconds;
        // Clamped to 0–0.1 s so a stalled UI thread cannot cause a large jump: elapsed 0.35 after
        // last 0.10 gives 0.1, not 0.25.
        var delta = Math.Min(0.1, Math.Max(0, elapsed - last));
        last = elapsed;

        foreach (var companion in app.Companions)
        {
            if (companion.Dock is not null || !companion.IsVisible) companion.LeaveParty();
        }

        foreach (var team in new[] { 1, 2 })
        {
            var members = Team(team);
            if (members.Count is 0) continue;

            var leader = members[0];
            leader.SetPartyHold(false);

            // An idle leader is pulled back inside its half using its visible body span, Body.X to
            // Body.MaxX as fractions of width. The 0.5 px dead zone stops jitter, but a follow
            // already in progress is allowed to finish.
            if (leader.PartyReady && !leader.IsWalking && !leader.IsReacting)
            {
                var half = Parties.Half(leader.WorkArea().Left, leader.WorkArea().Right, team);
                var body = leader.Body;
                var target = Parties.Clamp(
                    leader.Left,
                    body.X * leader.Width,
                    body.MaxX * leader.Width,
                    half);

                if (Math.Abs(target - leader.Left) > 0.5 || leader.IsFollowing)
                {
                    leader.FollowTo((target, leader.Top), delta);
                }
            }
            else if (!leader.PartyReady)
            {
                // A leader that is not ready stops; a leader that is walking or reacting is left
                // alone.
                leader.StopFollowing();
            }

            var prior = leader;
            // Ground is the leader's body bottom, and followers are placed so their own body
            // bottom sits on it. For example, leader Top 600, MaxY .9 and Height 200 give 780, and
            // a follower of height 150 with MaxY .8 gets Top 660.
            var ground = leader.Top + leader.Body.MaxY * leader.Height;

            foreach (var follower in members.Skip(1))
            {
                var ready = follower.PartyReady;
                follower.SetPartyHold(ready);

                // A reacting follower keeps its place but still becomes the member the next
                // follower trails.
                if (follower.IsReacting)
                {
                    prior = follower;
                    continue;
                }

                if (!ready || !leader.PartyReady)
                {
                    follower.StopFollowing();
                    prior = follower;
                    continue;
                }

                var half = Parties.Half(follower.WorkArea().Left, follower.WorkArea().Right, team);
                var body = follower.Body;
                // The x target comes from the previous member's centre, both widths and the
                // leader's facing, and is then clamped into the team's half by body span.
                var target = Parties.Clamp(
                    Parties.FollowerLeft(
                        prior.Left + prior.Width / 2,
                        prior.Width,
                        follower.Width,
                        leader.Facing),
                    body.X * follower.Width,
                    body.MaxX * follower.Width,
                    half);

                follower.FollowTo((target, ground - body.MaxY * follower.Height), delta);
                prior = follower;
            }
        }
    }

    /// <summary>
    /// Writes the team only when the drop side differs from the current team.
    /// </summary>
    internal void AssignAfterDrop(CompanionWindow c, double x, double screenLeft, double screenRight)
    {
        var team = Parties.TeamForDrop(x, screenLeft, screenRight);

        if (team != TeamOf(c)) app.SetPartyTeam(c.Profile.Name, team);
    }
}
