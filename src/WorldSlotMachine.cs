/*
 * Builds and runs a physical slot machine in the casino lounge: a cabinet, three masked reel
 * strips on a world-space canvas, a lever with its own hitbox and outline, a control panel, a
 * paytable and a point light. Create makes a root with a trigger collider and calls Build once.
 * Outcomes arrive from outside through Reveal, which drops stale or malformed spins and starts the
 * Animate coroutine. While that coroutine runs, the spinning flag blocks interaction and stops
 * ControlState from overwriting the result label. Focus from SetFocus is passed to control
 * hovering and keeps the cabinet outline off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BazaarCasino
{
    internal sealed class WorldSlotMachine : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Supplies the "slot0" to "slot5" sprites for the reels and is disposed in OnDestroy.
        /// </summary>
        private readonly CasinoArt art = new CasinoArt();
        /// <summary>
        /// One strip per reel, in left-to-right order; Animate moves each one vertically to scroll
        /// its symbols.
        /// </summary>
        private readonly List<RectTransform> strips = new List<RectTransform>();
        /// <summary>
        /// Three images per reel, indexed by row: row 0 is below, row 1 is the visible centre
        /// payline, and row 2 is above.
        /// </summary>
        private readonly List<Image[]> symbols = new List<Image[]>();
        internal int Index;
        private Transform lever;
        private BoxCollider leverHitbox;
        private Highlight leverOutline, cabinetOutline;
        private MachineCanvas controls;
        private TextMeshProUGUI physicalWager, physicalWallet;
        private bool focused;
        private TextMeshPro result;
        private Light winLight;
        private bool spinning;
        /// <summary>
        /// Highest spin number accepted so far. It starts at 0, so a spin numbered 0 is never
        /// shown.
        /// </summary>
        private uint lastSpin;
        /// <summary>
        /// Handle to the running Animate coroutine, so a newer Reveal can stop it.
        /// </summary>
        private Coroutine animation;

        internal bool HitLever(Ray ray)
        {
            // Casts only against the lever box, up to 12 units away; returns false while the
            // hitbox is missing.
            return leverHitbox && leverHitbox.Raycast(ray, out _, 12f);
        }

        internal void HoverLever(bool hover)
        {
            if (leverOutline) leverOutline.isOn = hover;
        }

        internal int HoverControls(Ray ray, bool enabled)
        {
            // Forwards the current focus flag with the ray; the returned value comes straight from
            // the control canvas.
            return controls.Hover(ray, enabled, focused);
        }

        internal void SetFocus(bool value)
        {
            focused = value;
            // Losing focus clears lever and control hover and replaces the gold readout with the
            // play/exit hint until ControlState writes it again.
            if (!value)
            {
                HoverLever(false);
                controls.Hover(default, false, false);
                physicalWallet.text = "E · Play     ESC · Exit";
            }
        }

        internal void ControlState(int wager, uint gold, string notice)
        {
            physicalWager.text = "WAGER " + wager.ToString("N0");
            physicalWallet.text = "Gold " + gold.ToString("N0");
            // A null notice leaves the label alone, and notices are held back mid-spin so
            // "SPINNING…" stays visible.
            if (!spinning && notice != null) result.text = notice;
        }

        private void LateUpdate()
        {
            // Runs after the frame's Update calls, so any cabinet outline switched on during
            // Update is turned back off while the machine is focused.
            if (focused && cabinetOutline) cabinetOutline.isOn = false;
        }

        internal bool IsSpinning => spinning;
        internal string DisplayResult => result ? result.text : "";

        internal static WorldSlotMachine Create(CasinoLounge room, int index, Vector3 position)
        {
            // The root is named by index and put on the default layer; its locator points at
            // itself so lookups through it resolve to this object.
            GameObject root = new GameObject("LoungeSlotMachine" + index);
            root.transform.SetParent(room.transform, false);
            root.transform.localPosition = position;
            root.layer = LayerIndex.defaultLayer.intVal;
            root.AddComponent<EntityLocator>().entity = root;
            BoxCollider box = root.AddComponent<BoxCollider>();
            // The trigger spans y 0 to 3.6 and wraps the 2.6 × 3.8 × 1.6 cabinet built in Build.
            box.center = new Vector3(0f, 1.8f, 0f);
            box.size = new Vector3(2.8f, 3.6f, 2f);
            box.isTrigger = true;
            WorldSlotMachine machine = root.AddComponent<WorldSlotMachine>();
            machine.Index = index;
            // Index is set before Build, so it is already valid for anything Build creates.
            machine.Build(room);
            return machine;
        }

        private void Build(CasinoLounge room)
        {
            Color gold = new Color(.95f, .72f, .28f), panelColor = new Color(.11f, .16f, .25f);
            GameObject cabinet = room.Cube("SlotCabinet", new Vector3(0f, 1.9f, 0f),
                                           new Vector3(2.6f, 3.8f, 1.6f), panelColor, true, transform);
            // The outline targets only the cabinet renderer; LateUpdate keeps it off while
            // focused.
            cabinetOutline = gameObject.AddComponent<Highlight>();
            cabinetOutline.targetRenderer = cabinet.GetComponent<Renderer>();
            cabinetOutline.highlightColor = Highlight.HighlightColor.interactive;
            room.Cube("GoldMarquee", new Vector3(0f, 3.8f, 0f),
                      new Vector3(2.85f, .18f, 1.8f), gold, false, transform);
            room.Cube("ReelFrame", new Vector3(0f, 2.15f, -.84f), new Vector3(2.35f, 1.2f, .1f),
                      gold, false, transform);
            room.Cube("ControlPanel", new Vector3(0f, 1.19f, -.95f), new Vector3(2.45f, .72f, .55f),
                      panelColor, true, transform);
            room.Label("BAZAAR JACKPOT", new Vector3(0f, 3.25f, -.82f), 1.65f,
                       new Vector2(2.5f, .65f), Quaternion.identity, transform);
            // The only label that changes at runtime: Animate, ControlState and DisplayResult all
            // use it.
            result = room.Label("E · PLAY SLOTS", new Vector3(0f, .57f, -.82f), 1.35f,
                                new Vector2(2.4f, .5f), Quaternion.identity, transform);
            GameObject canvasObject = new GameObject("WorldReels", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            canvasObject.transform.localPosition = new Vector3(0f, 2.15f, -.905f);
            // At a 0.01 scale, the 225 × 105 canvas becomes 2.25 × 1.05 world units, fitting
            // inside the 2.35 × 1.2 reel frame. At z −0.905 it sits just in front of the frame's
            // face at −0.89.
            canvasObject.transform.localScale = Vector3.one * .01f;
            canvasObject.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            RectTransform canvasRect = (RectTransform)canvasObject.transform;
            canvasRect.sizeDelta = new Vector2(225f, 105f);
            for (int i = 0; i < 3; i++)
            {
                // Viewports sit at x −73, 0 and 73 and are each 65 wide, which leaves an 8-unit
                // gap. RectMask2D clips each strip so only about one 94-high row shows.
                RectTransform viewport = Rect(canvasObject.transform, "ReelViewport",
                                              new Vector2((i - 1) * 73, 0f), new Vector2(65f, 94f));
                Image frame = viewport.gameObject.AddComponent<Image>();
                frame.color = new Color(.035f, .05f, .07f);
                frame.raycastTarget = false;
                viewport.gameObject.AddComponent<RectMask2D>();
                RectTransform strip = Rect(viewport, "ReelStrip", Vector2.zero, new Vector2(65f, 94f));
                strips.Add(strip);
                Image[] reelImages = new Image[3];
                for (int row = 0; row < 3; row++)
                {
                    // Rows sit at y −94, 0 and 94, a 94-unit pitch that matches the offset Animate
                    // applies. Each 57 × 82 symbol leaves a margin inside its cell.
                    RectTransform symbol = Rect(strip, "Symbol", new Vector2(0f, (row - 1) * 94),
                                                new Vector2(57f, 82f));
                    Image image = symbol.gameObject.AddComponent<Image>();
                    // Before the first spin, reel i shows "slot" + i, so the reels read slot0,
                    // slot1, slot2.
                    image.sprite = art.Get("slot" + i);
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    reelImages[row] = image;
                }
                symbols.Add(reelImages);
            }
            GameObject leverObject = new GameObject("SlotLever");
            lever = leverObject.transform;
            lever.SetParent(transform, false);
            // At x 1.5 the lever sits just right of the cabinet, whose half-width is 1.3.
            lever.localPosition = new Vector3(1.5f, 1.55f, 0f);
            // The lever's locator points at the machine root, so hitting the lever resolves to the
            // same entity as the cabinet.
            leverObject.AddComponent<EntityLocator>().entity = gameObject;
            leverHitbox = leverObject.AddComponent<BoxCollider>();
            leverHitbox.isTrigger = true;
            // The hitbox covers y −0.15 to 1.35, which encloses the stem (0 to 1) and the knob
            // centred at y 1 with radius 0.16.
            leverHitbox.center = new Vector3(0f, .6f, 0f);
            leverHitbox.size = new Vector3(.7f, 1.5f, .7f);
            room.Cube("LeverStem", new Vector3(0f, .5f, 0f), new Vector3(.12f, 1f, .12f),
                      gold, false, lever);
            GameObject knob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            knob.name = "LeverKnob";
            knob.transform.SetParent(lever, false);
            knob.transform.localPosition = Vector3.up;
            knob.transform.localScale = Vector3.one * .32f;
            Collider knobCollider = knob.GetComponent<Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to stop it being hit in the meantime.
            knobCollider.enabled = false;
            Object.Destroy(knobCollider);
            // The knob reuses the material of the gold LeverBase cube created in the same call.
            knob.GetComponent<Renderer>().sharedMaterial = room.Cube("LeverBase", Vector3.zero,
                              new Vector3(.3f, .2f, .3f), gold, false, lever).GetComponent<Renderer>().sharedMaterial;
            leverOutline = leverObject.AddComponent<Highlight>();
            leverOutline.highlightColor = Highlight.HighlightColor.custom;
            leverOutline.CustomColor = Color.white;
            leverOutline.strength = 1f;
            // The renderers are collected after the stem, base and knob all exist, so the outline
            // covers the whole lever.
            Renderer[] renderers = leverObject.GetComponentsInChildren<Renderer>();
            leverOutline.SetTargetRendererList(new List<Renderer>(renderers));
            leverOutline.isOn = false;
            // The control panel's front face is at z −0.95 − 0.275 = −1.225, so this canvas at
            // −1.235 sits just in front of it.
            controls = new MachineCanvas(transform, "SlotControls3D", new Vector3(0f, 1.19f, -1.235f),
                                         new Vector2(225f, 64f), .01f);
            physicalWager = controls.Text("WAGER 10", 10.5f, new Color(.95f, .77f, .35f),
                                          .30f, .40f, .70f, .98f);
            controls.Button(0, "−", 12f, 0f, .40f, .13f, .94f);
            controls.Button(1, "÷10", 9f, .15f, .40f, .28f, .94f);
            controls.Button(2, "×10", 9f, .72f, .40f, .85f, .94f);
            controls.Button(3, "+", 12f, .87f, .40f, 1f, .94f);
            physicalWallet = controls.Text("E · Play", 7.8f, Color.white, 0f, .02f, .65f, .31f);
            controls.Button(4, "ESC · Exit", 7.8f, .69f, .02f, 1f, .31f);
            MachineCanvas paytable = new MachineCanvas(transform, "SlotPaytable3D",
                                                       new Vector3(0f, .18f, -.835f),
                                                       new Vector2(225f, 25f), .01f);
            // This paytable is static text; nothing in this class computes payouts from it.
            paytable.Text("Cherry 3×  Lemon 5×  Bell 8×  Star 12×  Seven 25×  Moon 60×",
                          5.8f, Color.white, 0f, .48f, 1f, 1f);
            paytable.Text("3 matching symbols win · A pair returns your wager",
                          6f, Color.white, 0f, 0f, 1f, .48f);
            // 0.8 is the idle intensity; Animate pulses the light only after a winning spin and
            // restores 0.8 afterwards.
            GameObject light = new GameObject("SlotWinLight");
            light.transform.SetParent(transform, false);
            light.transform.localPosition = new Vector3(0f, 4f, -.4f);
            winLight = light.AddComponent<Light>();
            winLight.type = LightType.Point;
            winLight.range = 7f;
            winLight.color = gold;
            winLight.intensity = .8f;
            winLight.shadows = LightShadows.None;
        }

        private static RectTransform Rect(Transform parent, string name, Vector2 position,
                                          Vector2 size)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)child.transform;
            rect.SetParent(parent, false);
            // The pivot and anchors are centred, so anchoredPosition is an offset from the
            // parent's centre.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        internal void Reveal(uint spin, int[] reels, int net, float elapsed)
        {
            // Rejects out-of-order or repeated spin numbers, arrays that are not three long, and
            // symbols outside 0–5, which are the six available sprites.
            if (spin <= lastSpin || reels == null || reels.Length != 3 ||
                Array.Exists(reels, s => s < 0 || s > 5)) return;
            lastSpin = spin;
            // A stopped coroutine never reaches its own cleanup, so the light and label scale are
            // reset here before restarting.
            if (animation != null) StopCoroutine(animation);
            winLight.intensity = .8f;
            result.transform.localScale = Vector3.one;
            animation = StartCoroutine(Animate(spin, reels, net, elapsed));
        }

        private IEnumerator Animate(uint spin, int[] reels, int net, float elapsed)
        {
            spinning = true;
            result.text = "SPINNING…";
            // Seeded from the spin number, so the filler symbols depend only on which spin is
            // being shown.
            System.Random rng = new System.Random(spin.GetHashCode());
            // Each reel has 43 cells, and the outcome is placed at index 24, 31 or 38. At rest,
            // rows read turns−1 to turns+1 (up to 39), which stays inside the array.
            int[,] sequence = new int[3, 43];
            // The reels stop one after another: reel 0 at 2.6 s, reel 1 at 3.15 s, reel 2 at 3.7
            // s.
            float[] durations = { 2.6f, 3.15f, 3.7f };
            int[] turns = { 24, 31, 38 };
            for (int reel = 0; reel < 3; reel++)
            {
                for (int i = 0; i < sequence.GetLength(1); i++) sequence[reel, i] = rng.Next(6);
                sequence[reel, turns[reel]] = reels[reel];
            }
            // Backdating start by elapsed (0–10 s) lets a late reveal join the spin partway
            // through. With elapsed = 1, the reels begin as if already one second in.
            float start = Time.unscaledTime - Mathf.Clamp(elapsed, 0f, 10f);
            while (Time.unscaledTime - start < SpinTiming.Reels)
            {
                float age = Time.unscaledTime - start;
                // The lever pulls down over 0.25 s and returns over 0.4 s. At age 0.45 the amount
                // is 1 − 0.5 = 0.5, giving −27.5°; after 0.65 s it stays at rest.
                float leverAmount = age < .25f ? age / .25f : 1f - Mathf.Clamp01((age - .25f) / .4f);
                lever.localRotation = Quaternion.Euler(-55f * leverAmount, 0f, 0f);
                for (int reel = 0; reel < 3; reel++)
                {
                    float progress = Mathf.Clamp01(age / durations[reel]);
                    // This is a cubic ease-out. For reel 0 at age 1.3, progress is 0.5, so eased =
                    // 24 × (1 − 0.125) = 21 turns; at progress 1 it lands exactly on the outcome
                    // index.
                    float eased = turns[reel] * (1f - Mathf.Pow(1f - progress, 3f));
                    int whole = Mathf.Min(turns[reel], Mathf.FloorToInt(eased));
                    float partial = eased - whole;
                    for (int row = 0; row < 3; row++)
                    {
                        // The clamp keeps row 0 at index 0 while whole is still 0, where it would
                        // otherwise read −1.
                        int index = Mathf.Clamp(whole + row - 1, 0, sequence.GetLength(1) - 1);
                        symbols[reel][row].sprite = art.Get("slot" + sequence[reel, index]);
                    }
                    // The strip slides down by the fractional turn. As partial nears 1, row 2's
                    // symbol reaches the centre; then whole increments and the sprites shift by
                    // one, so the motion looks continuous.
                    strips[reel].anchoredPosition = new Vector2(0f, -partial * 94f);
                }
                yield return null;
            }
            // Once the reels have stopped, every offset and payline sprite is forced to the
            // outcome, whatever frame the loop ended on.
            for (int reel = 0; reel < 3; reel++)
            {
                strips[reel].anchoredPosition = Vector2.zero;
                symbols[reel][1].sprite = art.Get("slot" + reels[reel]);
            }
            lever.localRotation = Quaternion.identity;
            // A jackpot is three matching symbols with index 4 or 5; other triples only show the
            // plain win text.
            bool jackpot = reels[0] == reels[1] && reels[1] == reels[2] && reels[0] >= 4;
            // A positive net is a win, zero means the wager came back, and a negative net shows no
            // match.
            result.text = jackpot ? "JACKPOT!\n+" + net + " GOLD" :
                          net > 0 ? "WIN! +" + net + " GOLD" :
                          net == 0 ? "WAGER RETURNED" : "NO MATCH";
            // Cleared before the celebration, so the machine can be interacted with again and
            // ControlState notices can replace the result text.
            spinning = false;
            // Celebration time continues from the end of the reels, so after a late reveal part of
            // it is already used up.
            for (float overall = Mathf.Max(0f, Time.unscaledTime - start - SpinTiming.Reels); overall < SpinTiming.Celebration;
                 overall += Time.unscaledDeltaTime)
            {
                // For a win, the light pulses between intensities 1 and 4 and the label scales
                // between 0.95 and 1.05; otherwise both stay at rest.
                winLight.intensity = net > 0 ? 1f + 3f * Mathf.Abs(Mathf.Sin(overall * 12f)) : .8f;
                result.transform.localScale = Vector3.one * (net > 0 ?
                                                             1f + .05f * Mathf.Sin(overall * 9f) : 1f);
                yield return null;
            }
            winLight.intensity = .8f;
            result.transform.localScale = Vector3.one;
            spinning = false;
            animation = null;
        }

        public string GetContextString(Interactor actor) =>
            CasinoText.Get("Play Slots — Bazaar Jackpot");

        public Interactability GetInteractability(Interactor actor)
        {
            // Interaction is refused outside the bazaar and during the reel phase of a spin.
            if (!CasinoPlugin.InBazaar || spinning) return Interactability.Disabled;
            return Interactability.Available;
        }

        public void OnInteractionBegin(Interactor actor)
            => CasinoPlugin.Instance?.OpenSlotMachine(actor, this);

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor actor) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;

        private void OnDestroy()
        {
            // Releases the sprites the reels used.
            art.Dispose();
        }
    }
}
