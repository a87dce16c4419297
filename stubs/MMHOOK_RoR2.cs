// Stand-in for the generated hook events of the game's methods (On.RoR2.*): each event wraps the
// stand-in's own method, the hook added last running first, and every hook receives the next one
// as orig so it can skip it.
using System.Collections.Generic;
using UnityEngine;
using Game = RoR2;

namespace On.RoR2 {
    /// <summary>
    /// Keeps each hook event's handlers in a list per game method and, through Chain, folds them
    /// around the method's own body. Each bound hook becomes the next one's orig, so the hook added
    /// last runs first and may call or skip the rest. Chain binds a copy of the list, so hooks
    /// added or removed while a chain runs leave that chain unchanged.
    /// </summary>
    static class Hooks {
        /// <summary>Folds the hooks around the original, earliest innermost.</summary>
        internal static TOrig Chain<THook, TOrig>(List<THook> hooks, TOrig original, System.Func<THook, TOrig, TOrig> bind) {
            var call = original;
            foreach (var hook in hooks.ToArray()) call = bind(hook, call);
            return call;
        }
    }

    public static class Interactor {
        public delegate void orig_AttemptInteraction(Game.Interactor self, GameObject interactableObject);
        public delegate void hook_AttemptInteraction(orig_AttemptInteraction orig, Game.Interactor self, GameObject interactableObject);
        static readonly List<hook_AttemptInteraction> hooks = new List<hook_AttemptInteraction>();
        /// <summary>
        /// Adding a hook here only stores it in the list, whereas MonoMod's generated events patch
        /// the game method at once; in this stub a hook runs only when a caller builds the chain
        /// with Chain.
        /// </summary>
        public static event hook_AttemptInteraction AttemptInteraction { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_AttemptInteraction Chain(orig_AttemptInteraction original) => Hooks.Chain(hooks, original, (h, next) => (s, o) => h(next, s, o));
    }

    public static class PlayerCharacterMasterController {
        public delegate void orig_Update(Game.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, Game.PlayerCharacterMasterController self);
        public delegate void orig_FixedUpdate(Game.PlayerCharacterMasterController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, Game.PlayerCharacterMasterController self);
        static readonly List<hook_Update> updates = new List<hook_Update>();
        static readonly List<hook_FixedUpdate> fixedUpdates = new List<hook_FixedUpdate>();
        public static event hook_Update Update { add => updates.Add(value); remove => updates.Remove(value); }
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdates.Add(value); remove => fixedUpdates.Remove(value); }
        internal static orig_Update ChainUpdate(orig_Update original) => Hooks.Chain(updates, original, (h, next) => s => h(next, s));
        internal static orig_FixedUpdate ChainFixedUpdate(orig_FixedUpdate original) => Hooks.Chain(fixedUpdates, original, (h, next) => s => h(next, s));
    }

    public static class EntityStateMachine {
        public delegate void orig_ManagedUpdate(Game.EntityStateMachine self);
        public delegate void hook_ManagedUpdate(orig_ManagedUpdate orig, Game.EntityStateMachine self);
        public delegate void orig_ManagedFixedUpdate(Game.EntityStateMachine self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, Game.EntityStateMachine self, float deltaTime);
        static readonly List<hook_ManagedUpdate> updates = new List<hook_ManagedUpdate>();
        static readonly List<hook_ManagedFixedUpdate> fixedUpdates = new List<hook_ManagedFixedUpdate>();
        public static event hook_ManagedUpdate ManagedUpdate { add => updates.Add(value); remove => updates.Remove(value); }
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => fixedUpdates.Add(value); remove => fixedUpdates.Remove(value); }
        internal static orig_ManagedUpdate ChainUpdate(orig_ManagedUpdate original) => Hooks.Chain(updates, original, (h, next) => s => h(next, s));
        internal static orig_ManagedFixedUpdate ChainFixedUpdate(orig_ManagedFixedUpdate original) => Hooks.Chain(fixedUpdates, original, (h, next) => (s, dt) => h(next, s, dt));
    }

    public static class TeleportHelper {
        public delegate void orig_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool(GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation, bool authority);
        public delegate void hook_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool(orig_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool orig, GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation, bool authority);
        static readonly List<hook_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool> hooks = new List<hook_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool>();
        public static event hook_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool Chain(orig_TeleportGameObject_GameObject_Vector3_Vector3_Quaternion_bool_bool original) =>
            Hooks.Chain(hooks, original, (h, next) => (g, p, d, r, u, a) => h(next, g, p, d, r, u, a));
    }

    public static class MapZone {
        public delegate void orig_TeleportBody(Game.MapZone self, Game.CharacterBody characterBody);
        public delegate void hook_TeleportBody(orig_TeleportBody orig, Game.MapZone self, Game.CharacterBody characterBody);
        static readonly List<hook_TeleportBody> hooks = new List<hook_TeleportBody>();
        public static event hook_TeleportBody TeleportBody { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_TeleportBody Chain(orig_TeleportBody original) => Hooks.Chain(hooks, original, (h, next) => (s, b) => h(next, s, b));
    }

    public static class ConvertPlayerMoneyToExperience {
        public delegate void orig_FixedUpdate(Game.ConvertPlayerMoneyToExperience self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, Game.ConvertPlayerMoneyToExperience self);
        static readonly List<hook_FixedUpdate> hooks = new List<hook_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_FixedUpdate Chain(orig_FixedUpdate original) => Hooks.Chain(hooks, original, (h, next) => s => h(next, s));
    }
}

namespace On.RoR2.UI {
    public static class MPEventSystem {
        public delegate void orig_Update(Game.UI.MPEventSystem self);
        public delegate void hook_Update(orig_Update orig, Game.UI.MPEventSystem self);
        static readonly List<hook_Update> hooks = new List<hook_Update>();
        public static event hook_Update Update { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_Update Chain(orig_Update original) => Hooks.Chain(hooks, original, (h, next) => s => h(next, s));
    }
}
