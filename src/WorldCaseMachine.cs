/*
 * Builds and runs a reel-style case-opening cabinet in the lounge. Create assembles the physical
 * cabinet and its trigger collider, and Build lays out three world-space canvases: the reel
 * window, the controls and the odds line. Incoming CasinoState goes through Receive: a zero
 * caseToken only refreshes the idle preview, while a new token starts Animate, which fills one
 * reel row per reward and scrolls each row to its reward card. ControlState refreshes the wallet,
 * odds and button labels on its own path. IsOpening blocks batch changes and preview redraws until
 * the spin ends, and lastState keeps the newest state for the next redraw.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using RoR2;
using System.Collections;
using System.Linq;

namespace BazaarCasino;

internal sealed class WorldCaseMachine : MonoBehaviour, IInteractable {
    MachineCanvas screen, controls, info;
    ReelRow[] rows = [];
    RectTransform viewport;
    /// <summary>
    /// Batch sizes for the three batch buttons; index b maps to button id b + 1 and to
    /// batchButtons[b].
    /// </summary>
    static readonly int[] BatchCounts = [1, 5, 10];
    readonly TextMeshProUGUI[] batchButtons = new TextMeshProUGUI[3];
    readonly Transform[] trims = new Transform[2];
    TextMeshProUGUI openButton, wallet, odds, notice;
    Transform cabinet, display, marquee;
    TextMeshPro title;
    BoxCollider interaction;
    Highlight cabinetOutline;
    /// <summary>
    /// The caseToken whose animation was last started, so the same result arriving again does not
    /// replay the spin.
    /// </summary>
    uint receipt;
    Coroutine animation;
    bool focused;
    /// <summary>
    /// Cached from the last ControlState call, so the open button label can be rebuilt when a spin
    /// finishes without a fresh state.
    /// </summary>
    int lastPrice;
    bool lastAvailable;
    CasinoState lastState;
    /// <summary>
    /// Copy of the item ids last drawn in the preview; Animate sets it to null so the next
    /// ShowPreview always rebuilds over the spin rows.
    /// </summary>
    int[] previewItems;
    internal int SelectedCount { get; private set; } = 1;

    internal float CameraHeight => CaseLayout.CabinetHeight * .5f;
    /// <summary>
    /// Far enough that half the cabinet fits half of a 45 degree vertical view, plus 12 percent
    /// margin, never below 4.2; a height of 6 gives 3 / 0.414 × 1.12 ≈ 8.1.
    /// </summary>
    internal float CameraDistance => Mathf.Max(4.2f,
        CaseLayout.CabinetHeight * .5f / Mathf.Tan(22.5f * Mathf.Deg2Rad) * 1.12f);
    internal void SelectCount(int count) {
        // Ignored during a spin, for counts CaseBatchRules rejects, or when unchanged, so rows are
        // rebuilt only on a real change; the redraw uses lastState.
        if (IsOpening || !CaseBatchRules.ValidCount(count) || count == SelectedCount) return;
        SelectedCount = count; ShowPreview(lastState);
    }
    internal bool IsOpening { get; private set; }

    /// <summary>
    /// Places the machine at a fixed spot in the room, turned 180 degrees about Y and scaled by
    /// 1.65. ConfigureCabinet later resets the positions and sizes of the cabinet, display,
    /// marquee, title and trims made here.
    /// </summary>
    internal static WorldCaseMachine Create(CasinoLounge room) {
        GameObject go = new("LunarCacheMachine");
        go.transform.SetParent(room.transform, false);
        go.transform.localPosition = new Vector3(21f, 0f, -27.5f);
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        go.transform.localScale = Vector3.one * 1.65f;
        go.layer = LayerIndex.defaultLayer.intVal;
        // Points the locator at the root object so the interaction collider resolves to this
        // machine as the interactable entity.
        go.AddComponent<EntityLocator>().entity = go;
        WorldCaseMachine machine = go.AddComponent<WorldCaseMachine>();
        machine.interaction = go.AddComponent<BoxCollider>();
        // ConfigureCabinet later sizes this trigger to cover the whole cabinet height.
        machine.interaction.isTrigger = true;
        GameObject cabinet = room.Cube("CacheCabinet", new Vector3(0, 1.65f, 0), new Vector3(3.5f, 3.3f, 1.6f),
            new Color(.08f, .16f, .19f), true, go.transform);
        machine.cabinet = cabinet.transform;
        machine.cabinetOutline = go.AddComponent<Highlight>();
        machine.cabinetOutline.targetRenderer = cabinet.GetComponent<Renderer>();
        machine.cabinetOutline.highlightColor = Highlight.HighlightColor.interactive;
        machine.marquee = room.Cube("CacheMarquee", new Vector3(0, 3.35f, 0), new Vector3(3.65f, .18f, 1.8f),
            new Color(.32f, .85f, .68f), false, go.transform).transform;
        machine.display = room.Cube("CacheDisplay", new Vector3(0, 1.93f, -.86f), new Vector3(3.25f, 1.36f, .14f),
            new Color(.04f, .1f, .11f), false, go.transform).transform;
        room.Cube("CacheControls", new Vector3(0f, 0.94f, -0.875f), new Vector3(3.25f, 0.8f, 0.14f),
            new Color(0.05f,0.13f,0.15f), false, go.transform);
        for (int i = 0; i < 2; i++)
            machine.trims[i] = room.Cube("CacheTrim", new Vector3((i * 2 - 1) * 1.68f, 1.65f, -.85f),
                new Vector3(.06f, 2.8f, .1f), new Color(.4f, .9f, .72f), false, go.transform).transform;
        machine.title = room.Label("LUNAR CACHE", new Vector3(0, 2.94f, -.92f), 2f, new Vector2(3.2f, .5f), Quaternion.identity, go.transform);
        // Build must run after every part above is assigned, because ConfigureCabinet repositions
        // them.
        machine.Build();
        return machine;
    }

    void Build() {
        // ConfigureCabinet replaces this height with CaseLayout.WindowPixels; the RectMask2D added
        // below clips reel content outside the window.
        screen = new MachineCanvas(transform, "CaseScreen3D", new Vector3(0, 1.93f, -.945f), new Vector2(630, 230), CaseLayout.PixelScale);
        viewport = MachineCanvas.Rect(screen.Root, "Physical case window");
        MachineCanvas.Place(viewport, 0, 0, 1, 1);
        Image screenBg = viewport.gameObject.AddComponent<Image>();
        screenBg.color = new Color(.025f, .045f, .06f); screenBg.raycastTarget = false;
        viewport.gameObject.AddComponent<RectMask2D>();
        controls = new MachineCanvas(transform, "CacheControls3D", new Vector3(0, .94f, -.957f), new Vector2(630, 148), CaseLayout.PixelScale);
        for (int b = 0; b < BatchCounts.Length; b++)
            batchButtons[b] = controls.Button(b + 1, BatchCounts[b] + "x", 17, b * .24f, .73f, (b + 1) * .24f - .02f, .98f);
        openButton = controls.Button(0, "OPEN CASE", 17, .20f, .32f, .74f, .69f);
        controls.Button(4, "ESC · Exit", 14, .77f, .32f, 1f, .69f);
        wallet = controls.Text("E · Use machine", 13, Color.white, 0f, .02f, .37f, .26f);
        notice = controls.Text("Random item drops", 13, Color.white, .38f, .02f, 1f, .26f);
        info = new MachineCanvas(transform, "CaseOdds3D", new Vector3(0f, 2.65f, -0.95f), new Vector2(630, 26), CaseLayout.PixelScale);
        odds = info.Text("COMMON → LEGENDARY", 14, new Color(.6f, .91f, .77f), 0, 0, 1, 1);
        ConfigureCabinet();
        // With no state the pool is empty, so every card shows "?" until a state arrives.
        ShowPreview(null);
    }

    void ConfigureCabinet() {
        // Display and sign heights are fixed; the marquee, title and odds line sit at offsets
        // above signY, while the cabinet, trims and collider scale from CaseLayout.CabinetHeight.
        float displayY = 3.15f;
        float signY = 4.95f;
        cabinet.localPosition = new Vector3(0, CaseLayout.CabinetHeight * .5f, 0);
        cabinet.localScale = new Vector3(3.5f, CaseLayout.CabinetHeight, 1.6f);
        display.localPosition = new Vector3(0, displayY, -.86f);
        display.localScale = new Vector3(3.25f, 3.74f, .14f);
        marquee.localPosition = new Vector3(0, signY + .85f, 0);
        title.transform.localPosition = new Vector3(0, signY + .44f, -.92f);
        for (int side = 0; side < 2; side++) {
            trims[side].localPosition = new Vector3((side * 2 - 1) * 1.68f, CaseLayout.CabinetHeight * .5f, -.85f);
            trims[side].localScale = new Vector3(.06f, CaseLayout.CabinetHeight - .5f, .1f);
        }
        interaction.center = new Vector3(0, CaseLayout.CabinetHeight * .5f, 0); interaction.size = new Vector3(3.6f, CaseLayout.CabinetHeight + .1f, 2);
        screen.Root.localPosition = new Vector3(0, displayY, -.945f);
        screen.Root.sizeDelta = new Vector2(630, CaseLayout.WindowPixels);
        info.Root.localPosition = new Vector3(0f, signY + 0.15f, -0.95f);
    }

    void BuildRows(int count) {
        // Destroy takes effect only at the end of the frame, so old rows are deactivated first to
        // keep them from drawing beside the new ones.
        foreach (Transform child in viewport) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
        rows = new ReelRow[count];
        for (int i = 0; i < count; i++) {
            CaseLayout.RowBounds(count, i, out float bottom, out float top);
            RectTransform rowRect = MachineCanvas.Rect(viewport, "Case reel " + (i + 1));
            MachineCanvas.Place(rowRect, 0, bottom, 1, top);
            Image rowBg = rowRect.gameObject.AddComponent<Image>();
            rowBg.color = new Color(.025f, .045f, .06f); rowBg.raycastTarget = false;
            rowRect.gameObject.AddComponent<RectMask2D>();
            RectTransform strip = MachineCanvas.Rect(rowRect, "Item strip");
            // The strip is anchored to the left edge with zero width; cards are placed at absolute
            // x offsets, and scrolling moves anchoredPosition.x.
            strip.anchorMin = Vector2.zero; strip.anchorMax = new Vector2(0, 1); strip.pivot = new Vector2(0, .5f); strip.sizeDelta = Vector2.zero;
            RectTransform markerRect = MachineCanvas.Rect(rowRect, "Prize marker");
            MachineCanvas.Place(markerRect, .498f, .03f, .502f, .97f);
            Image marker = markerRect.gameObject.AddComponent<Image>();
            marker.color = new Color(.95f, .77f, .35f); marker.raycastTarget = false;
            // A single row uses wider 144 cards and batches use 105; stride is both the card
            // spacing and the scroll unit.
            rows[i] = new ReelRow { strip = strip, marker = marker, stride = count == 1 ? 144f : 105f };
        }
    }

    /// <summary>
    /// Losing focus clears the control hover and restores the usage prompt in the wallet line.
    /// </summary>
    internal void SetFocus(bool value) { focused = value; if (!value) { controls.Hover(default, false, false); wallet.text = "E · Use machine"; } }
    /// <summary>
    /// Runs after the frame's updates and turns the cabinet outline off while the machine is in
    /// use.
    /// </summary>
    void LateUpdate() { if (focused && cabinetOutline) cabinetOutline.isOn = false; }
    internal int HoverControls(Ray ray, bool enabled) => controls.Hover(ray, enabled, focused);
    /// <summary>
    /// Each odds entry is its weight's share of the sum, so weights 70, 27, 3 read 70%, 27%, 3%;
    /// null or zero-sum weights show the loading line.
    /// </summary>
    internal void ControlState(CasinoState state, uint gold, bool waiting, string message) {
        lastPrice = state?.casePrice ?? 0;
        lastAvailable = state?.caseEnabled ?? false;
        wallet.text = "Gold " + gold.ToString("N0");
        int total = state?.caseWeights?.Sum() ?? 0;
        odds.text = total > 0 ? string.Join("  ·  ", new[] { "Common", "Uncommon", "Legendary" }
            .Select((name, i) => name + " " + (state.caseWeights[i] * 100f / total).ToString("0.#") + "%")) : "Loading reward pool…";
        // Label priority is opening, then waiting, then the batch total when the case is enabled
        // and priced, otherwise unavailable.
        openButton.text = IsOpening ? "OPENING…" : waiting ? "WAITING…" :
            (state?.caseEnabled ?? false) && state.casePrice > 0
                ? "OPEN " + SelectedCount + "x · " + CaseBatchRules.Total(state.casePrice, SelectedCount).ToString("N0") + " GOLD"
                : "UNAVAILABLE";
        for (int i = 0; i < BatchCounts.Length; i++)
            batchButtons[i].text = (SelectedCount == BatchCounts[i] ? "▶ " : "") + BatchCounts[i] + "x";
        // Messages are skipped during a spin, so the spin's own notice stays visible.
        if (message != null && !IsOpening) { notice.text = message; notice.color = Color.white; }
    }
    /// <summary>
    /// Nothing is redrawn while a case is spinning. The state is still kept for later.
    /// </summary>
    internal void Preview(CasinoState state) { lastState = state; if (!IsOpening) ShowPreview(state); }

    /// <summary>
    /// Returns early when the row count and item ids match what is already drawn; otherwise it
    /// copies the ids and rebuilds every row.
    /// </summary>
    void ShowPreview(CasinoState state) {
        int[] choices = state?.caseItems ?? [];
        if (rows.Length == SelectedCount && previewItems != null && previewItems.SequenceEqual(choices)) return;
        previewItems = choices.ToArray();
        BuildRows(SelectedCount);
        ItemDef[] pool = choices.Select(i => ItemCatalog.GetItemDef((ItemIndex)i)).Where(d => d).ToArray();
        for (int r = 0; r < rows.Length; r++) {
            // Nine cards per row cycle through the pool, shifted three items per row so rows
            // differ; with a pool of 5, row 1 starts at pool[3].
            for (int i = 0; i < 9; i++) AddCard(rows[r], pool.Length > 0 ? pool[(i + r * 3) % pool.Length] : null, i);
            // Shifting left by one stride puts the second card at the window's left edge.
            rows[r].strip.anchoredPosition = new Vector2(-rows[r].stride, 0);
        }
        notice.text = "Choose a batch, then open"; notice.color = Color.white;
    }

    /// <summary>
    /// Uses the colour of the item's tier, or white for a missing item or a tier with no
    /// ItemTierDef.
    /// </summary>
    static Color Rarity(ItemDef item) {
        ItemTierDef tierDef = item ? ItemTierCatalog.GetItemTierDef(item.tier) : null;
        if (!tierDef) return Color.white;
        return ColorCatalog.GetColor(tierDef.colorIndex);
    }

    void AddCard(ReelRow row, ItemDef item, int index) {
        RectTransform card = MachineCanvas.Rect(row.strip, "Reward card"); card.anchorMin = Vector2.zero; card.anchorMax = new Vector2(0, 1); card.pivot = new Vector2(0, .5f);
        card.sizeDelta = new Vector2(row.stride - 8, -6); card.anchoredPosition = new Vector2(index * row.stride + 4, 0);
        Color rarity = Rarity(item);
        Image bg = card.gameObject.AddComponent<Image>();
        // The rarity colour is scaled to 13 percent and raised by 0.025, so pure red becomes
        // (0.155, 0.025, 0.025).
        bg.color = new Color(rarity.r * .13f + .025f, rarity.g * .13f + .025f, rarity.b * .13f + .025f); bg.raycastTarget = false;
        RectTransform top = MachineCanvas.Rect(card, "Rarity"); MachineCanvas.Place(top, 0, .96f, 1, 1);
        Image strip = top.gameObject.AddComponent<Image>(); strip.color = rarity; strip.raycastTarget = false;
        RectTransform iconRect = MachineCanvas.Rect(card, "Item icon");
        Image icon = iconRect.gameObject.AddComponent<Image>();
        icon.preserveAspect = true; icon.raycastTarget = false;
        MachineCanvas.Place(icon.rectTransform, .10f, .23f, .90f, .92f);
        CaseArtwork.Assign(icon, item);
        // Text size reads rows.Length, so BuildRows must finish before cards are added.
        TMP_Text cardName = screen.Text(card, item ? Language.GetString(item.nameToken) : "?", rows.Length == 1 ? 16 : 10, Color.white,
            TextAlignmentOptions.Center);
        MachineCanvas.Place(cardName.rectTransform, .03f, .025f, .97f, .22f);
        cardName.enableWordWrapping = false; cardName.enableAutoSizing = true; cardName.fontSizeMin = rows.Length == 1 ? 12f : 8f; cardName.fontSizeMax = rows.Length == 1 ? 16f : 10f;
    }

    /// <summary>
    /// A zero token carries no result and only refreshes the preview, and a repeated token is
    /// ignored. A new token replaces any running spin.
    /// </summary>
    internal void Receive(CasinoState state) {
        if (state is null) return;
        lastState = state;
        if (state.caseToken == 0) { Preview(state); return; }
        if (state.caseToken == receipt) return;
        receipt = state.caseToken;
        if (animation != null) StopCoroutine(animation);
        animation = StartCoroutine(Animate(state));
    }

    IEnumerator Animate(CasinoState state) {
        // Falls back to the single caseItem when caseRewards is null or empty.
        int[] rewardIds = state.caseRewards is { Length: > 0 } ? state.caseRewards : [state.caseItem];
        ItemDef[] rewards = rewardIds.Select(i => ItemCatalog.GetItemDef((ItemIndex)i)).ToArray();
        ItemDef[] pool = (state.caseItems ?? []).Select(i => ItemCatalog.GetItemDef((ItemIndex)i)).Where(d => d).ToArray();
        // An invalid reward count, an unknown reward item or an empty pool skips the spin and only
        // points the player to the rewards.
        if (!CaseBatchRules.ValidCount(rewards.Length) || rewards.Any(d => !d) || pool.Length == 0) { notice.text = "Collect rewards below"; IsOpening = false; yield break; }
        IsOpening = true;
        previewItems = null;
        notice.text = "Opening " + rewards.Length + " cases…"; notice.color = Color.white;
        BuildRows(rewards.Length);
        // The pool is split into Common, Uncommon and Legendary, in the same order as caseWeights.
        // The available flags go to ChooseTier, and a negative tier falls back to the whole pool.
        ItemDef[][] tiers = [pool.Where(d => d.tier == ItemTier.Tier1).ToArray(), pool.Where(d => d.tier == ItemTier.Tier2).ToArray(), pool.Where(d => d.tier == ItemTier.Tier3).ToArray()];
        bool[] available = tiers.Select(p => p.Length > 0).ToArray();
        float[] jitter = new float[rows.Length];
        for (int r = 0; r < rows.Length; r++) {
            // Each row is seeded with caseSeed plus 7919 per row, so the same state always yields
            // the same filler cards and jitter.
            System.Random rng = new(state.caseSeed + r * 7919);
            for (int i = 0; i < 31; i++) {
                ItemDef item = rewards[r];
                // Card 23 of 31 is always the real reward; the rest are filler drawn by tier
                // weight, with 70/27/3 used when the weights are missing.
                if (i != 23) {
                    int tier = GachaRules.ChooseTier(rng.NextDouble(), state.caseWeights ?? [70, 27, 3], available);
                    ItemDef[] choice = tier >= 0 ? tiers[tier] : pool;
                    item = choice[rng.Next(choice.Length)];
                }
                AddCard(rows[r], item, i);
            }
            // Shifts the final stop by up to ±6 percent of a stride, about ±6.3 px at stride 105.
            jitter[r] = ((float)rng.NextDouble() - .5f) * rows[r].stride * .12f;
        }
        // Moving the start back by caseElapsed lets a state that arrives mid-spin join the
        // animation in progress; unscaled time keeps the timescale out of it.
        float start = Time.unscaledTime - Mathf.Max(0, state.caseElapsed);
        while (true) {
            float t = Time.unscaledTime - start;
            for (int r = 0; r < rows.Length; r++) {
                // ReelElapsed gives each row its own time, and CardOffset turns it into a strip
                // position toward card 23 in the 630-wide window. The marker takes the reward's
                // colour once that row reaches the spin length.
                float elapsed = GachaRules.ReelElapsed(t, r, rows.Length);
                rows[r].strip.anchoredPosition = new Vector2(GachaRules.CardOffset(630, 23, jitter[r], elapsed, rows[r].stride), 0);
                if (elapsed >= SpinTiming.Case) rows[r].marker.color = Rarity(rewards[r]);
            }
            if (t >= SpinTiming.Case) break;
            yield return null;
        }
        notice.text = rewards.Length + (state.caseCommand ? " essences · collect below" : " items · collect below");
        // The notice takes the colour of the first legendary reward, otherwise the colour of the
        // first reward.
        notice.color = rewards.Any(d => d.tier == ItemTier.Tier3) ? Rarity(rewards.First(d => d.tier == ItemTier.Tier3)) : Rarity(rewards[0]);
        IsOpening = false; animation = null;
        // Rebuilt from the cached price and availability, since the last ControlState during the
        // spin showed OPENING….
        openButton.text = lastAvailable && lastPrice > 0
            ? "OPEN " + SelectedCount + "x · " + CaseBatchRules.Total(lastPrice, SelectedCount).ToString("N0") + " GOLD"
            : "OPEN CASE";
    }

    public string GetContextString(Interactor actor) => CasinoText.Get("Use Lunar Cache — random item");
    /// <summary>
    /// The machine can be used only while CasinoPlugin reports being in the bazaar.
    /// </summary>
    public Interactability GetInteractability(Interactor actor) => CasinoPlugin.InBazaar ? Interactability.Available : Interactability.Disabled;
    /// <summary>
    /// Opening is handed to the plugin instance and does nothing when there is none.
    /// </summary>
    public void OnInteractionBegin(Interactor actor) => CasinoPlugin.Instance?.OpenCaseMachine(actor, this);
    public bool ShouldIgnoreSpherecastForInteractibility(Interactor actor) => false;
    public bool ShouldShowOnScanner() => true;
    public bool ShouldProximityHighlight() => true;

    /// <summary>
    /// Per-row reel parts: the scrolling strip, the centre marker that is recoloured at the end,
    /// and the card spacing.
    /// </summary>
    private sealed class ReelRow { internal RectTransform strip; internal Image marker; internal float stride; }
}
