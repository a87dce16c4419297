using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BazaarCasino;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The host's part around the plugin: the mod loader that starts it, the game's run, stage and
/// players, and the player's typed input. One world is one copy of the game.
/// </summary>
public sealed class World
{
    readonly bool host;
    readonly uint localId;
    readonly Queue<byte[]> inbox = new();
    readonly Dictionary<uint, CharacterMaster> masters = new();
    GameObject assets = null!, game = null!;
    CharacterBody body = null!;
    NetworkClient client = null!;
    int stages;

    /// <summary>Where this world's commands and log lines are written.</summary>
    public readonly TextWriter Output;

    /// <summary>
    /// Starts a world whose players are listed by master net id, localId being the one typing, on
    /// the stage with that name and number (the host's, for a guest that joins later).
    /// </summary>
    public World(bool host, uint localId, string folder, (uint, string)[] players, TextWriter output, string stage = "bazaar", int stageNumber = 1)
    {
        this.host = host; this.localId = localId; Output = output;
        Debug.sink = output.WriteLine;
        StartModLoader(folder);
        StartGame(players);
        LoadStage(stage, stageNumber);
    }

    public bool IsHost => host;
    public int StageNumber => stages;
    public string StageName => SceneManager.GetActiveScene().name;
    /// <summary>Told the name and number of each stage the host loads, so other worlds can follow.</summary>
    public Action<string, int>? StageLoaded;

