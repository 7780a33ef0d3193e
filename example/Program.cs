// The example host: plays the game's part on the stand-in (stubs/). It boots the game in a game folder,
// loads the plugins from <game>/BepInEx/plugins as BepInEx does, then reads one action a line from standard
// input, runs frames after each and prints what the game shows.
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Program
{
    const string Help = "actions: survivor NAME | click|rclick|hover [ctrl] TARGET [in PANEL] | drag TARGET -> TARGET | press TARGET | move TARGET | release | " +
        "type TEXT | key KEY | hold KEY | unhold KEY | run [SURVIVOR] | stage | cube TIER | pickup ITEM [N] [temp|rental|ally] | client | endrun | wait SECONDS | show | quit";

    /// <summary>
    /// Arguments are read in one pass. "--profile NAME" sets the profile and any other argument
    /// replaces the game folder, so among several bare arguments the last wins. The defaults are a
    /// "game" folder beside the executable and the profile "Player".
    /// </summary>
    static int Main(string[] args)
    {
        string game = Path.Combine(AppContext.BaseDirectory, "game"), profile = "Player";
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--profile" && i + 1 < args.Length) profile = args[++i]; else game = args[i];
        Game.Boot(game, profile);
        // Runs 1.1 seconds of frames after boot, the same settle time most actions get, before the
        // first prompt.
        Loop.RunFor(1.1f);
        Console.WriteLine("Game ready in " + Path.GetFullPath(game) + " (profile " + profile + "). " + Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without echo, so scripts piped to
            // standard input can carry notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            // A failing action prints its message and the loop goes on, so only end of input or
            // "quit" stops it.
            try { Act(line); } catch (Exception error) { Console.WriteLine("Failed: " + error.Message); }
        }
        Game.Shutdown();
        return 0;
    }

    /// <summary>
    /// Splits at the first space into a verb and the trimmed rest, so "pickup Hoof 3 temp" gives
    /// "pickup" and "Hoof 3 temp". Cases that break get 1.1 seconds of frames at the end. press,
    /// move, wait, show and the error paths return without them.
    /// </summary>
    static void Act(string line)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        var events = EventSystem.current;
        switch (verb)
        {
            case "survivor": Say(Game.ChooseSurvivor(rest), "No survivor: " + rest); break;
            case "click": case "rclick": case "hover":
                // The ctrl prefix holds LeftControl only for this one click or hover, and the key
                // is released afterwards even when the prefix was absent.
                bool ctrl = rest.StartsWith("ctrl ");
                var target = Find(ctrl ? rest.Substring(5) : rest);
                // Find has already printed why the target is missing, and the action ends without
                // settle frames.
                if (!target) return;
                if (ctrl) Input.SetKey(KeyCode.LeftControl, true);
                if (verb == "hover") events.Hover(target);
                else events.Click(target, verb == "click" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right);
                Input.SetKey(KeyCode.LeftControl, false);
                break;
            case "drag":
                // Press and MoveTo trim each side, so spaces around the arrow are allowed.
                var ends = rest.Split(new[] { "->" }, StringSplitOptions.None);
                if (ends.Length != 2) { Console.WriteLine("Usage: drag TARGET -> TARGET"); return; }
                // Release is still sent when either end is missing, and the action then stops
                // without settle frames.
                if (!Press(ends[0]) || !MoveTo(ends[1])) { events.Release(); return; }
                events.Release(); break;
            // press and move skip the settle time and run their own short frame counts, so a later
            // move or release continues the same gesture.
            case "press": Press(rest); return;
            case "move": MoveTo(rest); return;
            case "release": events.Release(); break;
            case "type":
                // Only the first TMP_InputField found receives the text, and it is assigned whole
                // rather than typed key by key.
                var field = UnityEngine.Object.FindObjectOfType<TMP_InputField>();
                if (field) field.text = rest; else Console.WriteLine("No search box on screen");
                break;
            case "key": case "hold": case "unhold":
                // Key names parse against KeyCode ignoring case, so "escape" matches Escape.
                if (!Enum.TryParse(rest, true, out KeyCode key)) { Console.WriteLine("Unknown key: " + rest); return; }
                Input.SetKey(key, verb != "unhold");
                // key is a tap held for exactly one frame. hold and unhold keep their state until
                // the opposite action.
                if (verb == "key") { Loop.Frame(); Input.SetKey(key, false); }
                break;
            // An empty rest passes null, leaving the survivor choice to Game.StartRun.
            case "run": Game.StartRun(rest.Length > 0 ? rest : null); break;
            case "stage": Game.NextStage(); break;
            case "endrun": Game.EndRun(); break;
            case "client": Game.JoinAsClient(); Console.WriteLine("Playing as a client"); break;
            case "cube":
                if (!Enum.TryParse(rest, true, out ItemTier tier)) { Console.WriteLine("Unknown tier: " + rest); return; }
                Say(Game.OpenCommandCube(tier), "No run"); break;
            case "pickup":
                var words = rest.Split(' ');
                // The count is the second word when it parses as an integer, otherwise 1. The
                // flags match whole words anywhere after the item, so "pickup Hoof temp" picks up
                // 1 with temp set.
                int units = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 1;
                Say(Game.PickUp(words[0], units, words.Contains("temp"), words.Contains("rental"), words.Contains("ally")), "Cannot pick up " + words[0]);
                break;
            // Seconds parse with the invariant culture so "0.5" reads the same under any locale; a
            // bad number throws and Main prints the message.
            case "wait": Loop.RunFor(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); return;
            case "show": Show(); return;
            default: Console.WriteLine("Unknown action: " + verb + ". " + Help); return;
        }
        Loop.RunFor(1.1f);
    }

    /// <summary>
    /// Prints the fallback message only when the game call reports failure.
    /// </summary>
    static void Say(bool done, string otherwise) { if (!done) Console.WriteLine(otherwise); }

    /// <summary>
    /// Presses at the element's center and runs two frames. Returns false, after Find's message,
    /// when the element is missing.
    /// </summary>
    static bool Press(string name)
    {
        var target = Find(name.Trim());
        if (!target) return false;
        EventSystem.current.Press(EventSystem.Center(target));
        Loop.Run(2);
        return true;
    }

    static bool MoveTo(string name)
    {
        var target = Find(name.Trim());
        if (!target) return false;
        // Four moves of two frames each, eight frames in all, give drag handlers repeated moves
        // over the target.
        for (int step = 1; step <= 4; step++) { EventSystem.current.Move(EventSystem.Center(target)); Loop.Run(2); }
        return true;
    }

    /// <summary>
    /// Only active, enabled top-level canvases count, and nested canvases are reached through their
    /// root's children.
    /// </summary>
    static GameObject[] Roots() => Loop.Components.OfType<Canvas>().Where(c => c && c.isActiveAndEnabled && c.rootCanvas == c).Select(c => c.gameObject).ToArray();

    /// <summary>A shown element named by its label, tooltip title or object name, optionally "in" a named panel.</summary>
    static GameObject Find(string name)
    {
        // The split uses the last " in ", so "Sort in Items in Panel" looks for "Sort in Items"
        // under "Panel". A name that begins with " in " is left unsplit.
        string panel = null; int split = name.LastIndexOf(" in ", StringComparison.Ordinal);
        if (split > 0) { panel = name.Substring(split + 4).Trim(); name = name.Substring(0, split).Trim(); }
        foreach (var root in Roots())
            foreach (var t in root.GetComponentsInChildren<RectTransform>())
            {
                var go = t.gameObject;
                // The panel name is matched against the element itself and each of its ancestors,
                // ignoring case.
                if (panel != null && !Ancestors(t).Any(a => a.gameObject.name.Equals(panel, StringComparison.OrdinalIgnoreCase))) continue;
                var text = go.GetComponent<TMP_Text>(); var tip = go.GetComponent<TooltipProvider>();
                // An object-name or tooltip-title match returns the element itself. Elements are
                // checked in hierarchy order, so the first match found depth first wins.
                if (Is(go.name, name) || Is(tip ? tip.titleText : null, name)) return go;
                // A matching label returns its nearest Selectable, itself included, so naming a
                // button's text clicks the button. A label with no Selectable above it is returned
                // as is.
                if (text && Is(text.text, name)) return Ancestors(t).Select(a => a.gameObject).FirstOrDefault(a => a.GetComponent<Selectable>()) ?? go;
            }
        Console.WriteLine("No element: " + name + (panel != null ? " in " + panel : ""));
        return null;
    }

    /// <summary>
    /// Whole-string match ignoring case; a null text never matches.
    /// </summary>
    static bool Is(string text, string name) => text != null && text.Equals(name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Yields the transform itself first, then each parent up to the root.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Transform> Ancestors(Transform t) { for (; t != null; t = t.parent) yield return t; }

    /// <summary>
    /// Prints each root canvas tree, then the tooltip the controller reports as shown, with its
    /// body lines indented.
    /// </summary>
    static void Show()
    {
        foreach (var root in Roots()) { Console.WriteLine("== " + root.name + " =="); Dump(root.transform, 1); }
        var tip = TooltipController.shownProvider;
        if (tip && tip.isActiveAndEnabled) Console.WriteLine("Tooltip: " + tip.titleText + " (" + tip.titleColor + ")\n  " + tip.bodyText.Replace("\n", "\n  "));
    }

    /// <summary>
    /// Walks active children depth first. A widget line stops descent, and a bare text is quoted
    /// with line breaks shown as " / ". A scroll view prints "name:" and indents its contents one
    /// level. Objects that print nothing pass their children up at the same depth.
    /// </summary>
    static void Dump(Transform t, int depth)
    {
        foreach (var child in Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray())
        {
            var go = child.gameObject;
            // Checking activeSelf before recursing also skips everything under an inactive object.
            if (!go.activeSelf) continue;
            string line = Widget(go);
            var text = go.GetComponent<TMP_Text>();
            if (line == null && text && text.text.Length > 0) line = "\"" + text.text.Replace("\n", " / ") + "\"";
            if (line == null && go.GetComponent<ScrollRect>()) line = go.name + ":";
            if (line != null) Console.WriteLine(new string(' ', depth * 2) + line);
            if (line == null || line.EndsWith(":")) Dump(child, line == null ? depth : depth + 1);
        }
    }

    /// <summary>Buttons, tiles, fields and faded groups are printed on one line with their texts, icon and state.</summary>
    static string Widget(GameObject go)
    {
        var select = go.GetComponent<Selectable>(); var tip = go.GetComponent<TooltipProvider>(); var group = go.GetComponent<CanvasGroup>();
        // Scrollbars are left out. Other objects qualify when they have a Selectable, a
        // TooltipProvider or a CanvasGroup faded below full alpha. A null result lets Dump treat
        // the object as text or a container.
        if (select is Scrollbar || !select && !tip && !(group && group.alpha < 1)) return null;
        // An input field shows only its current text as the search field.
        if (go.GetComponent<TMP_InputField>() is TMP_InputField field) return "[search: \"" + field.text + "\"]";
        // Collects every non-empty text beneath the object in hierarchy order.
        var parts = go.GetComponentsInChildren<TMP_Text>().Select(x => x.text).Where(x => x.Length > 0).ToList();
        // A faded group with no button or tooltip is labelled by its object name first.
        if (!select && !tip) parts.Insert(0, go.name);
        // The tooltip title is added only when no text already shows it.
        if (tip && !parts.Contains(tip.titleText) && tip.titleText.Length > 0) parts.Add(tip.titleText);
        // Each image named "Icon" beneath reports its sprite name, or "no icon" when disabled or
        // without a sprite.
        foreach (var icon in go.GetComponentsInChildren<Image>().Where(i => i.gameObject.name == "Icon"))
            parts.Add(icon.enabled && icon.sprite ? "icon " + icon.sprite.name : "no icon");
        if (select && !select.interactable) parts.Add("disabled");
        // A LoopGlyph beneath reports "loop on" when its green exceeds its red by more than 0.2:
        // (0.3, 0.8, 0.3) is on and white is off. Without a glyph, a Selectable whose normal color
        // differs from the default block reports "selected".
        var glyph = go.GetComponentsInChildren<Graphic>().FirstOrDefault(g => g.GetType().Name == "LoopGlyph");
        if (glyph) parts.Add(glyph.color.g > glyph.color.r + 0.2f ? "loop on" : "loop off");
        else if (select && select.colors.normalColor != ColorBlock.defaultColorBlock.normalColor) parts.Add("selected");
        if (group && group.alpha < 1) parts.Add("alpha " + group.alpha.ToString("0.##"));
        // Lists siblings of this element's parent slot whose rect contains the element's center,
        // excluding its own slot, so a tile moved out of its slot reports the slots it lies over.
        var slot = go.transform.parent;
        var center = EventSystem.Center(go);
        if (slot && slot.parent)
            foreach (RectTransform other in Enumerable.Range(0, slot.parent.childCount).Select(slot.parent.GetChild))
                if (other != slot && other.gameObject.activeSelf && other.rect.Contains(other.InverseTransformPoint(center))) parts.Add("over " + other.gameObject.name);
        return "[" + string.Join(" | ", parts) + "]";
    }
}
