// Stand-in for the Unity engine's animation (UnityEngine.AnimationModule, UnityEngine.Playables):
// animators, clips and playable graphs hold what they are given and pose nothing.
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Lets animation code build and drive a playable graph without an engine: graphs record their
    /// links and flags, playables keep weights and a time on a handle, and no pose is ever applied.
    /// </summary>
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Avatar : Object { public bool isHuman { get; set; } }

    public sealed class AnimationClip : Object { public float length { get; set; } = 1; }

    public class RuntimeAnimatorController : Object {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class Animator : Behaviour {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>No rig is mapped, so no humanoid bone is found.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }
}

namespace UnityEngine.Playables {
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { }

    /// <summary>The shared state behind a playable: its input weights and its time.</summary>
    public sealed class PlayableHandle {
        internal float[] weights = new float[0];
        internal double time;
    }

    public struct Playable : IPlayable {
        public PlayableHandle GetHandle() => null;
    }

    public struct PlayableGraph {
        sealed class State { internal bool valid = true, playing; internal DirectorUpdateMode mode; internal readonly List<(IPlayable, int, IPlayable, int)> links = new List<(IPlayable, int, IPlayable, int)>(); }
        State state;
        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State() };
        public bool IsValid() => state != null && state.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => state.mode = mode;
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable {
            state.links.Add((source, sourceOutputPort, destination, destinationInputPort)); return true;
        }
        public void Play() => state.playing = true;
        /// <summary>
        /// Does nothing in this stub, whereas Unity's Evaluate advances the graph and writes the
        /// resulting pose to the animator.
        /// </summary>
        public void Evaluate(float deltaTime) { }
        public void Destroy() => state.valid = false;
    }

    public static class PlayableExtensions {
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable {
            var h = playable.GetHandle(); if (inputIndex >= h.weights.Length) System.Array.Resize(ref h.weights, inputIndex + 1);
            h.weights[inputIndex] = weight;
        }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().time = value;
    }

    public static class PlayableOutputExtensions {
        /// <summary>
        /// The value is ignored here, whereas in Unity the output then plays that playable into its
        /// target animator.
        /// </summary>
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable { }
    }
}

namespace UnityEngine.Animations {
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable {
        PlayableHandle handle;
        public AnimationClip clip { get; private set; }
        public bool applyFootIK { get; private set; }
        public bool applyPlayableIK { get; private set; }
        public PlayableHandle GetHandle() => handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { handle = new PlayableHandle(), clip = clip };
        public void SetApplyFootIK(bool value) => applyFootIK = value;
        public void SetApplyPlayableIK(bool value) => applyPlayableIK = value;
    }

    public struct AnimationMixerPlayable : IPlayable {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { handle = new PlayableHandle { weights = new float[inputCount] } };
    }

    public struct AnimationPlayableOutput : IPlayableOutput {
        public Animator target { get; private set; }
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target };
    }
}
