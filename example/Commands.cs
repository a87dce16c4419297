/*
 * Turns one typed command line into simulated player actions on a World. Run splits it into a
 * lowercase verb and a trimmed argument, then hands off to helpers that teleport the body, hold
 * keys or mouse buttons for a frame, invoke UI buttons or the focused input field, move the mouse
 * onto an object, or print what the player would see. Run first points the shared output writer at
 * the world's Output, so every helper's messages reach that world's console. Inputs are released
 * and another frame is stepped before returning, so the next command starts from a clean state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>The player's typed commands: walking up to things, keys, clicks, the mouse and looking.</summary>
public static class Commands
{
    /// <summary>
    /// Starts as TextWriter.Null and is replaced at the start of every Run.
    /// </summary>
    static TextWriter output = TextWriter.Null;

    /// <summary>Runs one command line in the world; step advances every world by one frame.</summary>
    public static void Run(World world, string line, Action step)
    {
        output = world.Output;
        // A count of 2 keeps the argument's inner spaces, so "click Buy now" gives the verb
        // "click" and the argument "Buy now".
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // A blank or all-space line has no parts and does nothing.
        if (parts.Length == 0) return;
        string verb = parts[0].ToLowerInvariant(), argument = parts.Length > 1 ? parts[1].Trim() : "";
        switch (verb)
        {
            case "wait":
                // The invariant culture makes "2.5" parse the same on any locale; negative or
                // non-numeric values are refused.
                if (!float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0) { output.WriteLine("wait needs seconds, e.g. wait 2"); return; }
                // Frames are 1/30 s, so "wait 2.5" runs 75 steps, and "wait 0.01" rounds to no
                // steps at all.
                for (int i = 0; i < Math.Round(seconds * 30); i++) step();
                return;
            case "goto": Goto(world, argument); return;
            case "press": Press(world, argument, step); return;
            case "click": Click(argument, step); return;
            case "point": Point(world, argument); return;
            case "mouse":
                // Button 1 is used for "right" and button 0 otherwise.
                if (argument != "" && argument != "right") { output.WriteLine("mouse takes nothing or right"); return; }
                // The button comes up on the next frame, so presses in a row are each seen.
                Input.Hold(Array.Empty<KeyCode>(), argument == "right" ? 1 : 0); step(); Input.Hold(Array.Empty<KeyCode>()); step();
                return;
            case "type": Type(argument, step); return;
            case "look": Look(world); return;
            case "exit":
                if (argument == "") { output.WriteLine("exit needs a scene name, e.g. exit golemplains"); return; }
                // World.Exit loads the next stage on the host, and LoadStage passes it on to a
                // linked guest through StageLoaded.
                if (!world.IsHost) { output.WriteLine("Only the host leaves the stage; the other players follow."); return; }
                world.Exit(argument, step); return;
            default: output.WriteLine("Unknown command: " + verb); return;
        }
    }

    /// <summary>
    /// Matches names exactly and case-sensitively, and returns the match closest to the body's
    /// core, or null after printing a message.
    /// </summary>
    static GameObject? Nearest(World world, string name)
    {
        var found = Object.FindObjectsOfType<Transform>().Where(t => t.name == name).OrderBy(t => Vector3.Distance(t.position, world.Body.corePosition)).FirstOrDefault();
        if (!found) output.WriteLine("Nothing named " + name + " here.");
        return found ? found!.gameObject : null;
    }

    /// <summary>
    /// Puts the body 2.5 units behind the target along its forward axis: a target at the origin
    /// facing +z gives a spot at (0, 0, -2.5).
    /// </summary>
    static void Goto(World world, string name)
    {
        var target = Nearest(world, name); if (!target) return;
        var at = target!.transform.position + target.transform.rotation * new Vector3(0, 0, -2.5f);
        // The ground is found by casting down from half a unit above the target, not above the new
        // spot; with no world hit within 50 units, the target's own height is used.
        float floor = Physics.Raycast(target.transform.position + Vector3.up * .5f, Vector3.down, out var hit, 50, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point.y : target.transform.position.y;
        TeleportHelper.TeleportBody(world.Body, new Vector3(at.x, floor, at.z), false);
        // Flattening the offset turns the body only about the vertical axis.
        var facing = target.transform.position - at; facing.y = 0;
        world.Body.characterDirection.forward = facing;
    }

    static void Press(World world, string key, Action step)
    {
        // Parsing ignores case, so "e" and "E" both give KeyCode.E.
        if (!Enum.TryParse(key, true, out KeyCode code) || code == KeyCode.None) { output.WriteLine("Unknown key: " + key); return; }
        // The game maps E to its interact action and Escape to its pause action.
        var player = LocalUserManager.GetFirstLocalUser()?.inputPlayer;
        // With no local user, only Input is held and the game's action map stays idle.
        Input.Hold(new[] { code }); player?.Hold(code == KeyCode.E ? new[] { 5 } : code == KeyCode.Escape ? new[] { 25 } : Array.Empty<int>());
        step();
        // Interaction runs after the frame, while the key is still held.
        if (code == KeyCode.E) Interact(world);
        // Releasing everything and stepping again lets the next press of the same key be seen as
        // new.
        Input.Hold(Array.Empty<KeyCode>()); player?.Hold(Array.Empty<int>());
        step();
    }

    /// <summary>The nearest usable interactable within reach, measured to its colliders.</summary>
    static void Interact(World world)
    {
        var interactor = world.Body.GetComponent<Interactor>();
        var from = world.Body.corePosition;
        // A candidate's distance is to the nearest enabled collider's bounds; one with no enabled
        // collider gets float.MaxValue, and the under-4 filter then drops it.
        var best = Object.FindObjectsOfType<MonoBehaviour>().OfType<IInteractable>()
            .Where(i => i.GetInteractability(interactor) == Interactability.Available)
            .Select(i => (target: ((MonoBehaviour)i).gameObject, distance: ((MonoBehaviour)i).GetComponentsInChildren<Collider>().Where(c => c.enabled)
                .Select(c => Distance(c.bounds, from)).DefaultIfEmpty(float.MaxValue).Min()))
            .Where(x => x.distance < 4).OrderBy(x => x.distance).FirstOrDefault();
        // When nothing qualifies, FirstOrDefault gives a tuple whose target is null, which tests
        // false.
        if (best.target) interactor.AttemptInteraction(best.target);
        else output.WriteLine("Nothing to use within reach.");
    }

    /// <summary>A text scrolled outside a masking rect, as the machines' reels do, is not seen.</summary>
    static bool Masked(TMP_Text text) => text.GetComponentsInParent<RectMask2D>().Any(mask =>
        !mask.rectTransform.rect.Contains(mask.transform.InverseTransformPoint(text.transform.position)));

    /// <summary>
    /// Clamps the point into the box to find its closest point: bounds (0,0,0)–(2,2,2) and point
    /// (5,1,1) give (2,1,1), a distance of 3. A point inside gives 0.
    /// </summary>
    static float Distance(Bounds bounds, Vector3 point) => Vector3.Distance(Vector3.Max(bounds.min, Vector3.Min(bounds.max, point)), point);

    static void Click(string text, Action step)
    {
        // Each interactable button is paired with every text label under it.
        var buttons = Object.FindObjectsOfType<Button>().Where(b => b.interactable)
            .SelectMany(b => b.GetComponentsInChildren<TMP_Text>().Select(label => (button: b, label: label.text))).ToArray();
        var match = buttons.FirstOrDefault(b => b.label == text);
        // An exact label wins. Otherwise the first ordinal, case-sensitive prefix match is taken,
        // so "Can" finds "Cancel".
        if (!match.button) match = buttons.FirstOrDefault(b => b.label.StartsWith(text, StringComparison.Ordinal));
        if (!match.button) { output.WriteLine("No button showing " + text + "."); return; }
        // One frame is stepped after the listeners run so their effects take hold before the next
        // command.
        match.button!.onClick.Invoke();
        step();
    }

    /// <summary>
    /// Uses the scene camera of the first rig that has a local viewer, falling back to Camera.main.
    /// </summary>
    static Camera? ViewCamera => CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam)?.sceneCam ?? Camera.main;

    static void Point(World world, string name)
    {
        var target = Nearest(world, name); if (!target) return;
        var collider = target!.GetComponent<Collider>(); var renderer = target.GetComponent<Renderer>();
        // Aims at the collider's bounds centre, else the renderer's, else the object's pivot.
        var at = collider ? collider.bounds.center : renderer ? renderer.bounds.center : target.transform.position;
        // Only moves the pointer; a later "mouse" command clicks at this spot.
        Input.mousePosition = ViewCamera!.WorldToScreenPoint(at);
    }

    static void Type(string text, Action step)
    {
        // Only a focused field is used. Its text is replaced whole, and onSubmit fires with it.
        var field = Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused);
        if (!field) { output.WriteLine("No input field has focus."); return; }
        field!.text = text; field.onSubmit.Invoke(text);
        step();
    }

    /// <summary>Gold, items, the open screen with its buttons, and the world texts near the player.</summary>
    static void Look(World world)
    {
        // Keeps multi-line texts on one output line, so "Buy\nNow" prints as "Buy / Now".
        static string Flat(string text) => text.Replace("\n", " / ");
        var master = world.Master;
        // N0 with the invariant culture prints 2000 as "2,000".
        output.WriteLine("Gold: " + master.money.ToString("N0", CultureInfo.InvariantCulture));
        // Lists only items with a permanent count above zero, e.g. "Lucky Coin ×3".
        output.WriteLine("Items: " + string.Join(", ", ItemCatalog.allItemDefs.Where(d => master.inventory.GetItemCountPermanent(d.itemIndex) > 0)
            .Select(d => Language.GetString(d.nameToken) + " ×" + master.inventory.GetItemCountPermanent(d.itemIndex))));
        // Only texts on screen-space overlay canvases count as the open screen, and empty texts
        // are left out.
        var screen = Object.FindObjectsOfType<Canvas>().Where(c => c.renderMode == RenderMode.ScreenSpaceOverlay)
            .SelectMany(c => c.GetComponentsInChildren<TMP_Text>()).Where(t => t.text != "").ToArray();
        if (screen.Length > 0)
        {
            output.WriteLine("Screen:");
            foreach (var text in screen)
            {
                var button = text.GetComponentInParent<Button>();
                // A usable button's text is shown in brackets, a disabled one's in parentheses,
                // and plain text bare.
                output.WriteLine("  " + (button ? (button!.interactable ? "[" + Flat(text.text) + "]" : "(" + Flat(text.text) + ")") : Flat(text.text)));
            }
        }
        // World texts are 3D TextMeshPro objects or texts on world-space canvases, excluding ones
        // scrolled out of a mask. Only those within 12 units are listed, nearest first.
        var near = Object.FindObjectsOfType<TMP_Text>().Where(t => t.text != "" && (t is TextMeshPro || t.GetComponentInParent<Canvas>()?.renderMode == RenderMode.WorldSpace) && !Masked(t))
            .Select(t => (text: t, distance: Vector3.Distance(t.transform.position, world.Body.corePosition))).Where(x => x.distance <= 12).OrderBy(x => x.distance).ToArray();
        output.WriteLine("Nearby:");
        foreach (var (text, distance) in near) output.WriteLine("  " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m  " + Flat(text.text));
    }
}
