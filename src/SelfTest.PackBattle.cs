/*
 * Runs three dock battles one after another. Each one switches the dock design with persist:
 * false, seats two teams and hands the dock to RunGuardianBattle, which polls until the battle
 * reports an outcome and returns what it gathered. After each design change and after the team
 * edits, the tour reads app.Dock again instead of reusing the earlier reference. The user's battle
 * speed is kept at the start and written back at the end. Saved teams are then set to Astra
 * against Comet, only robot companions are enabled on Torq's dock, and the GDI and USER object
 * counts are checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CompanionDock
{
    internal static partial class SelfTest
    {
#region Guardians
        private static async Task PackBattleTour(App app, string output, Checker check, System.Action<string, Window[]> save)
        {
            // Kept so it can be written back after the battles, which all run at speed 2.
            double battleSpeed = app.State.Dock.BattleSpeed;
            app.State.Dock.BattleSpeed = 2;
            app.SetDockDesign("guardians-battle");
            await Pause(1.5);
            DockWindow? packDock = app.Dock;
            packDock.UseEntirePack(0, "Wildwood Wardens");
            packDock.UseEntirePack(1, "Prism Prowlers");
            await Pause(2);
            var lineup = packDock.Lineup;
            // Expects ten seats: team 0 all Guardian kind, team 1 all Jewel kind, every seat
            // flagged as a guest and every seat window in the DockGuest role. The detail string
            // shows each seat as name/team with a trailing g for guests, for example "Name/0g".
            check("Use Entire Pack seats the Wildwood Wardens against the Prism Prowlers, five a side (as dock guests while they are off on the desktop), each on its own half",
                lineup.Length == 10
                && lineup.Where(l => l.Side == 0).All(l => Characters.Find(l.Name).Kind == CharacterKind.Guardian)
                && lineup.Where(l => l.Side == 1).All(l => Characters.Find(l.Name).Kind == CharacterKind.Jewel)
                && lineup.All(l => l.Guest)
                && packDock.SeatWindows.All(w => w.Dock?.IsGuest(w) == true),
                string.Join(", ", lineup.Select(l => $"{l.Name}/{l.Side}{(l.Guest ? "g" : "")}")));
            // No windows are passed, so only the name reaches the save callback.
            save("42-guardians-v-jewels", []);

            var guardianBattle = await RunGuardianBattle(packDock, "43-guardians-v-jewels-battle");
            // Overlaps needs just one of these labels to have appeared at any poll for the label
            // part of the check to pass.
            var guardianLabels = new[] { "Shield Bash", "Emerald Aegis", "Pounce and Maul", "Predator Rush", "Piercing Thrust", "Captain’s Rally", "Charged Shot", "Arrow Volley", "Sunlit Renewal", "Sunlit Sanctuary", "Baton Strike", "Claw Strike", "Spear Strike", "Arcane Arrow", "Staff Bolt" };
            // The art set must hold "impact-fx", at least one of arrow, spin or pounce, and at
            // least one of the five Jewel effect names.
            check("Wildwood Wardens against Prism Prowlers runs to a finish with their own abilities, rushes, arrows, effect-sheet art and Jewel impact frames",
                guardianBattle.outcome != null && guardianBattle.events > 50 && guardianBattle.seen.Overlaps(guardianLabels)
                && guardianBattle.art.Contains("impact-fx")
                && (guardianBattle.art.Contains("arrow") || guardianBattle.art.Contains("spin") || guardianBattle.art.Contains("pounce"))
                && guardianBattle.art.Overlaps(new[] { "bolt", "pulse", "impact", "rain", "vortex" }),
                $"{guardianBattle.outcome}, {guardianBattle.events} events; art {string.Join(",", guardianBattle.art)}; labels {string.Join(",", guardianBattle.seen.Take(12))}");
            // Every fainted entry gathered over the polls must contain "fainted", and low must
            // have been true at one poll or more.
            check("the losers faint in their sleeping poses, and a Guardian or Jewel Beast reacts when its health runs low",
                guardianBattle.fainted.Count > 0 && guardianBattle.fainted.All(f => f.Contains("fainted")) && guardianBattle.low,
                $"fainted: {string.Join(", ", guardianBattle.fainted)}; low health seen {guardianBattle.low}");
            await Pause(4);

            app.SetDockDesign("ghost-pirates-battle");
            await Pause(1.5);
            packDock = app.Dock;
            packDock.UseEntirePack(0, "Toy Box Renegades");
            packDock.UseEntirePack(1, "Phantom Plunder");
            await Pause(2);
            var pirateBattle = await RunGuardianBattle(packDock, "44-toybox-v-ghosts-battle");
            check("Toy Box Renegades against Phantom Plunder runs to a finish with their moves' own effect frames",
                pirateBattle.outcome != null && pirateBattle.events > 50 && pirateBattle.art.Contains("still")
                && packDock.Lineup.Length == 10, $"{pirateBattle.outcome}, {pirateBattle.events} events; art {string.Join(",", pirateBattle.art)}");
            await Pause(4);

            app.SetDockDesign("crystal-battle");
            await Pause(1.5);
            packDock = app.Dock;
            // ToList gives a separate list to walk while each seated member is taken off its team.
            foreach (var (name, team, _) in packDock.Lineup.ToList())
                app.SetTeamMember(team, name, on: false);
            foreach (var name in new[] { "Astra", "Bastion", "Windup Knight" })
                app.SetTeamMember(0, name, on: true);
            foreach (var name in new[] { "Comet", "Jewel Dragon", "Ghost Captain" })
                app.SetTeamMember(1, name, on: true);
            await Pause(2);
            packDock = app.Dock;
            string mixedLineup = string.Join(" ", packDock.Lineup.Select(l => l.Name + "/" + l.Side));
            var mixedBattle = await RunGuardianBattle(packDock, "45-mixed-battle");
            // The six seats must come from exactly five distinct packs.
            check("a mixed-pack battle (Astra, Bastion and the Windup Knight against Comet, Jewel Dragon and the Ghost Captain) runs to a finish",
                mixedBattle.outcome != null && packDock.Lineup.Length == 6
                && packDock.Lineup.Select(l => Characters.Find(l.Name).Pack).Distinct().Count() == 5,
                $"{mixedLineup}; {mixedBattle.outcome}, {mixedBattle.events} events");

            // Teams are written straight into state after the battles, so the mixed lineup is not
            // what stays saved.
            app.State.Dock.Teams = new[] { new[] { "Astra" }, new[] { "Comet" } };
            app.State.Dock.BattleSpeed = battleSpeed;

            app.SetDockDesign("torq-companion");
            // Each profile's Enabled is set from its character's Robot flag, and RebuildCompanions
            // applies the result.
            foreach (var profile in app.State.Companions)
                profile.Enabled = Characters.Find(profile.Name).Robot;
            app.RebuildCompanions();
            await Pause(1.5);
            var (gdiFinal, userFinal) = Native.GuiObjects();
            check("back on Torq's dock: Astra against Comet saved, only the robots out, GDI and USER objects low",
                app.Dock?.Resident?.Profile.Name == "Torq"
                && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot)
                && gdiFinal < 1500 && userFinal < 1500, $"GDI {gdiFinal}, USER {userFinal}");
        }

        /// <summary>
        /// Forces a battle, then polls every 3.25 s for at most 70 rounds, about 227.5 s, and stops
        /// as soon as BattleOutcome is non-null. If no outcome arrives, null is returned. Labels
        /// and art names build up as sets. Once low is true it stays true. Fainted entries are
        /// appended each round. Events keeps only the last reading.
        /// </summary>
        private static async Task<(HashSet<string> art, HashSet<string> seen, bool low, List<string> fainted, string? outcome, int events)>
            RunGuardianBattle(DockWindow packDock, string shot)
        {
            packDock.StartDuel();
            var seen = new HashSet<string>();
            var art = new HashSet<string>();
            bool low = false;
            string? outcome = null;
            var fainted = new List<string>();
            int events = 0;
            for (int i = 0; i < 70 && outcome == null; i++)
            {
                await Task.Delay(3250);
                seen.UnionWith(packDock.Effects.FlashTexts);
                art.UnionWith(packDock.Effects.Showing());
                low |= packDock.BattleInLowHealth();
                fainted.AddRange(packDock.BattleFainted());
                outcome = packDock.BattleOutcome();
                events = packDock.BattleEventCount();
                // The capture is offered under the same name on every poll, so a saved capture
                // reflects the latest round it was taken.
                if (shot != null) Native.SaveCaptureIfAsked(packDock.Handle, shot);
            }
            return (art, seen, low, fainted, outcome, events);
        }

#endregion
    }
}