    void StartModLoader(string folder)
    {
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        var metadata = typeof(CasinoPlugin).GetCustomAttribute<BepInPlugin>()!;
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Location = typeof(CasinoPlugin).Assembly.Location };
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<CasinoPlugin>();
    }

    void StartGame((uint, string)[] players)
    {
        game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        var console = game.AddComponent<RoR2.Console>();
        console.SetConVar("volume_music", "80"); console.SetConVar("audio_focused_only", "1");
        game.AddComponent<MusicController>().sceneTrack = ScriptableObject.CreateInstance<MusicTrackDef>();
        // Prefabs and assets live under an inactive holder, so their own components never run.
        assets = new GameObject("GameAssets"); assets.SetActive(false); Object.DontDestroyOnLoad(assets);
        BuildCommandCube();
        RegisterHermitCrab();
        var items = new (string name, ItemTier tier, string title)[] {
            ("Coin", ItemTier.Tier1, "Lucky Coin"), ("Battery", ItemTier.Tier1, "Spare Battery"), ("Compass", ItemTier.Tier1, "Pocket Compass"),
            ("Lens", ItemTier.Tier2, "Focusing Lens"), ("Gear", ItemTier.Tier2, "Clockwork Gear"), ("Halo", ItemTier.Tier3, "Gilded Halo"),
            ("Crown", ItemTier.Boss, "Crab Crown"), ("Eclipse", ItemTier.Lunar, "Eclipse Shard"),
            ("Ghost", ItemTier.Tier1, "Hidden Ghost"), ("Anchor", ItemTier.Tier2, "Bound Anchor"), ("Relic", ItemTier.Tier1, "Unique Relic") };
        var defs = items.Select(i => { var d = ScriptableObject.CreateInstance<ItemDef>(); d.name = i.name; d.tier = i.tier; d.nameToken = "ITEM_" + i.name.ToUpperInvariant() + "_NAME"; return d; }).ToArray();
        defs[8].hidden = true; defs[9].canRemove = false; defs[10].tags = new[] { ItemTag.WorldUnique };
        ItemCatalog.SetItemDefs(defs);
        Language.currentLanguage = new Language("en", items.ToDictionary(i => "ITEM_" + i.name.ToUpperInvariant() + "_NAME", i => i.title));
        var run = game.AddComponent<Run>();
        run.difficultyCoefficient = 2;
        List<PickupIndex> Drops(params int[] indices) => indices.Select(i => PickupCatalog.FindPickupIndex((ItemIndex)i)).ToList();
        run.availableTier1DropList = Drops(0, 1, 2, 8, 10); run.availableTier2DropList = Drops(3, 4, 9); run.availableTier3DropList = Drops(5);
        StartNetwork();
        foreach (var (id, name) in players) masters[id] = AddPlayer(id, name, game.transform);
    }

    void StartNetwork()
    {
        if (!host) { client = new NetworkClient(bytes => ToPeer?.Invoke(bytes)); return; }
        NetworkServer.active = true;
        NetworkConnection toLocal = null!;
        client = new NetworkClient(bytes => NetworkServer.Receive(toLocal, bytes));
        toLocal = new NetworkConnection(bytes => client.Receive(bytes));
        NetworkServer.connections.Add(toLocal);
        // The guest's link: bytes from the guest arrive on this end; sends go out through ToPeer.
        peerConnection = new NetworkConnection(bytes => ToPeer?.Invoke(bytes));
    }
    NetworkConnection peerConnection = null!;

    /// <summary>On the host: a second player joins, with a body on the current stage.</summary>
    public void Join(uint id, string name)
    {
        NetworkServer.connections.Add(peerConnection);
        masters[id] = AddPlayer(id, name, game.transform);
        SpawnBody(id);
    }

    /// <summary>
    /// Links a guest's world, on a machine of its own, to this host: the network bytes of each reach
    /// the other and the guest follows the host's stages. Returns the step that runs both a frame
    /// and replicates what each owns.
    /// </summary>
    public Action Link(object guestWorld)
    {
        dynamic guest = guestWorld;
        ToPeer = (Action<byte[]>)Delegate.CreateDelegate(typeof(Action<byte[]>), guestWorld, nameof(FromPeer));
        guest.ToPeer = (Action<byte[]>)FromPeer;
        StageLoaded = (name, number) => guest.LoadStage(name, number);
        return () => { Frame(); guest.Frame(); guest.Apply(Replicate()); Apply(guest.Replicate()); };
    }

    /// <summary>What this world owns for the others: its player's body pose and, on the host, every wallet.</summary>
    public string Replicate()
    {
        var t = body.transform;
        string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
        var lines = new List<string> { "pose " + localId + " " + Number(t.position.x) + " " + Number(t.position.y) + " " + Number(t.position.z) + " " + Number(t.eulerAngles.y) };
        if (host) lines.AddRange(masters.Select(m => "gold " + m.Key + " " + m.Value.money));
        return string.Join("\n", lines);
    }

    /// <summary>Takes the other world's poses for bodies it owns and, on a guest, the host's wallets.</summary>
    public void Apply(string state)
    {
        foreach (var line in state.Split('\n'))
        {
            var part = line.Split(' ');
            if (!masters.TryGetValue(uint.Parse(part[1], CultureInfo.InvariantCulture), out var master)) continue;
            if (part[0] == "gold") { if (!host) master.money = uint.Parse(part[2], CultureInfo.InvariantCulture); continue; }
            var other = master.GetBody(); if (master == Master || !other) continue;
            float Read(int i) => float.Parse(part[i], CultureInfo.InvariantCulture);
            other.transform.SetPositionAndRotation(new Vector3(Read(2), Read(3), Read(4)), Quaternion.Euler(0, Read(5), 0));
        }
    }

    /// <summary>Carries this world's outgoing network bytes to the other player's world.</summary>
    public Action<byte[]>? ToPeer;
    /// <summary>Bytes from the other world, handled at the start of this world's next frame.</summary>
    public void FromPeer(byte[] bytes) => inbox.Enqueue(bytes);

    CharacterMaster AddPlayer(uint id, string name, Transform parent)
    {
        var user = new GameObject("NetworkUser " + name); user.transform.SetParent(parent, false);
        var userIdentity = user.AddComponent<NetworkIdentity>();
        var networkUser = user.AddComponent<NetworkUser>(); networkUser.userName = name;
        var masterObject = new GameObject("PlayerMaster " + name); masterObject.transform.SetParent(parent, false);
        masterObject.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(id);
        var master = masterObject.AddComponent<CharacterMaster>(); master.money = 2000;
        var inventory = masterObject.AddComponent<Inventory>();
        foreach (var (item, count) in new[] { (0, 3), (3, 1), (6, 1), (8, 1), (9, 1) }) inventory.GiveItemPermanent((ItemIndex)item, count);
        masterObject.AddComponent<PlayerCharacterMasterController>();
        networkUser.master = master;
        bool local = id == localId;
        // On the host, a user's connection is the host's own link or the guest's.
        if (host) userIdentity.connectionToClient = local ? NetworkServer.connections[0] : peerConnection;
        if (local) LocalUserManager.AddUser(new LocalUser { cachedMaster = master, inputPlayer = new Rewired.Player() });
        return master;
    }

    void BuildCommandCube()
    {
        var cube = new GameObject("CommandCube"); cube.transform.SetParent(assets.transform, false);
        var panel = new GameObject("PickupPickerPanel", typeof(RectTransform)); panel.transform.SetParent(assets.transform, false);
        var cancel = new GameObject("CancelButton", typeof(RectTransform)); cancel.transform.SetParent(panel.transform, false);
        cancel.AddComponent<HGButton>();
        var label = new GameObject("Text", typeof(RectTransform)); label.transform.SetParent(cancel.transform, false);
        var text = label.AddComponent<TextMeshProUGUI>(); text.text = "Cancel"; text.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        cube.AddComponent<PickupPickerController>().panelPrefab = panel;
        CommandArtifactManager.commandCubePrefab = cube;
    }

    void RegisterHermitCrab()
    {
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube); model.name = "mdlHermitCrab";
        Object.Destroy(model.GetComponent<Collider>());
        model.transform.SetParent(assets.transform, false); model.transform.localScale = new Vector3(.8f, .5f, .6f);
        model.AddComponent<Animator>().avatar = new Avatar();
        var controller = new RuntimeAnimatorController {
            animationClips = new[] { "RunForward", "BurrowIn", "Burrowed", "BurrowOut", "Idle, Single" }.Select(n => new AnimationClip { name = "HermitCrab|" + n }).ToArray() };
        Addressables.Register("aa99185cf4814e649a49d671c6ff3c8e", model);
        Addressables.Register("a6e1a964939f00d499b8a492ef8fa9c6", controller);
        Addressables.Register("RoR2/Base/HermitCrab/matHermitCrab.mat", new Material(model.GetComponent<Renderer>().sharedMaterial));
    }

    /// <summary>Loads a stage: the Bazaar with its floor, alcove and shops, or any other as a plain floor.</summary>
    public void LoadStage(string name, int number)
    {
        SceneManager.LoadScene(name, () =>
        {
            stages = number;
            var stage = new GameObject("Stage");
            var sceneDef = ScriptableObject.CreateInstance<SceneDef>(); sceneDef.baseSceneName = name;
            stage.AddComponent<SceneInfo>().sceneDef = sceneDef;
            stage.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(300 + (uint)stages);
            stage.AddComponent<Stage>();
            stage.AddComponent<SceneDirector>();
            // The floor reaches under the far-wall entrance alcove, whose ground is near y -25.3.
            var floor = new GameObject("BazaarFloor") { layer = LayerIndex.world.intVal };
            var box = floor.AddComponent<BoxCollider>(); box.center = new Vector3(-120, -25.8f, -20); box.size = new Vector3(120, 1, 120);
            if (name == "bazaar")
                foreach (var x in new[] { -132f, -126f, -120f })
                {
                    var shop = GameObject.CreatePrimitive(PrimitiveType.Cube); shop.name = "ShopTerminal";
                    shop.transform.position = new Vector3(x, -24.8f, -6); shop.AddComponent<PurchaseInteraction>();
                }
            foreach (var id in masters.Keys) SpawnBody(id);
        });
        if (host) StageLoaded?.Invoke(name, number);
    }

    void SpawnBody(uint id)
    {
        var master = masters[id];
        var go = new GameObject("SurvivorBody " + id);
        go.transform.SetPositionAndRotation(new Vector3(-135 + (id - 101) * 2f, -24.3f, -18), Quaternion.Euler(0, -90, 0));
        var identity = go.AddComponent<NetworkIdentity>(); identity.netId = new NetworkInstanceId(200 + id * 10 + (uint)stages);
        identity.hasAuthority = id == localId;
        var characterBody = go.AddComponent<CharacterBody>();
        go.AddComponent<HealthComponent>(); go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
        go.AddComponent<CharacterMotor>(); go.AddComponent<CharacterDirection>(); go.AddComponent<InputBankTest>(); go.AddComponent<Interactor>();
        var model = GameObject.CreatePrimitive(PrimitiveType.Capsule); model.name = "mdlSurvivor";
        model.transform.SetParent(go.transform, false); model.AddComponent<CharacterModel>();
        go.AddComponent<ModelLocator>().modelTransform = model.transform;
        master.bodyInstanceObject = go;
        if (id != localId) return;
        body = characterBody;
        var view = new GameObject("Main Camera") { tag = "MainCamera" };
        var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
        rig.sceneCam = view.AddComponent<Camera>(); rig.targetBody = characterBody; rig.localUserViewer = LocalUserManager.GetFirstLocalUser();
    }

    /// <summary>One frame of this world: network bytes that arrived, then the engine's frame.</summary>
    public void Frame()
    {
        while (inbox.Count > 0)
        {
            var bytes = inbox.Dequeue();
            if (host) NetworkServer.Receive(peerConnection!, bytes); else client.Receive(bytes);
        }
        EngineLoop.RunFrame(1 / 30f);
    }

    public CharacterBody Body => body;
    public CharacterMaster Master => masters[localId];

    /// <summary>Leaves the stage through an exit to the scene, letting the exit's money conversion run.</summary>
    public void Exit(string scene, Action step)
    {
        var exit = new GameObject("SceneExit").AddComponent<SceneExitController>();
        exit.destinationScene = ScriptableObject.CreateInstance<SceneDef>(); exit.destinationScene.baseSceneName = scene;
        exit.Begin();
        for (int i = 0; i < 300 && exit.GetComponent<ConvertPlayerMoneyToExperience>(); i++) step();
        step();
        LoadStage(scene, stages + 1);
    }
}
