using BepInEx;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.Items;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BetterQueue
{
    internal sealed class LobbyTab : UnityEngine.MonoBehaviour
    {
        private HGHeaderNavigationController navigation;
        private UnityEngine.GameObject panel, tab;

        private static bool IsLoadout(HGHeaderNavigationController.Header header, UnityEngine.GameObject reference)
        {
            if (!header.headerButton) return false;
            return header.headerButton.gameObject == reference ||
                (reference && header.headerButton.transform.IsChildOf(reference.transform)) ||
                header.headerName?.IndexOf("loadout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Start()
        {
            var select = GetComponent<CharacterSelectController>();
            navigation = GetComponentsInChildren<HGHeaderNavigationController>(true)
                .FirstOrDefault(n => n.headers != null && n.headers.Any(h => IsLoadout(h, select.loadoutHeaderButton)));
            if (!navigation) { UnityEngine.Debug.LogWarning("[BetterQueue] Lobby navigation unavailable. F7 editor remains available in a run."); Destroy(this); return; }
            int index = navigation.headers.FindIndex(h => IsLoadout(h, select.loadoutHeaderButton));
            var loadout = navigation.headers[index];
            var rect = Widgets.Rect(loadout.headerRoot.transform.parent, "BetterQueue.BuildEditor");
            panel = rect.gameObject;
            var source = (RectTransform)loadout.headerRoot.transform;
            rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax; rect.pivot = source.pivot;
            rect.sizeDelta = source.sizeDelta; rect.anchoredPosition = source.anchoredPosition;
            panel.AddComponent<BuildEditor>().Initialize(null);
            panel.SetActive(false);

            tab = UnityEngine.Object.Instantiate(loadout.headerButton.gameObject, loadout.headerButton.transform.parent, false);
            tab.name = "BetterQueue.QueueTab"; tab.SetActive(true);
            var button = tab.GetComponent<MPButton>();
            button.interactable = true; button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            if (navigation.headerHighlightObject && navigation.headerHighlightObject.transform.IsChildOf(loadout.headerButton.transform))
            {
                var clonedHighlight = tab.transform.Find(navigation.headerHighlightObject.name);
                if (clonedHighlight) Destroy(clonedHighlight.gameObject);
            }
            foreach (var skin in tab.GetComponents<ButtonSkinController>()) { skin.useRecommendedButtonWidth = false; skin.useRecommendedLabel = false; }
            foreach (var language in tab.GetComponentsInChildren<LanguageTextMeshController>(true)) language.enabled = false;
            foreach (var tag in tab.GetComponentsInChildren<ViewableTag>(true)) UnityEngine.Object.Destroy(tag);
            var text = tab.GetComponentInChildren<TMPro.TextMeshProUGUI>(true); text.text = "Queue";
            tab.transform.SetSiblingIndex(loadout.headerButton.transform.GetSiblingIndex() + 1);
            navigation.headers.Insert(index + 1, new HGHeaderNavigationController.Header { headerName = "BetterQueue", headerButton = button, tmpHeaderText = text, headerRoot = panel, AreConsolePlatformsSupported = true, isPrimaryPlayerOnly = loadout.isPrimaryPlayerOnly });
            button.onClick.AddListener(() => navigation.ChooseHeader("BetterQueue"));
            typeof(HGHeaderNavigationController).GetMethod("RebuildHeaders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(navigation, null);
            for (int i = 0; i < navigation.headers.Count; i++)
            {
                var header = navigation.headers[i].headerButton; if (!header) continue;
                var headerRect = (RectTransform)header.transform;
                var layout = headerRect.GetComponent<LayoutElement>() ?? headerRect.gameObject.AddComponent<LayoutElement>();
                layout.minWidth = 0; layout.preferredWidth = 0; layout.flexibleWidth = 1;
                if (!headerRect.parent.GetComponent<LayoutGroup>()) Widgets.Place(headerRect, (float)i / navigation.headers.Count, 0, (i + 1f) / navigation.headers.Count, 1);
                var label = header.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                if (label) { label.enableAutoSizing = true; label.fontSizeMin = 12; label.fontSizeMax = 20; }
            }
        }

        private void OnDestroy()
        {
            BetterQueuePlugin.Instance?.Store?.Flush();
            if (navigation && navigation.headers != null) navigation.headers.RemoveAll(h => h.headerRoot == panel);
            if (panel) UnityEngine.Object.Destroy(panel);
            if (tab) UnityEngine.Object.Destroy(tab);
        }

        internal static void Attach()
        {
            var select = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            if (select && !select.GetComponent<LobbyTab>()) select.gameObject.AddComponent<LobbyTab>();
        }
    }

    /// <summary>Draws two circular arcs with arrowheads as a repeat symbol.</summary>
    internal sealed class LoopGlyph : UnityEngine.UI.MaskableGraphic
    {
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            float size = Mathf.Min(rect.width, rect.height);
            Arc(mesh, rect.center, size, 20, 160);
            Arc(mesh, rect.center, size, 200, 340);
        }

        private void Arc(UnityEngine.UI.VertexHelper mesh, Vector2 center, float size, float start, float end)
        {
            const int steps = 20; float ring = size * .35f, width = size * .055f;
            for (int i = 0; i < steps; i++)
            {
                float a = Mathf.Lerp(start, end, i / (float)steps) * Mathf.Deg2Rad;
                float b = Mathf.Lerp(start, end, (i + 1f) / steps) * Mathf.Deg2Rad;
                var first = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); var second = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                int v = mesh.currentVertCount;
                mesh.AddVert(center + first * (ring - width), color, Vector2.zero); mesh.AddVert(center + first * (ring + width), color, Vector2.zero);
                mesh.AddVert(center + second * (ring + width), color, Vector2.zero); mesh.AddVert(center + second * (ring - width), color, Vector2.zero);
                mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
            }
            float endAngle = end * Mathf.Deg2Rad, across = size * .15f, along = size * .08f;
            var direction = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle)); var right = new Vector2(-direction.y, direction.x);
            var tip = center + direction * ring; int h = mesh.currentVertCount;
            mesh.AddVert(tip + right * across, color, Vector2.zero); mesh.AddVert(tip - right * along + direction * across, color, Vector2.zero); mesh.AddVert(tip - right * along - direction * across, color, Vector2.zero);
            mesh.AddTriangle(h, h + 1, h + 2);
        }
    }

    [Serializable]
    public sealed class PlanEntry
    {
        public string id = Guid.NewGuid().ToString("N"), item, tier;
        public int quantity = 1;
        public PlanEntry Copy() => new PlanEntry { id = id, item = item, tier = tier, quantity = quantity };
    }

    [Serializable]
    public sealed class SurvivorPlan { public string body; public List<PlanEntry> entries = new List<PlanEntry>(); public List<string> repeat = new List<string>(); }

    [Serializable]
    public sealed class PlanDocument { public int version = 1; public bool legacyImported; public List<SurvivorPlan> survivors = new List<SurvivorPlan>(); }
    /// <summary>UI-agnostic per-run queue with pending reservations.</summary>
    public sealed class RunPlan
    {
        private sealed class Step { internal PlanEntry entry; internal int remaining; }
        public sealed class Reservation { public string Item { get; internal set; } private Step step; internal object Target { get => step; set => step = (Step)value; } }
        private readonly List<Step> steps = new List<Step>();
        private readonly List<Reservation> pending = new List<Reservation>();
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
            int remaining = loops.Contains(entry.tier) ? entry.quantity : Math.Max(0, entry.quantity - counted);
            if (remaining > 0) steps.Add(new Step { entry = entry.Copy(), remaining = remaining });
        }

        /// <summary>Rebuilds one tier while preserving reservations for untouched tiers.</summary>
        public void Reconcile(SurvivorPlan plan, string tier)
        {
            steps.RemoveAll(s => s.entry.tier == tier);
            // A repeat toggle changes the remaining quotas for that tier's existing targets.
            if (plan.repeat.Contains(tier)) loops.Add(tier); else loops.Remove(tier);
            foreach (var entry in plan.entries.Where(e => e.tier == tier)) Add(entry);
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
                    int reserved = pending.Count(r => r.Target == (object)step);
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
            var step = steps.FirstOrDefault(s => s.entry.id == entryId && s.remaining > pending.Count(r => r.Target == (object)s));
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
                if (step == null || steps.FirstOrDefault(s => s.remaining > 0 && s.entry.tier == step.entry.tier) != step) return false;
            }
            collected.TryGetValue(step.entry.id, out int count);
            collected[step.entry.id] = count + 1;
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

        public int Remaining(string id) { return steps.Where(s => s.entry.id == id).Sum(s => s.remaining); }
    }

    internal static class PlanSaveLocation
    {
        /// <summary>Stable, non-identifying folder name for one local BepInEx game profile.</summary>
        internal static string DirectoryFor(string gameProfile, string localRoot = null)
        {
            if (string.IsNullOrWhiteSpace(gameProfile)) throw new ArgumentException("A local game profile is required.", "gameProfile");
            string normalized = gameProfile.Trim();
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                string id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 24);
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
        private bool dirty, damagedPrimary, unsupported;
        private float saveAfter;

        internal PlanStore(string configDirectory, string localDirectory)
        {
            profilePath = Path.Combine(configDirectory, "BetterQueue.plans.json");
            path = Path.Combine(localDirectory, "BetterQueue.plans.json");
            Document = Read(path) ?? Read(path + ".bak");
            bool initializingLocal = Document == null;
            if (initializingLocal) Document = Read(profilePath) ?? Read(profilePath + ".bak") ?? new PlanDocument();
            Normalize();
            UnityEngine.Debug.Log("[BetterQueue] Local build save: " + path + "; survivors: " + Document.survivors.Count + ". Profile config is a backup/export copy.");
            if (initializingLocal) { dirty = true; Flush(); }
        }

        private PlanDocument Read(string file)
        {
            if (!File.Exists(file)) return null;
            try
            {
                string text = File.ReadAllText(file);
                var document = UnityEngine.JsonUtility.FromJson<PlanDocument>(text);
                if (document != null && document.version != 1)
                { unsupported = true; throw new InvalidDataException("Unsupported plan version; the file will be preserved."); }
                if (document == null || document.survivors == null || !text.Contains("\"survivors\""))
                    throw new InvalidDataException("Incomplete plan document.");
                return document;
            }
            catch (Exception exception)
            {
                if (file == path) damagedPrimary = true;
                Error = exception.Message;
                UnityEngine.Debug.LogError("[BetterQueue] Could not read " + file + ": " + exception.Message);
                return null;
            }
        }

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

        internal SurvivorPlan Get(string body)
        {
            var plan = Document.survivors.FirstOrDefault(p => p.body == body);
            if (plan == null) { plan = new SurvivorPlan { body = body }; Document.survivors.Add(plan); }
            return plan;
        }

        internal void Dirty() { dirty = true; saveAfter = UnityEngine.Time.unscaledTime + .35f; }
        internal void Tick()  { if (dirty && UnityEngine.Time.unscaledTime >= saveAfter) Flush(); }

        internal void Flush()
        {
            if (!dirty) return;
            if (unsupported) { Error = "Unsupported save version; original file preserved."; saveAfter = UnityEngine.Time.unscaledTime + 5f; return; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (damagedPrimary && File.Exists(path))
                {
                    File.Copy(path, path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                    if (File.Exists(path + ".bak")) File.Copy(path + ".bak", path + ".recovery-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                }
                string json = UnityEngine.JsonUtility.ToJson(Document, true);
                Write(path, json, damagedPrimary);
                damagedPrimary = false;
                Write(profilePath, json);
                dirty = false; Error = null;
            }
            catch (Exception exception)
            {
                Error = exception.Message; saveAfter = UnityEngine.Time.unscaledTime + 5f;
                UnityEngine.Debug.LogError("[BetterQueue] Save failed: " + exception.Message);
            }
        }

        private static void Write(string file, string json, bool preserveBackup = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".tmp", json);
            if (File.Exists(file)) File.Replace(file + ".tmp", file, preserveBackup ? null : file + ".bak"); else File.Move(file + ".tmp", file);
        }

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
                        if (string.IsNullOrEmpty(plan.survivor) || Document.survivors.Any(p => p.body == plan.survivor)) continue;
                        var next = Get(plan.survivor);
                        foreach (var entry in plan.entries ?? new List<LegacyEntry>())
                        {
                            if (entry.count <= 0 || string.IsNullOrEmpty(entry.pickup)) continue;
                            if (!entry.pickup.StartsWith("ItemIndex.", StringComparison.Ordinal)) continue;
                            string item = entry.pickup.Substring(10);
                            next.entries.Add(new PlanEntry { item = item, tier = ItemBrowser.TierOf(item), quantity = Math.Min(999, entry.count) });
                        }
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
