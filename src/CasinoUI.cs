/*
 * Runs every client-side casino screen from one overlay canvas. The screens are a modal item-sale
 * panel, full-screen overlays for the world slot machine, case machine and crab race, and the
 * shared blackjack and roulette tables. Opening any screen first calls Close, which leaves one
 * surface active, and Init must build the canvas before anything opens. Player input becomes
 * Plugin.Send requests to the host. Replies come back through Receive, TableResponse,
 * ReceiveTable, RaceResponse and the timed-out callbacks, which store message strings and drafts.
 * Update and LateUpdate then push those into the world objects each frame. While a world machine
 * is focused, the ICameraStateProvider members take over the local player's camera.
 */
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace BazaarCasino;

/// <summary>
/// One component holds the state for every casino surface at once. The IsCaseOpen, IsSlotFocused,
/// IsRaceFocused and panel-active checks decide which per-frame update does real work, and Close
/// resets all of them together.
/// </summary>
internal sealed class CasinoUI : MonoBehaviour, ICameraStateProvider
{
    /// <summary>
    /// Created lazily by BuildCaseOverlay and then reused, so repeated OpenCase calls only toggle
    /// it active instead of rebuilding.
    /// </summary>
    GameObject casePanel;
    WorldCaseMachine activeCase;
    /// <summary>
    /// Host text for the case machine. UpdateCaseOverlay can replace it with "Not enough gold" at
    /// display time without overwriting this field.
    /// </summary>
    string caseMessage;
    /// <summary>
    /// Kept as fields so OpenFocusedPanel can re-anchor the frame and hide the wager bar and rules
    /// for the broker layout.
    /// </summary>
    RectTransform modalFrame, wagerBar;
    TextMeshProUGUI modalTitle, modalRules;
    GameObject canvasRoot, modal, buttonPrefab;
    RectTransform content;
    TextMeshProUGUI wallet, status, wagerText;
    TMP_FontAsset font;
    WorldSlotMachine activeSlotMachine;
    /// <summary>
    /// animating blocks bet edits and actions while a result plays; ready turns true only after
    /// BuildUI finishes every step.
    /// </summary>
    bool animating, ready;
    /// <summary>
    /// Earliest unscaled time Init may try BuildUI again, which limits failed attempts to one per
    /// second.
    /// </summary>
    float retryInitAt;
    /// <summary>
    /// Last reel symbols, so a redrawn slot cabinet starts on the previous result rather than on
    /// symbols 0, 1 and 2.
    /// </summary>
    int[] lastReels;
    GameObject slotPanel, racePanel;
    WorldCrabRace activeRace;
    /// <summary>
    /// raceLane is set from hover controls 0 to 3, and raceWager is clamped to the race limits
    /// every frame unless All In is active.
    /// </summary>
    int raceLane, raceWager;
    bool raceAllIn;
    string raceMessage;
    TextMeshProUGUI raceViewStatus;
    /// <summary>
    /// Copied onto the local CasinoSeat every LateUpdate while a shared table is open.
    /// </summary>
    bool topTableView;
    /// <summary>
    /// All three parts must hold. Unity's bool conversion makes a destroyed machine count as false,
    /// so a machine removed while focused reads as closed.
    /// </summary>
    internal bool IsCaseOpen => casePanel && casePanel.activeSelf && activeCase;
    internal bool IsWorldMachineFocused => IsSlotFocused || IsCaseOpen || IsRaceFocused;
    /// <summary>
    /// Creates the case overlay once. It has no image of its own; its MPEventSystemProvider and
    /// CursorOpener components keep UI input and the cursor available while it is active, and the
    /// world machine draws the actual controls.
    /// </summary>
    void BuildCaseOverlay()
    {
        if (casePanel) return;
        casePanel = Rect(canvasRoot.transform, "CacheCursorLifetime").gameObject;
        Stretch((RectTransform)casePanel.transform);
        casePanel.SetActive(false);
        casePanel.AddComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
        casePanel.AddComponent<CursorOpener>();
    }

    /// <summary>
    /// Close runs before activeCase is assigned, because Close calls CloseCaseOverlay, which clears
    /// activeCase. The machine previews the cached State at once, then a State request asks the
    /// host for fresh data, which comes back through Receive into CaseResponse.
    /// </summary>
    internal void OpenCase(WorldCaseMachine machine)
    {
        if (!machine || !CasinoPlugin.InBazaar || !CasinoPlugin.LocalMaster || !Init())
            return;
        Close();
        activeCase = machine;
        BuildCaseOverlay();
        // Hides the player's own model so it does not block the fixed machine camera;
        // CloseSlotOverlay restores it when Close runs.
        HideMachineAvatar();
        casePanel.SetActive(true);
        machine.SetFocus(true);
        caseMessage = null;
        machine.Preview(State);
        AttachMachineCamera();
        Plugin.Send(ActionKind.State, 0);
    }

    /// <summary>
    /// Forwards every state to the machine. The on-screen message is cleared for states whose game
    /// field is 5 and for the welcome text, so the machine panel is not left showing stale host
    /// chatter.
    /// </summary>
    void CaseResponse(CasinoState state)
    {
        activeCase?.Receive(state);
        caseMessage = state.game == 5 || state.message == "Welcome to the Bazaar Casino." ? null : state.message;
    }

    /// <summary>
    /// Runs every frame but returns at once unless the overlay is active. It closes when the player
    /// leaves the bazaar, dies, loses the body or health component, or a scene exit starts. Hover
    /// results from the machine decide clicks: 4 closes, 1, 2 and 3 pick batches of 1, 5 and 10,
    /// and 0 redeems.
    /// </summary>
    void UpdateCaseOverlay()
    {
        if (!casePanel || !casePanel.activeSelf) return;
        var body = CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null;
        if (!CasinoPlugin.InBazaar || !activeCase || !body || !body.healthComponent || !body.healthComponent.alive || SceneExitController.isRunning)
        {
            Close();
            return;
        }
        // Called every frame so camera rigs that appear after the case was opened are also taken
        // over.
        AttachMachineCamera();
        var state = State;
        // Requires the case to be enabled with a positive price and a positive weight total. Null
        // weights make the lifted comparison false. The machine must also not be mid-opening and
        // no request may be pending.
        bool openable = state is { caseEnabled: true, casePrice: > 0 } && state.caseWeights?.Sum() > 0 && !activeCase.IsOpening && !Plugin.Waiting;
        var camera = CasinoBillboard.ViewCamera;
        // Collects whether the pointer is over any UI element, so a click on a screen button is
        // not also treated as a click on the world machine.
        bool pointerOverUi = MPEventSystem.readOnlyInstancesList.Any(e => e && e.IsPointerOverGameObject());
        var ray = camera ? camera.ScreenPointToRay(Input.mousePosition) : default;
        // With no camera the ray stays default. The second argument is false when there is no
        // camera, the pointer is over UI, or the case can't be opened.
        int hoverControl = activeCase.HoverControls(ray, camera && !pointerOverUi && openable);
        if (Input.GetMouseButtonDown(0))
        {
            // Returns right after Close because activeCase is null from then on and the code below
            // would dereference it.
            if (hoverControl == 4) { Close(); return; }
            if (openable && (hoverControl == 1 || hoverControl == 2 || hoverControl == 3))
            {
                activeCase.SelectCount(hoverControl == 1 ? 1 : hoverControl == 2 ? 5 : 10);
                caseMessage = null;
            }
            // The redeem total comes from CaseBatchRules.Total of the price and the selected
            // count. It is sent as the wager, with the count in the number slot, and the same
            // total gates the wallet check.
            if (hoverControl == 0 && openable &&
                CasinoPlugin.LocalMaster.money >= CaseBatchRules.Total(state.casePrice, activeCase.SelectedCount))
            {
                caseMessage = "Waiting for host…";
                Plugin.Send(ActionKind.CaseRedeem, CaseBatchRules.Total(state.casePrice, activeCase.SelectedCount), 0, activeCase.SelectedCount);
            }
        }
        string message = caseMessage;
        // "Not enough gold" takes over only while idle, so it cannot hide the waiting text or an
        // opening in progress.
        if (!activeCase.IsOpening && !Plugin.Waiting && state is { caseEnabled: true, casePrice: > 0 } && CasinoPlugin.LocalMaster.money < CaseBatchRules.Total(state.casePrice, activeCase.SelectedCount))
            message = "Not enough gold";
        activeCase.ControlState(state, CasinoPlugin.LocalMaster.money, Plugin.Waiting, message);
    }

    /// <summary>
    /// Unfocuses the machine and clears selection before hiding; ReleaseCasinoFocus skips panels
    /// that are already inactive.
    /// </summary>
    void CloseCaseOverlay()
    {
        if (activeCase) activeCase.SetFocus(false);
        activeCase = null;
        if (casePanel) { ReleaseCasinoFocus(casePanel); casePanel.SetActive(false); }
    }

    internal void CaseTimedOut()
    {
        if (IsCaseOpen) caseMessage = "No host reply · Reopen to refresh";
    }

    /// <summary>
    /// True for the modal or any focused world machine. The shared table panel is not included
    /// here; IsAnyCasinoOpen adds it.
    /// </summary>
    internal bool IsOpen => modal && modal.activeSelf || IsWorldMachineFocused;
    CasinoPlugin Plugin => CasinoPlugin.Instance;
    CasinoState State => Plugin?.State;

    internal void CloseFromKey()
    {
        if (IsOpen || tablePanel && tablePanel.activeSelf) Close();
    }

    internal bool Prepare() => Init();

    /// <summary>
    /// Returns true at once after a complete build. Otherwise it tries BuildUI at most once per
    /// second. When BuildUI throws, the half-built canvas is destroyed and its references cleared,
    /// so the next attempt starts from nothing. A false result, when the cancel button is not
    /// found, leaves nothing to clean up.
    /// </summary>
    bool Init()
    {
        if (canvasRoot && ready) return true;
        if (Time.unscaledTime < retryInitAt) return false;
        retryInitAt = Time.unscaledTime + 1f;
        try
        {
            return BuildUI();
        }
        catch (Exception exception)
        {
            ready = false;
            if (canvasRoot) { canvasRoot.SetActive(false); Destroy(canvasRoot); }
            canvasRoot = null; modal = null; content = null;
            Debug.LogError("[BazaarCasino] UI initialization failed; discarded incomplete panel: " + exception);
            return false;
        }
    }

    /// <summary>
    /// Borrows the command artifact picker's CancelButton as the source for the button prefab and
    /// font, and returns false before creating anything if it can't be found. It then builds a
    /// 1920×1080-scaled overlay canvas at sort order 90 with the modal, frame, title, wallet, close
    /// button, content area, wager bar, rules line and status line. The slot and case overlays are
    /// built last.
    /// </summary>
    bool BuildUI()
    {
        var cube = CommandArtifactManager.commandCubePrefab;
        var picker = cube ? cube.GetComponent<PickupPickerController>()?.panelPrefab : null;
        var cancel = picker ? picker.GetComponentsInChildren<HGButton>(true).FirstOrDefault(b => b.name == "CancelButton") : null;
        if (!cancel) return false;
        buttonPrefab = cancel.gameObject;
        font = cancel.GetComponentInChildren<TextMeshProUGUI>(true)?.font ?? TMP_Settings.defaultFontAsset;
        canvasRoot = new GameObject("BazaarCasinoCanvas", typeof(RectTransform));
        // The canvas stays inactive until every child exists and is switched on near the end.
        canvasRoot.SetActive(false);
        var canvas = canvasRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;
        var scaler = canvasRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match value of 0.5 blends width and height scaling equally when the screen aspect
        // differs from 16:9.
        scaler.matchWidthOrHeight = .5f;
        canvasRoot.AddComponent<GraphicRaycaster>();
        // Keeps the canvas across scene loads; Update hides it outside the bazaar instead of
        // letting it be destroyed.
        DontDestroyOnLoad(canvasRoot);
        modal = Rect(canvasRoot.transform, "CasinoModal").gameObject;
        Stretch((RectTransform)modal.transform);
        modal.SetActive(false);
        modal.AddComponent<Image>().color = new Color(0, 0, 0, .82f);
        modal.AddComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
        modal.AddComponent<CursorOpener>();
        var frame = modalFrame = Rect(modal.transform, "Frame");
        Anchors(frame, .075f, .07f, .925f, .93f);
        frame.gameObject.AddComponent<Image>().color = new Color(.045f, .055f, .08f, 1);
        Anchors((modalTitle = Label(frame, "LUNAR BROKER", 32, Gold, TextAlignmentOptions.MidlineLeft)).rectTransform, .035f, .89f, .53f, .97f);
        wallet = Label(frame, "Gold: —", 24, Gold, TextAlignmentOptions.MidlineRight);
        Anchors(wallet.rectTransform, .55f, .9f, .85f, .96f);
        Anchors(Button(frame, "Close", Close).transform as RectTransform, .87f, .9f, .97f, .96f);
        content = Rect(frame, "Content");
        Anchors(content, .035f, .2f, .965f, .77f);
        wagerBar = Rect(frame, "SlotWagerControls");
        Anchors(wagerBar, .035f, .105f, .505f, .17f);
        // The − and + buttons step the wager by 10 through ChangeBet. SetBet clamps the result to
        // the plugin's minimum and maximum.
        Anchors(Button(wagerBar, "−", () => ChangeBet(-10)).transform as RectTransform, 0, 0, .12f, 1);
        wagerText = Label(wagerBar, "Wager: 10", 22, Color.white);
        Anchors(wagerText.rectTransform, .13f, 0, .45f, 1);
        Anchors(Button(wagerBar, "+", () => ChangeBet(10)).transform as RectTransform, .46f, 0, .58f, 1);
        // Multiplies as long so a large wager can't overflow int before SetBet clamps it. For
        // example, 300,000,000 × 10 becomes 3,000,000,000, which the clamp brings back to
        // MaximumBet.
        Anchors(Button(wagerBar, "×10", () => SetBet(bet * 10L)).transform as RectTransform, .6f, 0, .78f, 1);
        Anchors(Button(wagerBar, "÷10", () => SetBet(bet / 10)).transform as RectTransform, .8f, 0, 1, 1);
        Anchors((modalRules = Label(frame, "Payouts include your wager. ESC / F6 to close.", 16, Muted, TextAlignmentOptions.MidlineRight)).rectTransform, .52f, .1f, .965f, .18f);
        status = Label(frame, notice, 19, Color.white, TextAlignmentOptions.MidlineLeft);
        Anchors(status.rectTransform, .035f, .02f, .965f, .085f);
        canvasRoot.SetActive(true);
        BuildSlotOverlay();
        BuildCaseOverlay();
        ready = true;
        return true;
    }

    static readonly Color Gold = new(0.95f, 0.77f, 0.32f);
    static readonly Color Muted = new(0.65f, 0.69f, 0.76f);
    /// <summary>
    /// Picks which animations may run. AnimateCards needs 0, AnimateReels needs 2 and AnimateGame's
    /// roulette branch checks 1; the broker panel sets 3.
    /// </summary>
    int pageIndex = 3;
    int bet = 10;
    int selectedItem = -1;
    /// <summary>
    /// Also a sentinel: Receive lets the welcome message replace the status only while it still
    /// holds this default text.
    /// </summary>
    string notice = "Gold wagers • gold payouts";
    /// <summary>
    /// -1 means no spin yet. DrawRoulette then shows "SPIN" and hides the ball.
    /// </summary>
    int lastWheel = -1;
    /// <summary>
    /// Pending icon loads; ClearPage and OnDestroy release every valid handle.
    /// </summary>
    readonly List<AsyncOperationHandle<Sprite>> iconHandles = new();

