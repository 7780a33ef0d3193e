using System;
using System.IO;
using System.Linq;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterQueue.Tests
{
    /// <summary>Boots the stand-in game with the plugin in a fresh game folder, as the example host does, and acts on its screen.</summary>
    static class Session
    {
        /// <summary>
        /// Holds the current game folder between Start calls, so a non-fresh restart reuses the
        /// same files and Config resolves against it.
        /// </summary>
        internal static string Game;

        internal static BetterQueuePlugin Start(Action<string> prepare = null, string profile = "Player", bool fresh = true)
        {
            // Shutting down first lets a test call Start again mid-test to simulate a restart.
            StandIn.Game.Shutdown();
            if (fresh && Game != null) Directory.Delete(Game, true);
            // A first call with fresh false still gets a new folder, because Game is null then.
            if (fresh || Game == null) Game = Path.Combine(Path.GetTempPath(), "bq-" + Guid.NewGuid().ToString("N"));
            var plugins = Path.Combine(Game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(BetterQueuePlugin).Assembly.Location, Path.Combine(plugins, "BetterQueue.dll"), true);
            // Keeps per-user data inside the game folder; StoreTests reads
            // local/Belnelin/BetterQueue under this path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Game, "local"));
            // Runs after the folders and plugin exist but before boot, so it can seed or damage
            // files the plugin reads at startup.
            prepare?.Invoke(Game);
            StandIn.Game.Boot(Game, profile);
            Loop.RunFor(1.1f);
            return BetterQueuePlugin.Instance;
        }

        internal static string Config(string file) => Path.Combine(Game, "BepInEx", "config", file);

        /// <summary>A shown element by object name, label or tooltip title, optionally under a named panel.</summary>
        internal static GameObject Find(string name, string panel = null) =>
            Loop.Components.OfType<RectTransform>().Where(t => t && t.gameObject.activeInHierarchy).Select(t => t.gameObject).FirstOrDefault(go =>
                (panel == null || Under(go.transform, panel)) &&
                (go.name == name || go.GetComponent<TooltipProvider>()?.titleText == name ||
                 go.GetComponent<Selectable>() && go.GetComponentsInChildren<TMP_Text>().Any(t => t.text == name)));

        /// <summary>
        /// Checks the element itself first, then each ancestor.
        /// </summary>
        static bool Under(Transform t, string panel) { for (; t != null; t = t.parent) if (t.gameObject.name == panel) return true; return false; }

        internal static void Click(string name, string panel = null, bool right = false, bool ctrl = false)
        {
            var target = Find(name, panel);
            Assert(target, "no element " + name);
            if (ctrl) Input.SetKey(KeyCode.LeftControl, true);
            EventSystem.current.Click(target, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
            // Control is released whether or not it was pressed, so no click leaves it held.
            Input.SetKey(KeyCode.LeftControl, false);
            Loop.RunFor(0.5f);
        }

        /// <summary>
        /// The key is held for exactly one frame before release.
        /// </summary>
        internal static void Key(KeyCode key) { Input.SetKey(key, true); Loop.Frame(); Input.SetKey(key, false); Loop.RunFor(0.2f); }

        static void Assert(bool condition, string message) { if (!condition) throw new Xunit.Sdk.XunitException(message); }
    }
}
