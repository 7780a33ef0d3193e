/*
 * Serializable shapes of the saved plan file. A document holds one plan per survivor body, and
 * each plan has ordered item entries and a list of repeat tiers. PlanEntry.Copy keeps the id, so a
 * copy still names the same entry.
 */
using System;
using System.Collections.Generic;

namespace BetterQueue
{
    [Serializable]
    public sealed class PlanEntry
    {
        /// <summary>
        /// Each new entry gets a fresh id of 32 hex digits.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N"), item, tier;
        public int quantity = 1;
        public PlanEntry Copy() => new PlanEntry { id = id, item = item, tier = tier, quantity = quantity };
    }

    [Serializable]
    public sealed class SurvivorPlan { public string body; public List<PlanEntry> entries = new List<PlanEntry>(); public List<string> repeat = new List<string>(); }

    [Serializable]
    public sealed class PlanDocument { public int version = 1; public bool legacyImported; public List<SurvivorPlan> survivors = new List<SurvivorPlan>(); }
}