    readonly CasinoArt art = new();
    readonly List<Image> playerCards = new(), dealerCards = new();
    int[] shownPlayer = Array.Empty<int>(), shownDealer = Array.Empty<int>();
    readonly List<RouletteBet> chips = new();
    readonly List<ReelView> reels = new();
    /// <summary>
    /// One entry per chip click with the bet size at that moment, so undo and right-click remove
    /// exactly one click's gold.
    /// </summary>
    readonly List<(int choice, int number, int amount)> chipHistory = new();
    /// <summary>
    /// The frame in which Escape was last handled. Update and LateUpdate both check Escape, and
    /// without this one press could close the wager dialog and then the panel behind it.
    /// </summary>
    internal int EscapeConsumedFrame { get; private set; } = -1;
    readonly InteractionReleaseGate interactionGate = new();
    /// <summary>
    /// Maps each hidden renderer to its original forceRenderingOff value so CloseSlotOverlay can
    /// restore it exactly.
    /// </summary>
    readonly Dictionary<Renderer, bool> machineAvatarRenderers = new();
    /// <summary>
    /// Camera rigs this component has overridden, released again in CloseSlotOverlay.
    /// </summary>
    readonly List<CameraRigController> machineCameras = new();
    bool slotAllIn;
    CharacterModel machineModel;
    string slotResponse = "Click lever to spin";

    GameObject tablePanel;
    RectTransform tableFrame, sharedCardLayer;
    TableKind selectedTable;
    string tableMessage = "Choose your wager. ESC stands up.";
    /// <summary>
    /// tableDrawnRevision and tableDraftRound record which snapshot revision and round were last
    /// drawn and loaded into the draft. draftVersion counts local edits, and sentDraftVersion is
    /// the count covered by the last send. sharedCardRound resets the card cache when a round
    /// changes.
    /// </summary>
    int tableBet = 10, tableDrawnRevision = -1, tableDraftRound = -1, draftVersion, sentDraftVersion, sharedCardRound = -1;
    /// <summary>
    /// draftDirty means local roulette edits not yet accepted by the host; betInFlight means a
    /// draft send is awaiting TableResponse.
    /// </summary>
    bool tableAllIn, draftDirty, betInFlight;
    /// <summary>
    /// Earliest time LateUpdate may send the next draft, spacing sends by 0.22 s, or 0.35 s after a
    /// busy reply.
    /// </summary>
    float nextDraftSubmit;
    readonly List<RouletteBet> tableDraft = new();
    TextMeshProUGUI tableClock, tableNotice, tableWallet, tableHover;
    /// <summary>
    /// Last card value drawn per row-and-index key, such as "dealer1". SharedCardRow uses it to
    /// animate only cards that changed.
    /// </summary>
    readonly Dictionary<string, int> sharedCardValues = new();
    readonly Dictionary<string, Image> sharedCardImages = new();
    /// <summary>
    /// Remembers each table button's enabled flag and whether it ignores Plugin.Waiting, so
    /// interactability can be recomputed without a full redraw.
    /// </summary>
    readonly List<(Button button, bool enabled, bool local)> sharedButtons = new();

    /// <summary>
    /// Opens the modal in its broker layout. It hides the wager bar and rules, re-anchors frame and
    /// content, resets the selection, draws the sale list from cached State, and requests fresh
    /// state, which redraws the list through Receive.
    /// </summary>
    void OpenFocusedPanel()
    {
        if (!CasinoPlugin.InBazaar || !CasinoPlugin.LocalMaster || !Init()) return;
        Close();
        pageIndex = 3;
        selectedItem = -1;
        modalTitle.text = "LUNAR BROKER";
        wagerBar.gameObject.SetActive(false);
        modalRules.gameObject.SetActive(false);
        Anchors(modalFrame, 0.16f, 0.10f, 0.84f, 0.90f);
        Anchors(content, 0.035f, 0.09f, 0.965f, 0.86f);
        notice = "Select an item to sell for gold.";
        modal.SetActive(true);
        Notify(notice);
        DrawPage();
        Plugin.Send(ActionKind.State, 0);
    }

    internal void OpenBroker() => OpenFocusedPanel();
    internal void OpenSlots(WorldSlotMachine machine) => OpenSlotOverlay(machine);
    /// <summary>
    /// Tears down every surface in a fixed order. The gate is closed first, while the surfaces
    /// still count as open, then the dialog, shared table, slot, case and race overlays. The modal
    /// part only runs once the modal exists. It stops any running animation and stores the final
    /// cards, reels and wheel number, so the next draw shows the settled result instead of a
    /// half-played one.
    /// </summary>
    internal void Close()
    {
        // Records the close time in the interaction gate only if something was actually open,
        // which InteractionBlocked later consults.
        if (IsAnyCasinoOpen) interactionGate.Close(Time.unscaledTime);
        CloseWagerDialog();
        CloseSharedTable();
        CloseSlotOverlay();
        CloseCaseOverlay();
        CloseRaceOverlay();
        activeSlotMachine = null;
        if (!modal) return;
        if (animation != null) { StopCoroutine(animation); animation = null; }
        RememberCards(State);
        if (State?.reels != null) lastReels = State.reels.ToArray();
        if (State?.wheelNumber >= 0) lastWheel = State.wheelNumber;
        animating = false;
        ReleaseCasinoFocus(modal);
        modal.SetActive(false);
    }

    /// <summary>
    /// Order matters. Button release is observed first, then the canvas is built or hidden to match
    /// the bazaar, then the three world overlays update, which can close themselves. Escape and the
    /// wallet only apply while something is open. The wallet waits out animations and pending
    /// requests so the displayed gold matches the result on screen.
    /// </summary>
    void Update()
    {
        ObserveInteractionRelease();
        if (CasinoPlugin.InBazaar && !canvasRoot) Init();
        if (canvasRoot) canvasRoot.SetActive(CasinoPlugin.InBazaar);
        UpdateSlotOverlay(); UpdateCaseOverlay(); UpdateRaceOverlay();
        if (!IsOpen) return;
        if (Input.GetKeyDown(KeyCode.Escape)) CloseFromEscape();
        // Keep wallet synchronised with server announcements.
        if (wallet && !animating && !Plugin.Waiting)
            wallet.text = "Gold: " + (CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.money.ToString("N0") : "—");
    }

    internal void Notify(string message)
    {
        notice = message;
        if (status) status.text = message;
    }

    /// <summary>
    /// Routes host state. Wager limits apply to every state. A focused slot or open case consumes
    /// the state itself; otherwise the modal status updates, except that the welcome message only
    /// replaces the initial default notice. Cards are then stored and the page redrawn if open.
    /// </summary>
    internal void Receive(CasinoState state)
    {
        if (state == null) return;
        SetWagerLimits(state.minBet, state.maxBet);
        if (IsSlotFocused) { SlotResponse(state); return; }
        if (IsCaseOpen) { CaseResponse(state); return; }
        if (state.message != "Welcome to the Bazaar Casino." || notice == "Gold wagers • gold payouts")
            Notify(ResultText(state));
        RememberCards(state);
        if (IsOpen) DrawPage();
    }

    /// <summary>
    /// Ignores invalid pairs, where the minimum is 0 or less or the maximum is below the minimum.
    /// The slot wager is left alone during All In, which may sit below the minimum. The table chip
    /// redraws only if clamping changed it while the table is visible.
    /// </summary>
    internal void SetWagerLimits(int minimum, int maximum)
    {
        if (minimum <= 0 || maximum < minimum) return;
        if (!slotAllIn) bet = Mathf.Clamp(bet, minimum, maximum);
        int oldTable = tableBet;
        tableBet = Mathf.Clamp(tableBet, minimum, maximum);
        if (oldTable != tableBet && tablePanel && tablePanel.activeSelf) DrawTableControls();
    }

    /// <summary>
    /// Games 1 to 3 add the payout and net once the hand is over. For example, wager 100 and payout
    /// 250 give "Returned: 250 gold | Net: +150". The format "+0;-0;0" signs positive and negative
    /// values and prints zero plainly.
    /// </summary>
    string ResultText(CasinoState state)
    {
        if (state.game >= 1 && state.game <= 3 && !state.handActive)
            return state.message + "  |  Returned: " + state.payout.ToString("N0")
                   + " gold  |  Net: " + (state.payout - state.wager).ToString("+0;-0;0");
        return state.message;
    }

    /// <summary>
    /// Adds in long so bet + delta can't overflow before SetBet clamps it.
    /// </summary>
    void ChangeBet(int delta) => SetBet(bet + (long)delta);

    /// <summary>
    /// Refuses during animations, pending requests or an active hand. Any manual change cancels
    /// slot All In. The cast to int happens after clamping to MaximumBet, so the long value fits.
    /// For example, ÷10 on a wager of 10 gives 1, which clamps up to MinimumBet.
    /// </summary>
    void SetBet(long amount)
    {
        if (animating || Plugin.Waiting || (State?.handActive ?? false)) return;
        slotAllIn = false;
        bet = (int)Math.Max(Plugin.MinimumBet, Math.Min(Plugin.MaximumBet, amount));
        if (wagerText) wagerText.text = "Wager: " + bet.ToString("N0");
        if (modal && modal.activeSelf) DrawPage();
    }

    /// <summary>
    /// Ignores the call while animating or waiting, and for action kinds other than Slots and Sell.
    /// For slots, the number carries the focused machine's index plus one, and lastAction records
    /// the kind for AnimateCards and the roulette flow.
    /// </summary>
    void Act(ActionKind action, int choice = 0, int number = 0)
    {
        if (animating || Plugin.Waiting || (action != ActionKind.Slots && action != ActionKind.Sell)) return;
        if (action == ActionKind.Slots && activeSlotMachine) number = activeSlotMachine.Index + 1;
        lastAction = action;
        Notify("Processing…");
        Plugin.Send(action, bet, choice, number);
    }

    /// <summary>
    /// Releases icon loads before their images are destroyed. Children are deactivated before
    /// Destroy because Destroy only takes effect at frame end, and inactive children are then
    /// skipped by layouts and by GetComponentsInChildren in the same frame.
    /// </summary>
    void ClearPage()
    {
        foreach (var handle in iconHandles) if (handle.IsValid()) Addressables.Release(handle);
        iconHandles.Clear();
        foreach (Transform child in content)
        {
            child.gameObject.SetActive(false); Destroy(child.gameObject);
        }
    }

    void DrawPage()
    {
        if (!content) return;
        ClearPage();
        if (wagerText) wagerText.text = "Wager: " + bet.ToString("N0");
        DrawSales();
    }

    /// <summary>
    /// Builds a scrollable vertical list of the items in State. Each row is a button that selects
    /// the item and redraws; the selected row is styled primary, and rows show an icon, name,
    /// count, price and tooltip. The confirm button at the bottom sends one Sell for the selected
    /// item index.
    /// </summary>
    void DrawSales()
    {
        Anchors(Label(content, "Sell one permanent item at a time. Select an item, then confirm the sale.", 19, Muted).rectTransform, 0, 0.88f, 1, 1);
        var list = Rect(content, "SellScroll"); Anchors(list, 0, 0.18f, 1, 0.85f);
        var scroll = list.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false;
        list.gameObject.AddComponent<Image>().color = new Color(0.03f, 0.035f, 0.05f, .4f);
        list.gameObject.AddComponent<RectMask2D>();
        // Anchored to the top edge with a top pivot, so the ContentSizeFitter grows the list
        // downward as rows are added and the ScrollRect scrolls it.
        var items = Rect(list, "Items"); items.anchorMin = new Vector2(0, 1); items.anchorMax = new Vector2(1, 1);
        items.pivot = new Vector2(.5f, 1); items.sizeDelta = Vector2.zero;
        var vertical = items.gameObject.AddComponent<VerticalLayoutGroup>();
        vertical.spacing = 6; vertical.childForceExpandHeight = false; vertical.childControlHeight = true;
        items.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.content = items; scroll.viewport = list;
        var sale = State?.items;
        if (sale == null || sale.Length == 0)
        {
            var empty = Label(items, "No sellable permanent items in your inventory.", 22, Muted);
            empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 60;
        }
        else foreach (var item in sale)
        {
            var itemDef = ItemCatalog.GetItemDef((ItemIndex)item.index);
            // Skips entries whose index has no catalog definition.
            if (!itemDef) continue;
            // Copies the index into a local so each row's click lambda captures its own item
            // rather than the loop variable.
            int itemIndex = item.index;
            var button = Button(items, "", () => { selectedItem = itemIndex; DrawPage(); });
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = 54;
            if (selectedItem == itemIndex) button.GetComponent<TableButtonStyle>().SetPrimary(true);
            var icon = Rect(button.transform, "ItemIcon"); Anchors(icon, .012f, .1f, .062f, .9f);
            var iconRenderer = icon.gameObject.AddComponent<Image>();
            iconRenderer.raycastTarget = false;
            iconRenderer.sprite = itemDef.pickupIconSprite;
            // The image is turned off while it has no sprite, since a Unity Image with no sprite
            // draws a plain rectangle.
            iconRenderer.enabled = iconRenderer.sprite;
            if (!iconRenderer.sprite && itemDef.pickupIconSpriteReference != null && itemDef.pickupIconSpriteReference.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<Sprite>(itemDef.pickupIconSpriteReference.RuntimeKey);
                iconHandles.Add(load);
                // The page may be redrawn before the load finishes, so the callback checks that
                // the Image still exists before assigning.
                load.Completed += handle =>
                {
                    if (iconRenderer && handle.Status == AsyncOperationStatus.Succeeded) { iconRenderer.sprite = handle.Result; iconRenderer.enabled = true; }
                };
            }
            Anchors(Label(button.transform, Language.GetString(itemDef.nameToken) + "  ×" + item.count, 20, Color.white, TextAlignmentOptions.MidlineLeft).rectTransform, .08f, 0, .76f, 1);
            Anchors(Label(button.transform, "+" + item.price.ToString("N0") + " gold", 20, Gold, TextAlignmentOptions.MidlineRight).rectTransform, .77f, 0, .98f, 1);
            var provider = button.gameObject.AddComponent<TooltipProvider>();
            provider.titleToken = itemDef.nameToken;
            provider.bodyToken = itemDef.descriptionToken;
        }
        // Null when nothing is selected or the selected item is no longer in the list, for example
        // after its last copy was sold.
        var chosen = sale?.FirstOrDefault(i => i.index == selectedItem);
        // PlaceButton's own interactable setting is replaced here by whether an item is chosen;
        // Act still refuses while waiting.
        PlaceButton(chosen == null ? "Select an item" : "Sell 1 for " + chosen.price.ToString("N0") + " gold", .23f, 0, .77f, .15f,
            () => { if (selectedItem >= 0) Act(ActionKind.Sell, selectedItem); }).interactable = chosen != null;
    }

