/*
 * Runs a casino inside the Bazaar stage in which the host makes every decision about gold: the
 * host builds a lounge with shared blackjack and roulette tables, slot machines, a case machine, a
 * crab race and a broker NPC, and resolves all wagers there. Clients send CasinoRequest messages
 * on the configured MessageId. Process checks them against the per-master Session, changes gold,
 * and answers on MessageId+1. Table, slot and race snapshots go to every client on MessageId+2,
 * and ApplyTableSnapshot also rebuilds the lounge on clients. Update drives the frame loop:
 * handler registration, run and scene resets through ClearTables, ticking of tables, races and
 * cases, and the client's six-second reply timeout. Hooks freeze bodies that are seated or busy in
 * a casino screen, and block outside teleports of seated bodies.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BazaarCasino;

[BepInPlugin("local.norveren.bazaarcasino", "Bazaar Casino", "1.11.0")]
public sealed class CasinoPlugin : BaseUnityPlugin {
    /// <summary>
    /// Host-side state for each master: the duplicate-request guard, the action cooldown and the
    /// pending case redemption. It is emptied whenever the run changes or the Bazaar is left, and a
    /// new Session is created on that master's next request.
    /// </summary>
    readonly Dictionary<CharacterMaster, Session> sessions = new();
    /// <summary>
    /// Network clients that already have the reply and broadcast handlers registered, so each
    /// client is registered once. Clients that drop out of NetworkClient.allClients are removed
    /// each frame.
    /// </summary>
    readonly HashSet<UnityEngine.Networking.NetworkClient> clients = new();
    /// <summary>
    /// Seeded from the hash of a fresh GUID. It rolls slot reels, case rewards, table shuffles and
    /// results, and the race seed, all on the host.
    /// </summary>
    readonly System.Random rng = new(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Sale price config for each item tier. SalePrice treats a tier missing from this map the same
    /// as a configured 0: the item cannot be sold.
    /// </summary>
    readonly Dictionary<ItemTier, ConfigEntry<int>> salePrices = new();
    ConfigEntry<bool> keepBazaarGold;
    internal static CasinoPlugin Instance;
    void ConfigureBazaarWallet() {
        keepBazaarGold = Config.Bind("Economy", "KeepGoldOnBazaarEntry", true,
            "Preserve run gold when travelling to the Bazaar, without converting it to XP. Bigger Bazaar may still manage its own transfer. Other stage exits retain native money conversion.");
        On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate += PreserveBazaarGold;
    }
    /// <summary>
    /// Replaces the money-to-experience converter's FixedUpdate. When this instance is the server,
    /// the option is on, and the attached exit leads to the bazaar scene, the component is
    /// destroyed before it runs, so run gold reaches the Bazaar untouched. Every other exit runs
    /// the original conversion.
    /// </summary>
    void PreserveBazaarGold(On.RoR2.ConvertPlayerMoneyToExperience.orig_FixedUpdate orig, ConvertPlayerMoneyToExperience self) {
        var exit = self.GetComponent<SceneExitController>();
        if (NetworkServer.active && keepBazaarGold.Value && exit && exit.destinationScene && exit.destinationScene.baseSceneName == "bazaar") {
            Destroy(self);
            return;
        }
        orig(self);
    }
    void StopBazaarWallet() => On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate -= PreserveBazaarGold;
    ConfigEntry<int> minBet, maxBet;
    ConfigEntry<float> loungeBrightness;
    ConfigEntry<KeyCode> closeKey;
    ConfigEntry<bool> scaledPrices;
    ConfigEntry<int> requestMessageId;
    CasinoUI ui;
    bool serverRegistered;
    Run previousRun;
    bool wasBazaar;
    uint requestCounter;
    internal CasinoState State;
    internal bool Waiting;
    float requestStarted;
    /// <summary>
    /// True only while a run exists and the current SceneInfo resolves to the bazaar scene
    /// definition. Almost every casino path checks it first, and leaving the stage turns it false,
    /// which triggers the reset in Update.
    /// </summary>
    internal static bool InBazaar => Run.instance && SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.baseSceneName == "bazaar";
    internal static CharacterMaster LocalMaster => LocalUserManager.GetFirstLocalUser()?.cachedMaster;
    GameObject dealer;
    float nextDealerAttempt;
    ConfigEntry<bool> spawnDealer;
    CasinoSoundtrack soundtrack;
    ConfigEntry<bool> gachaEnabled;
    ConfigEntry<bool> mirrorGreenPrice;
    ConfigEntry<int> gachaBaseCost, commonWeight, uncommonWeight, legendaryWeight;
    ConfigEntry<float> gachaPriceMultiplier;
    bool priceWarning;
    ConfigEntry<int> raceStakeMultiplier;
    /// <summary>
    /// Shared crab race on the host. ClearRace replaces it with a new instance, so never keep a
    /// reference to it across a reset.
    /// </summary>
    SharedCrabRace crabRace = new();
    /// <summary>
    /// Maps race ticket ids to the masters who placed them, so payouts and refunds can credit gold
    /// later. It is emptied when the race returns to betting, and on every reset.
    /// </summary>
    readonly Dictionary<uint, CharacterMaster> raceMasters = new();
    int raceRevision;
    float nextRaceBroadcast;
    /// <summary>
    /// Handle of the PrepareWhenSceneReady coroutine. Null means no poll is running.
    /// PrepareLoadedScene and PrepareSceneDirector test it so that only one poll runs at a time.
    /// </summary>
    Coroutine preparingScene;
    /// <summary>
    /// Handle of the scene whose assets were last warmed. -1 means none, which forces the next
    /// PrepareBazaarNow to warm them again.
    /// </summary>
    int preparedSceneHandle = -1;
    bool sceneVisualWarmed;
    /// <summary>
    /// Table the local player has asked to leave. It stays set, and UpdateTableExit keeps resending
    /// TableLeave, until a host snapshot no longer seats this player there. While it is set, doors
    /// and other tables refuse to open.
    /// </summary>
    TableKind pendingTableExit;
    float nextSeatExit;
    /// <summary>
    /// Host side, keyed by master netId. This holds where each player stood before sitting, so
    /// snapshots can tell clients where to return the body on leave.
    /// </summary>
    readonly Dictionary<uint, Vector3> standingPositions = new();
    /// <summary>
    /// Host-side seat placement for each joined master. It holds the body netId it was computed
    /// for, so a respawned or swapped body is detected and stood up.
    /// </summary>
    readonly Dictionary<uint, SeatAnchor> seatAnchors = new();
    /// <summary>
    /// Client-side CasinoSeat components applied from snapshots, keyed by master netId. Entries can
    /// become destroyed objects, so readers check each seat before use.
    /// </summary>
    readonly Dictionary<uint, CasinoSeat> seatedBodies = new();
    internal float LoungeBrightness => loungeBrightness.Value;
    internal KeyCode CloseKey => closeKey.Value;
    CasinoLounge lounge;
    SharedBlackjack blackjackTable = new();
    SharedRoulette rouletteTable = new();
    readonly Dictionary<TableKind, WorldTable> worldTables = new();
    /// <summary>
    /// Last table snapshot accepted for each kind. On the host it is filled by the local apply in
    /// BroadcastTables, and on clients by the network. Snapshots with a lower revision are
    /// discarded.
    /// </summary>
    internal readonly Dictionary<TableKind, TableSnapshot> tableStates = new();
    /// <summary>
    /// Unscaled time at which each snapshot in tableStates was stored. TableTimeLeft uses it to
    /// count down from the snapshot's remaining time.
    /// </summary>
    readonly Dictionary<TableKind, float> tableReceivedAt = new();
    /// <summary>
    /// Host record of the table kind each master netId has joined. It is the source of the seated
    /// flags in snapshots and of the leave and pruning logic.
    /// </summary>
    readonly Dictionary<uint, TableKind> joinedTables = new();
    /// <summary>
    /// Per-slot-machine arrays, indexed by machine number minus one, for three machines.
    /// slotReadyAt blocks a new spin until the reels finish. slotStartedAt and slotDisplays let
    /// BroadcastTables send the last spin again with its current elapsed time.
    /// </summary>
    readonly float[] slotReadyAt = new float[3];
    readonly float[] slotStartedAt = new float[3];
    readonly TableSnapshot[] slotDisplays = new TableSnapshot[3];
    uint slotSpinCounter;
    int tableRevision;
    float nextTableBroadcast;
    float nextTableSpawn;
    float nextPlacementWarning;
    /// <summary>
    /// Table phases seen on the previous host tick. A change from them makes UpdateTables broadcast
    /// at once instead of waiting out the half-second interval.
    /// </summary>
    TablePhase oldBlackjackPhase, oldRoulettePhase;
    readonly LoungeTravelGate loungeTravel = new();
    /// <summary>
    /// Registers scene and game hooks, then binds config, then adds the UI. The UI is added last,
    /// after CasinoText and all config entries exist, so it can read them as soon as it starts.
    /// </summary>
    void Awake() {
        Instance = this;
        SceneDirector.onPrePopulateSceneServer += PrepareSceneDirector;
        SceneManager.sceneLoaded += PrepareLoadedScene;
        spawnDealer = Config.Bind("Dealer", "Enabled", true, "Spawn an item broker inside the Casino Lounge.");
        On.RoR2.Interactor.AttemptInteraction += InteractWithCasino;
        On.RoR2.PlayerCharacterMasterController.Update += SuppressSeatUpdate;
        On.RoR2.PlayerCharacterMasterController.FixedUpdate += SuppressSeatFixedUpdate;
        On.RoR2.EntityStateMachine.ManagedUpdate += SuppressSeatStateUpdate;
        On.RoR2.EntityStateMachine.ManagedFixedUpdate += SuppressSeatStateFixedUpdate;
        On.RoR2.TeleportHelper.TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool += GuardSeatTeleport;
        On.RoR2.MapZone.TeleportBody += GuardSeatMapZone;
        On.RoR2.UI.MPEventSystem.Update += CasinoEventUpdate;
        // Floor for the live minimum bet. MinimumBet sends it through WagerRules.ScaledMinimum
        // together with the current case price and maxBet.
        minBet = Config.Bind("Economy", "MinimumBet", 10,
            new ConfigDescription("Floor for the live minimum wager. The minimum follows the current scaled Lunar Cache price, capped by MaximumBet.",
                new AcceptableValueRange<int>(1, 10000)));
        maxBet = Config.Bind("Economy", "MaximumBet", 100000,
            new ConfigDescription("Maximum initial wager. Shared blackjack can reserve up to four times this amount with split and doubles.",
                new AcceptableValueRange<int>(10, 1000000)));
        scaledPrices = Config.Bind("Selling", "ScaleWithDifficulty", true,
            "Scale sale prices with Run.GetDifficultyScaledCost, like gold shop costs.");
        ConfigureBazaarWallet();
        CasinoText.Initialize(Config, Info.Location, Logger);
        ConfigureGacha();
        ConfigureRace();
        ConfigureSoundtrack();
        loungeBrightness = Config.Bind("Lighting", "Brightness", 1.30f,
            new ConfigDescription("Local lounge ambient/fill brightness; no shadow cost. Applied only to lounge camera renders.",
                new AcceptableValueRange<float>(0.30f, 3f)));
        closeKey = Config.Bind("Controls", "OpenCasino", KeyCode.F6,
            "Close the active casino interface. Open tables, slot machines and the broker with E.");
        // Base of three message ids: this value for requests, +1 for replies and +2 for the
        // broadcast of table, slot and race snapshots. The range 1000–32000 keeps +2 inside a
        // short.
        requestMessageId = Config.Bind("Network", "MessageId", 28061,
            new ConfigDescription("Reserved request message ID; replies use ID+1. Same value required on all players. Change only if another mod conflicts.",
                new AcceptableValueRange<int>(1000, 32000)));
        // Default base sale values, bound one config entry per tier through Price. The cast
        // numeric tiers get entries like any named tier.
        Price(ItemTier.Tier1, 8); Price(ItemTier.Tier2, 20); Price(ItemTier.Tier3, 100);
        Price(ItemTier.Boss, 50); Price(ItemTier.Lunar, 30);
        Price(ItemTier.VoidTier1, 10); Price(ItemTier.VoidTier2, 25); Price(ItemTier.VoidTier3, 120);
        Price(ItemTier.VoidBoss, 60); Price((ItemTier)11, 30); Price((ItemTier)13, 40);
        Price(ItemTier.AssignedAtRuntime, 4); Price((ItemTier)12, 20);
        ui = gameObject.AddComponent<CasinoUI>();
        Logger.LogInfo("Bazaar Casino loaded. Use E on casino tables, slot machines and the broker; F6 closes the current interface. All transactions are server-authoritative.");
    }
    /// <summary>
    /// Binds one config entry per tier, keyed by the tier's ToString. A value of 0 makes SalePrice
    /// return 0, which hides the tier from SaleList and rejects Sell.
    /// </summary>
    void Price(ItemTier tier, int gold) => salePrices[tier] = Config.Bind("Selling", tier.ToString(), gold, new ConfigDescription("Base sale value for one permanent item; 0 disables selling this tier.", new AcceptableValueRange<int>(0, 1_000_000)));
    /// <summary>
    /// Frame loop. The dealer is spawned at most once every two seconds, and only while the lounge
    /// exists, so a failed spawn is retried without running every frame.
    /// </summary>
    void Update() {
        if (InBazaar && lounge && spawnDealer.Value && !dealer && Time.unscaledTime >= nextDealerAttempt) {
            nextDealerAttempt = Time.unscaledTime + 2f;
            dealer = DealerNPC.Spawn(lounge);
        }
        // Destroys the broker when it no longer belongs: outside the Bazaar, without a lounge, or
        // with the Dealer option off.
        if ((!InBazaar || !lounge || !spawnDealer.Value) && dealer) { Destroy(dealer); dealer = null; }
        // Register only on the logical host. MessageId identifies the request
        // message; ID+2 remains the independent table/race broadcast channel.
        if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler((short)requestMessageId.Value, ReceiveRequest); serverRegistered = true; }
        // Clearing the flag after hosting ends means a later host session registers the request
        // handler again.
        if (!NetworkServer.active) serverRegistered = false;
        // HashSet.Add returns true only for a client not seen before, so each client gets its
        // reply and broadcast handlers once.
        foreach (var client in UnityEngine.Networking.NetworkClient.allClients) if (client != null && clients.Add(client)) {
            client.RegisterHandler((short)(requestMessageId.Value + 1), ReceiveReply);
            client.RegisterHandler((short)(requestMessageId.Value + 2), ReceiveTableReply);
        }
        clients.RemoveWhere(c => !UnityEngine.Networking.NetworkClient.allClients.Contains(c));
        // Reset when the run changes or the Bazaar is left. Stakes are settled only when the same
        // run is leaving the Bazaar. On a new run, the previous run's masters are not paid.
        if (previousRun != Run.instance || (wasBazaar && !InBazaar)) {
            ClearTables(previousRun == Run.instance && wasBazaar);
            sessions.Clear();
        }
        // Host ticks run before previousRun and wasBazaar are updated, so a reset detected above
        // has already emptied the state these ticks read.
        UpdateTableExit();
        UpdateTables();
        UpdateCaseDrops();
        UpdateRace();
        previousRun = Run.instance;
        wasBazaar = InBazaar;
        // Outside the Bazaar, the host-sent limits are cleared as well. Until a new reply arrives,
        // MinimumBet and MaximumBet then fall back to values computed from the local config.
        if (!InBazaar) { ui.Close(); State = null; Waiting = false; serverMinimum = serverMaximum = 0; return; }
        if (Input.GetKeyDown(closeKey.Value)) ui.CloseFromKey();
        // Client-side guard. If no reply arrives within six seconds, Waiting is released, a
        // pending lounge trip is cancelled, and every open screen is told the request timed out.
        if (Waiting && Time.unscaledTime - requestStarted > 6f) {
            Waiting = false;
            if (loungeTravel.Pending) {
                loungeTravel.Cancel();
                ShowLoungeTravelError("Host did not confirm lounge travel. Check that every player uses Bazaar Casino 1.11.0 and the same network MessageId.");
            }
            ui.SharedRequestTimedOut();
            ui.SlotTimedOut();
            ui.CaseTimedOut();
            ui.RaceTimedOut();
            ui.Notify("Host did not respond. Install Bazaar Casino on the host and every player; check the network MessageId matches.");
        }
    }
    /// <summary>
    /// Sends one action for the local master. Waiting allows one request in flight, and
    /// requestCounter gives each request a rising id that the host checks against
    /// Session.lastRequest. On the host the request is processed and delivered in the same call,
    /// without the network.
    /// </summary>
    internal void Send(ActionKind action, int bet = 0, int choice = 0, int number = 0, RouletteBet[] bets = null, TableKind table = TableKind.None, bool allIn = false) {
        var master = LocalMaster; if (!InBazaar || !master || Waiting) return;
        var id = master.GetComponent<NetworkIdentity>(); if (!id) return;
        var request = new CasinoRequest { requestId = ++requestCounter, masterId = id.netId.Value,
            action = action, wager = bet, choice = choice, number = number, bets = bets, table = (byte)table,
            allIn = allIn };
            // BeginLoungeTravel returns at once for non-lounge actions, so it is safe to call for
            // every request. For door actions it records the body and stage that the reply must
            // match.
            BeginLoungeTravel(request, master);
            Waiting = true; requestStarted = Time.unscaledTime;
        if (NetworkServer.active) { Deliver(Process(master, request)); return; }
        var connection = UnityEngine.Networking.NetworkClient.allClients.FirstOrDefault(c => c.isConnected);
        // With no connected client, Waiting is cleared at once, so the UI is not held for the
        // six-second timeout.
        if (connection == null) { Waiting = false; if (loungeTravel.Pending) { loungeTravel.Cancel(); ShowLoungeTravelError("No server connection for lounge travel."); return; } ui.Notify("No server connection."); return; }
        _ = connection.Send((short)requestMessageId.Value, request);
    }
    /// <summary>
    /// Routes interactions with casino objects to the local openers, checked in this order: race,
    /// case machine, slot, door, table, dealer. A target carrying one of these components never
    /// reaches the original interaction, even when the interactor is not the local body. Such calls
    /// simply fail the opener's own checks.
    /// </summary>
    void InteractWithCasino(On.RoR2.Interactor.orig_AttemptInteraction orig, Interactor self, GameObject target) {
        // The casino overlay is a modal interaction surface while open: the local
        // player's interactions with casino objects are ignored until it closes.
        if (ui && self && LocalMaster && self.gameObject == LocalMaster.GetBodyObject() &&
            (ui.IsAnyCasinoOpen || ui.InteractionBlocked) && target &&
            (target.GetComponent<WorldSlotMachine>() || target.GetComponent<WorldCaseMachine>() ||
             target.GetComponent<WorldCrabRace>() || target.GetComponent<WorldTable>() ||
             target.GetComponent<DealerNPC>() || target.GetComponent<CasinoLoungeDoor>()))
            return;
        var slot = target ? target.GetComponent<WorldSlotMachine>() : null;
        var caseMachine = target ? target.GetComponent<WorldCaseMachine>() : null;
        var race = target ? target.GetComponent<WorldCrabRace>() : null;
        if (race) { OpenRace(self, race); return; }
        if (caseMachine) { OpenCaseMachine(self, caseMachine); return; }
        if (slot) { OpenSlotMachine(self, slot); return; }
        var loungeDoor = target ? target.GetComponent<CasinoLoungeDoor>() : null;
        if (loungeDoor) { UseLoungeDoor(self, loungeDoor); return; }
        var table = target ? target.GetComponent<WorldTable>() : null;
        if (table) { OpenTable(self, table); return; }
        if (target && target.GetComponent<DealerNPC>()) { OpenDealer(self, target); return; }
        orig(self, target);
    }
    /// <summary>
    /// The broker opens only for the local body, within 8 units of the NPC, inside the Bazaar, and
    /// when the UI allows a new interaction.
    /// </summary>
    internal void OpenDealer(Interactor activator, GameObject target) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (body && activator && activator.gameObject == body.gameObject && InBazaar && Vector3.Distance(body.corePosition, target.transform.position) < 8f && ui.CanOpenInteraction) ui.OpenBroker();
    }
    internal void OpenSlotMachine(Interactor actor, WorldSlotMachine machine) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (body && actor && actor.gameObject == body.gameObject && InBazaar && ui.CanOpenInteraction && Vector3.Distance(body.corePosition, machine.transform.position) < 8f) ui.OpenSlots(machine);
    }
    /// <summary>
    /// Host handler for client requests. The request is processed only when a NetworkUser on the
    /// same connection owns a master with the requested netId. Otherwise it is dropped without a
    /// reply, and the client times out. Read or processing errors are logged as warnings.
    /// </summary>
    void ReceiveRequest(UnityEngine.Networking.NetworkMessage message) {
        try {
            var request = message.ReadMessage<CasinoRequest>();
            // Accept the request only from the user that owns this connection and the requested master.
            var sender = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.connectionToClient == message.conn && u.master && u.master.GetComponent<NetworkIdentity>().netId.Value == request.masterId);
            if (!sender) return;
            var reply = Process(sender.master, request);
            // Reply even for cooldown rejections so the requesting client can clear its wait guard.
            message.conn.Send((short)(requestMessageId.Value + 1), new CasinoReply { json = JsonUtility.ToJson(reply) });
        } catch (Exception ex) { Logger.LogWarning("Rejected invalid casino request: " + ex.Message); }
    }
    /// <summary>
    /// Client handler for host replies. The CasinoState is carried as JSON inside CasinoReply. If
    /// parsing fails, Waiting is cleared and any pending lounge trip is cancelled, so the client is
    /// not left locked.
    /// </summary>
    void ReceiveReply(UnityEngine.Networking.NetworkMessage message) {
        try { Deliver(JsonUtility.FromJson<CasinoState>(message.ReadMessage<CasinoReply>().json)); }
        catch (Exception ex) {
            Waiting = false;
            if (loungeTravel.Pending) {
                loungeTravel.Cancel();
                ShowLoungeTravelError("Invalid host response for lounge travel. Check matching casino versions.");
            }
            Logger.LogWarning("Invalid casino response: " + ex.Message);
        }
    }
    /// <summary>
    /// Single entry point for replies on both host and client. Wager limits are applied first, then
    /// the reply goes to exactly one consumer: lounge travel, race, table, or the general casino
    /// state.
    /// </summary>
    void Deliver(CasinoState state) {
        Waiting = false;
        // Limits are accepted only if they are positive and ordered, for example min 60 and max
        // 100000. Once stored, they override the locally computed MinimumBet and MaximumBet on a
        // client.
        if (state.minBet > 0 && state.maxBet >= state.minBet) { serverMinimum = state.minBet; serverMaximum = state.maxBet; ui.SetWagerLimits(state.minBet, state.maxBet); }
        if (state.loungeReply) {
            DeliverLoungeTravel(state);
            return;
        }
        // The pending lounge request's id came back without the lounge flag, so the host answered
        // it as a different kind of request. Travel is refused rather than guessed.
        if (loungeTravel.Matches(state.requestId)) {
            loungeTravel.Cancel();
            ShowLoungeTravelError("The host uses an older lounge travel protocol. Update Bazaar Casino to 1.11.0 on every player.");
            return;
        }
        if (state.raceReply) {
            if (state.raceState != null && lounge && lounge.Race) lounge.Race.Receive(state.raceState);
            ui.RaceResponse(state.message);
            return;
        }
        if (state.tableReply) { if (state.tableState != null) ApplyTableSnapshot(state.tableState); ui.TableResponse(state.message); return; }
        State = state; ui.Receive(state);
    }
    /// <summary>
    /// Returns 0 for hidden, unremovable or unpriced items, and for tiers priced at 0. With scaling
    /// off, a Tier2 item sells for its configured 20. With scaling on, the run's difficulty-scaled
    /// cost is used, capped at 100,000,000.
    /// </summary>
    internal int SalePrice(ItemDef def) {
        if (!def || def.hidden || !def.canRemove || !salePrices.TryGetValue(def.tier, out var price) || price.Value <= 0) return 0;
        return scaledPrices.Value && Run.instance ? Math.Min(100_000_000, Run.instance.GetDifficultyScaledCost(price.Value)) : price.Value;
    }
    /// <summary>
    /// Lists permanently held items with a positive sale price. Every item in the catalogue is
    /// scanned on each call, and the result is sent with every reply that is not a table reply.
    /// </summary>
    SaleItem[] SaleList(CharacterMaster master) {
        if (!master.inventory) return Array.Empty<SaleItem>();
        return ItemCatalog.allItemDefs.Where(d => d && master.inventory.GetItemCountPermanent(d.itemIndex) > 0 && SalePrice(d) > 0)
            .Select(d => new SaleItem { index = (int)d.itemIndex, count = master.inventory.GetItemCountPermanent(d.itemIndex), price = SalePrice(d) }).ToArray();
    }
    /// <summary>
    /// Adds gold and saturates at uint.MaxValue instead of wrapping. For example, a wallet of
    /// 4,294,967,000 credited 500 ends at 4,294,967,295. Zero and negative amounts do nothing.
    /// </summary>
    static void Credit(CharacterMaster master, int amount) { if (amount > 0) master.money = (uint)Math.Min(uint.MaxValue, master.money + (ulong)amount); }
    /// <summary>
    /// Host-side validation and execution of one request. The reply flags are set before any check,
    /// so even a rejection is routed to the screen that sent the request. Gold, session cooldowns
    /// and case state change only here and in the tick methods.
    /// </summary>
    CasinoState Process(CharacterMaster master, CasinoRequest request) {
        var state = new CasinoState { requestId = request.requestId, minBet = MinimumBet, maxBet = MaximumBet, loungeReply = IsLoungeAction(request.action),
            tableReply = request.action >= ActionKind.TableJoin && request.action <= ActionKind.TableSplit && !IsLoungeAction(request.action),
            raceReply = request.action == ActionKind.RaceBet };
        if (!NetworkServer.active || !InBazaar || !master || !master.GetBody() || !master.GetBody().healthComponent.alive || SceneExitController.isRunning) {
            state.message = "Casino is only available while alive inside the Bazaar."; return state;
        }
        if (!sessions.TryGetValue(master, out var session)) sessions[master] = session = new();
        string error = null;
        // lastRequest advances before the action is checked, so a request refused by the cooldown
        // still uses up its id. Send always creates a new id for the next attempt.
        if (request.requestId <= session.lastRequest) error = "Duplicate request ignored.";
        else {
            session.lastRequest = request.requestId;
            // The cooldown applies only to real actions. ActionKind.State always gets through and
            // works as a state refresh.
            if (request.action != ActionKind.State && Time.unscaledTime < session.nextAction) error = "Please wait for the current action.";
            else if (request.action > ActionKind.RaceBet) error = "Unknown action.";
            else if (request.action == ActionKind.RaceBet) {
                // Race bets reply with a fresh race snapshot whether they succeed or not, so the
                // desk display catches up either way.
                state.raceReply = true; error = ProcessRace(master, request); state.raceState = MakeRaceSnapshot(); state.message = error ?? "Race wager updated."; session.nextAction = Time.unscaledTime + 0.15f;
            } else if (request.action is ActionKind.LoungeEnter or ActionKind.LoungeExit) {
                error = ProcessLoungeDoor(master, request, state); state.message = error ?? (request.action == ActionKind.LoungeEnter ? "Welcome to the Casino Lounge." : "Returned to Bazaar."); session.nextAction = Time.unscaledTime + 0.4f;
            } else if (request.action >= ActionKind.TableJoin && request.action <= ActionKind.TableSplit) {
                error = ProcessTable(master, request); state.message = error ?? "Table updated.";
                if (worldTables.TryGetValue((TableKind)request.table, out var changed)) state.tableState = MakeSnapshot((TableKind)request.table, changed);
                session.nextAction = Time.unscaledTime + 0.12f;
            } else if (request.action != ActionKind.State && request.action != ActionKind.Sell && HasTableStake(request.masterId)) error = "Finish or cancel your shared table wager first.";
            else if (request.action == ActionKind.CaseRedeem) { error = RedeemCase(master, session, state, request); session.nextAction = Time.unscaledTime + 0.15f; }
            else {
                // Slots requests carry the machine number in number. A failed machine check takes
                // the place of the wager checks below.
                var slotError = request.action == ActionKind.Slots ? ValidateSlotMachine(master.GetBody(), request.number) : null;
                if (slotError != null) error = slotError;
                else if (request.action is ActionKind.Deal or ActionKind.Hit or ActionKind.Stand or ActionKind.Double or ActionKind.Roulette) {
                    // The old private-session table API has been removed from the
                    // live interface. Do not let stale or patched clients bypass the
                    // shared owner/capacity/phase checks with that legacy protocol.
                    error = "Blackjack and roulette are played at the shared tables. Press E at a table.";
                } else if (request.action == ActionKind.Sell && (!dealer || Vector3.Distance(master.GetBody().corePosition, dealer.transform.position) > 8f)) {
                    error = "Talk to the Lunar Broker inside the lounge to sell items.";
                } else if (request.action == ActionKind.Sell) {
                    // For Sell, choice carries the item index. The price is computed again here,
                    // so a price the client shows from an older config is not honoured.
                    var def = ItemCatalog.GetItemDef((ItemIndex)request.choice); int price = SalePrice(def);
                    if (!def || !master.inventory || price <= 0 || master.inventory.GetItemCountPermanent(def.itemIndex) < 1) error = "This item cannot be sold.";
                    else if ((ulong)master.money + (ulong)price > uint.MaxValue) error = "Gold wallet is full.";
                    else { master.inventory.GiveItemPermanent(def.itemIndex, -1); state.game = 4; Credit(master, price); state.message = "Sold 1 " + Language.GetString(def.nameToken) + " for " + price + " gold."; session.nextAction = Time.unscaledTime + 0.2f; }
                } else if (request.action != ActionKind.State) {
                    // Remaining wagered action: slots. The stake is taken first and the payout,
                    // stake times the reel multiplier, is then credited. A 100 stake with
                    // multiplier 0 pays 0, a net of −100, and the same stake with multiplier 5
                    // pays 500, a net of +400.
                    int staked = request.wager;
                    if (!WagerRules.Valid(staked, state.minBet, state.maxBet, master.money, request.allIn)) error = "Wager outside the allowed range or insufficient gold.";
                    else {
                        master.money -= (uint)staked; state.wager = staked;
                        if (request.action == ActionKind.Slots) {
                            state.game = 3; state.reels = new[] { Games.SlotSymbol(rng), Games.SlotSymbol(rng), Games.SlotSymbol(rng) };
                            state.payout = staked * Games.SlotMultiplier(state.reels[0], state.reels[1], state.reels[2]);
                            Credit(master, state.payout); state.message = state.payout > 0 ? "Slots payout!" : "No match";
                            BroadcastSlotResult(request.number, state.reels, state.payout - staked);
                            // The requester's cooldown matches the reel animation time, so the
                            // next spin cannot start before these reels have stopped.
                            session.nextAction = Time.unscaledTime + SpinTiming.Reels;
                        }
                    }
                }
            }
        }
        // An error message wins over the action's own message. gold always reports the wallet
        // after the action.
        state.message = error ?? state.message ?? "Welcome to the Bazaar Casino."; state.gold = master.money;
        if (!state.tableReply) state.items = SaleList(master); // sale inventory touches ItemCatalog and is unused by table actions
        FillCaseState(state, session);
        return state;
    }
    /// <summary>
    /// Removes every hook added in Awake and ConfigureBazaarWallet. ClearTables(false) then
    /// destroys the casino objects without settling stakes.
    /// </summary>
    void OnDestroy() {
        SceneDirector.onPrePopulateSceneServer -= PrepareSceneDirector;
        SceneManager.sceneLoaded -= PrepareLoadedScene;
        StopBazaarWallet();
        StopScenePreparation();
        On.RoR2.Interactor.AttemptInteraction -= InteractWithCasino;
        On.RoR2.PlayerCharacterMasterController.Update -= SuppressSeatUpdate;
        On.RoR2.PlayerCharacterMasterController.FixedUpdate -= SuppressSeatFixedUpdate;
        On.RoR2.EntityStateMachine.ManagedUpdate -= SuppressSeatStateUpdate;
        On.RoR2.EntityStateMachine.ManagedFixedUpdate -= SuppressSeatStateFixedUpdate;
        On.RoR2.TeleportHelper.TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool -= GuardSeatTeleport;
        On.RoR2.MapZone.TeleportBody -= GuardSeatMapZone;
        On.RoR2.UI.MPEventSystem.Update -= CasinoEventUpdate;
        // A run can end while tables are active. Unload every local casino asset
        // immediately instead of relying only on BepInEx plugin-component teardown.
        ClearTables(false);
        if (dealer) Destroy(dealer);
        // The server handler is removed only while this instance is still the server. Otherwise
        // the registration has already ended with the server.
        if (NetworkServer.active && serverRegistered) NetworkServer.UnregisterHandler((short)requestMessageId.Value);
        foreach (var client in clients) if (client != null) {
            client.UnregisterHandler((short)(requestMessageId.Value + 1));
            client.UnregisterHandler((short)(requestMessageId.Value + 2));
        }
        if (ui) ui.Close();
        CasinoArt.ReleaseShared();
        Instance = null;
    }
    /// <summary>
    /// True when the local body's core position is inside the lounge bounds. The Bazaar and lounge
    /// checks come first, so this never queries a destroyed lounge.
    /// </summary>
    internal bool InLounge { get { var body = LocalMaster ? LocalMaster.GetBody() : null; return InBazaar && lounge && body && lounge.Contains(body.corePosition); } }
    void ConfigureSoundtrack() {
        soundtrack = gameObject.AddComponent<CasinoSoundtrack>();
        soundtrack.Configure(
            Config.Bind("Audio", "Enabled", true, "Play the original casino lounge soundtrack while inside the lounge."),
            Config.Bind("Audio", "MusicVolume", 0.40f, new ConfigDescription("Casino BGM volume multiplied by the game's current music volume; fades on entry/exit.", new AcceptableValueRange<float>(0f, 1f)))
        );
    }
    void ConfigureGacha() {
        gachaEnabled = Config.Bind("Gacha", "Enabled", true, "Enable the Lunar Cache machine inside the lounge.");
        mirrorGreenPrice = Config.Bind("Gacha", "MatchBiggerBazaarUncommon", true, "Mirror Bigger Bazaar's green gold-shop price if installed, including its difficulty/scaling settings.");
        gachaBaseCost = Config.Bind("Gacha", "BaseGoldCost", 50, new ConfigDescription("Fallback difficulty-scaled gold cost when Bigger Bazaar pricing is unavailable.", new AcceptableValueRange<int>(1, 1_000_000)));
        gachaPriceMultiplier = Config.Bind("Gacha", "PriceMultiplier", 1f, new ConfigDescription("Multiplier applied after the scaled uncommon/fallback gold price.", new AcceptableValueRange<float>(0.1f, 100f)));
        commonWeight = Config.Bind("Gacha", "CommonWeight", 70, new ConfigDescription("Relative common chance; unavailable tiers are excluded.", new AcceptableValueRange<int>(0, 10_000)));
        uncommonWeight = Config.Bind("Gacha", "UncommonWeight", 27, new ConfigDescription("Relative uncommon chance.", new AcceptableValueRange<int>(0, 10_000)));
        legendaryWeight = Config.Bind("Gacha", "LegendaryWeight", 3, new ConfigDescription("Relative legendary chance.", new AcceptableValueRange<int>(0, 10_000)));
    }
    /// <summary>
    /// Unit price of one case. The fallback is the difficulty-scaled BaseGoldCost. When mirroring
    /// is on and the plugin with that GUID is loaded, its static config fields are read by
    /// reflection and its green price is rebuilt. Any reflection failure logs one warning and keeps
    /// the fallback. The result always goes through GachaRules.ScalePrice with PriceMultiplier.
    /// </summary>
    internal int CasePrice() {
        int raw = Run.instance ? Run.instance.GetDifficultyScaledCost(gachaBaseCost.Value) : gachaBaseCost.Value;
        if (mirrorGreenPrice.Value && Run.instance && Chainloader.PluginInfos.TryGetValue("com.examplemodder.BiggerBazaar", out var biggerBazaar) && biggerBazaar.Instance) {
            try {
                var instance = biggerBazaar.Instance; var type = instance.GetType();
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic;
                var greenMultiplierConfig = type.Assembly.GetType("BiggerBazaar.ModConfig")?.GetField("tier2Cost", all | BindingFlags.Static)?.GetValue(null) as ConfigEntry<float>;
                var scalingConfig = type.Assembly.GetType("BiggerBazaar.ModConfig")?.GetField("nextLevelChestPriceScaling", all | BindingFlags.Static)?.GetValue(null) as ConfigEntry<bool>;
                if (greenMultiplierConfig == null || scalingConfig == null) throw new MissingMemberException("Bigger Bazaar pricing settings changed.");
                int safeBase;
                // With that plugin's scaling flag on, the base is the run's difficulty-scaled cost
                // of 25. With it off, the base is 25 × coefficient^1.25, read from its bazaar
                // object. For a coefficient of 2 that is 25 × 2.378 ≈ 59.
                if (scalingConfig.Value) safeBase = Run.instance.GetDifficultyScaledCost(25);
                else {
                    var bazaar = type.GetField("bazaar", all | BindingFlags.Instance)?.GetValue(instance);
                    var coefficientValue = bazaar?.GetType().GetProperty("CurrentDifficultyCoefficient", all | BindingFlags.Instance)?.GetValue(bazaar);
                    if (coefficientValue is not float coefficient || coefficient <= 0) throw new InvalidOperationException("Bigger Bazaar pricing is not ready.");
                    safeBase = (int)Math.Min(100_000_000, 25d * Mathf.Pow(coefficient, 1.25f));
                }
                // The base times that plugin's tier-2 multiplier, truncated and clamped to
                // 1–100,000,000. A base of 59 with multiplier 1.5 gives 88.
                raw = (int)Math.Max(1, Math.Min(100_000_000, safeBase * greenMultiplierConfig.Value));
            } catch (Exception ex) { if (!priceWarning) { priceWarning = true; Logger.LogWarning("Gacha uses fallback difficulty pricing: " + ex.Message); } }
        }
        return GachaRules.ScalePrice(raw, gachaPriceMultiplier.Value);
    }
    /// <summary>
    /// Builds the common, uncommon and legendary reward pools from the run's available drop lists.
    /// It keeps removable, visible items of exactly that tier that GachaRules.NormalReward accepts
    /// for their tags, with duplicates removed. It reads Run.instance directly, so it runs only
    /// inside a run.
    /// </summary>
    ItemDef[][] CasePool() {
        var pools = new ItemDef[3][];
        var tiers = new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };
        var drops = new[] { Run.instance.availableTier1DropList, Run.instance.availableTier2DropList, Run.instance.availableTier3DropList };
        for (int tier = 0; tier < 3; tier++)
            pools[tier] = drops[tier].Select(p => PickupCatalog.GetPickupDef(p)).Where(p => p != null)
                .Select(p => ItemCatalog.GetItemDef(p.itemIndex))
                .Where(d => d && !d.hidden && d.canRemove && d.tier == tiers[tier] && GachaRules.NormalReward(d.name, d.ContainsTag((ItemTag)9), d.ContainsTag((ItemTag)25), d.ContainsTag((ItemTag)10), RoR2.Artifacts.CommandArtifactManager.IsCommandArtifactEnabled && d.ContainsTag((ItemTag)27))).Distinct().ToArray();
        return pools;
    }
    /// <summary>
    /// A tier with an empty pool gets weight 0 whatever its config says. With pools of sizes 5, 0
    /// and 2 and the default weights, the result is 70, 0, 3.
    /// </summary>
    int[] CaseWeights(ItemDef[][] pools) => new[] { pools[0].Length > 0 ? commonWeight.Value : 0, pools[1].Length > 0 ? uncommonWeight.Value : 0, pools[2].Length > 0 ? legendaryWeight.Value : 0 };
    /// <summary>
    /// Redeems 1, 5 or 10 cases. Checks run in this order: machine present, distance, previous case
    /// still animating or dispensing, inventory, count, then the acknowledged total price and the
    /// wallet. Every reward is rolled before gold is taken, so a roll that finds no tier returns an
    /// error without charging anything.
    /// </summary>
    string RedeemCase(CharacterMaster master, Session session, CasinoState state, CasinoRequest request) {
        if (!gachaEnabled.Value || !lounge || !lounge.Cache) return "Lunar Cache is unavailable.";
        if (Vector3.Distance(master.GetBody().corePosition, lounge.Cache.transform.position) > 8f) return "Move closer to the Lunar Cache machine.";
        if (Time.unscaledTime < session.caseReadyAt) return "Your case is still opening.";
        if (session.casePending) return "Your reward is dispensing.";
        if (!master.inventory) return "Inventory is unavailable.";
        int count = request.number;
        if (!CaseBatchRules.ValidCount(count)) return "Choose 1x, 5x or 10x cases.";
        int unit = CasePrice();
        int total = CaseBatchRules.Total(unit, count);
        // Require the acknowledged total price, so a price change between
        // prompt and purchase is reviewed first.
        if (request.wager != total) return "Case price updated. Review the new price and open again.";
        if (master.money < (uint)total) return "Not enough gold to open these cases.";
        var pools = CasePool(); var weights = CaseWeights(pools);
        int[] rewards = new int[count];
        var available = pools.Select(p => p.Length > 0).ToArray();
        for (int i = 0; i < count; i++) {
            // ChooseTier maps a uniform double onto the weights over the available tiers, and
            // returns a negative value when no tier can be chosen.
            int tier = GachaRules.ChooseTier(rng.NextDouble(), weights, available);
            if (tier < 0) return "No case rewards are available in this run.";
            var pool = pools[tier]; rewards[i] = (int)pool[rng.Next(pool.Length)].itemIndex;
        }
        master.money -= (uint)total;
        // The token increase tells clients a new redemption began. caseItem is the first reward,
        // and caseRewards keeps the whole batch for dispensing in UpdateCaseDrops.
        session.caseToken++; session.caseRewards = rewards; session.caseItem = rewards[0];
        session.caseSeed = rng.Next(); session.caseStarted = Time.unscaledTime;
        session.caseReadyAt = Time.unscaledTime + SpinTiming.Case; session.casePending = true;
        session.caseCost = total; session.caseUnitPrice = unit;
        session.caseCommand = RoR2.Artifacts.CommandArtifactManager.IsCommandArtifactEnabled;
        state.game = 5; state.wager = total; state.message = "Cases redeemed."; return null;
    }
    /// <summary>
    /// Host tick that turns finished redemptions into pickup droplets at the cache. casePending is
    /// cleared before the loop, so a failing drop is never retried. Instead that one reward's unit
    /// price is credited back.
    /// </summary>
    void UpdateCaseDrops() {
        if (!NetworkServer.active || !InBazaar || SceneExitController.isRunning || !lounge || !lounge.Cache) return;
        foreach (var pair in sessions.ToArray()) {
            var session = pair.Value;
            if (!session.casePending || Time.unscaledTime < session.caseReadyAt) continue;
            session.casePending = false;
            for (int i = 0; i < session.caseRewards.Length; i++) {
                var item = (ItemIndex)session.caseRewards[i];
                try {
                    var cache = lounge.Cache.transform;
                    // Fans the droplets across the front of the cache. With five rewards the
                    // offsets run from (0−2)×0.24 = −0.48 to +0.48, centred on the machine, and
                    // each launch arc is spread sideways in proportion.
                    float side = (i - (session.caseRewards.Length - 1) * 0.5f) * 0.24f;
                    PickupDropletController.CreatePickupDroplet(new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(item) },
                        cache.TransformPoint(new Vector3(side, 0.8f, -1.4f)), cache.TransformDirection(new Vector3(side * 1.4f, 5f + (i % 3) * 0.2f, -2.5f)), false);
                } catch (Exception ex) {
                    if (pair.Key) Credit(pair.Key, session.caseUnitPrice);
                    Logger.LogError("Cache reward " + (i + 1) + " could not drop; its unit price was refunded: " + ex); }
            }
        }
    }
    /// <summary>
    /// Clears every pending redemption so no droplets spawn after a reset. Only a settling host
    /// refunds the batch's full cost.
    /// </summary>
    void RefundPendingCases(bool settle) {
        foreach (var pair in sessions) { if (settle && NetworkServer.active && pair.Key && pair.Value.casePending) Credit(pair.Key, pair.Value.caseCost); pair.Value.casePending = false; }
    }
    /// <summary>
    /// Case price and the enabled flag go into every reply. Pool contents, weights and the
    /// session's animation fields are sent only with general replies, because table and race
    /// screens do not use them.
    /// </summary>
    void FillCaseState(CasinoState state, Session session) {
        state.caseEnabled = gachaEnabled.Value; state.casePrice = CasePrice();
        if (state.tableReply || state.raceReply) return;
        var pools = CasePool(); state.caseWeights = CaseWeights(pools);
        state.caseItems = pools.SelectMany(p => p.Select(d => (int)d.itemIndex)).ToArray();
        state.caseToken = session.caseToken; state.caseItem = session.caseItem; state.caseSeed = session.caseSeed;
        state.caseRewards = session.caseRewards; state.caseCommand = session.caseCommand;
        // Time since the redemption started, so a reopened case screen can resume the opening
        // animation where it is.
        state.caseElapsed = Math.Max(0, Time.unscaledTime - session.caseStarted);
    }
    internal void OpenCaseMachine(Interactor actor, WorldCaseMachine machine) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (body && actor && actor.gameObject == body.gameObject && InBazaar && ui.CanOpenInteraction && Vector3.Distance(body.corePosition, machine.transform.position) < 8f) ui.OpenCase(machine);
    }
    /// <summary>
    /// Runs before the game's own event system update. A casino screen that is open closes on
    /// Escape, and that frame never reaches native pause handling.
    /// </summary>
    void CasinoEventUpdate(On.RoR2.UI.MPEventSystem.orig_Update original, RoR2.UI.MPEventSystem system) {
        // Escape already consumed by a casino screen this frame must not also
        // reach the native pause handling.
        if (ui && ui.EscapeConsumedFrame == Time.frameCount) return;
        // Escape counts from either the keyboard key or the player's mapped input button checked
        // here.
        bool escape = Input.GetKeyDown(KeyCode.Escape) || (system.player != null && system.player.GetButtonDown(25));
        if (ui && ui.IsAnyCasinoOpen && escape) {
            ui.CloseFromEscape();
            return;
        }
        original(system);
    }
    static bool IsLoungeAction(ActionKind action) => action is ActionKind.LoungeEnter or ActionKind.LoungeExit;

    /// <summary>
    /// Records the request id, the body netId and the stage netId before sending. The host's reply
    /// must name the same body and stage before the local player may move.
    /// </summary>
    void BeginLoungeTravel(CasinoRequest request, CharacterMaster master) {
        if (!IsLoungeAction(request.action)) return;
        var body = master.GetBody();
        loungeTravel.Begin(request.requestId, body ? body.netId.Value : 0, Stage.instance ? Stage.instance.netId.Value : 0);
    }

    /// <summary>
    /// Checks a lounge reply against the recorded request. Complete compares the sent and received
    /// body and stage ids and the target pose, and accepts only if the host says it moved the body
    /// and the local body is alive, in the Bazaar, not exiting, and either hosted or locally
    /// controlled.
    /// </summary>
    void DeliverLoungeTravel(CasinoState state) {
        if (!loungeTravel.Matches(state.requestId)) return;
        var localBody = LocalMaster ? LocalMaster.GetBody() : null;
        bool authorized = loungeTravel.Complete(
            state.requestId, state.loungeBodyId, state.loungeSceneId,
            localBody ? localBody.netId.Value : 0, Stage.instance ? Stage.instance.netId.Value : 0,
            state.loungeMoved && localBody && localBody.healthComponent && localBody.healthComponent.alive && InBazaar &&
                !SceneExitController.isRunning && (NetworkServer.active || Util.HasEffectiveAuthority(localBody.gameObject)),
            state.loungeX, state.loungeY, state.loungeZ, state.loungeYaw);
        if (authorized) {
            // Non-authoritative local players rely on the reliable reply for the
            // host-selected position, then use normal client transform sync. Do
            // not rewrite body fields on clients; that can fight motor replication.
            if (!NetworkServer.active && Util.HasEffectiveAuthority(localBody.gameObject)) {
                TeleportHelper.TeleportBody(localBody, new Vector3(state.loungeX, state.loungeY, state.loungeZ), false);
                if (localBody.characterMotor) localBody.characterMotor.velocity = Vector3.zero;
                var facing = Quaternion.Euler(0, state.loungeYaw, 0);
                if (localBody.characterDirection) localBody.characterDirection.forward = facing * Vector3.forward;
                else localBody.transform.rotation = facing;
            }
            Logger.LogInfo("Lounge travel acknowledged for local player (request " + state.requestId + ").");
            return;
        }
        // Fail closed: we successfully sent the request but do not have host
        // consent to teleport (wrong/stale reply, disconnect race, or a rejected
        // door check). Never move the body locally just because a reply arrived.
        ShowLoungeTravelError(state.loungeMoved ? "Lounge travel expired because your character or scene changed. Press E again." : state.message);
    }

    /// <summary>
    /// A null message becomes a generic retry prompt. The message is shown in the casino UI, in
    /// chat after CasinoText.Get translation, and in the log.
    /// </summary>
    void ShowLoungeTravelError(string message) {
        message = message ?? "Lounge travel failed. Press E again.";
        ui.Notify(message);
        Chat.AddMessage("<color=#E8CD80>[Casino]</color> " + CasinoText.Get(message));
        Logger.LogWarning("Lounge travel: " + message);
    }
    /// <summary>
    /// Binds the crab race stake multiplier used by RaceMinimum.
    /// </summary>
    void ConfigureRace() {
        raceStakeMultiplier = Config.Bind("CrabRace", "MinimumCachePriceMultiplier", 10,
            new ConfigDescription("High-stakes minimum: current difficulty-scaled Lunar Cache price times this value. Four equal-odds crabs; winner returns 4x stake including the wager.", new AcceptableValueRange<int>(1, 1000)));
    }
    /// <summary>
    /// Race minimum is the case price times the multiplier, raised to at least MinimumBet and
    /// capped at MaximumBet. For a case price of 60 and the default 10 that is 600. The long
    /// product stops int overflow for large prices.
    /// </summary>
    int RaceMinimum() => Math.Max(MinimumBet, (int)Math.Min(MaximumBet, (long)CasePrice() * raceStakeMultiplier.Value));
    /// <summary>
    /// Places, changes or withdraws a race bet while betting is open. A player's existing stake
    /// counts as available gold, so changing a bet only charges or returns the difference. The bet
    /// is recorded before the wallet is adjusted, and the wallet changes only if SetBet accepts.
    /// </summary>
    string ProcessRace(CharacterMaster master, CasinoRequest request) {
        if (!lounge || !lounge.Race || Vector3.Distance(master.GetBody().corePosition, lounge.Race.InteractionPosition) > 8f) return "Move closer to the Hermit Derby betting desk.";
        if (!lounge.Race.ModelsReady) return "Native Hermit Crabs are still loading; try again shortly.";
        if (!crabRace.CanBet) return "The race is underway. Betting opens after the result.";
        if (HasTableStake(request.masterId)) return "Finish or cancel your table wager first.";
        int stake = request.wager;
        var existing = crabRace.Find(request.masterId);
        int existingStake = existing?.wager ?? 0;
        // For example, a wallet of 500 with an existing 200 stake has 700 available. Moving the
        // bet to 300 leaves 500 + 200 − 300 = 400.
        ulong available = (ulong)master.money + (ulong)(uint)existingStake;
        if (request.choice is < 0 or >= 4 || !WagerRules.Valid(stake, RaceMinimum(), MaximumBet, available, request.allIn, true))
            return "Review the scaled minimum and maximum stake. All In must use your entire available gold.";
        if ((long)master.money + existingStake < stake) return "Not enough gold.";
        // Lowering a stake returns gold, so this stops the returned amount from pushing the wallet
        // past uint.MaxValue.
        if ((long)master.money + existingStake - stake > uint.MaxValue) return "Gold wallet is full; spend gold before refunding.";
        if (!crabRace.SetBet(request.masterId, PlayerName(master), request.choice, stake, Time.unscaledTime)) return "Betting is closed.";
        master.money = (uint)((long)master.money + existingStake - stake);
        raceMasters[request.masterId] = master;
        raceRevision++; nextRaceBroadcast = 0;
        return null;
    }
    /// <summary>
    /// Packs the race for clients. Elapsed stays 0 during betting, remaining never goes below 0,
    /// and limits are included so the desk shows the current minimum and maximum.
    /// </summary>
    RaceSnapshot MakeRaceSnapshot() => new() {
        round = crabRace.round, phase = (int)crabRace.phase, seed = crabRace.seed,
        winner = crabRace.winner, elapsed = crabRace.phase == TablePhase.Betting ? 0f : (float)Math.Max(0, Time.unscaledTime - crabRace.started),
        remaining = (float)Math.Max(0, crabRace.deadline - Time.unscaledTime), minimum = RaceMinimum(), maximum = MaximumBet, revision = raceRevision,
        tickets = crabRace.tickets.Select(t => new RaceTicket { id = t.id, name = t.name, lane = t.lane, wager = t.wager, payout = t.payout, paid = t.paid }).ToArray() };
    /// <summary>
    /// Credits each payout the race hands out. A payment whose ticket id has no stored master is
    /// not credited.
    /// </summary>
    void PayRace() {
        foreach (var payment in crabRace.TakePayments()) if (raceMasters.TryGetValue(payment.id, out var master) && master) Credit(master, payment.payout);
    }
    /// <summary>
    /// Host race tick. While betting is open, tickets whose masters have gone are refunded and
    /// cleared with a zero stake. Tick receives a fresh seed only at the betting deadline, and 0
    /// otherwise. A phase change broadcasts at once. Otherwise snapshots go out every 0.25 seconds,
    /// and the host's own desk is updated directly as well.
    /// </summary>
    void UpdateRace() {
        if (!NetworkServer.active || !InBazaar || SceneExitController.isRunning || !lounge || !lounge.Race) return;
        var oldPhase = crabRace.phase;
        if (crabRace.CanBet) foreach (var ticket in crabRace.tickets.ToArray())
            if (!FindMaster(ticket.id)) {
                if (raceMasters.TryGetValue(ticket.id, out var removed) && removed) Credit(removed, ticket.wager);
                crabRace.SetBet(ticket.id, ticket.name, ticket.lane, 0, Time.unscaledTime); raceRevision++;
            }
        crabRace.Tick(Time.unscaledTime, crabRace.CanBet && crabRace.deadline > 0 && Time.unscaledTime >= crabRace.deadline ? rng.Next() : 0);
        if (oldPhase != crabRace.phase) { raceRevision++; nextRaceBroadcast = 0; if (crabRace.CanBet) raceMasters.Clear(); }
        PayRace();
        if (Time.unscaledTime < nextRaceBroadcast) return;
        nextRaceBroadcast = Time.unscaledTime + 0.25f;
        var snapshot = MakeRaceSnapshot();
        lounge.Race.Receive(snapshot);
        NetworkServer.SendToAll((short)(requestMessageId.Value + 2), new TableReply { json = JsonUtility.ToJson(new TableSnapshot { kind = (byte)SnapshotKind.Race, race = snapshot, sceneId = Stage.instance ? Stage.instance.netId.Value : 0 }) });
    }
    /// <summary>
    /// With settle on the host, bets still in the betting phase are refunded, then the race is
    /// finished and its payouts credited. In every case a new race replaces the old one and
    /// revision tracking restarts at 0.
    /// </summary>
    void ClearRace(bool settle) {
        if (settle && NetworkServer.active) {
            if (crabRace.CanBet) foreach (var one in crabRace.tickets) if (raceMasters.TryGetValue(one.id, out var master) && master) Credit(master, one.wager);
            crabRace.Finish(Time.unscaledTime); PayRace();
        }
        crabRace = new(); raceMasters.Clear(); raceRevision = 0; nextRaceBroadcast = 0;
    }
    internal void OpenRace(Interactor actor, WorldCrabRace race) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (body && actor && actor.gameObject == body.gameObject && InBazaar && ui.CanOpenInteraction && Vector3.Distance(body.corePosition, race.InteractionPosition) < 8f) ui.OpenRace(race);
    }
    /// <summary>
    /// Runs when any scene loads and acts only on the bazaar scene. It forgets the warmed handle so
    /// assets are prepared for this scene, prepares at once if the run already sees the Bazaar, and
    /// starts a poll for the frames after.
    /// </summary>
    void PrepareLoadedScene(Scene scene, LoadSceneMode mode) {
        if (scene.name != "bazaar") return;
        preparedSceneHandle = -1; sceneVisualWarmed = false;
        if (InBazaar) PrepareBazaarNow();
        if (preparingScene == null) preparingScene = StartCoroutine(PrepareWhenSceneReady());
    }
    /// <summary>
    /// Server hook before scene population. It prepares the Bazaar early and starts polling if both
    /// tables are not in place yet.
    /// </summary>
    void PrepareSceneDirector(SceneDirector director) {
        if (InBazaar) {
            PrepareBazaarNow();
            if (preparingScene == null && worldTables.Count < 2) preparingScene = StartCoroutine(PrepareWhenSceneReady());
        }
    }
    /// <summary>
    /// Polls every frame for up to five seconds, because the lounge, tables and race models may
    /// become ready a few frames after load. It stops early once both tables exist and visuals are
    /// warmed, or if the scene unloads or the plugin is gone.
    /// </summary>
    System.Collections.IEnumerator PrepareWhenSceneReady() {
        float until = Time.unscaledTime + 5f;
        while (Time.unscaledTime < until) {
            yield return null;
            var scene = SceneManager.GetSceneByName("bazaar");
            if (!Instance || !scene.IsValid() || !scene.isLoaded) break;
            if (InBazaar && SceneManager.GetActiveScene().name == "bazaar") {
                PrepareBazaarNow();
                if (worldTables.Count == 2 && sceneVisualWarmed) break;
            }
        }
        preparingScene = null;
    }
    /// <summary>
    /// Idempotent preparation of the active Bazaar scene. Shared art, hermit assets, audio and UI
    /// are warmed once per scene handle. On the host it also builds the lounge, tables and dealer
    /// at once and broadcasts as soon as both tables exist.
    /// </summary>
    void PrepareBazaarNow() {
        if (!InBazaar || SceneManager.GetActiveScene().name != "bazaar") return;
        int handle = SceneManager.GetActiveScene().handle;
        // Handles a run change here as well, because this can run from scene hooks before Update
        // has seen the new run.
        if (previousRun != Run.instance) { ClearTables(false); sessions.Clear(); previousRun = Run.instance; }
        wasBazaar = true;
        if (preparedSceneHandle != handle) {
            preparedSceneHandle = handle;
            var sw = Stopwatch.StartNew();
            CasinoArt.WarmAll();
            NativeHermitAssets.Warm();
            if (soundtrack) soundtrack.Warm();
            if (ui) ui.Prepare();
            Logger.LogInfo("Bazaar scene preload: shared artwork and UI ready in " + sw.ElapsedMilliseconds + "ms.");
        }
        if (NetworkServer.active) {
            // Syncs transforms before placing objects, so physics queries see the freshly loaded
            // scene. nextTableSpawn = 0 skips the two-second spawn throttle.
            Physics.SyncTransforms();
            if (worldTables.Count < 2) { nextTableSpawn = 0; UpdateTables(); }
            if (lounge && spawnDealer.Value && !dealer) dealer = DealerNPC.Spawn(lounge);
            if (worldTables.Count == 2) BroadcastTables();
        }
        WarmSceneVisuals();
    }
    /// <summary>
    /// Prepares lounge rendering once per scene. It waits until the lounge, both tables, and the
    /// race models (or their known absence) are ready. The flag is set before the work, so a failed
    /// attempt is not retried.
    /// </summary>
    void WarmSceneVisuals() {
        if (sceneVisualWarmed || !lounge || worldTables.Count < 2 || (lounge.Race && !lounge.Race.ModelsReady && !lounge.Race.ModelsUnavailable)) return;
        sceneVisualWarmed = true;
        var sw = Stopwatch.StartNew(); GameObject camera = null; RenderTexture target = null;
        try {
            foreach (var label in lounge.GetComponentsInChildren<TMPro.TMP_Text>(true)) label.ForceMeshUpdate(true);
            foreach (var table in worldTables.Values) foreach (var label in table.GetComponentsInChildren<TMPro.TMP_Text>(true)) label.ForceMeshUpdate(true);
            Canvas.ForceUpdateCanvases();
            // Batch mode has no graphics context to render into.
            if (!Application.isBatchMode) {
                camera = new GameObject("CasinoScenePreloadCamera"); var cam = camera.AddComponent<Camera>();
                cam.enabled = false; target = RenderTexture.GetTemporary(256, 256, 16);
                cam.targetTexture = target; cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = Color.black;
                cam.nearClipPlane = 0.1f; cam.farClipPlane = 100f; cam.fieldOfView = 85f;
                // Only the default and world layers are drawn, so the warm-up renders the lounge
                // geometry.
                cam.cullingMask = LayerIndex.defaultLayer.mask.value | LayerIndex.world.mask.value;
                cam.transform.position = lounge.transform.TransformPoint(new Vector3(0f, 9f, -25f));
                cam.transform.LookAt(lounge.transform.TransformPoint(new Vector3(0f, 2f, 8f)));
                // A live GameObject is not enough: Unity initializes lazy
                // pipeline resources only when a target render is submitted.
                cam.Render();
                // Second frame looking at the lounge entrance from outside.
                var entrance = lounge.Entrance.transform;
                cam.transform.position = entrance.position - entrance.forward * 5f + Vector3.up * 2.5f;
                cam.transform.LookAt(entrance.position + Vector3.up * 2f);
                cam.Render();
            }
            Logger.LogInfo("Bazaar scene preload: lounge, tables, broker and first render ready in " + sw.ElapsedMilliseconds + "ms.");
        } catch (Exception ex) { Logger.LogWarning("Casino render preload skipped: " + ex.Message); }
        finally { if (camera) { camera.GetComponent<Camera>().targetTexture = null; Destroy(camera); } if (target) RenderTexture.ReleaseTemporary(target); }
    }
    /// <summary>
    /// Stops the scene-ready poll and forgets the prepared handle, so the next Bazaar load warms
    /// everything again.
    /// </summary>
    void StopScenePreparation() {
        if (preparingScene != null) { StopCoroutine(preparingScene); preparingScene = null; }
        preparedSceneHandle = -1;
    }
    /// <summary>
    /// Inside the Bazaar, a teleport aimed at a body whose seat blocks foreign teleports is
    /// dropped. The seat pins the body back in place instead.
    /// </summary>
    void GuardSeatTeleport(On.RoR2.TeleportHelper.orig_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool orig,
        GameObject target, Vector3 position, Vector3 delta, Quaternion rotation, bool useRotation, bool authority) {
        var seat = InBazaar && target ? target.GetComponent<CasinoSeat>() : null;
        if (seat && seat.BlocksForeignTeleport) { seat.PinNow("foreign teleport blocked"); return; }
        orig(target, position, delta, rotation, useRotation, authority);
    }
    /// <summary>
    /// Same guard for map-zone recovery teleports: a seated body is pinned to its chair instead of
    /// being moved.
    /// </summary>
    void GuardSeatMapZone(On.RoR2.MapZone.orig_TeleportBody orig, MapZone zone, CharacterBody body) {
        var seat = InBazaar && body ? body.GetComponent<CasinoSeat>() : null;
        if (seat && seat.BlocksForeignTeleport) { seat.PinNow("map-zone teleport blocked"); return; }
        orig(zone, body);
    }
    /// <summary>
    /// True only inside the Bazaar for a state machine whose object carries a seat that pauses
    /// movement states. The two hooks below then skip the frame entirely.
    /// </summary>
    static bool PauseSeatedState(EntityStateMachine machine) {
        if (!InBazaar || !machine) return false;
        var seat = machine.GetComponent<CasinoSeat>();
        // Suppress the seated body's state frames without re-entering or replacing its state.
        return seat && seat.PausesMovementState;
    }
    void SuppressSeatStateUpdate(On.RoR2.EntityStateMachine.orig_ManagedUpdate orig, EntityStateMachine self) {
        if (!PauseSeatedState(self)) orig(self);
    }
    void SuppressSeatStateFixedUpdate(On.RoR2.EntityStateMachine.orig_ManagedFixedUpdate orig, EntityStateMachine self, float deltaTime) {
        if (!PauseSeatedState(self)) orig(self, deltaTime);
    }
    /// <summary>
    /// The original update runs first, and its input is then cleared. Any seated body loses input
    /// through its seat. The local player also loses input while a casino screen is open or
    /// interaction is blocked.
    /// </summary>
    void SuppressSeatUpdate(On.RoR2.PlayerCharacterMasterController.orig_Update orig, PlayerCharacterMasterController self) {
        orig(self);
        var body = self.master ? self.master.GetBody() : null;
        var seat = body ? body.GetComponent<CasinoSeat>() : null;
        if (seat && seat.IsSeated) { seat.ClearInput(); return; }
        if (ui && (ui.IsAnyCasinoOpen || ui.InteractionBlocked) && self.master == LocalMaster) ClearBodyInput(body);
    }
    /// <summary>
    /// Same clearing for the fixed-step update, so physics-step input cannot move a seated or busy
    /// body.
    /// </summary>
    void SuppressSeatFixedUpdate(On.RoR2.PlayerCharacterMasterController.orig_FixedUpdate orig, PlayerCharacterMasterController self) {
        orig(self);
        var body = self.master ? self.master.GetBody() : null;
        var seat = body ? body.GetComponent<CasinoSeat>() : null;
        if (seat && seat.IsSeated) { seat.ClearInput(); return; }
        if (ui && (ui.IsAnyCasinoOpen || ui.InteractionBlocked) && self.master == LocalMaster) ClearBodyInput(body);
    }
    /// <summary>
    /// Zeroes movement, pushes a released state for every skill, movement and interaction button,
    /// and stops motor velocity and root motion for both character and rigidbody motors.
    /// </summary>
    static void ClearBodyInput(CharacterBody body) {
        if (!body || !body.inputBank) return;
        var input = body.inputBank;
        input.moveVector = Vector3.zero;
        input.skill1.PushState(false);
        input.skill2.PushState(false); input.skill3.PushState(false); input.skill4.PushState(false);
        input.jump.PushState(false); input.sprint.PushState(false); input.interact.PushState(false);
        input.activateEquipment.PushState(false); input.activateKeyItem.PushState(false); input.ping.PushState(false);
        if (body.characterMotor) { body.characterMotor.velocity = Vector3.zero; body.characterMotor.rootMotion = Vector3.zero; }
        var motor = body.GetComponent<RigidbodyMotor>(); if (motor) motor.moveVector = Vector3.zero;
    }
    /// <summary>
    /// Master netId of the local player, or 0 when there is none. The seating and leave checks
    /// compare snapshot seat ids against it.
    /// </summary>
    static uint LocalMasterId => LocalMaster && LocalMaster.GetComponent<NetworkIdentity>() ? LocalMaster.GetComponent<NetworkIdentity>().netId.Value : 0;
    /// <summary>
    /// Frees the local seat at once and queues the leave. UpdateTableExit then resends TableLeave
    /// until a host snapshot shows the player no longer seated.
    /// </summary>
    internal void RequestTableExit(TableKind kind) {
        pendingTableExit = kind; nextSeatExit = 0; ReleaseSeating(LocalMasterId, true);
    }
    /// <summary>
    /// Retries the leave at most every 0.35 seconds, and only while no other request is waiting.
    /// </summary>
    void UpdateTableExit() {
        if (pendingTableExit == TableKind.None || !InBazaar || Waiting || Time.unscaledTime < nextSeatExit) return;
        nextSeatExit = Time.unscaledTime + 0.35f; Send(ActionKind.TableLeave, table: pendingTableExit);
    }
    /// <summary>
    /// Brings client seat components in line with one table snapshot. First it releases destroyed
    /// seats and seats of this table that the snapshot no longer marks seated. Then it seats every
    /// seated entry whose body is alive and whose placement passes SeatPlacement.Accept.
    /// </summary>
    void ApplySeating(TableSnapshot snapshot, WorldTable table) {
        var kind = (TableKind)snapshot.kind;
        foreach (var pair in seatedBodies.ToArray()) {
            if (!pair.Value || (pair.Value.Kind == kind && !snapshot.seats.Any(s => s.id == pair.Key && s.seated))) {
                if (pair.Value) pair.Value.Release(true);
                seatedBodies.Remove(pair.Key);
            }
        }
        foreach (var item in snapshot.seats.Where(s => s.seated)) {
            // Seat the local player only while their table interface is open
            // and no leave request is pending.
            if (item.id == LocalMasterId && (pendingTableExit == kind || !ui.IsSharedTableOpen(kind))) continue;
            var master = FindMaster(item.id); var body = master ? master.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            // An entry the placement rules reject, or one without an anchor, is skipped rather
            // than guessed.
            if (!SeatPlacement.Accept(item.bodyId, body.netId.Value, item.slot, item.returnRoot, item.returnX, item.returnY, item.returnZ) || !item.hasAnchor) continue;
            SeatAnchor placement;
            // SeatAnchor rejects invalid anchor data with ArgumentException, and that seat is
            // skipped for this snapshot.
            try { placement = new SeatAnchor(item.bodyId, item.slot, item.anchorX, item.anchorY, item.anchorZ, item.anchorYaw); }
            catch (ArgumentException) { continue; }
            // A seat already on the same body at the same table is kept. One on a different body
            // or table is released without moving the body and then replaced.
            if (seatedBodies.TryGetValue(item.id, out var current) && current) {
                if (current.Body == body && current.Kind == kind) continue;
                current.Release(false); seatedBodies.Remove(item.id);
            }
            var seat = body.gameObject.AddComponent<CasinoSeat>();
            // If Enter throws, the half-built component is removed. For the local player the table
            // screen closes, which gives movement back.
            try { seat.Enter(body, table, placement, new Vector3(item.returnX, item.returnY, item.returnZ)); seatedBodies[item.id] = seat; }
            catch (Exception ex) {
                Destroy(seat);
                Logger.LogError("Could not apply casino seat to " + body.name + ": " + ex);
                if (item.id == LocalMasterId) { ui.Notify("Could not apply this seat. Your movement has been restored."); ui.CloseSharedTable(true); }
            }
        }
    }
    /// <summary>
    /// Releases and forgets one seat. A destroyed seat entry is simply removed.
    /// </summary>
    void ReleaseSeating(uint id, bool returnToFloor) {
        if (seatedBodies.TryGetValue(id, out var seat)) { if (seat) seat.Release(returnToFloor); seatedBodies.Remove(id); }
    }
    /// <summary>
    /// Releases every seat and also clears the host's standing positions and anchors.
    /// </summary>
    void ClearSeating(bool returnToFloor) {
        foreach (var seat in seatedBodies.Values) if (seat) seat.Release(returnToFloor);
        seatedBodies.Clear(); standingPositions.Clear(); seatAnchors.Clear();
    }
    /// <summary>
    /// Machine numbers start at 1. 0 means the request did not come from a machine. Each machine
    /// stays locked until its reels from the previous spin stop.
    /// </summary>
    string ValidateSlotMachine(CharacterBody body, int number) {
        if (number == 0) return "Use E on a slot machine inside the Casino Lounge.";
        if (!lounge || number < 1 || number > lounge.Slots.Count) return "Slot machine is unavailable.";
        if (Vector3.Distance(body.corePosition, lounge.Slots[number - 1].transform.position) > 8f) return "Move closer to the slot machine.";
        if (Time.unscaledTime < slotReadyAt[number - 1]) return "This machine is still spinning. Try again in a moment.";
        return null;
    }
    /// <summary>
    /// Locks the machine for the reel time and stores the spin so BroadcastTables can send it again
    /// with its current elapsed time. It is applied on the host first and then sent to every
    /// client.
    /// </summary>
    void BroadcastSlotResult(int number, int[] reels, int net) {
        if (number < 1 || number > 3) return;
        slotReadyAt[number - 1] = Time.unscaledTime + SpinTiming.Reels;
        slotStartedAt[number - 1] = Time.unscaledTime;
        var snapshot = new TableSnapshot { machine = number, slotSpin = ++slotSpinCounter,
            slotReels = reels, slotNet = net, sceneId = Stage.instance ? Stage.instance.netId.Value : 0 };
        slotDisplays[number - 1] = snapshot;
        ApplyTableSnapshot(snapshot);
        NetworkServer.SendToAll((short)(requestMessageId.Value + 2), new TableReply { json = JsonUtility.ToJson(snapshot) });
    }
    /// <summary>
    /// Wager limits taken from the last valid host reply. 0 means none received yet.
    /// </summary>
    int serverMinimum, serverMaximum;
    /// <summary>
    /// On the host, or before any host reply, the minimum is computed from the config floor, the
    /// case price and maxBet. A client then follows the host's value. The maximum is the larger of
    /// the two config values, so a floor of 10000 with a maximum of 10 gives 10000.
    /// </summary>
    internal int MinimumBet => UnityEngine.Networking.NetworkServer.active || serverMinimum <= 0
        ? WagerRules.ScaledMinimum(minBet.Value, CasePrice(), maxBet.Value) : serverMinimum;
    internal int MaximumBet => UnityEngine.Networking.NetworkServer.active || serverMaximum <= 0
        ? Math.Max(minBet.Value, maxBet.Value) : serverMaximum;
    internal WorldTable TableObject(TableKind kind) => worldTables.TryGetValue(kind, out var table) ? table : null;
    internal TableSnapshot Snapshot(TableKind kind) => tableStates.TryGetValue(kind, out var state) ? state : null;
    /// <summary>
    /// Counts down from the snapshot's remaining time. For example, 10 seconds received at t=100
    /// reads 7 at t=103, and 0 at or after t=110.
    /// </summary>
    internal float TableTimeLeft(TableKind kind) => tableStates.TryGetValue(kind, out var s) && tableReceivedAt.TryGetValue(kind, out var at) ? Mathf.Max(0, s.remaining - Time.unscaledTime + at) : 0;
    /// <summary>
    /// A door press is sent as a request only when the local body is within 8 units, no request is
    /// in flight and no table leave is pending. The UI is closed first.
    /// </summary>
    internal void UseLoungeDoor(Interactor actor, CasinoLoungeDoor door) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (!body || !actor || actor.gameObject != body.gameObject || !door || !InBazaar || Waiting || Vector3.Distance(body.corePosition, door.transform.position) > 8f) return;
        if (pendingTableExit != TableKind.None) return;
        ui.Close(); Send(door.IsExit ? ActionKind.LoungeExit : ActionKind.LoungeEnter);
    }
    /// <summary>
    /// Host check for lounge travel. The door used is chosen by the requested action, not by the
    /// object the player pressed. A seated player is refused. The body is moved on the host, and
    /// the destination, facing and body and stage ids go into the reply for the client's own check.
    /// </summary>
    string ProcessLoungeDoor(CharacterMaster master, CasinoRequest request, CasinoState state) {
        if (!lounge) return "Lounge is not available yet.";
        if (joinedTables.ContainsKey(request.masterId)) return "Stand up from your table first.";
        var door = request.action == ActionKind.LoungeExit ? lounge.Exit : lounge.Entrance;
        var body = master.GetBody();
        if (Vector3.Distance(body.corePosition, door.transform.position) > 8f) return "Move closer to the lounge door.";
        var destination = door.IsExit ? lounge.ReturnPosition() : lounge.Arrival;
        // An exit faces away from the exit door, back into the Bazaar. An entry faces along the
        // lounge's forward direction.
        var direction = door.IsExit ? -door.transform.forward : lounge.transform.forward;
        state.loungeBodyId = body.netId.Value;
        state.loungeSceneId = Stage.instance ? Stage.instance.netId.Value : 0;
        state.loungeX = destination.x; state.loungeY = destination.y; state.loungeZ = destination.z;
        state.loungeYaw = Quaternion.LookRotation(direction).eulerAngles.y;
        TeleportHelper.TeleportBody(body, destination, false);
        if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        if (body.characterDirection) body.characterDirection.forward = direction;
        state.loungeMoved = true;
        Logger.LogInfo("Authorized " + (door.IsExit ? "lounge exit" : "lounge entry") + " for " + PlayerName(master) + " (request " + request.requestId + ").");
        return null;
    }
    /// <summary>
    /// Opens the shared table screen within 12 units. The host allows 14 to join, which leaves room
    /// for movement while the request is on its way.
    /// </summary>
    internal void OpenTable(Interactor actor, WorldTable table) {
        var body = LocalMaster ? LocalMaster.GetBody() : null;
        if (!body || !actor || actor.gameObject != body.gameObject || !InBazaar || Vector3.Distance(body.corePosition, table.transform.position) > 12f) return;
        if (pendingTableExit != TableKind.None) { ui.Notify("Leaving the previous seat; try again in a moment."); return; }
        if (!ui.CanOpenInteraction) return;
        ui.OpenSharedTable(table.Kind);
    }
    /// <summary>
    /// Host table tick. During a stage exit it settles and clears everything. Otherwise it retries
    /// lounge and table creation every two seconds, with warnings at most every 20 seconds. It
    /// stands players whose anchor no longer holds, ticks both tables, pays out, and broadcasts on
    /// changes or every half second.
    /// </summary>
    void UpdateTables() {
        if (!NetworkServer.active || !InBazaar) return;
        if (SceneExitController.isRunning) {
            if (worldTables.Count > 0 || lounge) ClearTables(true);
            return;
        }
        if (worldTables.Count < 2 && Time.unscaledTime >= nextTableSpawn) {
            nextTableSpawn = Time.unscaledTime + 2f;
            if (!lounge) {
                try { lounge = CasinoLounge.TrySpawn(); if (lounge) Logger.LogInfo("Casino lounge created: " + CasinoLounge.Diagnostic); }
                catch (Exception ex) { if (Time.unscaledTime >= nextPlacementWarning) Logger.LogError("Could not create casino lounge: " + ex); }
                if (!lounge) { if (Time.unscaledTime >= nextPlacementWarning) { nextPlacementWarning = Time.unscaledTime + 20f; Logger.LogWarning("Casino lounge placement: " + CasinoLounge.Diagnostic); } return; }
            }
            foreach (var kind in new[] { TableKind.Blackjack, TableKind.Roulette }) if (!worldTables.ContainsKey(kind)) {
                try {
                    var position = lounge.TablePosition(kind);
                    worldTables[kind] = WorldTable.Create(kind, position, lounge.TableRotation);
                    tableRevision++; nextTableBroadcast = 0; Logger.LogInfo("Shared " + kind + " table placed at " + position);
                } catch (Exception ex) { if (Time.unscaledTime >= nextPlacementWarning) Logger.LogError("Could not create " + kind + " table: " + ex); }
            }
            if (worldTables.Count < 2 && Time.unscaledTime >= nextPlacementWarning) { nextPlacementWarning = Time.unscaledTime + 20f; Logger.LogWarning("Retrying missing lounge tables; found " + worldTables.Count + " of 2."); }
        }
        var now = Time.unscaledTime;
        // Stand players at an existing table whose body or seat anchor is no
        // longer valid; a seated player with a valid anchor stays seated.
        foreach (var pair in joinedTables.ToArray()) {
            if (!worldTables.ContainsKey(pair.Value)) continue;
            var master = FindMaster(pair.Key); var body = master ? master.GetBody() : null;
            if (body && body.healthComponent && seatAnchors.TryGetValue(pair.Key, out var seatAnchor) &&
                seatAnchor.Keeps(body.netId.Value, true, body.healthComponent.alive, SceneExitController.isRunning)) continue;
            LeaveSharedTable(pair.Key, pair.Value, now);
        }
        // The blackjack turn and active hand are recorded before the tick, so a change of turn
        // also causes an immediate broadcast.
        var oldBlackjackId = blackjackTable.turn; var oldBlackjackHand = blackjackTable.Find(blackjackTable.turn)?.activeHand ?? 0;
        blackjackTable.Tick(now, rng); rouletteTable.Tick(now, rng);
        PayTables();
        if (blackjackTable.phase != oldBlackjackPhase || rouletteTable.phase != oldRoulettePhase ||
            oldBlackjackId != blackjackTable.turn || oldBlackjackHand != (blackjackTable.Find(blackjackTable.turn)?.activeHand ?? 0)) {
            tableRevision++; nextTableBroadcast = 0;
            oldBlackjackPhase = blackjackTable.phase; oldRoulettePhase = rouletteTable.phase;
        }
        // During betting, seats whose master is no longer joined to this table are dropped, so a
        // new round starts with present players only.
        if (blackjackTable.phase == TablePhase.Betting) blackjackTable.seats.RemoveAll(s => !joinedTables.TryGetValue(s.id, out var kind) || kind != TableKind.Blackjack);
        if (rouletteTable.phase == TablePhase.Betting) rouletteTable.seats.RemoveAll(s => !joinedTables.TryGetValue(s.id, out var kind) || kind != TableKind.Roulette);
        if (Time.unscaledTime < nextTableBroadcast) return;
        nextTableBroadcast = Time.unscaledTime + 0.5f; BroadcastTables();
    }
    /// <summary>
    /// Linear search over network users for the master with this netId. Returns null when no user
    /// owns it.
    /// </summary>
    static CharacterMaster FindMaster(uint id) => NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.master && u.master.GetComponent<NetworkIdentity>().netId.Value == id)?.master;
    /// <summary>
    /// Removes angle brackets so names cannot add rich-text tags, and truncates to 24 characters.
    /// For example, "&lt;b&gt;Ace&lt;/b&gt;" becomes "bAce/b".
    /// </summary>
    static string PlayerName(CharacterMaster master) {
        string name = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.master == master)?.userName ?? "Survivor";
        name = name.Replace("<", "").Replace(">", "");
        return name.Length > 24 ? name.Substring(0, 24) : name;
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when either table holds a positive wager
    /// outside its Results phase. A missing seat compares as false.
    /// </summary>
    bool HasTableStake(uint id) => blackjackTable.Find(id)?.wager > 0 && blackjackTable.phase != TablePhase.Results || rouletteTable.Find(id)?.wager > 0 && rouletteTable.phase != TablePhase.Results;
    /// <summary>
    /// Removes a player from a table and credits whatever stake that table returns. Every seat
    /// record is cleared, and a broadcast is forced on the next tick.
    /// </summary>
    void LeaveSharedTable(uint id, TableKind kind, double now) {
        int refund = kind == TableKind.Blackjack ? blackjackTable.Leave(id, now) : rouletteTable.Leave(id);
        var master = FindMaster(id);
        if (master) Credit(master, refund);
        joinedTables.Remove(id); ReleaseSeating(id, true); standingPositions.Remove(id); seatAnchors.Remove(id); tableRevision++; nextTableBroadcast = 0; PayTables();
    }
    /// <summary>
    /// Host handler for join, bet, start and blackjack moves. Leaving always succeeds and
    /// broadcasts. Every other action needs the table to exist, the requester to be near it unless
    /// already joined, and the same body as the one the seat was built for.
    /// </summary>
    string ProcessTable(CharacterMaster master, CasinoRequest request) {
        var kind = (TableKind)request.table; uint id = request.masterId; double now = Time.unscaledTime;
        if (!worldTables.TryGetValue(kind, out var table)) return "Table is not available yet.";
        if (request.action == ActionKind.TableLeave) {
            if (joinedTables.TryGetValue(id, out var joined) && joined == kind) LeaveSharedTable(id, kind, now);
            BroadcastTables(); return null;
        }
        if (!joinedTables.TryGetValue(id, out var existingKind) || existingKind != kind)
            if (Vector3.Distance(master.GetBody().corePosition, table.transform.position) > 14f) return "Move closer to the table.";
        if (joinedTables.ContainsKey(id) && seatAnchors.TryGetValue(id, out var currentAnchor) && currentAnchor.BodyId != master.GetBody().netId.Value) return "Your character changed. Join the table again.";
        if (request.action == ActionKind.TableJoin) {
            // Joining a different table stands the player up from the old one first, but only if
            // no live stake is there.
            if (joinedTables.TryGetValue(id, out var other) && other != kind) {
                if (HasTableStake(id)) return "Finish or cancel your wager at the other table first.";
                LeaveSharedTable(id, other, now);
            }
            bool ok = kind == TableKind.Blackjack ? blackjackTable.Join(id, PlayerName(master)) : rouletteTable.Join(id, PlayerName(master));
            if (!ok) return "Table is full or a round is in progress. Watch, then join the next round.";
            // On first joining, the standing position is saved and the seat anchor is computed at
            // the chair's foot point, raised by the body's clearance.
            if (!joinedTables.TryGetValue(id, out var alreadyJoined) || alreadyJoined != kind) {
                standingPositions[id] = master.GetBody().transform.position;
                var body = master.GetBody(); var sharedSeat = kind == TableKind.Blackjack ? blackjackTable.Find(id) : rouletteTable.Find(id);
                var seatFoot = table.ChairFoot(sharedSeat.slot) + Vector3.up * CasinoSeat.Clearance(body);
                seatAnchors[id] = new SeatAnchor(body.netId.Value, sharedSeat.slot, seatFoot.x, seatFoot.y, seatFoot.z, table.ChairFacing(sharedSeat.slot).eulerAngles.y);
            }
            joinedTables[id] = kind;
        } else {
            if (!joinedTables.TryGetValue(id, out var joinedKind) || joinedKind != kind) return "Join this table first (E).";
            if (request.action == ActionKind.TableBet) {
                if (kind == TableKind.Blackjack) {
                    if (!blackjackTable.CanBet(id)) return "Betting is closed.";
                    // The previous stake counts as available, and only the difference changes the
                    // wallet. For example, with a previous 100, a new 250 and a wallet of 400, 500
                    // is available and 150 is taken, leaving 250.
                    int staked = request.wager, previous = blackjackTable.Find(id).wager;
                    if (!WagerRules.Valid(staked, MinimumBet, MaximumBet, (ulong)master.money + (ulong)(uint)previous, request.allIn, true)) return "Invalid wager or insufficient gold.";
                    AdjustReservedGold(master, previous, staked);
                    blackjackTable.Bet(id, staked, now);
                } else {
                    if (!rouletteTable.CanBet(id)) return "Betting is closed.";
                    // An empty chip list sets the roulette total to 0, which returns the previous
                    // stake. The available maximum is clamped to uint range.
                    int previous = rouletteTable.Find(id).wager, total = 0;
                    var bets = request.bets ?? Array.Empty<RouletteBet>();
                    uint maximum = (uint)Math.Min(uint.MaxValue, (ulong)master.money + (ulong)(uint)previous);
                    if (request.allIn && bets.Length == 0) return "All In requires a positive wager.";
                    if (bets.Length != 0 && !RouletteBets.Validate(bets, MinimumBet, MaximumBet, maximum, out total, request.allIn)) return "Invalid chips, total wager, or insufficient gold.";
                    AdjustReservedGold(master, previous, total);
                    rouletteTable.Bet(id, bets, total, now);
                }
            } else if (request.action == ActionKind.TableStart) {
                // Blackjack can start only when every seat has bet. Roulette only needs the
                // requester's own wager.
                var seats = kind == TableKind.Blackjack ? blackjackTable.seats : rouletteTable.seats;
                if (!(kind == TableKind.Blackjack ? blackjackTable.CanStart : rouletteTable.CanStart) ||
                    kind == TableKind.Blackjack && seats.Any(s => s.wager == 0) ||
                    kind == TableKind.Roulette && rouletteTable.Find(id).wager == 0)
                    return "Place a wager first. Manual start waits for every seated player to bet; automatic start takes 15 seconds.";
                if (kind == TableKind.Blackjack) blackjackTable.Start(rng, now); else rouletteTable.Start(rng.Next(), now);
            } else {
                if (kind != TableKind.Blackjack || !blackjackTable.CanAct(id)) return "Wait for your blackjack turn.";
                if (request.action == ActionKind.TableHit) blackjackTable.Hit(id, now);
                else if (request.action == ActionKind.TableStand) blackjackTable.Stand(id, now);
                else if (request.action == ActionKind.TableDouble) {
                    // Doubling takes the active hand's stake again from the wallet. Splitting
                    // below does the same to fund the second hand.
                    var actor = blackjackTable.Find(id); if (!blackjackTable.CanDouble(id) || master.money < actor.ActiveStake) return "Double requires two cards and enough gold.";
                    master.money -= (uint)actor.ActiveStake; blackjackTable.Double(id, now);
                } else if (request.action == ActionKind.TableSplit) {
                    var actor = blackjackTable.Find(id);
                    if (!blackjackTable.CanSplit(id) || master.money < actor.ActiveStake) return "Split needs a matching pair and enough gold for a second hand.";
                    master.money -= (uint)actor.ActiveStake; blackjackTable.Split(id, now);
                } else return "Invalid table action.";
            }
        }
        // Every successful change raises the revision, pays any settled hands and broadcasts at
        // once.
        tableRevision++; PayTables(); BroadcastTables(); return null;
    }
    /// <summary>
    /// Moves only the difference between the old and new stake. Both callers first check that
    /// wallet plus previous stake covers the new stake, so the subtraction cannot underflow.
    /// </summary>
    static void AdjustReservedGold(CharacterMaster master, int previous, int current) {
        if (current > previous) master.money -= (uint)(current - previous);
        else Credit(master, previous - current);
    }
    /// <summary>
    /// Credits the payouts each table hands out. Payouts to masters that can no longer be found are
    /// not credited.
    /// </summary>
    void PayTables() {
        foreach (var p in blackjackTable.TakePayments()) { var master = FindMaster(p.id); if (master) Credit(master, p.payout); }
        foreach (var p in rouletteTable.TakePayments()) { var master = FindMaster(p.id); if (master) Credit(master, p.payout); }
    }
    /// <summary>
    /// Builds the client view of one table. Each seat gets its joined flag, current body id, anchor
    /// and return position. The snapshot also gets the table pose, the lounge and entrance pose so
    /// clients can build the room, and timing relative to now.
    /// </summary>
    TableSnapshot MakeSnapshot(TableKind kind, WorldTable table) {
        double now = Time.unscaledTime; bool blackjack = kind == TableKind.Blackjack;
        var phase = blackjack ? blackjackTable.phase : rouletteTable.phase;
        var pos = table.transform.position;
        var snapshot = blackjack ? TableSnapshots.Blackjack(blackjackTable) : TableSnapshots.Roulette(rouletteTable);
        foreach (var seat in snapshot.seats) {
            seat.seated = joinedTables.TryGetValue(seat.id, out var joined) && joined == kind;
            var master = FindMaster(seat.id); var body = master ? master.GetBody() : null;
            seat.bodyId = body ? body.netId.Value : 0; seat.returnRoot = true;
            if (seat.seated && seatAnchors.TryGetValue(seat.id, out var placement)) {
                seat.bodyId = placement.BodyId; seat.slot = placement.Slot; seat.hasAnchor = true;
                seat.anchorX = placement.X; seat.anchorY = placement.Y; seat.anchorZ = placement.Z; seat.anchorYaw = placement.Yaw;
            }
            if (seat.seated && standingPositions.TryGetValue(seat.id, out var stand)) { seat.returnX = stand.x; seat.returnY = stand.y; seat.returnZ = stand.z; }
        }
        snapshot.revision = tableRevision; snapshot.sceneId = Stage.instance ? Stage.instance.netId.Value : 0;
        snapshot.remaining = (float)Math.Max(0, (blackjack ? blackjackTable.deadline : rouletteTable.deadline) - now);
        // Elapsed time is reported only for roulette outside betting, where clients need it to
        // place the wheel animation.
        snapshot.elapsed = blackjack || phase == TablePhase.Betting ? 0 : (float)(now - rouletteTable.started);
        snapshot.x = pos.x; snapshot.y = pos.y; snapshot.z = pos.z; snapshot.yaw = table.transform.eulerAngles.y;
        if (lounge) {
            snapshot.lounge = true;
            var room = lounge.transform.position; var door = lounge.Entrance.transform.position;
            snapshot.roomX = room.x; snapshot.roomY = room.y; snapshot.roomZ = room.z; snapshot.roomYaw = lounge.transform.eulerAngles.y;
            snapshot.doorX = door.x; snapshot.doorY = door.y; snapshot.doorZ = door.z; snapshot.doorYaw = lounge.Entrance.transform.eulerAngles.y;
        }
        return snapshot;
    }
    /// <summary>
    /// Applies each table snapshot on the host, then sends it. JSON over 30000 UTF-8 bytes is
    /// logged instead of sent. The last slot spins are sent again with updated elapsed time, so
    /// late arrivals see machines already spinning.
    /// </summary>
    void BroadcastTables() {
        foreach (var pair in worldTables.ToArray()) {
            var snapshot = MakeSnapshot(pair.Key, pair.Value);
            ApplyTableSnapshot(snapshot);
            string json = JsonUtility.ToJson(snapshot);
            if (Encoding.UTF8.GetByteCount(json) > 30000) Logger.LogError("Table snapshot exceeds message limit.");
            else NetworkServer.SendToAll((short)(requestMessageId.Value + 2), new TableReply { json = json });
        }
        for (int i = 0; i < slotDisplays.Length; i++) if (slotDisplays[i] != null) {
            slotDisplays[i].elapsed = Time.unscaledTime - slotStartedAt[i];
            NetworkServer.SendToAll((short)(requestMessageId.Value + 2), new TableReply { json = JsonUtility.ToJson(slotDisplays[i]) });
        }
    }
    /// <summary>
    /// Client handler for broadcasts. Malformed JSON is logged and ignored.
    /// </summary>
    void ReceiveTableReply(UnityEngine.Networking.NetworkMessage message) {
        try { ApplyTableSnapshot(JsonUtility.FromJson<TableSnapshot>(message.ReadMessage<TableReply>().json)); }
        catch (Exception ex) { Logger.LogWarning("Invalid table snapshot: " + ex.Message); }
    }
    void ApplyTableSnapshot(TableSnapshot snapshot) {
        // Shared-table packets can reach a client moments after it has left
        // Bazaar. Never let that create detached lounge/table objects while an
        // interior or another run scene owns the local camera.
        if (!InBazaar || snapshot == null) return;
        // A snapshot from another stage instance is ignored. A sceneId of 0 skips this check.
        if (Stage.instance && snapshot.sceneId != 0 && Stage.instance.netId.Value != snapshot.sceneId) return;
        // Classify decides from the kind, machine number and race limits whether this is a race,
        // slot or table snapshot, or one to ignore.
        var route = SnapshotRoutes.Classify(snapshot.kind, snapshot.machine, snapshot.race != null, snapshot.race?.minimum ?? 0, snapshot.race?.maximum ?? 0);
        if (route == SnapshotKind.Ignore) return;
        if (route == SnapshotKind.Race) {
            if (lounge && lounge.Race) lounge.Race.Receive(snapshot.race);
            return;
        }
        if (route == SnapshotKind.Slot) {
            if (lounge && snapshot.machine <= lounge.Slots.Count) lounge.Slots[snapshot.machine - 1].Reveal(snapshot.slotSpin, snapshot.slotReels, snapshot.slotNet, snapshot.elapsed);
            return;
        }
        if (snapshot.kind < (byte)TableKind.Blackjack || snapshot.kind > (byte)TableKind.Roulette) return;
        var kind = (TableKind)snapshot.kind;
        // Older revisions are dropped and equal ones are accepted. ClearTables sets the revision
        // back to 0, so a new scene starts counting again.
        if (tableStates.TryGetValue(kind, out var existing) && snapshot.revision < existing.revision) return;
        tableStates[kind] = snapshot; tableReceivedAt[kind] = Time.unscaledTime;
        // On clients, the first table snapshot builds the lounge and the table from the host's
        // poses. On the host these objects already exist.
        if (snapshot.lounge && !lounge) lounge = CasinoLounge.Create(new Vector3(snapshot.roomX, snapshot.roomY, snapshot.roomZ), Quaternion.Euler(0, snapshot.roomYaw, 0),
            new Vector3(snapshot.doorX, snapshot.doorY, snapshot.doorZ), Quaternion.Euler(0, snapshot.doorYaw, 0));
        if (!worldTables.TryGetValue(kind, out var table) || !table) worldTables[kind] = table = WorldTable.Create(kind, new Vector3(snapshot.x, snapshot.y, snapshot.z), Quaternion.Euler(0, snapshot.yaw, 0));
        // The pending leave ends only once the host's snapshot no longer seats
        // the local player at this table.
        if (pendingTableExit == kind && !snapshot.seats.Any(s => s.id == LocalMasterId && s.seated)) pendingTableExit = TableKind.None;
        table.Receive(snapshot);
        ApplySeating(snapshot, table); ui.ReceiveTable(snapshot);
        if (!NetworkServer.active) {
            // Clients spawn the broker and warm visuals once the host's lounge
            // snapshot has arrived; the server remains authoritative.
            if (lounge && spawnDealer.Value && !dealer) dealer = DealerNPC.Spawn(lounge);
            WarmSceneVisuals();
        }
    }
    /// <summary>
    /// Tears down every casino object and resets all state in a fixed order: cancel travel, settle
    /// the race, refund cases, stop preparation, then settle tables if asked. With settle on the
    /// host, betting-phase stakes are refunded and rounds in play are finished and paid.
    /// </summary>
    void ClearTables(bool settle) {
        loungeTravel.Cancel();
        ClearRace(settle);
        RefundPendingCases(settle);
        StopScenePreparation(); sceneVisualWarmed = false;
        if (settle && NetworkServer.active) {
            double now = Time.unscaledTime;
            foreach (var seat in blackjackTable.seats)
                if (blackjackTable.phase == TablePhase.Betting) { var master = FindMaster(seat.id); if (master) Credit(master, seat.wager); }
            foreach (var seat in rouletteTable.seats)
                if (rouletteTable.phase == TablePhase.Betting) { var master = FindMaster(seat.id); if (master) Credit(master, seat.wager); }
            blackjackTable.Finish(now); rouletteTable.Finish(now); PayTables();
        }
        // Bodies are returned to the floor only when settling inside the Bazaar. Otherwise seats
        // are released in place.
        ClearSeating(settle && InBazaar);
        pendingTableExit = TableKind.None;
        if (lounge) {
            // On a run transition the Bazaar scene is still active when ClearTables
            // runs, so physically return players to the normal Bazaar map before
            // destroying the lounge.
            if (settle && InBazaar && NetworkServer.active) {
                foreach (var user in NetworkUser.readOnlyInstancesList) {
                    var body = user && user.master ? user.master.GetBody() : null;
                    if (body && body.healthComponent.alive && lounge.Contains(body.footPosition))
                        TeleportHelper.TeleportBody(body, lounge.ReturnPosition(), false);
                }
            }
            Destroy(lounge.gameObject); lounge = null;
        }
        foreach (var table in worldTables.Values) if (table) Destroy(table.gameObject);
        worldTables.Clear(); tableStates.Clear(); tableReceivedAt.Clear(); joinedTables.Clear();
        blackjackTable = new(); rouletteTable = new();
        Array.Clear(slotReadyAt, 0, slotReadyAt.Length); Array.Clear(slotStartedAt, 0, slotStartedAt.Length);
        Array.Clear(slotDisplays, 0, slotDisplays.Length); slotSpinCounter = 0; tableRevision = 0;
        nextTableSpawn = 0; nextTableBroadcast = 0; oldBlackjackPhase = oldRoulettePhase = TablePhase.Betting;
        if (ui) ui.CloseSharedTable(false);
    }
    /// <summary>
    /// The HUD money counter is inactive while a casino screen hides it, so its target is pushed
    /// and its Update called by hand to keep it current.
    /// </summary>
    void LateUpdate() {
        // Keep the local gold counter current while a casino screen hides it.
        if (!InBazaar || !ui || !ui.IsAnyCasinoOpen) return;
        var local = LocalMaster; if (!local) return;
        foreach (var hud in RoR2.UI.HUD.readOnlyInstanceList) {
            if (!hud || hud.localUserViewer?.cachedMaster != local) continue;
            if (hud.moneyText && !hud.moneyText.isActiveAndEnabled) { hud.moneyText.targetValue = (int)local.money; hud.moneyText.Update(); }
        }
    }
    /// <summary>
    /// Per-master host state kept in sessions.
    /// </summary>
    sealed class Session {
        /// <summary>
        /// Unscaled time before which new non-State actions are refused.
        /// </summary>
        internal float nextAction;
        /// <summary>
        /// Highest request id accepted from this master. Ids at or below it are duplicates.
        /// </summary>
        internal uint lastRequest;
        /// <summary>
        /// Raised on each case redemption, so clients can tell a new opening from a repeated state.
        /// </summary>
        internal uint caseToken;
        internal int caseSeed;
        internal float caseStarted;
        /// <summary>
        /// The batch can be dispensed from this time. casePending stays true until UpdateCaseDrops
        /// dispenses it or a reset clears it.
        /// </summary>
        internal float caseReadyAt;
        internal bool casePending;
        internal bool caseCommand;
        /// <summary>
        /// Total charged for the pending batch, refunded in full by a settling reset. caseUnitPrice
        /// is refunded per reward that fails to drop.
        /// </summary>
        internal int caseCost;
        internal int caseUnitPrice;
        /// <summary>
        /// -1 and an empty array mean no case has been redeemed in this session.
        /// </summary>
        internal int caseItem = -1;
        internal int[] caseRewards = Array.Empty<int>();
    }
}
