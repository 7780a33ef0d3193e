/*
 * Tracks a SurvivorPlan's pickup quotas as an ordered list of Steps, each a plan entry with a
 * count still to collect. Start builds the list and Reconcile rebuilds one tier of it.
 * Reservations hold quantity on a Step: Next leaves that quantity out of the amount it shows, and
 * Collect consumes a reservation first. Next, Reserve and Collect all take the first matching
 * Step, so list order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterQueue
{
    /// <summary>UI-agnostic per-run queue with pending reservations.</summary>
    public sealed class RunPlan
    {
        private sealed class Step { internal PlanEntry entry; internal int remaining; }
        /// <summary>
        /// The setter casts to Step, so any other value throws InvalidCastException.
        /// </summary>
        public sealed class Reservation { public string Item { get; internal set; } private Step step; internal object Target { get => step; set => step = (Step)value; } }
        private readonly List<Step> steps = new List<Step>();
        private readonly List<Reservation> pending = new List<Reservation>();
        /// <summary>
        /// Pickups per entry id; Start clears them, but Reconcile keeps them.
        /// </summary>
        private readonly Dictionary<string, int> collected = new Dictionary<string, int>();
        private readonly HashSet<string> loops = new HashSet<string>();
        public int PendingCount => pending.Count;

        public void Start(SurvivorPlan plan)
        {
            steps.Clear(); pending.Clear(); collected.Clear(); loops.Clear();
            foreach (string tier in plan.repeat) loops.Add(tier);
            foreach (var entry in plan.entries) Add(entry);
        }

        private void Add(PlanEntry entry)
        {
            collected.TryGetValue(entry.id, out int counted);
            // Example: quantity 3 with 1 collected gives 2, and in a repeating tier it stays 3;
            // with 5 collected it gives 0 and no Step is added.
            int remaining = loops.Contains(entry.tier) ? entry.quantity : Math.Max(0, entry.quantity - counted);
            if (remaining > 0) steps.Add(new Step { entry = entry.Copy(), remaining = remaining });
        }

        /// <summary>Rebuilds one tier while preserving reservations for untouched tiers.</summary>
        public void Reconcile(SurvivorPlan plan, string tier)
        {
            // Rebuilt Steps are appended, which moves this tier after all the others.
            steps.RemoveAll(s => s.entry.tier == tier);
            // A repeat toggle changes the remaining quotas for that tier's existing targets.
            if (plan.repeat.Contains(tier)) loops.Add(tier); else loops.Remove(tier);
            foreach (var entry in plan.entries.Where(e => e.tier == tier)) Add(entry);
            // Reservations on removed Steps move to the new Step with the same id and item;
            // otherwise Collect returns false when it consumes them.
            foreach (var reservation in pending)
            {
                var old = (Step)reservation.Target;
                if (old.entry.tier != tier) continue;
                var replacement = steps.FirstOrDefault(s => s.entry.id == old.entry.id && s.entry.item == old.entry.item);
                if (replacement != null) reservation.Target = replacement;
            }
        }

        /// <summary>One displayed target per tier: the first usable item with unreserved quantity.</summary>
        public IEnumerable<PlanEntry> Next(Func<string, bool> usable)
        {
            var tiers = new HashSet<string>();
            foreach (var step in steps)
                if (usable(step.entry.item))
                {
                    int reserved = pending.Count(r => r.Target == step);
                    // A fully reserved Step doesn't claim its tier, so the next Step of that tier
                    // can show instead; for example, remaining 3 with 1 reserved shows 2.
                    if (step.remaining > reserved && tiers.Add(step.entry.tier))
                    {
                        var entry = step.entry.Copy();
                        entry.quantity = step.remaining - reserved;
                        yield return entry;
                    }
                }
        }

        public Reservation Reserve(string entryId)
        {
            // Null when the id is absent or fully reserved.
            var step = steps.FirstOrDefault(s => s.entry.id == entryId && s.remaining > pending.Count(r => r.Target == s));
            if (step == null) return null;
            var reservation = new Reservation { Item = step.entry.item, Target = step };
            pending.Add(reservation);
            return reservation;
        }

        public void Cancel(Reservation reservation)
        {
            if (reservation != null) pending.Remove(reservation);
        }

        public void ClearReservations() { pending.Clear(); }

        public bool Collect(string item)
        {
            Step step;
            var reserved = pending.FirstOrDefault(r => r.Item == item);
            if (reserved != null)
            {
                pending.Remove(reserved);
                step = (Step)reserved.Target;
                if (!steps.Contains(step)) return false;
            }
            else
            {
                step = steps.FirstOrDefault(s => s.remaining > 0 && s.entry.item == item);
                // Without a reservation, the item's first open Step must also head its tier; with
                // A then B in one tier, picking up B first returns false.
                if (step == null || steps.FirstOrDefault(s => s.remaining > 0 && s.entry.tier == step.entry.tier) != step) return false;
            }
            collected.TryGetValue(step.entry.id, out int count);
            collected[step.entry.id] = count + 1;
            // In a repeating tier a finished Step stays at zero until the whole tier is done; then
            // every Step of the tier is re-added at full quantity at the end of the list.
            if (--step.remaining == 0)
            {
                if (!loops.Contains(step.entry.tier)) steps.Remove(step);
                else if (!steps.Any(s => s.entry.tier == step.entry.tier && s.remaining > 0))
                {
                    // Repeat groups refresh as a whole: an out-of-order extra pickup must not slide the cycle phase.
                    var originals = steps.Where(s => s.entry.tier == step.entry.tier).Select(s => s.entry.Copy()).ToArray();
                    steps.RemoveAll(s => s.entry.tier == step.entry.tier);
                    foreach (var entry in originals) steps.Add(new Step { entry = entry, remaining = entry.quantity });
                }
            }
            return true;
        }

        /// <summary>
        /// A finished non-repeating entry gives 0.
        /// </summary>
        public int Remaining(string id) { return steps.Where(s => s.entry.id == id).Sum(s => s.remaining); }
    }
}