    /// <summary>
    /// Paints a 256×256 roulette wheel pixel by pixel. Atan2(dx, dy) measures the angle clockwise
    /// from the top, offset by half a pocket (360/37/2, about 4.86°) so pocket 0 is centred at the
    /// top. The floor of a·37/2π picks the pocket, and Games.Wheel maps it to a number. By radius:
    /// beyond 127 is clear, 123 to 127 is the gold rim, 74 to 78 is a gold ring, under 74 is the
    /// dark hub, and the rest is pocket colour.
    /// </summary>
    Texture2D MakeWheel()
    {
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        var pixels = new Color[256 * 256];
        for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
        {
            float dx = x - 127.5f, dy = y - 127.5f, r = Mathf.Sqrt(dx * dx + dy * dy);
            float a = Mathf.Atan2(dx, dy) + (360f / 37f / 2f) * Mathf.Deg2Rad;
            if (a < 0) a += Mathf.PI * 2; int slot = Mathf.FloorToInt(a * 37 / (Mathf.PI * 2)) % 37; int n = Games.Wheel[slot];
            Color c = n == 0 ? new Color(.12f, .4f, .28f) : Games.IsRed(n) ? new Color(.65f, .1f, .17f) : new Color(.09f, .11f, .16f);
            pixels[y * 256 + x] = r > 127 ? Color.clear : r > 123 ? Gold : r > 74 && r < 78 ? Gold : r < 74 ? new Color(.055f, .065f, .09f) : c;
        }
        texture.SetPixels(pixels); texture.Apply(); return texture;
    }

    /// <summary>
    /// Buttons placed in the content area start non-interactable while animating or waiting;
    /// callers may then override that.
    /// </summary>
    MPButton PlaceButton(string text, float x0, float y0, float x1, float y1, UnityEngine.Events.UnityAction action)
    {
        var button = Button(content, text, action); Anchors(button.transform as RectTransform, x0, y0, x1, y1);
        button.interactable = !animating && !Plugin.Waiting; return button;
    }

