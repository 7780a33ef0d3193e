/*
 * Creates the editor panel on first need inside the first HUD that has a scoreboard, and only
 * while a run exists. The panel covers the right part of the scoreboard. LateUpdate reapplies the
 * open state every frame and shows the panel while the scoreboard is up and either the editor was
 * opened or the Preview setting is on.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace BetterQueue
{
    /// <summary>Puts the editor into the game's Tab scoreboard during a run; Toggle holds the scoreboard open.</summary>
    internal sealed class QueueOverlay : MonoBehaviour
    {
        HUD hud; GameObject panel; bool open;

        bool Attach()
        {
            // Once built, the panel and HUD are reused until either is destroyed, and are then
            // rebuilt on the next call.
            if (panel && hud) return true;
            hud = Run.instance ? HUD.readOnlyInstanceList.FirstOrDefault(h => h && h.scoreboardPanel) : null;
            if (!hud) return false;
            var rect = Widgets.Rect(hud.scoreboardPanel.transform, "BetterQueue.BuildEditor");
            // The panel covers 42% to 99% across and 3% to 97% up the scoreboard.
            Widgets.Place(rect, 0.42f, 0.03f, 0.99f, 0.97f);
            panel = rect.gameObject; panel.SetActive(false);
            panel.AddComponent<BuildEditor>().Initialize(this);
            return true;
        }

        internal void Toggle()
        {
            if (!Attach()) return;
            open = !open;
            hud.scoreboardPanel.SetActive(open);
        }

        internal void Close()
        {
            if (open && hud) hud.scoreboardPanel.SetActive(false);
            open = false;
            if (panel) panel.SetActive(false);
        }

        void LateUpdate()
        {
            // Without a HUD the open flag resets, so the next HUD starts closed.
            if (!Attach()) { open = false; return; }
            var board = hud.scoreboardPanel;
            // While open is set, the scoreboard is switched back on each frame it is found off.
            if (open && !board.activeSelf) board.SetActive(true);
            bool show = board.activeSelf && (open || BetterQueuePlugin.Instance.Preview.Value);
            if (panel.activeSelf != show) panel.SetActive(show);
        }

        /// <summary>
        /// Destroys the panel this component added under the scoreboard.
        /// </summary>
        void OnDestroy() { if (panel) Destroy(panel); }
    }
}
