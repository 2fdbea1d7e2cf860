/*
 * Runs a team battle in fixed 0.05-second steps, fed by Advance with real elapsed time. Each step
 * expires shields and effects, charges every living fighter's three slot clocks, fires due ticks,
 * then lets ready fighters act, with all Specials first, then all Powers, then all Basics. Perform
 * reads the unit's slot definition from the catalog, picks targets, and applies effects through
 * Damage, Heal, Shield and the status setters, which emit events and add to per-id Metrics. Sync
 * reconciles the fighter list with an outside roster. The battle finishes once at most one side
 * has living fighters.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace CompanionDock;

/// <summary>
/// Fighters, ticks, metrics and target history all live in one instance, so each battle needs its
/// own instance.
/// </summary>
public sealed class ThreeActionBattle
{
    /// <summary>
    /// The numeric values index Fighter.Clocks, so Special is 0 and Basic is 2. Cadence arrays use
    /// the reverse order, which Cooldown maps.
    /// </summary>
    public enum Slot { Special, Power, Basic }
    /// <summary>Authored seconds between Basic, Power and Special actions for each unit.</summary>
    public static readonly IReadOnlyDictionary<string, double[]> Cadences =
        new Dictionary<string, double[]>
        {
            ["Windup Knight"] = new[] { 2.3, 8.5, 21.0 }, ["Stitched Rabbit"] = new[] { 1.9, 8.0, 20.0 }, ["Porcelain Mage"] = new[] { 2.2, 8.4, 21.0 },
            ["Jack Trickster"] = new[] { 1.85, 8.2, 20.0 }, ["Train Engineer"] = new[] { 2.1, 8.0, 20.0 }, ["Astra"] = new[] { 2.05, 8.2, 20.5 },
            ["Comet"] = new[] { 1.7, 7.6, 19.0 }, ["Torq"] = new[] { 2.4, 8.8, 22.0 }, ["Halo"] = new[] { 2.15, 8.0, 20.0 }, ["Nova"] = new[] { 2.2, 8.4, 21.0 },
            ["Bastion"] = new[] { 2.4, 8.8, 22.0 }, ["Kairo"] = new[] { 1.75, 7.6, 19.0 }, ["Fen"] = new[] { 2.05, 8.2, 20.5 }, ["Flint"] = new[] { 1.85, 7.9, 20.0 },
            ["Orin"] = new[] { 2.2, 8.5, 21.0 }, ["Jewel Dragon"] = new[] { 2.05, 8.2, 20.5 }, ["Jewel Phoenix"] = new[] { 1.85, 7.9, 20.0 }, ["Jewel Deer"] = new[] { 2.15, 8.0, 20.0 },
            ["Jewel Tortoise"] = new[] { 2.4, 8.8, 22.0 }, ["Jewel Serpent"] = new[] { 1.8, 7.6, 19.5 }
        };
    /// <summary>
    /// Sets the resolution order within a step: every fighter's Special is tried before any Power
    /// or Basic.
    /// </summary>
    private static readonly Slot[] Slots = { Slot.Special, Slot.Power, Slot.Basic };
    /// <summary>Optional balance-test timing and health levers; default remains the released pace.</summary>
    public sealed record Pacing(double BasicInterval, double ActionGate, double Health)
    {
        /// <summary>
        /// Neutral levers. Health 1 skips rescaling in Add.
        /// </summary>
        public static readonly Pacing Original = new(1.0, 0.6, 1.0);
        /// <summary>
        /// For example, a Windup Knight Basic becomes 2.3 × 0.64 = 1.472 s, and the action gate
        /// becomes 0.384 s.
        /// </summary>
        public static readonly Pacing Approved = new(0.64, 0.384, 0.55);
    }
    /// <summary>Seconds between actions of a slot; only Basics follow the pacing interval.</summary>
    public double Cooldown(string name, Slot slot)
    {
        // Uses authored cadences only with staggered timing and a listed name. Otherwise it falls
        // back to 2/8/20 s. For example, Comet Power gives 7.6 s, with no pacing scale.
        double authored = StaggeredTiming && Cadences.TryGetValue(name, out var values)
            ? values[slot == Slot.Basic ? 0 : slot == Slot.Power ? 1 : 2]
            : BaseCooldown(slot);
        return slot == Slot.Basic ? authored * Pace.BasicInterval : authored;
    }
    private static double BaseCooldown(Slot slot) => slot == Slot.Basic ? 2 : slot == Slot.Power ? 8 : 20;
    /// <summary>
    /// Names the property in the unit's catalog definition that holds this slot's action.
    /// </summary>
    private static string Key(Slot slot) => slot == Slot.Special ? "special" : slot == Slot.Power ? "power" : "basic";
    /// <summary>
    /// 20 steps per simulated second.
    /// </summary>
    public const double StepSeconds = 0.05;
    /// <summary>
    /// Tolerance for time and ratio comparisons, so float drift does not delay an action or expiry
    /// by a step.
    /// </summary>
    private const double Epsilon = 1e-8;
    private readonly ThreeActionCatalog catalog;
    /// <summary>
    /// Elapsed time not yet spent on a whole step. It carries over between Advance calls.
    /// </summary>
    private double accumulator;
    public bool StaggeredTiming { get; }
    public Pacing Pace { get; }
    /// <summary>
    /// Only used to break ties when RotatingTargets is on. A seeded Random gives a repeatable
    /// order.
    /// </summary>
    public Random Shuffle { get; set; } = Random.Shared;
    public bool RotatingTargets { get; set; }
    /// <summary>
    /// Per source id, how many of its actions landed on each enemy id. It is only filled when
    /// RotatingTargets is on.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> targetCounts = new();
    private readonly Dictionary<string, string> lastTargets = new();
    private readonly List<Fighter> fighters = new();
    private readonly List<Event> events = new();
    /// <summary>
    /// Keyed by fighter id. Metric lazily adds entries for ids with no fighter, such as removed
    /// sources.
    /// </summary>
    private readonly Dictionary<string, Metrics> metrics = new();
    private readonly List<Tick> ticks = new();

    public ThreeActionBattle(ThreeActionCatalog catalog, bool staggeredTiming = true, Pacing? pacing = null)
    {
        this.catalog = catalog;
        StaggeredTiming = staggeredTiming;
        Pace = pacing ?? Pacing.Original;
    }

    public IReadOnlyList<Fighter> Fighters => fighters;
    public double Time { get; private set; }
    public IReadOnlyList<Event> Events => events;
    public IReadOnlyDictionary<string, Metrics> MetricsById => metrics;
    public int PendingTicks => ticks.Count;
    public bool Finished { get; private set; }
    /// <summary>
    /// When false, events are not stored, but OnEvent still receives each one.
    /// </summary>
    public bool RecordsEvents = true;
    public Action<Event>? OnEvent;
    /// <summary>
    /// Also true when nobody is alive, so a mutual wipe ends the battle.
    /// </summary>
    private bool OneSideLeft => fighters.Where(f => f.Alive).Select(f => f.Side).Distinct().Count() <= 1;
    /// <summary>
    /// Null when no side or more than one side still has living fighters.
    /// </summary>
    public int? Winner => fighters.Where(f => f.Alive).Select(f => f.Side).Distinct().ToList() is { Count: 1 } l ? l[0] : null;
    private Metrics Metric(string id) => metrics.TryGetValue(id, out var value) ? value : metrics[id] = new Metrics();
    /// <summary>
    /// A repeated id is ignored, so the existing fighter keeps its HP, clocks and metrics.
    /// </summary>
    public void Add(string id, string name, int side, double x = 0, double y = 0)
    {
        if (fighters.Any(f => f.Id == id)) return;
        double maximum = catalog.Definition(name)["battle_hp"]!.GetValue<double>();
        // Rounds only when scaling. For example, 125 × 0.55 = 68.75 becomes 69.
        if (Pace.Health != 1) maximum = Math.Round(maximum * Pace.Health, MidpointRounding.AwayFromZero);
        var fighter = new Fighter(id, name, side, x, y, maximum);
        if (StaggeredTiming)
        {
            // Counts copies of the same unit on the same side added earlier, so the first copy
            // gets 0.
            int order = catalog.Order(name), sameUnit = fighters.Count(f => f.Name == name && f.Side == side);
            // Example: order 7, side 1, second copy gives 2×0.22 + 0.13 + 0.17 = 0.74 s, so each
            // clock starts at −0.74 and the first actions come later.
            double offset = (order % 5) * 0.22 + side * 0.13 + sameUnit * 0.17;
            foreach (var s in Slots) fighter.Clocks[(int)s] = -offset;
        }
        fighters.Add(fighter);
        // Overwrites any metrics left under this id from earlier.
        metrics[id] = new Metrics();
    }
    public void Sync(IEnumerable<(string Id, string Name, int Side, double X, double Y)> roster)
    {
        var rows = roster.ToList();
        var ids = rows.Select(r => r.Id).ToHashSet();
        // Removed fighters' metrics stay in MetricsById.
        fighters.RemoveAll(f => !ids.Contains(f.Id));
        // Ticks whose target left are dropped. Cat ticks stay because they pick a new enemy on
        // each firing.
        ticks.RemoveAll(t => !ids.Contains(t.Target) && t.Kind != "cat");
        foreach (var (id, name, side, x, y) in rows)
        {
            Add(id, name, side, x, y);
            int index = Index(id);
            // Existing fighters keep their HP and clocks but take the roster's side and position.
            if (index >= 0) { fighters[index].Side = side; fighters[index].X = x; fighters[index].Y = y; }
        }
        // Reopens a finished battle once two or more sides have living fighters again. Sync never
        // sets Finished itself.
        if (!OneSideLeft) Finished = false;
    }
    public void Advance(double elapsed, bool actionsEnabled = true)
    {
        if (Finished) return;
        // Negative elapsed is ignored. For example, 0.12 s runs two steps and leaves 0.02 s for
        // the next call.
        accumulator += Math.Max(0, elapsed);
        while (!Finished && accumulator + Epsilon >= StepSeconds)
        {
            accumulator -= StepSeconds;
            double previous = Time;
            // Rounding to nine decimals stops repeated 0.05 additions from drifting.
            Time = Math.Round((Time + StepSeconds) * 1_000_000_000, MidpointRounding.AwayFromZero) / 1_000_000_000;
            Expire();
            foreach (var fighter in fighters)
                if (fighter.Alive)
                    foreach (var slot in Slots)
                    {
                        // Part of this step spent under slow. Only Basic is slowed.
                        double slowed = slot == Slot.Basic ? Math.Max(0, Math.Min(Time, fighter.SlowUntil) - previous) : 0;
                        // A fully slowed step adds 0.05 − 0.015 = 0.035 s, which is 70% speed.
                        // Capping at the cooldown stops time banking past ready. Stuns do not
                        // pause charging.
                        fighter.Clocks[(int)slot] = Math.Min(Cooldown(fighter.Name, slot), fighter.Clocks[(int)slot] + StepSeconds - 0.30 * slowed);
                    }
            // Ticks fire after charging but before actions, so a fighter killed by a tick cannot
            // act this step.
            ProcessTicks();
            if (actionsEnabled) foreach (var slot in Slots)
                for (int i = 0; i < fighters.Count; i++)
                {
                    var f = fighters[i];
                    // A failed Perform (no enemy, or nobody to heal) leaves the clock full, so it
                    // retries every step.
                    if (f.Alive && f.StunUntil <= Time + Epsilon && f.NextActionAt <= Time + Epsilon && f.Clocks[(int)slot] + Epsilon >= Cooldown(f.Name, slot) && Perform(f.Id, slot))
                    {
                        f.Clocks[(int)slot] = 0;
                        // The gate blocks other slots for ActionGate seconds, such as 0.6 s or 12
                        // steps at Original pace. Without staggered timing the gate is zero, so
                        // one fighter can fire several slots in the same step.
                        f.NextActionAt = Time + (StaggeredTiming ? Pace.ActionGate : 0);
                    }
                }
            // Clearing the accumulator keeps leftover time from spilling into a battle reopened by
            // Sync.
            if (OneSideLeft) { Finished = true; accumulator = 0; }
        }
    }
    private int Index(string id) => fighters.FindIndex(f => f.Id == id);
    private void Emit(string kind, string source, string target, string ability, double amount = 0)
    {
        var entry = new Event(Time, kind, source, target, ability, amount);
        if (RecordsEvents) events.Add(entry);
        OnEvent?.Invoke(entry);
    }
    private void Expire()
    {
        foreach (var f in fighters)
        {
            if (f.Shield > 0 && f.ShieldUntil <= Time + Epsilon)
            {
                // An unused shield is credited as expired to whoever cast it.
                double lost = f.Shield; string source = f.ShieldSource;
                Metric(source).ShieldExpired += lost;
                Emit("shield_expired", source, f.Id, "Shield", lost);
                f.Shield = 0;
            }
            foreach (var key in f.Buffs.Where(b => b.Value.Item2 <= Time + Epsilon).Select(b => b.Key).ToList()) f.Buffs.Remove(key);
            foreach (var key in f.Reductions.Where(r => r.Value.Item2 <= Time + Epsilon).Select(r => r.Key).ToList()) f.Reductions.Remove(key);
        }
    }
    /// <summary>
    /// Effects do not stack: only the largest active value applies, and 0 applies when there are
    /// none.
    /// </summary>
    private double Strongest(Dictionary<string, (double Value, double Until)> effects) =>
        effects.Values.Where(e => e.Until > Time + Epsilon).Select(e => e.Value).DefaultIfEmpty().Max();
    public void Damage(double amount, string source, string target, string ability)
    {
        int index = Index(target); if (index < 0 || !fighters[index].Alive) return;
        int attacker = Index(source);
        double attackerBonus = attacker < 0 ? 0 : Strongest(fighters[attacker].Buffs);
        double defense = Strongest(fighters[index].Reductions);
        // Example: 20 with a 0.12 buff gives 22.4, and a 0.35 reduction then gives 14.56. The 7.84
        // difference is credited to the defender as prevented.
        double buffed = Math.Max(0, amount) * (1 + attackerBonus), incoming = buffed * (1 - defense);
        Metric(target).ReductionPrevented += buffed - incoming;
        double shieldLoss = Math.Min(fighters[index].Shield, incoming);
        fighters[index].Shield -= shieldLoss;
        if (shieldLoss > 0) { Metric(fighters[index].ShieldSource).ShieldConsumed += shieldLoss; Emit("shield_absorbed", source, target, ability, shieldLoss); }
        // Only HP actually lost counts, so overkill is not credited. A damage event is emitted
        // even when the shield absorbs everything.
        double hpLoss = Math.Min(fighters[index].Hp, incoming - shieldLoss);
        fighters[index].Hp -= hpLoss; Metric(source).HpDamage += hpLoss;
        Emit("damage", source, target, ability, hpLoss);
        // Hp is clamped to 0 so tiny leftovers below the Alive threshold do not linger.
        if (!fighters[index].Alive) { fighters[index].Hp = 0; Metric(target).FirstDefeat = Time; Emit("defeat", source, target, ability); }
    }
    public void Heal(double amount, string source, string target, string ability)
    {
        int index = Index(target); if (index < 0 || !fighters[index].Alive) return;
        // Capped at missing HP, so overheal is neither applied nor counted.
        double gain = Math.Min(Math.Max(0, amount), fighters[index].Maximum - fighters[index].Hp); fighters[index].Hp += gain;
        Metric(source).Healing += gain; Emit("heal", source, target, ability, gain);
    }
    public void Shield(double amount, string source, string target, double duration, string ability)
    {
        int index = Index(target); if (index < 0 || !fighters[index].Alive) return;
        // Shields do not stack: a larger one replaces amount and source. A smaller one still
        // stretches ShieldUntil. The event reports the requested amount.
        if (amount > fighters[index].Shield) { fighters[index].Shield = amount; fighters[index].ShieldSource = source; }
        fighters[index].ShieldUntil = Math.Max(fighters[index].ShieldUntil, Time + duration); Emit("shield", source, target, ability, amount);
    }
    /// <summary>
    /// Keyed by source and ability, so a recast refreshes its own entry while other casters'
    /// entries coexist.
    /// </summary>
    public void Reduction(double magnitude, string source, string target, double duration, string ability) { int i = Index(target); if (i >= 0 && fighters[i].Alive) fighters[i].Reductions[source + "|" + ability] = (magnitude, Time + duration); }
    public void Buff(double magnitude, string source, string target, double duration, string ability) { int i = Index(target); if (i >= 0 && fighters[i].Alive) fighters[i].Buffs[source + "|" + ability] = (magnitude, Time + duration); }
    /// <summary>
    /// A running stun is not refreshed or extended.
    /// </summary>
    public void Stun(string target, double duration) { int i = Index(target); if (i >= 0 && fighters[i].Alive && fighters[i].StunUntil <= Time + Epsilon) fighters[i].StunUntil = Time + duration; }
    public void Slow(string target, double duration) { int i = Index(target); if (i >= 0 && fighters[i].Alive) fighters[i].SlowUntil = Time + duration; }
    public void Taunt(string source, double duration) { int i = Index(source); if (i >= 0 && fighters[i].Alive) fighters[i].TauntUntil = Time + duration; }
    /// <summary>
    /// Returns living enemy ids in attack order. With rotation off, Basic keeps list order and
    /// other slots go nearest first, with ties broken by list position.
    /// </summary>
    private List<string> OrderedEnemies(string source, Slot slot)
    {
        int sourceIndex = Index(source); if (sourceIndex < 0) return new();
        var attacker = fighters[sourceIndex];
        var all = Enumerable.Range(0, fighters.Count).Where(k => fighters[k].Alive && fighters[k].Side != attacker.Side).ToList();
        if (RotatingTargets)
        {
            var counts = targetCounts.GetValueOrDefault(source);
            string? last = lastTargets.GetValueOrDefault(source);
            // Random order only breaks ties. LINQ ordering is stable, so the previous target sorts
            // last, then enemies this source has hit least come first.
            all = all.OrderBy(_ => Shuffle.Next()).OrderBy(k => fighters[k].Id == last ? 1 : 0)
                     .ThenBy(k => counts?.GetValueOrDefault(fighters[k].Id) ?? 0).ToList();
        }
        else if (slot != Slot.Basic)
            all.Sort((a, b) => {
                double da = Math.Pow(fighters[a].X - attacker.X, 2) + Math.Pow(fighters[a].Y - attacker.Y, 2);
                double db = Math.Pow(fighters[b].X - attacker.X, 2) + Math.Pow(fighters[b].Y - attacker.Y, 2);
                return Math.Abs(da - db) < Epsilon ? a.CompareTo(b) : da.CompareTo(db);
            });
        int taunt = all.FindIndex(k => fighters[k].TauntUntil > Time + Epsilon);
        // Only the first taunting enemy in the current order moves to the front.
        if (taunt >= 0) { int pick = all[taunt]; all.RemoveAt(taunt); all.Insert(0, pick); }
        return all.Select(k => fighters[k].Id).ToList();
    }
    private List<string> Allies(string source)
    {
        int i = Index(source); if (i < 0) return new();
        int side = fighters[i].Side;
        // Includes the source itself, in fighter list order.
        return fighters.Where(f => f.Alive && f.Side == side).Select(f => f.Id).ToList();
    }
    /// <summary>
    /// Picks the living ally, self included, with the lowest HP fraction. With injured set, allies
    /// at full HP are skipped. Returns null if none qualify. Example: 40/100 = 0.4 beats 30/60 =
    /// 0.5.
    /// </summary>
    private string? Weakest(string source, bool injured)
    {
        int best = -1;
        foreach (int index in Allies(source).Select(Index))
        {
            if (injured && fighters[index].Hp + Epsilon >= fighters[index].Maximum) continue;
            if (best < 0) { best = index; continue; }
            double ratio = fighters[index].Hp / fighters[index].Maximum, bestRatio = fighters[best].Hp / fighters[best].Maximum;
            // Ties within Epsilon keep the ally earlier in the list.
            if ((Math.Abs(ratio - bestRatio) < Epsilon)
                ? index < best : ratio < bestRatio) best = index;
        }
        return best < 0 ? null : fighters[best].Id;
    }
    public void Schedule(string source, string target, string ability, string kind, double amount, int count, double interval = 1, double first = 1)
    {
        // Recasting the same effect from the same source on the same target restarts its ticks
        // instead of stacking them.
        ticks.RemoveAll(t => t.Source == source && t.Target == target && t.Ability == ability && t.Kind == kind);
        ticks.Add(new Tick { Source = source, Target = target, Ability = ability, Kind = kind, Amount = amount,
            Due = Time + first, Remaining = count, Interval = interval });
    }
    private void ProcessTicks()
    {
        foreach (var tick in ticks)
            while (tick.Remaining > 0 && tick.Due <= Time + Epsilon)
            {
                tick.Remaining--; tick.Due += tick.Interval;
                string? target = tick.Kind == "cat" ? OrderedEnemies(tick.Source, Slot.Basic).FirstOrDefault() : tick.Target;
                int targetIndex = target is null ? -1 : Index(target);
                // A gone or dead target cancels the remaining ticks.
                if (targetIndex < 0 || !fighters[targetIndex].Alive) { tick.Remaining = 0; break; }
                int sourceIndex = Index(tick.Source);
                // Reads as (same side) == (is heal): heal ticks need an ally and damage ticks need
                // an enemy, or the firing is spent with no effect. A removed source always
                // applies.
                if (sourceIndex < 0 || fighters[sourceIndex].Side == fighters[targetIndex].Side == (tick.Kind == "heal"))
                {
                    if (tick.Kind == "heal") Heal(tick.Amount, tick.Source, target!, tick.Ability);
                    else Damage(tick.Amount, tick.Source, target!, tick.Ability);
                }
            }
        ticks.RemoveAll(t => t.Remaining <= 0);
    }
    public bool Perform(string source, Slot slot)
    {
        // Returns true only when an action was spent, which resets the slot clock.
        int sourceIndex = Index(source); if (sourceIndex < 0 || !fighters[sourceIndex].Alive || fighters[sourceIndex].StunUntil > Time + Epsilon) return false;
        var action = catalog.Definition(fighters[sourceIndex].Name)[Key(slot)]!.AsObject();
        string actionName = (string)action["name"]!;
        var targets = OrderedEnemies(source, slot); var allies = Allies(source);
        // Any healing_ property makes the action friendly: it needs an injured ally and targets
        // the weakest one.
        bool friendly = action.Any(p => p.Key.StartsWith("healing_", StringComparison.Ordinal));
        // Checked before friendliness, so heals also wait until an enemy is alive.
        if (targets.Count == 0) return false;
        if (friendly && Weakest(source, true) is null) return false;
        string target = friendly ? Weakest(source, true)! : targets[0];
        // Reads a numeric property, or the fallback when it is missing or not a number.
        double Effect(string key, double fallback = 0) => action[key] is JsonValue value && value.TryGetValue<double>(out double number) ? number : fallback;
        // These shields go to the weakest ally even at full HP.
        if (actionName is "Sugar Shield" or "Leaf Shelter" or "Licorice Ward" or "Lollipop Ward" or "Helping Reach" or "Sunward Guard" or "Reluctant Guard" or "Protective Ward" or "Frill Guard" or "Vine Shield" or "Glaze Guard" or "Smoke Cover" or "Warm Ward" or "Moss Ward" or "Sanctuary" or "Grove Ward" or "Soul Aegis" or "Parry Ward") target = Weakest(source, false)!;
        if (actionName is "Peppermint Rally" or "Tailwind Cheer" or "Rally Blessing" or "Harmony Boost" or "Encore Cheer" or "Reef Bulwark" or "Ghost Captain Rally") target = source;
        string? supportKind = action["support_kind"] is JsonValue supportValue && supportValue.TryGetValue<string>(out string? value) ? value : null;
        // With support_kind present, the target falls back to the caster when no ally qualifies.
        if (supportKind is not null) target = Weakest(source, friendly) ?? source;
        if (RotatingTargets)
        {
            int destination = Index(target);
            // Only hits on enemies update the rotation history.
            if (destination >= 0 && fighters[destination].Side != fighters[sourceIndex].Side)
            {
                lastTargets[source] = target;
                if (!targetCounts.TryGetValue(source, out var counts)) targetCounts[source] = counts = new();
                counts[target] = counts.GetValueOrDefault(target) + 1;
            }
        }
        // The action event comes before any effect events it causes.
        Emit("action", source, target, actionName);
        // Every Basic is single-target damage from its damage property, whatever the action's
        // name.
        if (slot == Slot.Basic) { Damage(Effect("damage"), source, target, actionName); return true; }
        if (supportKind == "shield") { Shield(Effect("shield_per_target"), source, target, 4, actionName); return true; }
        if (supportKind == "heal") { Heal(Effect("healing_primary"), source, target, actionName); return true; }
        switch (actionName)
        {
            case "Reef Bulwark": Taunt(source, 4); Reduction(.35, source, source, 4, actionName); Shield(40, source, source, 4, actionName); break;
            // Allies.Take(5) means the first five living allies in list order, caster included.
            case "Peppermint Rally": case "Tailwind Cheer": case "Rally Blessing": case "Harmony Boost": case "Ghost Captain Rally": foreach (var ally in allies.Take(5)) Buff(.12, source, ally, 4, actionName); break;
            case "Smoke Cover": Reduction(.30, source, target, 4, actionName); break;
            case "Sweet Remedy": case "Hearth Wisp": case "Restoration": case "Sweet Restoration": case "Restorative Spores": Heal(Effect("healing_primary"), source, target, actionName); break;
            case "Sugar Shield": case "Leaf Shelter": case "Helping Reach": case "Licorice Ward": case "Lollipop Ward": case "Sunward Guard": case "Frill Guard": case "Vine Shield": case "Glaze Guard": case "Reluctant Guard": case "Protective Ward": case "Warm Ward": case "Moss Ward": case "Sanctuary": case "Grove Ward": case "Soul Aegis": case "Parry Ward": Shield(Effect("shield_per_target"), source, Weakest(source, false)!, 4, actionName); break;
            case "Patch-up Cheer": case "Signal Lantern": Heal(Effect("healing_primary"), source, target, actionName); break;
            case "Encore Cheer": foreach (var ally in allies.Take(5)) Buff(.12, source, ally, 4, actionName); break;
            // Three separate 12-point hits, each buffed, reduced and absorbed on its own.
            case "Bird Missiles": for (int i = 0; i < 3; i++) Damage(12, source, target, actionName); break;
            // Eight hits of 8, one per second starting one second later. Each hit picks its enemy
            // when it fires.
            case "Cat Assist": Schedule(source, source, actionName, "cat", 8, 8); break;
            // 14 now plus 3 × 14 every third of a second, for 56 before modifiers.
            case "Predator Rush": Damage(14, source, target, actionName); Schedule(source, target, actionName, "damage", 14, 3, 1.0/3.0, 1.0/3.0); break;
            case "Brace": Shield(40, source, source, 4, actionName); break;
            case "Guardian Overdrive": Taunt(source, 4); Reduction(.35, source, source, 4, actionName); break;
            case "Captain’s Rally": foreach (var ally in allies.Take(5)) Buff(.20, source, ally, 6, actionName); break;
            case "Citrine Sanctuary": foreach (var ally in allies.Take(5)) Reduction(.25, source, ally, 4, actionName); break;
            case "Emerald Aegis": foreach (var ally in allies.Take(5)) Shield(22, source, ally, 5, actionName); break;
            case "Crystal Guard": Shield(40, source, Weakest(source, false)!, 4, actionName); break;
            case "Healing Light": Heal(30, source, target, actionName); break;
            case "Life Pulse": Heal(24, source, target, actionName); foreach (var ally in allies.Where(a => a != target).Take(4)) Heal(12, source, ally, actionName); break;
            // The target can be healed twice: the bonus heal, and again if it is among the first
            // five allies.
            case "Sunlit Renewal": Heal(Effect("healing_weakest_bonus"), source, target, actionName); foreach (var ally in allies.Take(5)) Heal(Effect("healing_per_target"), source, ally, actionName); break;
            case "Sunlit Sanctuary": foreach (var ally in allies.Take(5)) Schedule(source, ally, actionName, "heal", Effect("healing_per_tick"), (int)Effect("ticks")); break;
            case "Verdant Growth": Schedule(source, target, actionName, "heal", 8, 4); break;
            case "Verdant Bloom": Heal(50, source, target, actionName); Shield(20, source, target, 4, actionName); break;
            default:
                // Missing max_targets means one target. Take never returns more enemies than
                // exist.
                var opponents = targets.Take((int)Effect("max_targets", 1)).ToList();
                if (action.ContainsKey("damage_per_target")) foreach (var opponent in opponents) Damage(Effect("damage_per_target"), source, opponent, actionName);
                else { Damage(Effect("damage_primary"), source, target, actionName); foreach (var secondary in targets.Skip(1).Take((int)Effect("max_secondary_targets"))) Damage(Effect("damage_secondary"), source, secondary, actionName); }
                if (Effect("dot_ticks") > 0) foreach (var opponent in opponents) Schedule(source, opponent, actionName, "damage", Effect("dot_damage_per_tick"), (int)Effect("dot_ticks"), Effect("dot_tick_seconds", 1));
                // Slow and stun hit only the primary target.
                if (Effect("slow_seconds") > 0) Slow(target, Effect("slow_seconds")); if (Effect("stun_seconds") > 0) Stun(target, Effect("stun_seconds"));
                break;
        }
        return true;
    }
    public sealed class Fighter
    {
        public string Id { get; }
        public string Name { get; }
        public int Side { get; internal set; }
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public double Maximum { get; }
        public double Hp { get; internal set; }
        public double Shield { get; internal set; }
        public string ShieldSource { get; internal set; } = "";
        public double ShieldUntil { get; internal set; }
        public double SlowUntil { get; internal set; }
        public double StunUntil { get; internal set; }
        public double TauntUntil { get; internal set; }
        public double NextActionAt { get; internal set; }
        /// <summary>
        /// A small threshold, so float residue after damage still counts as defeated.
        /// </summary>
        public bool Alive => Hp > 1e-7;
        /// <summary>
        /// Seconds charged toward each slot's cooldown, indexed by Slot, capped at the cooldown.
        /// They start negative with staggered timing.
        /// </summary>
        internal readonly double[] Clocks = new double[3];
        internal readonly Dictionary<string, (double Value, double Until)> Buffs = new();
        internal readonly Dictionary<string, (double Value, double Until)> Reductions = new();
        internal Fighter(string id, string name, int side, double x, double y, double maximum)
        { Id = id; Name = name; Side = side; X = x; Y = y; Maximum = maximum; Hp = maximum; }
    }
    /// <summary>
    /// HpDamage and Healing go to the acting source, ShieldConsumed and ShieldExpired to the
    /// shield's caster, and ReductionPrevented to the defender. FirstDefeat is the battle time of
    /// defeat.
    /// </summary>
    public sealed class Metrics { public double HpDamage, Healing, ShieldConsumed, ShieldExpired, ReductionPrevented; public double? FirstDefeat; }
    /// <summary>Reason stays null for the battle's own events; no event here is emitted with one.</summary>
    public sealed record Event(double Time, string Kind, string Source, string Target, string Ability, double Amount, string? Reason = null);
    private sealed class Tick
    {
        /// <summary>
        /// Kind "heal" heals and any other kind damages. "cat" re-picks its enemy on each firing.
        /// Due is the next firing time and Remaining is the firings left.
        /// </summary>
        public required string Source, Target, Ability, Kind; public required double Amount, Interval; public double Due; public int Remaining;
    }
}
