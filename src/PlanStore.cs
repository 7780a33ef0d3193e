/*
 * Keeps survivor build plans in a JSON file under local application data, with a second copy in
 * the profile config folder. The constructor loads the local file, then its .bak, then the profile
 * copy and its .bak, and finally falls back to an empty document. It normalizes the result and
 * writes a new local file at once when none was readable. Edits call Dirty, Tick saves about 0.35
 * seconds after the last one, and Flush writes both files through a temporary file, keeping the
 * previous one as .bak. ImportLegacy brings in plans from an older save once, and the document
 * itself records that this was done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BetterQueue
{
    internal static class PlanSaveLocation
    {
        /// <summary>Stable, non-identifying folder name for one local BepInEx game profile.</summary>
        internal static string DirectoryFor(string gameProfile, string localRoot = null)
        {
            // The name is trimmed first, so " Player " and "Player" share a folder. The folder
            // name is the first 24 hex characters (96 bits) of the SHA-256 of the UTF-8 name.
            if (string.IsNullOrWhiteSpace(gameProfile)) throw new ArgumentException("A local game profile is required.", "gameProfile");
            string normalized = gameProfile.Trim();
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                string id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 24);
                // localRoot replaces LocalApplicationData when given.
                return Path.Combine(localRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belnelin", "BetterQueue", id);
            }
        }
    }

    internal sealed class PlanStore
    {
        internal PlanDocument Document { get; private set; }
        internal string Error { get; private set; }
        internal bool IsDirty => dirty;
        private readonly string path, profilePath;
        /// <summary>
        /// damagedPrimary marks a local file that exists but could not be read, so the next save
        /// copies it aside first. unsupported blocks every save.
        /// </summary>
        private bool dirty, damagedPrimary, unsupported;
        /// <summary>
        /// Unscaled time before which Tick does not save, so a game time scale of zero does not
        /// hold saves back.
        /// </summary>
        private float saveAfter;

        internal PlanStore(string configDirectory, string localDirectory)
        {
            profilePath = Path.Combine(configDirectory, "BetterQueue.plans.json");
            path = Path.Combine(localDirectory, "BetterQueue.plans.json");
            // The local .bak is tried only when the main local file is missing or unreadable.
            Document = Read(path) ?? Read(path + ".bak");
            bool initializingLocal = Document == null;
            if (initializingLocal) Document = Read(profilePath) ?? Read(profilePath + ".bak") ?? new PlanDocument();
            Normalize();
            UnityEngine.Debug.Log("[BetterQueue] Local build save: " + path + "; survivors: " + Document.survivors.Count + ". Profile config is a backup/export copy.");
            // Without a readable local file the loaded document is saved at once. If the local
            // file existed but was damaged, Flush first keeps a timestamped copy of it.
            if (initializingLocal) { dirty = true; Flush(); }
        }

        /// <summary>
        /// Returns null for a missing file or any read failure and records the message in Error. A
        /// version other than 1 also sets unsupported, which stops every later Flush from writing,
        /// so that file stays as it is.
        /// </summary>
        private PlanDocument Read(string file)
        {
            if (!File.Exists(file)) return null;
            try
            {
                string text = File.ReadAllText(file);
                var document = UnityEngine.JsonUtility.FromJson<PlanDocument>(text);
                if (document != null && document.version != 1)
                { unsupported = true; throw new InvalidDataException("Unsupported plan version; the file will be preserved."); }
                // JsonUtility leaves missing fields at their defaults, so the raw text must name
                // "survivors". An empty or partial file is rejected instead of being read as an
                // empty plan list.
                if (document == null || document.survivors == null || !text.Contains("\"survivors\""))
                    throw new InvalidDataException("Incomplete plan document.");
                return document;
            }
            catch (Exception exception)
            {
                // Only a failure of the main local file marks it damaged; a bad .bak or profile
                // copy does not.
                if (file == path) damagedPrimary = true;
                Error = exception.Message;
                UnityEngine.Debug.LogError("[BetterQueue] Could not read " + file + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Drops plans without a body and keeps the first plan for each body. It then drops entries
        /// with no item or a quantity below 1 and caps quantities at 999. An empty id, or the
        /// second of two entries sharing an id, gets a fresh one.
        /// </summary>
        private void Normalize()
        {
            Document.survivors = Document.survivors
                .Where(p => p != null && !string.IsNullOrEmpty(p.body))
                .GroupBy(p => p.body)
                .Select(g => g.First())
                .ToList();
            foreach (var plan in Document.survivors)
            {
                plan.entries = (plan.entries ?? new List<PlanEntry>()).Where(e => e != null && !string.IsNullOrEmpty(e.item) && e.quantity > 0).ToList();
                plan.repeat = plan.repeat ?? new List<string>();
                var ids = new HashSet<string>();
                foreach (var entry in plan.entries)
                {
                    if (string.IsNullOrEmpty(entry.id) || !ids.Add(entry.id)) { entry.id = Guid.NewGuid().ToString("N"); ids.Add(entry.id); }
                    entry.quantity = Math.Min(999, entry.quantity);
                }
            }
        }

        /// <summary>
        /// An unknown body gets a new empty plan added to the document, and adding it does not mark
        /// the store dirty.
        /// </summary>
        internal SurvivorPlan Get(string body)
        {
            var plan = Document.survivors.FirstOrDefault(p => p.body == body);
            if (plan == null) { plan = new SurvivorPlan { body = body }; Document.survivors.Add(plan); }
            return plan;
        }

        /// <summary>
        /// Each call pushes the save 0.35 seconds past now, so a burst of edits is saved once,
        /// after it pauses.
        /// </summary>
        internal void Dirty() { dirty = true; saveAfter = UnityEngine.Time.unscaledTime + .35f; }
        internal void Tick()  { if (dirty && UnityEngine.Time.unscaledTime >= saveAfter) Flush(); }

        /// <summary>
        /// Does nothing while the document is clean. Otherwise it writes the local file, then the
        /// profile copy, and clears dirty and Error only when both succeed.
        /// </summary>
        internal void Flush()
        {
            if (!dirty) return;
            // An unsupported file is not overwritten; Error is set and Tick retries every 5
            // seconds while dirty.
            if (unsupported) { Error = "Unsupported save version; original file preserved."; saveAfter = UnityEngine.Time.unscaledTime + 5f; return; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A damaged local file, and its .bak if present, are copied aside with a UTC
                // timestamp suffix before anything is written.
                if (damagedPrimary && File.Exists(path))
                {
                    File.Copy(path, path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                    if (File.Exists(path + ".bak")) File.Copy(path + ".bak", path + ".recovery-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                }
                string json = UnityEngine.JsonUtility.ToJson(Document, true);
                // After damage no .bak is made from the damaged file, so the previous .bak stays
                // in place.
                Write(path, json, damagedPrimary);
                damagedPrimary = false;
                // If writing the profile copy fails, dirty stays set and both files are written
                // again on the retry 5 seconds later.
                Write(profilePath, json);
                dirty = false; Error = null;
            }
            catch (Exception exception)
            {
                Error = exception.Message; saveAfter = UnityEngine.Time.unscaledTime + 5f;
                UnityEngine.Debug.LogError("[BetterQueue] Save failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Writes to a .tmp file first. If the target exists, the .tmp replaces it and the old
        /// target becomes .bak unless preserveBackup is set; otherwise the .tmp is moved into
        /// place.
        /// </summary>
        private static void Write(string file, string json, bool preserveBackup = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".tmp", json);
            if (File.Exists(file)) File.Replace(file + ".tmp", file, preserveBackup ? null : file + ".bak"); else File.Move(file + ".tmp", file);
        }

        /// <summary>
        /// Runs once per document. The flag is set and saved after a successful import or when no
        /// legacy file exists, but a failed import returns before setting it, so a later call tries
        /// again.
        /// </summary>
        internal void ImportLegacy(string configDirectory)
        {
            if (Document.legacyImported) return;
            string file = Path.Combine(configDirectory, "CommandQueue.saves.json");
            if (File.Exists(file))
            {
                try
                {
                    var old = UnityEngine.JsonUtility.FromJson<LegacyDocument>(File.ReadAllText(file));
                    if (old?.survivorPlans == null) throw new InvalidDataException("Legacy survivorPlans field is missing.");
                    foreach (var plan in old.survivorPlans)
                    {
                        // Survivors already in the document are skipped, so imported plans do not
                        // replace existing ones.
                        if (string.IsNullOrEmpty(plan.survivor) || Document.survivors.Any(p => p.body == plan.survivor)) continue;
                        var next = Get(plan.survivor);
                        foreach (var entry in plan.entries ?? new List<LegacyEntry>())
                        {
                            if (entry.count <= 0 || string.IsNullOrEmpty(entry.pickup)) continue;
                            // Only pickups starting with "ItemIndex." are taken, and the item is
                            // the text after that 10-character prefix: "ItemIndex.Hoof" gives
                            // "Hoof".
                            if (!entry.pickup.StartsWith("ItemIndex.", StringComparison.Ordinal)) continue;
                            string item = entry.pickup.Substring(10);
                            next.entries.Add(new PlanEntry { item = item, tier = ItemBrowser.TierOf(item), quantity = Math.Min(999, entry.count) });
                        }
                        // Legacy tier names are mapped through ItemBrowser.LegacyTier and
                        // duplicates are removed.
                        next.repeat = (plan.repeatTiers ?? new List<string>()).Select(ItemBrowser.LegacyTier).Distinct().ToList();
                    }
                    UnityEngine.Debug.Log("[BetterQueue] Imported survivor plans; original CommandQueue.saves.json was preserved.");
                }
                catch (Exception exception)
                {
                    Error = exception.Message;
                    UnityEngine.Debug.LogError("[BetterQueue] Legacy import failed: " + exception);
                    return;
                }
            }
            Document.legacyImported = true; Dirty(); Flush();
        }

        [Serializable] private sealed class LegacyDocument { public List<LegacyPlan> survivorPlans; }
        [Serializable] private sealed class LegacyPlan { public string survivor; public List<LegacyEntry> entries; public List<string> repeatTiers; }
        [Serializable] private sealed class LegacyEntry { public string pickup; public int count; }
    }
}
