// Stand-in for the game's own code (RoR2, RoR2.UI, RoR2.Artifacts): the bodies, masters, items,
// stages, cameras and interface pieces that the plugin touches. What the plugin relies on works
// plainly; the rest holds its value and does nothing. The host program sets up the world.
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2 {
    public struct LayerIndex {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 3 };
    }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
    }

    public sealed class Interactor : MonoBehaviour {
        /// <summary>Begins an interaction with the target's interactable when it is available.</summary>
        public void AttemptInteraction(GameObject interactableObject) => On.RoR2.Interactor.Chain(Begin)(this, interactableObject);
        static void Begin(Interactor self, GameObject target) {
            var interactable = target ? target.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(self) == Interactability.Available) interactable.OnInteractionBegin(self);
        }
    }

    public sealed class EntityLocator : MonoBehaviour { public GameObject entity; }

    public sealed class Highlight : MonoBehaviour {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public Renderer targetRenderer;
        public HighlightColor highlightColor;
        public Color CustomColor;
        public float strength = 1;
        public bool isOn;
        readonly List<Renderer> renderers = new List<Renderer>();
        public void SetTargetRendererList(List<Renderer> list) { renderers.Clear(); renderers.AddRange(list); }
    }

    public sealed class PurchaseInteraction : MonoBehaviour { }
    public sealed class SeerStationController : MonoBehaviour { }

    public sealed class MapZone : MonoBehaviour {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public TriggerType triggerType;
        public ZoneType zoneType;
        public bool IsOutOfBoundsMapZone() => zoneType == ZoneType.OutOfBounds;
        public bool IsPointInsideMapZone(Vector3 point) {
            var box = GetComponent<BoxCollider>(); if (!box) return false;
            var p = box.transform.InverseTransformPoint(point) - box.center;
            return Math.Abs(p.x) <= box.size.x * .5f && Math.Abs(p.y) <= box.size.y * .5f && Math.Abs(p.z) <= box.size.z * .5f;
        }
        /// <summary>The zone's own return of a body; the stand-in keeps the body where it is.</summary>
        public void TeleportBody(CharacterBody body) => On.RoR2.MapZone.Chain((zone, b) => { })(this, body);
    }

    public sealed class SceneDef : ScriptableObject { public string baseSceneName; }

    public sealed class SceneInfo : MonoBehaviour {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public sealed class Stage : NetworkBehaviour {
        public static Stage instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public sealed class SceneDirector : MonoBehaviour {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        void Start() { if (NetworkServer.active) onPrePopulateSceneServer?.Invoke(this); }
    }

    public sealed class SceneExitController : MonoBehaviour {
        public static bool isRunning { get; private set; }
        public SceneDef destinationScene;
        /// <summary>Starts the exit; on the host the players' gold is turned into experience first.</summary>
        public void Begin() {
            isRunning = true;
            if (NetworkServer.active) gameObject.AddComponent<ConvertPlayerMoneyToExperience>();
        }
        void OnDestroy() => isRunning = false;
    }

    public sealed class ConvertPlayerMoneyToExperience : MonoBehaviour {
        void FixedUpdate() => On.RoR2.ConvertPlayerMoneyToExperience.Chain(Convert)(this);
        /// <summary>Drains an eighth of each player's gold a step; done once every wallet is empty.</summary>
        static void Convert(ConvertPlayerMoneyToExperience self) {
            bool left = false;
            foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.master && user.master.money > 0) {
                uint part = Math.Max(1, user.master.money / 8);
                user.master.experience += part; user.master.money -= part; left = true;
            }
            if (!left) Destroy(self);
        }
    }

    public sealed class Run : MonoBehaviour {
        public static Run instance { get; private set; }
        public float difficultyCoefficient = 1;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(), availableTier3DropList = new List<PickupIndex>();
        /// <summary>cost × coefficient^1.25, as shop prices scale.</summary>
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public enum ItemTag { Any, WorldUnique = 9, Scrap = 10 }

    public sealed class ItemDef : ScriptableObject {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden, canRemove = true;
        public string nameToken, descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public ItemTag[] tags = new ItemTag[0];
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public static class ItemCatalog {
        public static ItemDef[] allItemDefs { get; private set; } = new ItemDef[0];
        /// <summary>The host's item list; each item's index is its place in it.</summary>
        public static void SetItemDefs(ItemDef[] defs) { allItemDefs = defs; for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i; }
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < allItemDefs.Length ? allItemDefs[(int)index] : null;
    }

    public sealed class ItemTierDef : ScriptableObject { public ColorCatalog.ColorIndex colorIndex; }
    public static class ItemTierCatalog {
        /// <summary>The stand-in registers no tier definitions.</summary>
        public static ItemTierDef GetItemTierDef(ItemTier tier) => null;
    }
    public static class ColorCatalog {
        public enum ColorIndex { None }
        /// <summary>The stand-in has no colour table; every index reads as white.</summary>
        public static Color GetColor(ColorIndex index) => Color.white;
    }

    public struct PickupIndex {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
    }
    public sealed class PickupDef { public ItemIndex itemIndex; }
    public struct UniquePickup { public PickupIndex pickupIndex; }

    /// <summary>Item pickups correspond one to one with the registered items.</summary>
    public static class PickupCatalog {
        public static PickupIndex FindPickupIndex(ItemIndex index) => new PickupIndex((int)index);
        public static PickupDef GetPickupDef(PickupIndex index) => ItemCatalog.GetItemDef((ItemIndex)index.value) ? new PickupDef { itemIndex = (ItemIndex)index.value } : null;
    }

    public sealed class PickupDropletController : MonoBehaviour {
        public UniquePickup pickup;
        public Vector3 velocity;
        /// <summary>Puts a pickup of the item into the world at the position.</summary>
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isCommand) {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex) ?? throw new ArgumentException("No such pickup: " + pickup.pickupIndex.value);
            var droplet = new GameObject("PickupDroplet " + ItemCatalog.GetItemDef(def.itemIndex).name);
            droplet.transform.position = position;
            var controller = droplet.AddComponent<PickupDropletController>(); controller.pickup = pickup; controller.velocity = velocity;
        }
    }

    public sealed class Inventory : MonoBehaviour {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        public int GetItemCountPermanent(ItemIndex index) => permanent.TryGetValue(index, out int count) ? count : 0;
        public void GiveItemPermanent(ItemIndex index, int count) => permanent[index] = Math.Max(0, GetItemCountPermanent(index) + count);
    }

    public sealed class Language {
        public static Language currentLanguage { get; set; }
        public readonly string name;
        readonly Dictionary<string, string> strings;
        public Language(string name, Dictionary<string, string> strings) { this.name = name; this.strings = strings; }
        public static string GetString(string token) => token != null && currentLanguage != null && currentLanguage.strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class Chat {
        public static void AddMessage(string message) => Debug.sink("[Chat] " + message);
    }

    public static class TeleportHelper {
        /// <summary>Puts the body's feet at the position.</summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle) {
            var root = targetFootPosition + (body.transform.position - body.footPosition);
            TeleportGameObject(body.gameObject, root, root - body.transform.position, body.transform.rotation, false, Util.HasEffectiveAuthority(body.gameObject));
        }
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition, Quaternion newRotation, bool rotation) =>
            TeleportGameObject(gameObject, newPosition, newPosition - gameObject.transform.position, newRotation, rotation, Util.HasEffectiveAuthority(gameObject));
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation, bool authority) =>
            On.RoR2.TeleportHelper.Chain(Move)(gameObject, newPosition, delta, newRotation, useRotation, authority);
        static void Move(GameObject gameObject, Vector3 position, Vector3 delta, Quaternion rotation, bool useRotation, bool authority) {
            var motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) motor.Motor.SetPosition(position); else gameObject.transform.position = position;
            if (useRotation) gameObject.transform.rotation = rotation;
        }
    }

    public static class Util {
        /// <summary>True on the side that owns the object; an object with no identity belongs to the host.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) {
            var identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity ? identity.hasAuthority : NetworkServer.active;
        }
    }

    public sealed class LocalUser {
        public CharacterMaster cachedMaster;
        public Rewired.Player inputPlayer;
    }

    public static class LocalUserManager {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static void AddUser(LocalUser user) => users.Add(user);
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
    }

    public sealed class NetworkUser : NetworkBehaviour {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public CharacterMaster master;
        public string userName = "";
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public sealed class CharacterMaster : NetworkBehaviour {
        public uint money;
        internal ulong experience;
        public GameObject bodyInstanceObject;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
    }

    public sealed class CharacterBody : NetworkBehaviour {
        public bool isSprinting;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => transform.position;
        /// <summary>The bottom of the motor's capsule, which is centred on the body's root.</summary>
        public Vector3 footPosition => transform.position - Vector3.up * (characterMotor ? characterMotor.capsuleHeight * .5f : 0);
    }

    public sealed class HealthComponent : MonoBehaviour { public bool alive = true; }

    public interface IPhysMotor { }

    public sealed class CharacterMotor : MonoBehaviour, IPhysMotor {
        public Vector3 velocity, rootMotion;
        public float capsuleHeight = 2;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public sealed class CharacterDirection : MonoBehaviour {
        public float pitch, yaw;
        public Vector3 moveVector;
        /// <summary>Turns the body to face the direction on the ground plane.</summary>
        public Vector3 forward {
            get => transform.forward;
            set { yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; transform.rotation = Quaternion.Euler(0, yaw, 0); }
        }
    }

    public sealed class RigidbodyMotor : MonoBehaviour, IPhysMotor { public Rigidbody rigid; public Vector3 moveVector; }
    public sealed class RigidbodyDirection : MonoBehaviour { public Vector3 aimDirection; }

    public sealed class InputBankTest : MonoBehaviour {
        public struct ButtonState {
            public bool down;
            public void PushState(bool newState) => down = newState;
        }
        public Vector3 moveVector, aimDirection;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, interact, activateEquipment, activateKeyItem, ping;
    }

    public sealed class ModelLocator : MonoBehaviour {
        public Transform modelTransform;
        public Animator modelAnimator => modelTransform ? modelTransform.GetComponent<Animator>() : null;
    }

    public sealed class CharacterModel : MonoBehaviour { public int invisibilityCount; }

    public sealed class EntityStateMachine : MonoBehaviour {
        void Update() => ManagedUpdate();
        void FixedUpdate() => ManagedFixedUpdate(Time.deltaTime);
        public void ManagedUpdate() => On.RoR2.EntityStateMachine.ChainUpdate(self => { })(this);
        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.EntityStateMachine.ChainFixedUpdate((self, dt) => { })(this, deltaTime);
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour {
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void Update() => On.RoR2.PlayerCharacterMasterController.ChainUpdate(self => { })(this);
        void FixedUpdate() => On.RoR2.PlayerCharacterMasterController.ChainFixedUpdate(self => { })(this);
    }

    public struct CameraState {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    /// <summary>Places its scene camera behind its target body, or where an override provider says.</summary>
    public sealed class CameraRigController : MonoBehaviour {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        public CharacterBody targetBody;
        public LocalUser localUserViewer;
        ICameraStateProvider overrideCam;
        public bool hasOverride => overrideCam != null;
        public bool IsOverrideCam(ICameraStateProvider provider) => overrideCam == provider;
        public void SetOverrideCam(ICameraStateProvider provider, float lerpDuration = 1) => overrideCam = provider;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void LateUpdate() {
            if (!sceneCam) return;
            var state = new CameraState { position = sceneCam.transform.position, rotation = sceneCam.transform.rotation, fov = sceneCam.fieldOfView };
            if (overrideCam != null) overrideCam.GetCameraState(this, ref state);
            else if (targetBody) {
                var facing = Quaternion.Euler(12, targetBody.transform.eulerAngles.y, 0);
                state.position = targetBody.transform.position + Vector3.up * 1.6f - facing * Vector3.forward * 5; state.rotation = facing; state.fov = 60;
            }
            sceneCam.transform.SetPositionAndRotation(state.position, state.rotation); sceneCam.fieldOfView = state.fov;
        }
    }

    public sealed class MusicTrackDef : ScriptableObject { }

    /// <summary>Asks pickTrackHook each frame which track should play over the scene's own.</summary>
    public sealed class MusicController : MonoBehaviour {
        public delegate void PickTrackDelegate(MusicController musicController, ref MusicTrackDef newTrack);
        public static event PickTrackDelegate pickTrackHook;
        public MusicTrackDef sceneTrack;
        public MusicTrackDef currentTrack { get; private set; }
        void Update() { var track = sceneTrack; pickTrackHook?.Invoke(this, ref track); currentTrack = track; }
    }

    public sealed class Console : MonoBehaviour {
        public static Console instance { get; private set; }
        public sealed class BaseConVar {
            internal string value;
            public string GetString() => value;
        }
        readonly Dictionary<string, BaseConVar> vars = new Dictionary<string, BaseConVar>();
        void Awake() => instance = this;
        public void SetConVar(string name, string value) { if (!vars.TryGetValue(name, out var cv)) vars[name] = cv = new BaseConVar(); cv.value = value; }
        public BaseConVar FindConVar(string name) => vars.TryGetValue(name, out var cv) ? cv : null;
    }

    public sealed class PickupPickerController : MonoBehaviour { public GameObject panelPrefab; }
}

namespace RoR2.Artifacts {
    public static class CommandArtifactManager {
        public static GameObject commandCubePrefab;
        public static bool IsCommandArtifactEnabled { get; set; }
    }
}

namespace RoR2.UI {
    public class MPButton : UnityEngine.UI.Button { }
    public class HGButton : MPButton { }
    public sealed class MPEventSystemProvider : MonoBehaviour { public bool fallBackToMainEventSystem; }
    public sealed class CursorOpener : MonoBehaviour { }
    public sealed class TooltipProvider : MonoBehaviour { public string titleToken, bodyToken; }

    public sealed class MPEventSystem : UnityEngine.EventSystems.EventSystem {
        static readonly List<MPEventSystem> instances = new List<MPEventSystem>();
        public static IReadOnlyList<MPEventSystem> readOnlyInstancesList => instances;
        public Rewired.Player player;
        public void SetSelectedObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Update() => On.RoR2.UI.MPEventSystem.Chain(self => { })(this);
    }

    public sealed class MoneyText : MonoBehaviour {
        public int targetValue;
        public void Update() { }
    }

    public sealed class HUD : MonoBehaviour {
        static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public LocalUser localUserViewer;
        public MoneyText moneyText;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }
}