    /// <summary>
    /// Builds a button from scratch with an image, an MPButton and an auto-sizing label from 14 to
    /// 22 points, then applies the shared TableButtonStyle as non-primary.
    /// </summary>
    MPButton Button(Transform parent, string text, UnityEngine.Events.UnityAction action)
    {
        var rect = Rect(parent, "CasinoButton");
        var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.065f, .105f, .14f, .94f);
        var button = rect.gameObject.AddComponent<MPButton>(); button.targetGraphic = image; button.onClick.AddListener(action);
        var label = Label(rect, text, 21, Color.white); Anchors(label.rectTransform, .055f, .06f, .945f, .94f);
        label.enableAutoSizing = true; label.fontSizeMin = 14; label.fontSizeMax = 22;
        TableButtonStyle.Apply(button, image, label, false);
        return button;
    }

    /// <summary>
    /// SetParent with false keeps local values, so the new RectTransform's anchors are relative to
    /// its parent.
    /// </summary>
    RectTransform Rect(Transform parent, string name) { var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }
    /// <summary>
    /// Labels are not raycast targets, so text never blocks clicks to the button or world behind
    /// it. Overflow is cut with an ellipsis instead of wrapping.
    /// </summary>
    TextMeshProUGUI Label(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
    {
        var label = Rect(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
        CasinoText.Bind(label);
        label.font = font;
        label.text = text; label.fontSize = size; label.color = color; label.alignment = alignment;
        label.raycastTarget = false; label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }
    /// <summary>
    /// Zeroes the offsets so the rect fills exactly the anchor box, given as fractions of the
    /// parent. For example, (.5, 0, 1, .5) is the bottom-right quarter.
    /// </summary>
    static void Anchors(RectTransform rect, float x0, float y0, float x1, float y1)
    {
        rect.anchorMin = new Vector2(x0, y0); rect.anchorMax = new Vector2(x1, y1);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    static void Stretch(RectTransform rect) => Anchors(rect, 0, 0, 1, 1);
    /// <summary>
    /// Close restores any camera override and hidden renderers before the canvas, wheel texture,
    /// icon loads and button style resources are freed.
    /// </summary>
    void OnDestroy()
    {
        art.Dispose(); Close(); CaseArtwork.Release();
        foreach (var handle in iconHandles) if (handle.IsValid()) Addressables.Release(handle);
        if (canvasRoot) Destroy(canvasRoot);
        if (wheelTexture) Destroy(wheelTexture);
        TableButtonStyle.Release();
    }

    Image Artwork(Transform parent, string name, string asset)
    {
        var image = Rect(parent, name).gameObject.AddComponent<Image>();
        image.sprite = art.Get(asset); image.preserveAspect = true; image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Copies the arrays so later changes to the state's arrays don't alter what was last shown; a
    /// null state or hand becomes an empty array.
    /// </summary>
    void RememberCards(CasinoState state) { shownPlayer = state?.player?.ToArray() ?? Array.Empty<int>(); shownDealer = state?.dealer?.ToArray() ?? Array.Empty<int>(); }

    // ----- Games page -----
    Coroutine animation;
    TextMeshProUGUI dealerTitle, playerTitle;
    RectTransform wheel, ball, lever;
    TextMeshProUGUI wheelResult;
    Texture2D wheelTexture;
    ActionKind lastAction;
    GameObject wagerDialog;

    /// <summary>
    /// The dealer total stays hidden while a hand is active. Hit, Stand and Double appear only
    /// then, with Double also gated on State.canDouble; otherwise a single Deal button shows the
    /// current wager.
    /// </summary>
    void DrawBlackjack()
    {
        var felt = Rect(content, "BlackjackFelt"); Stretch(felt);
        felt.gameObject.AddComponent<Image>().color = new Color(.045f, .19f, .15f);
        Anchors(Label(content, "6 decks  •  Dealer stands on all 17s  •  Blackjack pays 3:2", 17, Muted).rectTransform, 0, .92f, 1, 1);
        bool active = State?.handActive ?? false;
        dealerTitle = Label(content, "DEALER" + (active || State?.dealer == null ? "" : "  ·  " + State.dealerTotal), 20, Gold);
        Anchors(dealerTitle.rectTransform, 0, .83f, 1, .92f);
        DrawCards(State?.dealer, .53f, .82f, dealerCards);
        playerTitle = Label(content, "YOUR HAND" + (State?.player != null ? "  ·  " + State.playerTotal : ""), 20, Gold);
        Anchors(playerTitle.rectTransform, 0, .42f, 1, .52f);
        DrawCards(State?.player, .12f, .41f, playerCards);
        var deck = Artwork(content, "Deck", "back");
        Anchors(deck.rectTransform, .89f, .48f, .97f, .78f);
        deck.rectTransform.localEulerAngles = new Vector3(0, 0, -12);
        if (active)
        {
            PlaceButton("Hit", .1f, 0, .32f, .105f, () => Act(ActionKind.Hit));
            PlaceButton("Stand", .39f, 0, .61f, .105f, () => Act(ActionKind.Stand));
            PlaceButton("Double", .68f, 0, .9f, .105f, () => Act(ActionKind.Double)).interactable = !animating && !Plugin.Waiting && State.canDouble;
            return;
        }
        PlaceButton("Deal — " + bet.ToString("N0") + " gold", .3f, 0, .7f, .105f, () => Act(ActionKind.Deal));
    }

    /// <summary>
    /// Card width is min(.087, .76/n), centred on .48. For example, 4 cards use .087 each starting
    /// at .306, while 10 cards shrink to .076 starting at .1. A negative card value draws the card
    /// back.
    /// </summary>
    void DrawCards(int[] cards, float y0, float y1, List<Image> images)
    {
        images.Clear();
        if (cards == null || cards.Length == 0) return;
        float width = Mathf.Min(.087f, .76f / cards.Length);
        float left = .48f - cards.Length * width / 2;
        for (int i = 0; i < cards.Length; i++)
        {
            var image = Artwork(content, "PlayingCard", cards[i] < 0 ? "back" : "card" + cards[i]);
            Anchors(image.rectTransform, left + i * width + .003f, y0, left + (i + 1) * width - .003f, y1);
            images.Add(image);
        }
    }

    /// <summary>
    /// With flipOnly, the x scale runs |1−2p| from 1 to 0 and back to 1 over 0.42 s, swapping to
    /// the face once p reaches 0.5 so it appears as the card turns. Otherwise the card slides in
    /// over 0.34 s from a (500, 140) offset with cubic ease-out, rotation going from −25° to 0 and
    /// scale from .65 to 1. Transforms are reset afterwards and it pauses 0.1 s.
    /// </summary>
    IEnumerator DealCard(Image image, int card, bool flipOnly = false)
    {
        image.gameObject.SetActive(true);
        var rect = image.rectTransform;
        if (flipOnly)
        {
            image.sprite = art.Get("back");
            for (float t = 0; t < .42f; t += Time.unscaledDeltaTime)
            {
                float progress = t / .42f;
                rect.localScale = new Vector3(Mathf.Abs(1 - 2 * progress), 1, 1);
                if (progress >= .5f) image.sprite = art.Get(card < 0 ? "back" : "card" + card);
                yield return null;
            }
        }
        else
        {
            image.sprite = art.Get(card < 0 ? "back" : "card" + card);
            for (float t = 0; t < .34f; t += Time.unscaledDeltaTime)
            {
                float ease = 1 - Mathf.Pow(1 - Mathf.Clamp01(t / .34f), 3);
                rect.anchoredPosition = new Vector2(500, 140) * (1 - ease);
                rect.localEulerAngles = new Vector3(0, 0, -25 * (1 - ease));
                rect.localScale = Vector3.one * (.65f + .35f * ease);
                yield return null;
            }
        }
        rect.anchoredPosition = Vector2.zero; rect.localScale = Vector3.one; rect.localEulerAngles = Vector3.zero;
        yield return new WaitForSecondsRealtime(.1f);
    }

    /// <summary>
    /// Expects playerCards and dealerCards to already hold one image per card in state. After a
    /// Deal, cards go out alternately player then dealer, twice, with the dealer's second card face
    /// down (-1), and it is flipped at once if the hand already ended. Otherwise only cards beyond
    /// the previously shown counts are dealt.
    /// </summary>
    IEnumerator AnimateCards(CasinoState state)
    {
        if (pageIndex != 0) yield break;
        dealerTitle.text = "DEALER"; playerTitle.text = "YOUR HAND";
        bool deal = lastAction == ActionKind.Deal;
        // For example, 2 cards shown and 3 in state hides and deals only index 2.
        int oldPlayer = deal ? 0 : shownPlayer.Length, oldDealer = deal ? 0 : shownDealer.Length;
        for (int i = oldPlayer; i < playerCards.Count; i++) playerCards[i].gameObject.SetActive(false);
        for (int i = oldDealer; i < dealerCards.Count; i++) dealerCards[i].gameObject.SetActive(false);
        // A reveal happens when the dealer's second card was hidden in the last shown state and is
        // now known; its image is first reset to the back so the flip starts face down.
        bool reveal = !deal && shownDealer.Length > 1 && shownDealer[1] < 0 && state.dealer.Length > 1 && state.dealer[1] >= 0;
        if (reveal) dealerCards[1].sprite = art.Get("back");
        if (deal)
        {
            for (int i = 0; i < 2; i++)
            {
                yield return DealCard(playerCards[i], state.player[i]);
                yield return DealCard(dealerCards[i], i == 1 ? -1 : state.dealer[i]);
            }
            if (!state.handActive) yield return DealCard(dealerCards[1], state.dealer[1], true);
        }
        else
        {
            for (int i = oldPlayer; i < playerCards.Count; i++) yield return DealCard(playerCards[i], state.player[i]);
            if (reveal) yield return DealCard(dealerCards[1], state.dealer[1], true);
            for (int i = Math.Max(2, oldDealer); i < dealerCards.Count; i++) yield return DealCard(dealerCards[i], state.dealer[i]);
        }
        RememberCards(state);
    }

    /// <summary>
    /// Draws the wheel and the betting table. Numbers sit at radius .43, placed clockwise from the
    /// top in the same order MakeWheel paints, and are rotated to read outward. Eight gold
    /// deflectors ring the bowl. The ball shows after a spin, resting in the last number's pocket
    /// at radius .8. Each table spot passes a choice code and number to Spot.
    /// </summary>
    void DrawRoulette()
    {
        Anchors(Label(content, "Click a spot to add a chip • Right-click to remove one • Each chip = " + bet.ToString("N0") + " gold • Single zero", 16, Muted).rectTransform, 0, .93f, 1, 1);
        var holder = Rect(content, "WheelHolder"); Anchors(holder, 0, .22f, .3f, .93f);
        var area = Rect(holder, "WheelArea"); Stretch(area);
        var fitter = area.gameObject.AddComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent; fitter.aspectRatio = 1;
        wheel = Rect(area, "Rotor"); Stretch(wheel);
        if (!wheelTexture) wheelTexture = MakeWheel();
        wheel.gameObject.AddComponent<RawImage>().texture = wheelTexture;
        for (int i = 0; i < 37; i++)
        {
            float angle = i * Mathf.PI * 2 / 37;
            var number = Label(wheel, Games.Wheel[i].ToString(), 14, Color.white);
            number.rectTransform.anchorMin = number.rectTransform.anchorMax = new Vector2(.5f + Mathf.Sin(angle) * .43f, .5f + Mathf.Cos(angle) * .43f);
            number.rectTransform.sizeDelta = new Vector2(22, 22);
            number.rectTransform.localEulerAngles = new Vector3(0, 0, -i * 360f / 37);
        }
        wheelResult = Label(area, lastWheel < 0 ? "SPIN" : lastWheel.ToString(), 34, Gold);
        Anchors(wheelResult.rectTransform, .3f, .32f, .7f, .68f);
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4;
            var deflector = Rect(area, "BowlDeflector");
            deflector.anchorMin = deflector.anchorMax = new Vector2(.5f + Mathf.Sin(angle) * .452f, .5f + Mathf.Cos(angle) * .452f);
            deflector.sizeDelta = new Vector2(3, 7);
            deflector.localEulerAngles = new Vector3(0, 0, -i * 45);
            var image = deflector.gameObject.AddComponent<Image>(); image.color = Gold; image.raycastTarget = false;
        }
        ball = Artwork(area, "Ball", "ball").rectTransform;
        ball.anchorMin = ball.anchorMax = new Vector2(.5f, .5f);
        ball.sizeDelta = new Vector2(11, 11);
        ball.gameObject.SetActive(animating || lastWheel >= 0);
        // BallFrame takes time, angle, radius and wheel rotation; the angle is the pocket index
        // times 2π/37, matching the number labels.
        if (lastWheel >= 0) PositionBall(new BallFrame(0, Array.IndexOf(Games.Wheel, lastWheel) * Math.PI * 2 / 37, .8, 0));
        var table = Rect(content, "RouletteTable"); Anchors(table, .32f, .22f, 1, .91f);
        table.gameObject.AddComponent<Image>().color = new Color(.045f, .24f, .17f);
        Spot(table, "0", 6, 0, 0, .34f, .065f, .98f, new Color(.07f, .4f, .25f));
        for (int column = 0; column < 12; column++)
            for (int row = 0; row < 3; row++)
            {
                // Column 0 gives 3, 2 and 1 for rows 0 to 2, so the top row reads 3, 6 … 36 and
                // the bottom row 1, 4 … 34.
                int n = column * 3 + 3 - row;
                float x = .07f + column * .0712f, y = .765f - row * .215f;
                Spot(table, n.ToString(), 6, n, x, y, x + .068f, y + .205f, Games.IsRed(n) ? new Color(.64f, .12f, .17f) : new Color(.055f, .07f, .09f));
            }
        for (int row = 0; row < 3; row++)
        {
            float y = .765f - row * .215f;
            // The three 2:1 spots use choice 12 − row, that is 12, 11 and 10 from top to bottom;
            // the dozens below use 7, 8 and 9.
            Spot(table, "2:1", 12 - row, 0, .93f, y, .998f, y + .205f, new Color(.08f, .29f, .21f));
        }
        string[] dozens = { "1st 12", "2nd 12", "3rd 12" };
        for (int i = 0; i < 3; i++)
            Spot(table, dozens[i], 7 + i, 0, .07f + i * .285f, .175f, .07f + (i + 1) * .285f - .005f, .325f, new Color(.08f, .29f, .21f));
        string[] outside = { "1–18", "Even", "Red", "Black", "Odd", "19–36" };
        // Choice codes for the six outside labels in order: 1–18 is 4, Even 2, Red 0, Black 1, Odd
        // 3, 19–36 is 5.
        int[] outsideChoices = { 4, 2, 0, 1, 3, 5 };
        for (int i = 0; i < 6; i++)
            Spot(table, outside[i], outsideChoices[i], 0, .07f + i * .1425f, .01f, .07f + (i + 1) * .1425f - .004f, .16f,
                i == 2 ? new Color(.64f, .12f, .17f) : i == 3 ? new Color(.055f, .07f, .09f) : new Color(.08f, .29f, .21f));
        Anchors(Label(content, "On table: " + chips.Sum(c => c.amount).ToString("N0") + " gold", 20, Gold).rectTransform, .32f, .115f, .65f, .21f);
        PlaceButton("Undo chip", .02f, .015f, .15f, .105f, UndoChip);
        PlaceButton("Clear", .17f, .015f, .29f, .105f, () =>
        {
            if (animating || Plugin.Waiting) return;
            chips.Clear(); chipHistory.Clear(); DrawPage();
        });
        PlaceButton("SPIN", .68f, .025f, .99f, .15f, SpinRoulette).interactable = !animating && !Plugin.Waiting && chips.Count > 0;
    }

    /// <summary>
    /// Sends the chips as fresh RouletteBet copies with a zero top-level wager; the total lives in
    /// the individual bets.
    /// </summary>
    void SpinRoulette()
    {
        if (chips.Count == 0 || animating || Plugin.Waiting) return;
        lastAction = ActionKind.Roulette;
        Notify("Launching ball…");
        Plugin.Send(ActionKind.Roulette, 0, 0, 0, chips.Select(c => new RouletteBet { choice = c.choice, number = c.number, amount = c.amount }).ToArray());
    }

    /// <summary>
    /// Removes the most recent click's amount. For example, 10 then 50 on Red makes one 60 chip
    /// with history [10, 50], and undo leaves 10.
    /// </summary>
    void UndoChip()
    {
        if (animating || Plugin.Waiting || chipHistory.Count == 0) return;
        var last = chipHistory[chipHistory.Count - 1];
        chipHistory.RemoveAt(chipHistory.Count - 1);
        RemoveChip(last.choice, last.number, last.amount);
        DrawPage();
    }

    /// <summary>
    /// Math.Min keeps the amount from going negative, and a chip that reaches zero leaves the list.
    /// </summary>
    void RemoveChip(int choice, int number, int amount)
    {
        var chip = chips.FirstOrDefault(c => c.choice == choice && c.number == number);
        if (chip == null) return;
        chip.amount -= Math.Min(chip.amount, amount);
        if (chip.amount == 0) chips.Remove(chip);
    }

    /// <summary>
    /// Each spot's object is named by choice and number, so AddChip can find its new chip after a
    /// redraw. Left click adds a chip; right click through CasinoRightClick removes the newest
    /// history entry for this spot only. An existing stake is drawn as a chip with a compact
    /// amount.
    /// </summary>
    void Spot(Transform parent, string text, int choice, int number, float x0, float y0, float x1, float y1, Color color)
    {
        var rect = Rect(parent, "Spot_" + choice + "_" + number); Anchors(rect, x0, y0, x1, y1);
        var image = rect.gameObject.AddComponent<Image>(); image.color = color;
        var outline = rect.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(.8f, .85f, .77f, .6f); outline.effectDistance = new Vector2(1, -1);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image; button.interactable = !animating && !Plugin.Waiting;
        var label = Label(rect, text, 17, Color.white);
        Anchors(label.rectTransform, 0, .12f, 1, .95f);
        label.enableAutoSizing = true; label.fontSizeMin = 11; label.fontSizeMax = 17;
        button.onClick.AddListener(() => AddChip(choice, number));
        rect.gameObject.AddComponent<CasinoRightClick>().clicked = () =>
        {
            if (animating || Plugin.Waiting) return;
            int index = chipHistory.FindLastIndex(c => c.choice == choice && c.number == number);
            if (index < 0) return;
            var entry = chipHistory[index];
            chipHistory.RemoveAt(index);
            RemoveChip(choice, number, entry.amount);
            DrawPage();
        };
        var placed = chips.FirstOrDefault(c => c.choice == choice && c.number == number);
        if (placed == null) return;
        var chip = Artwork(rect, "PlacedChip", "chip");
        Anchors(chip.rectTransform, .38f, 0, .99f, .59f);
        var amount = Label(chip.transform, Compact(placed.amount), 11, new Color(.12f, .08f, .025f));
        Stretch(amount.rectTransform);
        amount.fontStyle = FontStyles.Bold;
    }

    /// <summary>
    /// For example, 1,500 gives "1.5k", 2,000,000 gives "2m" and 999 stays "999".
    /// </summary>
    static string Compact(int amount) =>
        amount >= 1000000 ? (amount / 1e6f).ToString("0.#") + "m"
        : amount >= 1000 ? (amount / 1000f).ToString("0.#") + "k"
        : amount.ToString();

    /// <summary>
    /// The running total plus one more chip is checked in long against the state's maximum (100,000
    /// with no state) and the wallet, which is 0 without a master. The chip merges into an existing
    /// stake on the same spot. After the redraw the new PlacedChip is found and animated; the old
    /// children are inactive by then, so GetComponentsInChildren doesn't return them.
    /// </summary>
    void AddChip(int choice, int number)
    {
        if (animating || Plugin.Waiting) return;
        long total = chips.Sum(c => c.amount) + (long)bet;
        if (total > (State?.maxBet ?? 100000) || total > (CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.money : 0u))
        { Notify("Not enough gold or table limit reached."); return; }
        if (State?.handActive ?? false) { Notify("Finish your blackjack hand first."); return; }
        var chip = chips.FirstOrDefault(c => c.choice == choice && c.number == number);
        if (chip == null) chips.Add(chip = new RouletteBet { choice = choice, number = number });
        chip.amount += bet;
        chipHistory.Add((choice, number, bet));
        DrawPage();
        var placed = content.GetComponentsInChildren<CasinoRightClick>()
            .FirstOrDefault(c => c.name == "Spot_" + choice + "_" + number)?.transform.Find("PlacedChip") as RectTransform;
        if (placed) StartCoroutine(DropChip(placed));
    }

    /// <summary>
    /// Drops the chip 50 units with a quadratic ease and swells it by up to 20% at mid-fall. It
    /// stops early if a redraw destroyed the chip.
    /// </summary>
    IEnumerator DropChip(RectTransform chip)
    {
        for (float t = 0; t < .22f; t += Time.unscaledDeltaTime)
        {
            if (!chip) yield break;
            float progress = Mathf.Clamp01(t / .22f);
            chip.anchoredPosition = new Vector2(0, (1 - progress) * (1 - progress) * 50);
            chip.localScale = Vector3.one * (1 + .2f * Mathf.Sin(progress * Mathf.PI));
            yield return null;
        }
        if (chip) { chip.anchoredPosition = Vector2.zero; chip.localScale = Vector3.one; }
    }

    /// <summary>
    /// Turns the wheel by the frame's rotation and places the ball on a circle whose anchor radius
    /// is half the frame radius. For example, radius .8 sits .4 of the area from the centre.
    /// </summary>
    void PositionBall(BallFrame frame)
    {
        if (!ball || !wheel) return;
        wheel.localEulerAngles = new Vector3(0, 0, -frame.wheel * Mathf.Rad2Deg);
        ball.anchorMin = ball.anchorMax = new Vector2(.5f + Mathf.Sin(frame.angle) * frame.radius * .5f, .5f + Mathf.Cos(frame.angle) * frame.radius * .5f);
        ball.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Rebuilds the spin locally from the host's seed and plays it in real time, interpolating
    /// between consecutive physics frames. If the replay lands elsewhere a warning is logged, but
    /// the displayed number still comes from state.wheelNumber.
    /// </summary>
    IEnumerator AnimateWheel(CasinoState state)
    {
        var physics = new RouletteSpin(state.spinSeed);
        if (physics.number != state.wheelNumber) Debug.LogWarning("[BazaarCasino] Roulette replay differs from authoritative result.");
        float start = Time.unscaledTime;
        int index = 0;
        while (Time.unscaledTime - start < physics.duration)
        {
            float time = Time.unscaledTime - start;
            while (index + 1 < physics.frames.Count && physics.frames[index + 1].time <= time) index++;
            var from = physics.frames[index];
            var to = physics.frames[Math.Min(index + 1, physics.frames.Count - 1)];
            float blend = to.time > from.time ? Mathf.Clamp01((time - from.time) / (to.time - from.time)) : 1;
            PositionBall(new BallFrame(time, Mathf.Lerp(from.angle, to.angle, blend), Mathf.Lerp(from.radius, to.radius, blend), Mathf.Lerp(from.wheel, to.wheel, blend)));
            if (wheelResult) wheelResult.text = "…";
            yield return null;
        }
        PositionBall(physics.frames[physics.frames.Count - 1]);
        lastWheel = state.wheelNumber;
        if (wheelResult) wheelResult.text = lastWheel.ToString();
    }

    /// <summary>
    /// Builds the cabinet with three masked reel windows of three symbols each, laid out by
    /// ReelLayout. Reels start on lastReels, or on symbols 0, 1 and 2 before any result. Both the
    /// knob and the bottom button send a slots action.
    /// </summary>
    void DrawSlots()
    {
        reels.Clear();
        var cabinet = Rect(content, "SlotCabinet"); Anchors(cabinet, .1f, .17f, .88f, .98f);
        cabinet.gameObject.AddComponent<Image>().color = new Color(.11f, .12f, .19f);
        var outline = cabinet.gameObject.AddComponent<Outline>(); outline.effectColor = Gold; outline.effectDistance = new Vector2(3, -3);
        Anchors(Label(cabinet, "BAZAAR JACKPOT", 31, Gold).rectTransform, .05f, .8f, .95f, .99f);
        for (int i = 0; i < 3; i++)
        {
            var reelWindow = Rect(cabinet, "ReelWindow"); Anchors(reelWindow, .08f + i * .29f, .16f, .34f + i * .29f, .78f);
            reelWindow.gameObject.AddComponent<Image>().color = new Color(.045f, .065f, .09f);
            reelWindow.gameObject.AddComponent<RectMask2D>();
            var reel = new ReelView { strip = Rect(reelWindow, "SlidingReel") };
            Stretch(reel.strip); reels.Add(reel);
            for (int row = 0; row < 3; row++)
            {
                var symbol = Artwork(reel.strip, "ReelSymbol", "slot" + (lastReels == null ? i : lastReels[i]));
                Anchors(symbol.rectTransform, .08f, ReelLayout.Lower(row), .92f, ReelLayout.Upper(row));
                reel.symbols.Add(symbol);
            }
        }
        var payLine = Rect(cabinet, "PayLine"); Anchors(payLine, .07f, .468f, .93f, .472f);
        var lineImage = payLine.gameObject.AddComponent<Image>(); lineImage.color = new Color(1, .83f, .35f, .35f); lineImage.raycastTarget = false;
        Anchors(Label(cabinet, "3 matching symbols win • Any pair returns your wager", 15, Muted).rectTransform, .02f, .025f, .98f, .13f);
        var rail = Rect(content, "LeverRail"); Anchors(rail, .92f, .33f, .937f, .72f);
        rail.gameObject.AddComponent<Image>().color = Gold;
        lever = Rect(content, "PullLever"); Anchors(lever, .895f, .63f, .965f, .82f);
        var knob = lever.gameObject.AddComponent<Image>();
        knob.sprite = art.Get("ball"); knob.color = new Color(.95f, .28f, .36f); knob.preserveAspect = true;
        var pull = lever.gameObject.AddComponent<Button>(); pull.targetGraphic = knob;
        pull.onClick.AddListener(() => Act(ActionKind.Slots));
        pull.interactable = !animating && !Plugin.Waiting;
        Anchors(Label(content, "PULL", 16, Gold).rectTransform, .885f, .25f, .98f, .33f);
        Anchors(Label(content, "Cherry 3×   Lemon 5×   Bell 8×   Star 12×   Seven 25×   Moon 60×", 17, Muted).rectTransform, .02f, .09f, .98f, .16f);
        PlaceButton("Pull lever — " + bet.ToString("N0") + " gold", .3f, 0, .7f, .085f, () => Act(ActionKind.Slots));
    }

    /// <summary>
    /// Spins three reels of 43 random symbols from 6 kinds, with the random source seeded by the
    /// request id's hash. Each strip holds the result at index 24, 31 or 38. When a reel's cubic
    /// ease-out reaches its turn count, row 1 reads index step + 1 − 1, which is the result, so the
    /// centre row lands on it. Reels stop at 2.6, 3.15 and 3.7 s with a bounce, and the loop ends
    /// at 3.85 s.
    /// </summary>
    IEnumerator AnimateReels(CasinoState state)
    {
        if (pageIndex != 2) yield break;
        Canvas.ForceUpdateCanvases();
        var random = new System.Random(state.requestId.GetHashCode());
        var strips = new int[3, 43];
        for (int reel = 0; reel < 3; reel++) for (int i = 0; i < 43; i++) strips[reel, i] = random.Next(6);
        float[] durations = { 2.6f, 3.15f, 3.7f };
        int[] turns = { 24, 31, 38 };
        for (int reel = 0; reel < 3; reel++) strips[reel, turns[reel]] = state.reels[reel];
        var stopped = new bool[3];
        float start = Time.unscaledTime;
        while (Time.unscaledTime - start < 3.85f)
        {
            float time = Time.unscaledTime - start;
            if (lever)
            {
                // The lever goes down over 0.25 s, then returns over 0.4 s.
                float pull = time < .25f ? time / .25f : 1 - Mathf.Clamp01((time - .25f) / .4f);
                lever.anchoredPosition = new Vector2(0, -115 * pull);
                lever.localEulerAngles = new Vector3(0, 0, 10 * pull);
            }
            for (int reel = 0; reel < reels.Count; reel++)
            {
                float progress = Mathf.Clamp01(time / durations[reel]);
                float position = turns[reel] * (1 - Mathf.Pow(1 - progress, 3));
                int step = Mathf.Min(turns[reel], Mathf.FloorToInt(position));
                // The fractional part of the position shifts the strip down by that fraction of
                // its height between symbol swaps, giving a smooth scroll.
                float offset = position - step;
                for (int row = 0; row < 3; row++)
                    reels[reel].symbols[row].sprite = art.Get("slot" + strips[reel, Mathf.Clamp(step + row - 1, 0, 42)]);
                reels[reel].strip.anchoredPosition = new Vector2(0, -offset * reels[reel].strip.rect.height);
                if (progress >= 1 && !stopped[reel])
                {
                    stopped[reel] = true;
                    StartCoroutine(ReelBounce(reels[reel].strip));
                }
            }
            yield return null;
        }
        lastReels = state.reels;
        if (lever) { lever.anchoredPosition = Vector2.zero; lever.localEulerAngles = Vector3.zero; }
        foreach (var reel in reels) reel.strip.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Stretches the strip vertically by up to 5% over 0.16 s, stopping if it was destroyed.
    /// </summary>
    IEnumerator ReelBounce(RectTransform strip)
    {
        for (float t = 0; t < .16f; t += Time.unscaledDeltaTime)
        {
            if (!strip) yield break;
            strip.localScale = new Vector3(1, 1 + .05f * Mathf.Sin(t / .16f * Mathf.PI), 1);
            yield return null;
        }
        if (strip) strip.localScale = Vector3.one;
    }

    /// <summary>
    /// Plays the animation for the game kind, where 1 is cards, 2 is wheel and anything else is
    /// reels, then shows the result. A net gain celebrates; it counts as a jackpot for slots when
    /// all three reels match a symbol of 4 or higher. An exact return shows a banner. The roulette
    /// page re-enables its buttons in place; other pages redraw.
    /// </summary>
    IEnumerator AnimateGame(CasinoState state)
    {
        if (state.game == 1) yield return AnimateCards(state);
        else if (state.game == 2) yield return AnimateWheel(state);
        else yield return AnimateReels(state);
        Notify(ResultText(state));
        bool finished = state.game != 1 || !state.handActive;
        if (finished && state.payout > state.wager)
            yield return Celebrate(state.game == 3 && state.reels.Distinct().Count() == 1 && state.reels[0] >= 4, state.payout - state.wager);
        else if (finished && state.payout == state.wager && state.payout > 0)
            yield return ResultBanner("WAGER RETURNED", Muted, .7f);
        animating = false;
        animation = null;
        RememberCards(state);
        if (state.game == 2 && pageIndex == 1)
            foreach (var button in content.GetComponentsInChildren<Button>(true)) button.interactable = true;
        else DrawPage();
    }

    /// <summary>
    /// Pulses ±7% at 10 radians per second for the given time, then removes itself.
    /// </summary>
    IEnumerator ResultBanner(string text, Color color, float duration)
    {
        var banner = Label(content, text, 40, color);
        Anchors(banner.rectTransform, .2f, .43f, .8f, .62f);
        banner.fontStyle = FontStyles.Bold; banner.outlineWidth = .2f; banner.outlineColor = new Color(0, 0, 0, .9f);
        for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
        {
            banner.rectTransform.localScale = Vector3.one * (1 + .07f * Mathf.Sin(t * 10));
            yield return null;
        }
        Destroy(banner.gameObject);
    }

    /// <summary>
    /// Drops 58 coins for a jackpot or 28 otherwise from above the top edge at 170 to 449 units per
    /// second, swaying ±35. The tint alpha pulses between .04 and .12 and the banner wobble decays
    /// by e^−t. It lasts 2.4 s or 1.5 s before cleanup.
    /// </summary>
    IEnumerator Celebrate(bool jackpot, int net)
    {
        var effects = Rect(content, "WinEffects"); Stretch(effects);
        var overlay = effects.gameObject.AddComponent<Image>();
        overlay.color = new Color(1, .8f, .25f, .08f); overlay.raycastTarget = false;
        var banner = Label(effects, (jackpot ? "JACKPOT!" : "YOU WIN") + "\n+" + net.ToString("N0") + " GOLD", jackpot ? 48 : 39, Gold);
        Anchors(banner.rectTransform, .2f, .37f, .8f, .67f);
        banner.enableWordWrapping = true; banner.fontStyle = FontStyles.Bold;
        banner.outlineWidth = .25f; banner.outlineColor = Color.black;
        var random = new System.Random();
        var particles = new List<RectTransform>();
        int count = jackpot ? 58 : 28;
        var speed = new float[count];
        var phase = new float[count];
        for (int i = 0; i < count; i++)
        {
            var coin = Artwork(effects, "WinCoin", "chip").rectTransform;
            coin.anchorMin = coin.anchorMax = new Vector2((float)random.NextDouble(), 1.15f);
            coin.sizeDelta = new Vector2(18 + random.Next(16), 18 + random.Next(16));
            particles.Add(coin);
            speed[i] = 170 + random.Next(280);
            phase[i] = (float)random.NextDouble() * 6;
        }
        float duration = jackpot ? 2.4f : 1.5f;
        for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
        {
            overlay.color = new Color(1, .8f, .25f, .04f + .08f * Mathf.Abs(Mathf.Sin(t * 6)));
            banner.rectTransform.localScale = Vector3.one * (1 + .065f * Mathf.Sin(t * 8) * Mathf.Exp(-t));
            for (int i = 0; i < count; i++)
            {
                particles[i].anchoredPosition = new Vector2(Mathf.Sin(t * 3 + phase[i]) * 35, -t * speed[i]);
                particles[i].localEulerAngles = new Vector3(0, 0, t * 100 + phase[i] * 90);
            }
            yield return null;
        }
        effects.gameObject.SetActive(false);
        Destroy(effects.gameObject);
    }

    bool WagerDialogOpen => wagerDialog && wagerDialog.activeSelf;

    /// <summary>
    /// Available gold for All In and custom amounts is the wallet plus this seat's current wager,
    /// with negative wagers counted as 0. For example, 500 in the wallet with 200 on the table
    /// gives 700.
    /// </summary>
    ulong TableBudget()
    {
        // During Deal/Spin phase the server has already removed this round's wagers.
        var snapshot = Plugin.Snapshot(selectedTable);
        var mine = snapshot?.seats.FirstOrDefault(s => s.id == MyId);
        return (ulong)(CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.money : 0u) + (uint)Math.Max(0, mine?.wager ?? 0);
    }

    /// <summary>
    /// The player's own ticket counts toward the budget only while the race is in phase 0.
    /// </summary>
    ulong RaceBudget()
    {
        int committed = activeRace?.State?.phase == 0
            ? activeRace?.State?.tickets?.FirstOrDefault(t => t.id == MyId)?.wager ?? 0
            : 0;
        return (ulong)(CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.money : 0u) + (uint)Math.Max(0, committed);
    }

    /// <summary>
    /// Succeeds only when available is above 0 and within the maximum; there is no partial All In
    /// capped at the limit. For example, 250,000 available against a 100,000 maximum fails with the
    /// error text.
    /// </summary>
    static bool TryAllIn(ulong available, int maximum, out int amount, out string error)
    {
        amount = 0; error = null;
        if (available == 0 || available > (ulong)maximum)
        {
            error = "All In exceeds the table limit or your wallet is empty.";
            return false;
        }
        amount = (int)available; return true;
    }

    /// <summary>
    /// On failure TryAllIn writes its error straight into slotResponse; on success the bet becomes
    /// the whole wallet.
    /// </summary>
    void SetSlotAllIn()
    {
        if (Plugin.Waiting || activeSlotMachine?.IsSpinning == true) return;
        slotAllIn = TryAllIn(CasinoPlugin.LocalMaster.money, Plugin.MaximumBet, out var amount, out slotResponse);
        if (slotAllIn)
        {
            bet = amount;
            slotResponse = "All In selected. Pull the lever to wager your entire gold.";
        }
    }

    /// <summary>
    /// Refuses while a draft edit is unsent or awaiting reply. For blackjack the chosen amount is
    /// sent at once as the total wager; for roulette it only changes the chip size used by later
    /// clicks.
    /// </summary>
    void OpenTableAmount()
    {
        if (Plugin.Waiting || betInFlight || draftDirty) return;
        OpenWagerDialog(selectedTable == TableKind.Blackjack ? "Total blackjack wager" : "Roulette chip amount",
            Plugin.MinimumBet, Plugin.MaximumBet, TableBudget, (amount, all) =>
            {
                if (all) { ChooseTableAllIn(); return; }
                tableAllIn = false; tableBet = amount;
                if (selectedTable == TableKind.Blackjack)
                    TableAction(ActionKind.TableBet, amount, "Placing custom wager…");
                DrawTableControls();
            }, tableBet);
    }

    /// <summary>
    /// Blackjack sends the whole budget immediately with the All In flag. Roulette only arms
    /// tableAllIn, so the next felt click in EditTableChip replaces the draft with one bet of the
    /// whole budget.
    /// </summary>
    void ChooseTableAllIn()
    {
        if (Plugin.Waiting || draftDirty || betInFlight) return;
        if (!TryAllIn(TableBudget(), Plugin.MaximumBet, out var amount, out tableMessage))
        { DrawTableControls(); return; }
        if (selectedTable == TableKind.Blackjack)
        {
            tableMessage = "Placing All In wager…";
            Plugin.Send(ActionKind.TableBet, amount, 0, 0, null, selectedTable, true);
        }
        else
        {
            tableAllIn = true;
            tableMessage = "All In selected. Click one spot to replace your bets with your entire gold.";
        }
        DrawTableControls();
    }

    /// <summary>
    /// Focus is released before hiding, because ReleaseCasinoFocus skips panels that are already
    /// inactive.
    /// </summary>
    void CloseWagerDialog()
    {
        if (!wagerDialog) return;
        ReleaseCasinoFocus(wagerDialog);
        wagerDialog.SetActive(false);
        Destroy(wagerDialog);
        wagerDialog = null;
    }

    /// <summary>
    /// Builds a modal wager dialog on the root canvas with limits, the available budget, an integer
    /// input, and Cancel, All In and Apply. The budget is a delegate, so both the Available text
    /// and each validation read current gold. On success the dialog closes before apply receives
    /// the value and the All In flag.
    /// </summary>
    void OpenWagerDialog(string title, int minimum, int maximum, Func<ulong> budget, Action<int, bool> apply, int current)
    {
        if (Plugin.Waiting || activeSlotMachine?.IsSpinning == true) return;
        CloseWagerDialog();
        wagerDialog = Rect(canvasRoot.transform, "CustomWagerDialog").gameObject;
        Stretch((RectTransform)wagerDialog.transform);
        wagerDialog.AddComponent<Image>().color = new Color(0, 0, 0, .55f);
        var panel = Rect(wagerDialog.transform, "WagerPanel"); Anchors(panel, .32f, .31f, .68f, .69f);
        panel.gameObject.AddComponent<Image>().color = new Color(.055f, .09f, .12f, .99f);
        Anchors(Label(panel, title, 27, Gold, TextAlignmentOptions.Center).rectTransform, .05f, .80f, .95f, .96f);
        var limits = Label(panel, "Minimum: " + minimum.ToString("N0") + " · Maximum: " + maximum.ToString("N0")
            + "\nAvailable: " + budget().ToString("N0"), 19, Color.white, TextAlignmentOptions.Center);
        Anchors(limits.rectTransform, .05f, .59f, .95f, .79f); limits.enableWordWrapping = true;

        var fieldImage = Rect(panel, "Amount"); Anchors(fieldImage, .08f, .39f, .92f, .56f);
        // The field object stays inactive while the TMP_InputField is wired up and is switched on
        // once configured.
        fieldImage.gameObject.SetActive(false);
        var background = fieldImage.gameObject.AddComponent<Image>(); background.color = new Color(.16f, .21f, .25f);
        var viewport = Rect(fieldImage, "Viewport"); Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Label(viewport, "", 25, Color.white, TextAlignmentOptions.Center);
        Anchors(text.rectTransform, .03f, .02f, .97f, .98f);
        text.GetComponent<CasinoLocalizedLabel>().enabled = false;
        var field = fieldImage.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = background; field.textViewport = viewport; field.textComponent = text;
        field.contentType = TMP_InputField.ContentType.IntegerNumber; field.characterLimit = 10;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // The start value is never below the minimum and is written without culture formatting, so
        // the integer-only field accepts it.
        field.text = Math.Max(minimum, current).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var feedback = Label(panel, "All In may go below the minimum. The maximum still applies.", 16, Muted, TextAlignmentOptions.Center);
        Anchors(feedback.rectTransform, .05f, .21f, .95f, .37f); feedback.enableWordWrapping = true;
        // All In validates only against the budget and maximum, so it may go below the minimum.
        // Apply needs a parsed whole number within minimum, maximum and budget.
        Action<bool> confirm = all =>
        {
            if (Plugin.Waiting) { feedback.text = "Please wait for the current action."; return; }
            int value;
            if (all)
            {
                if (!TryAllIn(budget(), maximum, out value, out var allInError))
                { feedback.text = allInError; return; }
            }
            else if (!WagerRules.TryAmount(field.text, out value) ||
                     !WagerRules.Valid(value, minimum, maximum, budget(), false, false))
                { feedback.text = "Enter a whole number within the limits and your available gold."; return; }
            CloseWagerDialog(); apply(value, all);
        };
        Anchors((RectTransform)Button(panel, "Cancel", CloseWagerDialog).transform, .05f, .04f, .32f, .19f);
        Anchors((RectTransform)Button(panel, "All In", () => confirm(true)).transform, .35f, .04f, .62f, .19f);
        Anchors((RectTransform)Button(panel, "Apply", () => confirm(false)).transform, .65f, .04f, .95f, .19f);
        field.onSubmit.AddListener(_ => confirm(false));
        field.onFocusSelectAll = true;
        fieldImage.gameObject.SetActive(true);
        StartCoroutine(FocusAmountField(field));
    }

    /// <summary>
    /// Waits one frame after creation before selecting and activating the field, and only if the
    /// dialog is still open.
    /// </summary>
    IEnumerator FocusAmountField(TMP_InputField field)
    {
        yield return null;
        if (field && WagerDialogOpen) { field.Select(); field.ActivateInputField(); }
    }

    internal bool InteractionBlocked => interactionGate.Blocked(Time.unscaledTime);
    internal bool CanOpenInteraction => !IsAnyCasinoOpen && !InteractionBlocked;

    /// <summary>
    /// Each frame it tells the gate whether left mouse, E or input button 5 is held; the gate
    /// combines this with its recorded close time.
    /// </summary>
    void ObserveInteractionRelease()
    {
        var user = LocalUserManager.GetFirstLocalUser();
        interactionGate.Observe(Input.GetMouseButton(0) || Input.GetKey(KeyCode.E) ||
            (user?.inputPlayer != null && user.inputPlayer.GetButton(5)));
    }

    internal bool IsAnyCasinoOpen => IsOpen || tablePanel && tablePanel.activeSelf;

    /// <summary>
    /// The guard stops a second handler in the same frame from acting on this Escape press. An open
    /// wager dialog is closed on its own first, leaving the panel behind it open.
    /// </summary>
    internal void CloseFromEscape()
    {
        if (EscapeConsumedFrame == Time.frameCount) return;
        EscapeConsumedFrame = Time.frameCount;
        if (WagerDialogOpen) { CloseWagerDialog(); return; }
        Close();
    }

    internal bool IsSlotFocused => slotPanel && slotPanel.activeSelf && activeSlotMachine;

    /// <summary>
    /// Resets All In, clamps the stored wager to current limits, hides the avatar, focuses the
    /// machine, takes the camera and asks for fresh state. The overlay itself is built once and
    /// reused.
    /// </summary>
    void OpenSlotOverlay(WorldSlotMachine machine)
    {
        if (!machine || !CasinoPlugin.InBazaar || !CasinoPlugin.LocalMaster || !Init()) return;
        Close();
        slotAllIn = false;
        activeSlotMachine = machine;
        bet = Mathf.Clamp(bet, Plugin.MinimumBet, Plugin.MaximumBet);
        BuildSlotOverlay();
        HideMachineAvatar();
        slotResponse = "Click lever to spin";
        slotPanel.SetActive(true);
        machine.SetFocus(true);
        AttachMachineCamera();
        Plugin.Send(ActionKind.State, 0);
    }

    /// <summary>
    /// Holds the cursor plus screen buttons for a custom amount and All In. The dialog's budget
    /// here is the wallet alone, and applying stores both the amount and the All In flag.
    /// </summary>
    void BuildSlotOverlay()
    {
        if (slotPanel) return;
        slotPanel = Rect(canvasRoot.transform, "SlotCursorLifetime").gameObject;
        Stretch((RectTransform)slotPanel.transform);
        slotPanel.SetActive(false);
        slotPanel.AddComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
        slotPanel.AddComponent<CursorOpener>();
        Anchors((RectTransform)Button(slotPanel.transform, "Custom amount", () => OpenWagerDialog("Slot wager",
            Plugin.MinimumBet, Plugin.MaximumBet, () => CasinoPlugin.LocalMaster.money, (amount, all) =>
            { bet = amount; slotAllIn = all; }, bet)).transform, .32f, .06f, .49f, .115f);
        Anchors((RectTransform)Button(slotPanel.transform, "All In", SetSlotAllIn).transform, .51f, .06f, .68f, .115f);
    }

    /// <summary>
    /// Raises the model's invisibilityCount once per open, which CloseSlotOverlay undoes. The
    /// original forceRenderingOff is stored only for renderers not yet recorded, so a repeated call
    /// cannot overwrite the true original with the value it already forced.
    /// </summary>
    void HideMachineAvatar()
    {
        var body = CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null;
        machineModel = body && body.modelLocator && body.modelLocator.modelTransform
            ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
        if (machineModel) machineModel.invisibilityCount++;
        // Reversibly mute every renderer below the actor. This prevents a
        // faded/shadowed duplicate from remaining visible if the vanilla
        // invisibility path later skips a renderer.
        if (body)
            foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
                if (renderer && !machineAvatarRenderers.ContainsKey(renderer))
                {
                    machineAvatarRenderers[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
    }

    /// <summary>
    /// All In recomputes the amount from the current wallet at pull time. On failure the error
    /// lands in slotResponse and nothing is sent.
    /// </summary>
    void PullWorldSlot()
    {
        if (!IsSlotFocused || activeSlotMachine.IsSpinning || Plugin.Waiting) return;
        if (slotAllIn) { if (!TryAllIn(CasinoPlugin.LocalMaster.money, Plugin.MaximumBet, out var amount, out slotResponse)) return; bet = amount; }
        slotResponse = "Waiting for host…";
        Plugin.Send(ActionKind.Slots, bet, 0, activeSlotMachine.Index + 1, null, 0, slotAllIn);
    }

    void SlotResponse(CasinoState state)
    {
        if (state.game == 3) {
            // Outcome and other wallet feedback are shown above the
            // slot mini-game; do not duplicate them in this machine panel.
            slotResponse = null;
        } else if (state.message != "Welcome to the Bazaar Casino.") slotResponse = state.message;
    }

    internal void SlotTimedOut()
    {
        if (IsSlotFocused) slotResponse = "Host did not respond. Reopen machine.";
    }

    /// <summary>
    /// Takes over only rigs that follow the local body, have no existing override and aren't
    /// already tracked, blending over 0.35 s.
    /// </summary>
    void AttachMachineCamera()
    {
        var body = CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null;
        foreach (var rig in CameraRigController.readOnlyInstancesList)
            if (rig && body && rig.targetBody == body && !machineCameras.Contains(rig) && !rig.hasOverride)
            {
                rig.SetOverrideCam(this, .35f);
                machineCameras.Add(rig);
            }
    }

    /// <summary>
    /// Closes on the same conditions as the case overlay. Hover control 4 closes, 0 and 3 step by
    /// the minimum wager, 1 and 2 divide or multiply by 10, and the lever pulls when the wallet
    /// covers the bet. The status shown prefers waiting, then lack of gold, then the host reply.
    /// </summary>
    void UpdateSlotOverlay()
    {
        if (!slotPanel || !slotPanel.activeSelf) return;
        var body = CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null;
        if (!CasinoPlugin.InBazaar || !activeSlotMachine || !body || !body.healthComponent || !body.healthComponent.alive || SceneExitController.isRunning)
        { Close(); return; }
        AttachMachineCamera();
        bool busy = activeSlotMachine.IsSpinning || Plugin.Waiting || WagerDialogOpen;
        // While All In is active and the wallet is within the maximum, the wager follows the
        // wallet each frame.
        if (slotAllIn && CasinoPlugin.LocalMaster.money > 0 && CasinoPlugin.LocalMaster.money <= (uint)Plugin.MaximumBet)
            bet = (int)CasinoPlugin.LocalMaster.money;
        var camera = CasinoBillboard.ViewCamera;
        // Modal UI consumes this same click; do not let the normal Mod Canvas
        // button and world raycast both process one mouse press.
        bool pointerOverUi = WagerDialogOpen || MPEventSystem.readOnlyInstancesList.Any(e => e && e.IsPointerOverGameObject());
        var ray = camera ? camera.ScreenPointToRay(Input.mousePosition) : default;
        int control = activeSlotMachine.HoverControls(ray, camera && !pointerOverUi && !busy);
        bool overLever = camera && !pointerOverUi && activeSlotMachine.HitLever(ray);
        activeSlotMachine.HoverLever(overLever && !busy);
        if (Input.GetMouseButtonDown(0))
        {
            if (control == 4) { Close(); return; }
            if (!busy)
            {
                if (control == 0) SetBet(bet - Plugin.MinimumBet);
                else if (control == 1) SetBet(bet / 10);
                else if (control == 2) SetBet(bet * 10L);
                else if (control == 3) SetBet(bet + Plugin.MinimumBet);
                else if (overLever && CasinoPlugin.LocalMaster.money >= (uint)bet) PullWorldSlot();
            }
        }
        string machineMessage = Plugin.Waiting ? "Waiting for host…"
            : CasinoPlugin.LocalMaster.money < (uint)bet ? "Not enough gold"
            : slotResponse;
        activeSlotMachine.ControlState(bet, CasinoPlugin.LocalMaster.money, machineMessage);
    }

    /// <summary>
    /// Also serves the case and race overlays, which hide the avatar and take the camera the same
    /// way; Close runs this for every surface. Camera overrides are released only where this
    /// component still holds them, and the invisibility count never drops below zero.
    /// </summary>
    void CloseSlotOverlay()
    {
        foreach (var rig in machineCameras)
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, .35f);
        machineCameras.Clear();
        foreach (var original in machineAvatarRenderers)
            if (original.Key) original.Key.forceRenderingOff = original.Value;
        machineAvatarRenderers.Clear();
        if (machineModel) { machineModel.invisibilityCount = Mathf.Max(0, machineModel.invisibilityCount - 1); machineModel = null; }
        if (slotPanel) { ReleaseCasinoFocus(slotPanel); slotPanel.SetActive(false); }
        if (activeSlotMachine) activeSlotMachine.SetFocus(false);
        activeSlotMachine = null;
    }

    /// <summary>
    /// The race asks its machine for position, target and field of view, using the race's forward
    /// as the up reference in overview. Slots and cases use fixed points in the machine's local
    /// space. The slot camera sits at (.35, 2.25, −4.7) looking at (.25, 1.95, 0) with a 52° field
    /// of view; the case camera uses the machine's CameraHeight and CameraDistance at 45°.
    /// </summary>
    public void GetCameraState(CameraRigController rig, ref CameraState state)
    {
        if (!IsWorldMachineFocused) return;
        if (IsRaceFocused)
        {
            activeRace.View(out var cameraPosition, out var raceTarget, out var fieldOfView);
            state.position = cameraPosition;
            state.rotation = Quaternion.LookRotation(raceTarget - cameraPosition,
                activeRace.Overview ? activeRace.transform.forward : Vector3.up);
            state.fov = fieldOfView;
            return;
        }
        bool slot = IsSlotFocused;
        var machine = slot ? activeSlotMachine.transform : activeCase.transform;
        state.position = machine.TransformPoint(slot ? new Vector3(.35f, 2.25f, -4.7f)
            : new Vector3(0, activeCase.CameraHeight + .05f, -activeCase.CameraDistance));
        var target = machine.TransformPoint(slot ? new Vector3(.25f, 1.95f, 0) : new Vector3(0, activeCase.CameraHeight, 0));
        state.rotation = Quaternion.LookRotation(target - state.position, Vector3.up);
        state.fov = slot ? 52 : 45;
    }
    /// <summary>
    /// While any world machine is focused, look, movement and HUD are all turned off for the rig.
    /// </summary>
    public bool IsUserLookAllowed(CameraRigController rig) => !IsWorldMachineFocused;
    public bool IsUserControlAllowed(CameraRigController rig) => !IsWorldMachineFocused;
    public bool IsHudAllowed(CameraRigController rig) => !IsWorldMachineFocused;

    /// <summary>
    /// View 0 is betting, view 2 is overview, and any other value, such as 1 for track view, clears
    /// both flags.
    /// </summary>
    void SetRaceView(int view)
    {
        if (!activeRace) return;
        activeRace.BettingView = view == 0;
        activeRace.Overview = view == 2;
    }

    /// <summary>
    /// Switches from overview back to betting, and from any other view to overview.
    /// </summary>
    void ToggleRaceView() => SetRaceView(activeRace && activeRace.Overview && !activeRace.BettingView ? 0 : 2);
    internal bool IsRaceFocused => racePanel && racePanel.activeSelf && activeRace;

    /// <summary>
    /// The race panel is built on first use with view buttons, exit, custom amount, All In and a
    /// clock label. Each open resets All In, starts in betting view, raises the wager to at least
    /// the race minimum (10 with no state) and takes the camera.
    /// </summary>
    internal void OpenRace(WorldCrabRace machine)
    {
        if (!machine || !CasinoPlugin.InBazaar || !CasinoPlugin.LocalMaster || !Init()) return;
        Close(); raceAllIn = false; activeRace = machine; machine.Overview = false; machine.BettingView = true;
        if (!racePanel)
        {
            racePanel = Rect(canvasRoot.transform, "DerbyCursorLifetime").gameObject;
            Stretch((RectTransform)racePanel.transform);
            racePanel.SetActive(false);
            racePanel.AddComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
            racePanel.AddComponent<CursorOpener>();
            Anchors((RectTransform)Button(racePanel.transform, "Back to bets", () => SetRaceView(0)).transform, .48f, .92f, .61f, .975f);
            Anchors((RectTransform)Button(racePanel.transform, "Track view", () => SetRaceView(1)).transform, .62f, .92f, .74f, .975f);
            Anchors((RectTransform)Button(racePanel.transform, "Top view", () => SetRaceView(2)).transform, .75f, .92f, .87f, .975f);
            Anchors((RectTransform)Button(racePanel.transform, "Exit · ESC", Close).transform, .88f, .92f, .98f, .975f);
            Anchors((RectTransform)Button(racePanel.transform, "Custom amount", () => OpenWagerDialog("Derby wager", activeRace.State?.minimum ?? Plugin.MinimumBet,
                Plugin.MaximumBet, RaceBudget, (amount, all) =>
                    { raceWager = amount; raceAllIn = all; }, raceWager)).transform, .02f, .92f, .19f, .975f);
            // On failure the error goes into raceMessage; on success the wager becomes the full
            // race budget.
            Anchors((RectTransform)Button(racePanel.transform, "All In", () => { raceAllIn = TryAllIn(RaceBudget(), Plugin.MaximumBet, out var amount, out raceMessage); if (raceAllIn) raceWager = amount; }).transform, .20f, .92f, .31f, .975f);
            raceViewStatus = Label(racePanel.transform, "", 22, Gold, TextAlignmentOptions.Center);
            Anchors(raceViewStatus.rectTransform, .18f, .845f, .82f, .9f);
        }
        raceWager = Math.Max(machine.State?.minimum ?? 10, raceWager); raceMessage = null;
        HideMachineAvatar(); racePanel.SetActive(true); AttachMachineCamera();
    }

    /// <summary>
    /// The routine "Race wager updated." reply clears the message instead of showing it.
    /// </summary>
    internal void RaceResponse(string message)
    {
        raceMessage = message == "Race wager updated." ? null : message;
    }
    internal void RaceTimedOut() { if (IsRaceFocused) raceMessage = "No host reply · reopen to refresh"; }

    /// <summary>
    /// The race minimum and maximum default to 10 and 100,000 without state. Hover controls 0 to 3
    /// pick a lane, 4 exits, 5 and 6 step the wager by the minimum, 7 places a bet, 8 sends a zero
    /// wager for the lane, and 9 toggles the view, as does F7. Clicks are only interactive during
    /// phase 0 with no request pending.
    /// </summary>
    void UpdateRaceOverlay()
    {
        if (!racePanel || !racePanel.activeSelf) return;
        if (!activeRace) { Close(); return; }
        var master = CasinoPlugin.LocalMaster; var body = master ? master.GetBody() : null;
        if (!CasinoPlugin.InBazaar || !body || !body.healthComponent || !body.healthComponent.alive || SceneExitController.isRunning)
        { Close(); return; }
        AttachMachineCamera();
        var state = activeRace.State;
        if (Input.GetKeyDown(KeyCode.F7)) ToggleRaceView();
        int minimum = state?.minimum ?? 10, maximum = Math.Max(minimum, state?.maximum ?? 100000);
        if (!raceAllIn) raceWager = Mathf.Clamp(raceWager, minimum, maximum);
        else if (RaceBudget() > 0 && RaceBudget() <= (ulong)maximum) raceWager = (int)RaceBudget();
        var ray = Camera.main ? Camera.main.ScreenPointToRay(Input.mousePosition) : default;
        bool pointerOverUi = WagerDialogOpen || MPEventSystem.readOnlyInstancesList.Any(e => e && e.IsPointerOverGameObject());
        int control = activeRace.Hover(ray, Camera.main && !pointerOverUi && !Plugin.Waiting && state?.phase == 0);
        if (Input.GetMouseButtonDown(0))
        {
            if (control == 4) { Close(); return; }
            if (control == 9) ToggleRaceView();
            if (control >= 0 && control < 4) { raceLane = control; raceMessage = null; }
            if (control == 5) { raceAllIn = false; raceWager = Math.Max(minimum, raceWager - minimum); }
            if (control == 6) { raceAllIn = false; raceWager = (int)Math.Min(maximum, raceWager + (long)minimum); }
            if (control == 7 || control == 8)
            {
                raceMessage = "Waiting for host…";
                Plugin.Send(ActionKind.RaceBet, control == 8 ? 0 : raceWager, raceLane, 0, null, 0, control == 7 && raceAllIn);
            }
        }
        // The local master's network id lets the race mark this player's own tickets; 0 is used
        // without an identity.
        var id = master.GetComponent<NetworkIdentity>(); uint mine = id == null ? 0u : id.netId.Value;
        activeRace.ControlState(raceLane, raceWager, master.money, mine,
            Plugin.Waiting ? "Waiting for host…" : raceMessage);
        if (raceViewStatus) raceViewStatus.text = activeRace.ClockText;
    }

    void CloseRaceOverlay()
    {
        activeRace = null;
        if (racePanel) { ReleaseCasinoFocus(racePanel); racePanel.SetActive(false); }
    }

    /// <summary>
    /// Seat ids in table snapshots are compared against this netId value; with no local master it
    /// is 0.
    /// </summary>
    uint MyId => CasinoPlugin.LocalMaster
        ? CasinoPlugin.LocalMaster.GetComponent<NetworkIdentity>().netId.Value : 0;
    CasinoSeat MySeat => CasinoPlugin.LocalMaster && CasinoPlugin.LocalMaster.GetBody()
        ? CasinoPlugin.LocalMaster.GetBody().GetComponent<CasinoSeat>() : null;

    internal bool IsSharedTableOpen(TableKind kind) =>
        tablePanel && tablePanel.activeSelf && selectedTable == kind;

    /// <summary>
    /// Resets all draft and card bookkeeping. The -1 revisions force the first snapshot to redraw,
    /// and roulette starts in top view. The panel's card layer and control frame are built once.
    /// Joining is requested from the host right after the first draw.
    /// </summary>
    internal void OpenSharedTable(TableKind kind)
    {
        if (!Init()) return;
        Close();
        selectedTable = kind;
        topTableView = kind == TableKind.Roulette; tableBet = Mathf.Clamp(tableBet, Plugin.MinimumBet, Plugin.MaximumBet);
        if (!tablePanel)
        {
            tablePanel = Rect(canvasRoot.transform, "SharedTableOverlay").gameObject;
            Stretch((RectTransform)tablePanel.transform);
            tablePanel.SetActive(false);
            tablePanel.AddComponent<MPEventSystemProvider>().fallBackToMainEventSystem = true;
            tablePanel.AddComponent<CursorOpener>();
            sharedCardLayer = Rect(tablePanel.transform, "SharedHandCards");
            Stretch(sharedCardLayer);
            tableFrame = Rect(tablePanel.transform, "IntegratedTableControls");
            Stretch(tableFrame);
        }
        tablePanel.SetActive(true);
        tableDrawnRevision = -1; tableDraftRound = -1; sharedCardRound = -1;
        draftDirty = betInFlight = tableAllIn = false; draftVersion = sentDraftVersion = 0; tableDraft.Clear();
        sharedCardValues.Clear();
        tableMessage = kind == TableKind.Roulette
            ? "Choose a chip · Click felt to add gold · Right-click to remove"
            : "Choose a chip · Add gold or click your chip on the table · Right-click to remove";
        DrawTableControls();
        Plugin.Send(ActionKind.TableJoin, 0, 0, 0, null, kind);
    }

    /// <summary>
    /// Clears the world table's chip preview and hover either way. Only when the panel was open and
    /// leave is true does it close the gate and ask the host to remove the player.
    /// </summary>
    internal void CloseSharedTable(bool leave = true)
    {
        bool wasOpen = tablePanel && tablePanel.activeSelf;
        if (wasOpen) CloseWagerDialog();
        if (wasOpen && leave) interactionGate.Close(Time.unscaledTime);
        if (Plugin) { Plugin.TableObject(selectedTable)?.PreviewChips(0, null); Plugin.TableObject(selectedTable)?.HoverSpot(-1, -1); }
        draftDirty = betInFlight = false; ClearSharedCards();
        if (tablePanel) { ReleaseCasinoFocus(tablePanel); tablePanel.SetActive(false); }
        if (wasOpen && leave && Plugin && CasinoPlugin.InBazaar) Plugin.RequestTableExit(selectedTable);
    }

    // The mouse is released when the modal closes, but MPEventSystem keeps its
    // last selected control. Clear the casino's own generated UI so the next
    // world-machine click is not stolen by a button which is no longer open.
    void ReleaseCasinoFocus(GameObject panel)
    {
        if (!panel || !panel.activeInHierarchy) return;
        ClearCasinoSelection(panel);
        if (isActiveAndEnabled) StartCoroutine(ClearSelectionAfterClick(panel));
    }

    void ClearCasinoSelection(GameObject panel)
    {
        if (!panel) return;
        foreach (var eventSystem in MPEventSystem.readOnlyInstancesList)
        {
            var selected = eventSystem.currentSelectedGameObject;
            if (selected && selected.transform.IsChildOf(panel.transform))
                eventSystem.SetSelectedObject(null);
        }
    }

    IEnumerator ClearSelectionAfterClick(GameObject panel)
    {
        yield return null;
        if (panel && !panel.activeInHierarchy) ClearCasinoSelection(panel);
    }

    /// <summary>
    /// Settles a draft send. "Table updated." leaves the draft dirty only if edits happened after
    /// the send: sending version 3 and clicking again makes version 4, so the reply triggers
    /// another send. A busy reply resends after 0.35 s. Any other reply drops the draft, so the
    /// redraw reloads it from the snapshot.
    /// </summary>
    internal void TableResponse(string message)
    {
        if (!tablePanel || !tablePanel.activeSelf) return;
        tableMessage = message;
        if (betInFlight)
        {
            betInFlight = false;
            if (message == "Table updated.")
            {
                draftDirty = draftVersion != sentDraftVersion;
                tableMessage = "Chips placed. The countdown starts with the first chip.";
            }
            else if (message == "Please wait for the current action.")
            { draftDirty = true; nextDraftSubmit = Time.unscaledTime + .35f; }
            else draftDirty = false;
        }
        var snapshot = Plugin.Snapshot(selectedTable);
        if (selectedTable == TableKind.Blackjack && message == "Table updated." && snapshot?.phase == TablePhase.Betting)
            tableMessage = "Gold on table: " + (snapshot.seats.FirstOrDefault(s => s.id == MyId)?.wager ?? 0).ToString("N0") + " · Add more until betting closes";
        // True when a blackjack round past betting has already been drawn at this revision; only
        // the notice and button states update then.
        bool blackjackInProgress = selectedTable == TableKind.Blackjack && snapshot != null &&
            snapshot.phase != TablePhase.Betting && tableDrawnRevision == snapshot.revision;
        // An informational phase or wager response must not destroy a focused
        // Double/Hit button between the client's click and the authoritative
        // server result. A real State transition redraws the buttons below.
        if (blackjackInProgress)
        {
            if (tableNotice) tableNotice.text = tableMessage;
            foreach (var state in sharedButtons)
                if (state.button) state.button.interactable = state.enabled && (state.local || !Plugin.Waiting);
        }
        else DrawTableControls();
    }

    /// <summary>
    /// Drops local draft state so the redraw reloads chips from the last snapshot.
    /// </summary>
    internal void SharedRequestTimedOut()
    {
        if (!tablePanel || !tablePanel.activeSelf) return;
        betInFlight = draftDirty = false;
        tableMessage = "Host did not respond. Chips refreshed from the last server state; check all players use the same Casino version.";
        DrawTableControls();
    }

    /// <summary>
    /// Redraws only for the open table kind, and only when the revision differs from the one last
    /// drawn.
    /// </summary>
    internal void ReceiveTable(TableSnapshot snapshot)
    {
        if (IsSharedTableOpen((TableKind)snapshot.kind) && tableDrawnRevision != snapshot.revision) DrawTableControls();
    }

    /// <summary>
    /// Handles the shared table after Update. It closes outside the bazaar, handles Escape, and
    /// refreshes wallet, seat view and clock. Pointer interaction runs only while seated during
    /// betting: blackjack hovers the player's own bet area and edits the wager, while roulette
    /// hovers and edits felt spots. Pending draft edits are sent at most one request at a time.
    /// </summary>
    void LateUpdate()
    {
        if (!tablePanel || !tablePanel.activeSelf) return;
        if (!CasinoPlugin.InBazaar || !Plugin) { CloseSharedTable(); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) { CloseFromEscape(); return; }
        var snapshot = Plugin.Snapshot(selectedTable);
        var mine = snapshot?.seats.FirstOrDefault(s => s.id == MyId);
        if (MySeat) MySeat.TopView = topTableView;
        if (tableWallet) tableWallet.text = "Gold: " + (CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.money.ToString("N0") : "—");
        if (snapshot != null && tableClock)
        {
            float seconds = Plugin.TableTimeLeft(selectedTable);
            // Betting shows a countdown, or a prompt until the first wager starts the clock.
            // Playing shows the ball timer or whose turn it is, and results show the time until
            // the next round.
            tableClock.text = snapshot.phase == TablePhase.Betting
                ? seconds > 0 ? "BETS CLOSE IN " + Mathf.CeilToInt(seconds) + "s"
                  : betInFlight || draftDirty ? "PLACING CHIPS…" : "Place a wager to start the 15s countdown"
                : snapshot.phase == TablePhase.Playing
                    ? selectedTable == TableKind.Roulette ? "BALL SPINNING · " + Mathf.CeilToInt(seconds) + "s"
                      : (snapshot.turn == MyId ? "YOUR TURN" : "Turn: " + snapshot.seats.FirstOrDefault(s => s.id == snapshot.turn)?.name) + " · " + Mathf.CeilToInt(seconds) + "s"
                : "Next round in " + Mathf.CeilToInt(seconds) + "s";
        }
        if (mine is not { seated: true } || snapshot.phase != TablePhase.Betting)
        { Plugin.TableObject(selectedTable)?.HoverSpot(-1, -1); return; }
        bool pointerOverUi = WagerDialogOpen || MPEventSystem.readOnlyInstancesList.Any(e => e && e.IsPointerOverGameObject());
        // Prefers the scene camera of the rig following the local body, falling back to
        // Camera.main.
        var camera = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.targetBody == (CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster.GetBody() : null))?.sceneCam ?? Camera.main;
        var table = Plugin.TableObject(selectedTable);
        if (selectedTable == TableKind.Blackjack)
        {
            bool overBet = camera && table && !pointerOverUi && table.TryBlackjackBetRay(camera.ScreenPointToRay(Input.mousePosition), mine.slot);
            // Hover id 100 plus the seat slot highlights this player's blackjack bet area.
            table?.HoverSpot(overBet ? 100 + mine.slot : -1, -1);
            if (overBet && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
                ChangeBlackjackWager(Input.GetMouseButtonDown(1));
            return;
        }
        if (camera && table && !pointerOverUi && table.TryBetRay(camera.ScreenPointToRay(Input.mousePosition), out var choice, out var number))
        {
            table.HoverSpot(choice, number);
            if (tableHover) tableHover.text = RouletteLayout.Name(choice, number) + " · Click +" + tableBet + " gold · Right-click −" + tableBet + " · On spot: " + (tableDraft.FirstOrDefault(b => b.choice == choice && b.number == number)?.amount ?? 0);
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) EditTableChip(choice, number, Input.GetMouseButtonDown(1));
        }
        else
        {
            table?.HoverSpot(-1, -1);
            if (tableHover) tableHover.text = "Click felt: place chip · Right-click: remove chip · No confirmation needed";
        }
        // Batch the edit stream as discrete clicks, never per-frame mouse motion.
        if (draftDirty && !betInFlight && !Plugin.Waiting && Time.unscaledTime >= nextDraftSubmit)
        {
            // Records which edit count this send covers, so TableResponse can tell whether newer
            // clicks still need sending.
            betInFlight = true; sentDraftVersion = draftVersion;
            nextDraftSubmit = Time.unscaledTime + .22f;
            Plugin.Send(ActionKind.TableBet, 0, 0, 0, CopyDraft(), selectedTable, tableAllIn);
        }
    }

    /// <summary>
    /// Fresh copies, so later draft edits don't change the objects passed to Send or PreviewChips.
    /// </summary>
    RouletteBet[] CopyDraft() => tableDraft.Select(b => new RouletteBet { choice = b.choice, number = b.number, amount = b.amount }).ToArray();

    /// <summary>
    /// All In replaces the whole draft with one bet worth the full budget. Remove takes one chip
    /// size off and drops the stake once it falls below the minimum; for example, 30 on a spot with
    /// chip 25 and minimum 10 leaves 5, which is removed. Add checks the new total against the
    /// maximum and the wallet plus gold already on the table. Every accepted edit bumps the version
    /// for LateUpdate to send.
    /// </summary>
    void EditTableChip(int choice, int number, bool remove)
    {
        var mine = Plugin.Snapshot(selectedTable)?.seats.FirstOrDefault(s => s.id == MyId);
        var bet = tableDraft.FirstOrDefault(b => b.choice == choice && b.number == number);
        if (!remove && tableAllIn)
        {
            ulong total = TableBudget();
            if (total == 0 || total > (ulong)Plugin.MaximumBet)
            { tableMessage = "All In exceeds the table limit or your wallet is empty."; DrawTableControls(); return; }
            tableDraft.Clear(); bet = new() { choice = choice, number = number, amount = (int)total }; tableDraft.Add(bet);
        }
        else if (remove)
        {
            tableAllIn = false;
            if (bet == null) return;
            bet.amount = Math.Max(0, bet.amount - tableBet);
            if (bet.amount < Plugin.MinimumBet) tableDraft.Remove(bet);
        }
        else
        {
            long total = tableDraft.Sum(b => b.amount) + tableBet;
            if (total > Plugin.MaximumBet || (ulong)total > (ulong)CasinoPlugin.LocalMaster.money + (uint)(mine?.wager ?? 0))
            { tableMessage = "Insufficient gold or table limit reached."; DrawTableControls(); return; }
            if (bet == null) tableDraft.Add(bet = new() { choice = choice, number = number });
            bet.amount += tableBet;
        }
        draftVersion++; draftDirty = true;
        tableMessage = RouletteLayout.Name(choice, number) + ": " + (bet?.amount ?? 0) + " gold · sending to host…";
        DrawTableControls();
    }

    void ChangeBlackjackWager(bool remove)
    {
        if (Plugin.Waiting) return;
        tableAllIn = false;
        var snapshot = Plugin.Snapshot(TableKind.Blackjack);
        var mine = snapshot?.seats.FirstOrDefault(s => s.id == MyId);
        if (mine is not { seated: true } || snapshot.phase != TablePhase.Betting) return;
        try
        {
            // WagerRules.Edit returns the new total wager; any exception it throws has its message
            // shown. The absolute target is sent, not the difference.
            int target = WagerRules.Edit(mine.wager, tableBet, remove, Plugin.MinimumBet, Plugin.MaximumBet, CasinoPlugin.LocalMaster.money);
            if (target == mine.wager) return;
            TableAction(ActionKind.TableBet, target, (remove ? "Refunding " : "Adding ") + Math.Abs(target - mine.wager).ToString("N0") + " gold…");
        }
        catch (Exception exception) { tableMessage = exception.Message; DrawTableControls(); }
    }

    /// <summary>
    /// Local buttons stay usable while waiting; the others are disabled as soon as the send makes
    /// Plugin.Waiting true.
    /// </summary>
    void TableAction(ActionKind action, int wager = 0, string message = null)
    {
        if (Plugin.Waiting) return;
        tableAllIn = false;
        tableMessage = message ?? "Processing…";
        if (tableNotice) tableNotice.text = tableMessage;
        Plugin.Send(action, wager, 0, 0, null, selectedTable);
        foreach (var state in sharedButtons) if (state.button) state.button.interactable = state.enabled && (state.local || !Plugin.Waiting);
    }

    /// <summary>
    /// Rebuilds every table control from the latest snapshot. The draft reloads from the host's
    /// bets when the round changes or no local edits are pending, so unsent clicks survive redraws
    /// within a round. The world table previews the draft only while betting with edits pending.
    /// Unseated players get a join view, blackjack has its own layout, and roulette gets chip
    /// controls.
    /// </summary>
    void DrawTableControls()
    {
        if (!tablePanel || !tablePanel.activeSelf) return;
        tableBet = Mathf.Clamp(tableBet, Plugin.MinimumBet, Plugin.MaximumBet);
        foreach (Transform child in tableFrame) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
        sharedButtons.Clear(); tableHover = null;

        var snapshot = Plugin.Snapshot(selectedTable);
        tableDrawnRevision = snapshot?.revision ?? -1;
        var mine = snapshot?.seats.FirstOrDefault(s => s.id == MyId);
        if (snapshot != null && (snapshot.round != tableDraftRound || (!draftDirty && !betInFlight)))
        {
            tableDraft.Clear();
            if (mine?.bets != null) foreach (var bet in mine.bets)
                tableDraft.Add(new() { choice = bet.choice, number = bet.number, amount = bet.amount });
            tableDraftRound = snapshot.round; draftDirty = false;
        }
        Plugin.TableObject(selectedTable)?.PreviewChips(MyId,
            snapshot is { phase: TablePhase.Betting } && (draftDirty || betInFlight) ? CopyDraft() : null);
        PlaceText(selectedTable.ToString().ToUpperInvariant(), 30, Gold, .3f, .945f, .7f, .99f);
        tableWallet = PlaceText("Gold: —", 22, Gold, .025f, .93f, .19f, .98f);
        tableClock = PlaceText("Connecting to host…", 23, Color.white, .23f, .887f, .77f, .941f);
        TableButton(tableFrame, topTableView ? "Seat View" : "Top View", .79f, .93f, .88f, .98f, () => {
            topTableView = !topTableView; if (MySeat) MySeat.TopView = topTableView; DrawTableControls(); }, true, true);
        TableButton(tableFrame, "Stand up / Exit", .895f, .93f, .985f, .98f, () => CloseSharedTable(), true, true);
        tableNotice = PlaceText(tableMessage, 18, Color.white, .2f, .009f, .8f, .052f);

        if (mine is not { seated: true })
        {
            ClearSharedCards();
            PlaceText("Watch the table. Join when betting opens.", 23, Gold, .25f, .1f, .75f, .17f);
            TableButton(tableFrame, "Join next round", .42f, .05f, .58f, .1f, () => TableAction(ActionKind.TableJoin), snapshot?.phase == TablePhase.Betting);
            return;
        }
        if (selectedTable == TableKind.Blackjack) { DrawSharedBlackjack(snapshot, mine); return; }
        // While betting, "On table" shows the local draft total; otherwise it shows the wager the
        // host holds.
        bool canChoose = snapshot.phase == TablePhase.Betting;
        PlaceText(snapshot.phase == TablePhase.Results
            ? "NUMBER " + snapshot.number + " · Returned " + mine.payout.ToString("N0") + " gold · Net " + (mine.payout - mine.wager).ToString("+0;-0;0")
            : "On table: " + (canChoose ? tableDraft.Sum(b => b.amount) : mine.wager).ToString("N0") + " gold", 24, Gold, .23f, .105f, .77f, .15f);
        if (canChoose)
        {
            TableWager(.18f, .055f, .62f);
            // Spin now needs a wager the host already holds and no unsent or in-flight edits.
            TableButton(tableFrame, "Spin now", .64f, .055f, .74f, .105f, () => TableAction(ActionKind.TableStart),
                mine.wager > 0 && !draftDirty && !betInFlight, false, true);
            // Empties the draft and marks it dirty, so LateUpdate sends an empty bet list.
            TableButton(tableFrame, "Refund all", .755f, .055f, .87f, .105f, () => {
                tableDraft.Clear(); draftVersion++; draftDirty = true; tableMessage = "Refund requested…"; DrawTableControls(); }, true, true);
            tableHover = PlaceText("Click felt: place chip · Right-click: remove chip · No confirmation needed", 18, Color.white, .22f, .15f, .78f, .19f);
        }
    }

    /// <summary>
    /// Card images reset on each new round and during betting. Play shows the dealer's visible
    /// value plus "?" for hidden cards, one or two player hands, and action buttons. Double needs
    /// exactly two cards, no split aces and a wallet covering the active hand's wager. Split needs
    /// matching card % 13 values and no second hand; for example, 9 and 22 both give 9.
    /// </summary>
    void DrawSharedBlackjack(TableSnapshot snapshot, TableSeatState mine)
    {
        if (sharedCardRound != snapshot.round) { ClearSharedCards(); sharedCardRound = snapshot.round; }
        string table = string.Join("\n", snapshot.seats.Select(s => (s.id == snapshot.turn ? "▶ " : "") + s.name + " · " + s.wager));
        PlaceText(table, 18, Muted, .015f, .53f, .17f, .83f).enableWordWrapping = true;
        if (snapshot.phase == TablePhase.Betting)
        {
            ClearSharedCards();
            PlaceText("Gold on table: " + mine.wager.ToString("N0"), 25, Gold, .3f, .155f, .7f, .2f);
            TableWager(.18f, .055f, .62f);
            TableButton(tableFrame, "Add " + tableBet.ToString("N0") + " gold", .64f, .055f, .755f, .105f,
                () => ChangeBlackjackWager(false), mine.wager + (long)tableBet <= Plugin.MaximumBet && CasinoPlugin.LocalMaster.money >= (uint)tableBet, false, true);
            // Sends TableBet with the default zero wager, which asks the host to return the whole
            // stake.
            TableButton(tableFrame, "Refund all", .77f, .055f, .88f, .105f, () => TableAction(ActionKind.TableBet), mine.wager > 0);
            // Deal now is enabled only once every seated player has a wager.
            TableButton(tableFrame, "Deal now", .43f, .108f, .57f, .153f, () => TableAction(ActionKind.TableStart), snapshot.seats.All(s => s.wager > 0));
            return;
        }
        int[] dealerCards = snapshot.dealer ?? Array.Empty<int>();
        bool hidden = dealerCards.Any(card => card < 0);
        PlaceText("Total wager paid: " + mine.wager.ToString("N0") + " gold", 20, Gold, .02f, .87f, .22f, .92f);
        PlaceText("DEALER · " + (hidden ? Games.Value(dealerCards.Where(card => card >= 0)) + " + ?"
            : Games.Value(dealerCards)), 22, Gold, .3f, .845f, .7f, .885f);
        SharedCardRow("dealer", dealerCards, .5f, .68f, .56f);
        bool hasSecondHand = mine.secondCards is { Length: > 0 };
        bool canPlay = snapshot.phase == TablePhase.Playing && snapshot.turn == MyId && !mine.done;
        if (hasSecondHand)
        {
            PlaceText((mine.activeHand == 0 && canPlay ? "▶ " : "") + "HAND 1 · "
                + mine.total + " · " + mine.handWager + " gold", 23, mine.activeHand == 0 ? Gold : Color.white, .18f, .325f, .45f, .38f);
            PlaceText((mine.activeHand == 1 && canPlay ? "▶ " : "") + "HAND 2 · "
                + mine.secondTotal + " · " + mine.secondWager + " gold", 23, mine.activeHand == 1 ? Gold : Color.white, .47f, .325f, .75f, .38f);
            SharedCardRow("first", mine.cards, .32f, .135f, .28f);
            SharedCardRow("second", mine.secondCards, .62f, .135f, .28f);
        }
        else
        {
            PlaceText("YOUR HAND · " + mine.total + " · " + mine.wager + " gold", 24, Gold, .25f, .325f, .75f, .38f);
            SharedCardRow("first", mine.cards, .5f, .135f, .55f);
        }

        int[] activeCards = mine.activeHand == 1 ? mine.secondCards : mine.cards;
        int activeWager = mine.activeHand == 1 ? mine.secondWager : mine.handWager;
        bool firstTwo = activeCards != null && activeCards.Length == 2;
        bool canSplit = firstTwo && !hasSecondHand && activeCards[0] % 13 == activeCards[1] % 13;
        bool splitAces = hasSecondHand && mine.cards[0] % 13 == 0;
        TableButton(tableFrame, "Hit", .81f, .325f, .93f, .38f, () => TableAction(ActionKind.TableHit), canPlay, false, true);
        TableButton(tableFrame, "Stand", .81f, .26f, .93f, .315f, () => TableAction(ActionKind.TableStand), canPlay);
        TableButton(tableFrame, "Double +" + activeWager, .81f, .195f, .93f, .25f, () => TableAction(ActionKind.TableDouble),
            canPlay && firstTwo && !splitAces && CasinoPlugin.LocalMaster.money >= (uint)activeWager);
        TableButton(tableFrame, "Split +" + activeWager, .81f, .13f, .93f, .185f, () => TableAction(ActionKind.TableSplit),
            canPlay && canSplit && CasinoPlugin.LocalMaster.money >= (uint)activeWager);
        if (snapshot.phase == TablePhase.Results)
            PlaceText(mine.result + " · Returned " + mine.payout + " · Net " + (mine.payout - mine.wager).ToString("+0;-0;0"),
                24, mine.payout > mine.wager ? Gold : Color.white, .18f, .06f, .78f, .12f);
        else PlaceText(canPlay ? "25 seconds per hand · Use the buttons beside your cards"
            : "Watch the dealer and other players while waiting for your turn", 18, Muted, .22f, .07f, .77f, .12f);
    }

    /// <summary>
    /// Spacing is min(.056, (width − .052)/(n − 1)), centred on centre. For example, width .55 with
    /// 3 cards gives .056, so cards sit at −.056, 0 and +.056. Images are reused per key and only
    /// changed cards animate, each delayed by .055 s per index. An unseen slot reads old as 0, so
    /// it deals without a flip.
    /// </summary>
    void SharedCardRow(string key, int[] cards, float centre, float y, float width)
    {
        if (cards == null || cards.Length == 0) return;
        float overlap = Mathf.Min(.056f, (width - .052f) / Math.Max(1, cards.Length - 1));
        for (int card = 0; card < cards.Length; card++)
        {
            float x = centre + (card - (cards.Length - 1) * .5f) * overlap;
            string slotKey = key + card;
            if (!sharedCardImages.TryGetValue(slotKey, out var image) || !image)
                sharedCardImages[slotKey] = image = Artwork(sharedCardLayer, "SharedPlayingCard", cards[card] < 0 ? "back" : "card" + cards[card]);
            Anchors(image.rectTransform, x - .026f, y, x + .026f, y + .185f);
            bool changed = !sharedCardValues.TryGetValue(slotKey, out var old) || old != cards[card];
            sharedCardValues[slotKey] = cards[card];
            if (changed) StartCoroutine(SharedDealCard(image, cards[card], old < 0, card * .055f));
        }
    }

    void ClearSharedCards()
    {
        foreach (var image in sharedCardImages.Values) if (image) { image.gameObject.SetActive(false); Destroy(image.gameObject); }
        sharedCardImages.Clear(); sharedCardValues.Clear();
    }

    /// <summary>
    /// Starts face down at zero scale, waits its stagger delay, then slides in over 0.45 s from a
    /// (+120, +75) offset with cubic ease-out. When flipping, the x scale runs |2p − 1| so the card
    /// turns over. The face shows after the halfway point and is set once more at the end.
    /// </summary>
    IEnumerator SharedDealCard(Image image, int card, bool flip, float delay)
    {
        var rect = image.rectTransform;
        var home = rect.anchoredPosition;
        image.sprite = art.Get("back");
        rect.localScale = Vector3.zero;
        for (float time = 0; time < delay; time += Time.unscaledDeltaTime) { if (!image) yield break; yield return null; }
        for (float time = 0; time < .45f; time += Time.unscaledDeltaTime)
        {
            if (!image) yield break;
            float progress = Mathf.Clamp01(time / .45f); float ease = 1 - Mathf.Pow(1 - progress, 3);
            rect.anchoredPosition = home + new Vector2(120 * (1 - ease), 75 * (1 - ease));
            rect.localScale = new Vector3(flip ? Mathf.Abs(progress * 2 - 1) : ease, ease, 1);
            if (progress > .5f) image.sprite = art.Get(card < 0 ? "back" : "card" + card);
            yield return null;
        }
        if (image) { rect.anchoredPosition = home; rect.localScale = Vector3.one; image.sprite = art.Get(card < 0 ? "back" : "card" + card); }
    }

    TextMeshProUGUI PlaceText(string text, float size, Color color, float x0, float y0, float x1, float y1)
    { var label = Label(tableFrame, text, size, color); Anchors(label.rectTransform, x0, y0, x1, y1); return label; }

    /// <summary>
    /// The − and + buttons step the chip by the table minimum within limits. Two denomination
    /// buttons come from WagerRules, with the current one styled primary, followed by Custom and
    /// All In. For example, with minimum 10, − from 15 gives 10, and from 10 it is disabled.
    /// </summary>
    void TableWager(float x, float y, float end)
    {
        float width = end - x;
        int minimum = Plugin.MinimumBet, maximum = Plugin.MaximumBet;
        TableButton(tableFrame, "−", x, y, x + width * .07f, y + .05f, () => {
            tableAllIn = false; tableBet = Math.Max(minimum, tableBet - minimum); DrawTableControls(); }, tableBet > minimum, true);
        PlaceText("Chip: " + tableBet.ToString("N0") + " gold", 20, Gold, x + width * .075f, y, x + width * .28f, y + .05f);
        TableButton(tableFrame, "+", x + width * .29f, y, x + width * .36f, y + .05f, () => {
            tableAllIn = false; tableBet = (int)Math.Min(maximum, tableBet + (long)minimum); DrawTableControls(); }, tableBet < maximum, true);
        // Denominations adapt to server limits; they are not hard-coded
        // values that break when the minimum is raised.
        int[] choices = WagerRules.Denominations(minimum, maximum).Take(2).ToArray();
        for (int i = 0; i < choices.Length; i++)
        { int value = choices[i]; float left = .38f + i * .13f;
            TableButton(tableFrame, value.ToString("N0"), x + width * left, y, x + width * (left + .12f), y + .05f,
                () => { tableAllIn = false; tableBet = value; DrawTableControls(); },
                value >= Plugin.MinimumBet && value <= Plugin.MaximumBet, true, tableBet == value); }
        TableButton(tableFrame, "Custom", x + width * .65f, y, x + width * .83f, y + .05f, OpenTableAmount, true, true);
        TableButton(tableFrame, "All In", x + width * .84f, y, end, y + .05f, ChooseTableAllIn, true, true, tableAllIn);
    }

    /// <summary>
    /// Each button is recorded in sharedButtons with its enabled and local flags. Local buttons
    /// ignore Plugin.Waiting, so view and chip-size controls keep working during a request.
    /// </summary>
    Button TableButton(Transform parent, string text, float x0, float y0, float x1, float y1, Action action, bool enabled, bool local = false, bool primary = false)
    {
        var rect = Rect(parent, "SharedTableButton"); Anchors(rect, x0, y0, x1, y1);
        var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.08f, .14f, .18f, .9f);
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image;
        button.interactable = enabled && (local || !Plugin.Waiting); button.onClick.AddListener(() => action());
        sharedButtons.Add((button, enabled, local));
        var label = Label(rect, text, 21, Color.white); Anchors(label.rectTransform, .055f, .06f, .945f, .94f);
        label.enableWordWrapping = false; label.enableAutoSizing = true; label.fontSizeMin = 14; label.fontSizeMax = 21;
        TableButtonStyle.Apply(button, image, label, primary);
        return button;
    }

    /// <summary>
    /// One slot reel: the sliding strip moved during spins and its three symbol images, from top to
    /// bottom rows.
    /// </summary>
    sealed class ReelView
    {
        internal RectTransform strip;
        internal readonly List<Image> symbols = new();
    }
}
