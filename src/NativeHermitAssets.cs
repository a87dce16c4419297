/*
 * Loads a crab model, animator controller and material once through Addressables, then builds
 * animated crab instances from them. Warm must run first. Ready and Failed poll the three handles,
 * and Create throws until all three have succeeded. Each instance gets a NativeHermitVisual, which
 * plays the controller's clips through a manually evaluated Playable graph instead of the
 * controller itself. Release frees the handles and clears both flags, so a later Warm starts over.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace BazaarCasino {
    /// <summary>Loads vanilla Hermit Crab assets from their pinned cache+bundle AssetIds.</summary>
    internal static class NativeHermitAssets {
        /// <summary>
        /// started guards Warm and the status checks; reported limits the failure log to one
        /// message per load.
        /// </summary>
        static bool started, reported;
        static AsyncOperationHandle<GameObject> model;
        static AsyncOperationHandle<RuntimeAnimatorController> controller;
        static AsyncOperationHandle<Material> material;

        internal static bool Ready => started && model.Status==AsyncOperationStatus.Succeeded
            && controller.Status==AsyncOperationStatus.Succeeded && material.Status==AsyncOperationStatus.Succeeded;

        internal static void Warm() {
            if (started) return;
            started=true;
            model=Addressables.LoadAssetAsync<GameObject>("aa99185cf4814e649a49d671c6ff3c8e");
            controller=Addressables.LoadAssetAsync<RuntimeAnimatorController>("a6e1a964939f00d499b8a492ef8fa9c6");
            material=Addressables.LoadAssetAsync<Material>("RoR2/Base/HermitCrab/matHermitCrab.mat");
        }

        internal static bool Failed {
            get {
                if (!started) return false;
                // Failure is reported as soon as any one handle fails, even while the others are
                // still loading.
                bool failed=model.Status==AsyncOperationStatus.Failed || controller.Status==AsyncOperationStatus.Failed
                    || material.Status==AsyncOperationStatus.Failed;
                if (failed && !reported) {
                    reported=true;
                    Debug.LogError("[BazaarCasino] Native Hermit Crab model/animation/material could not load. Derby betting stays disabled; no substitute crab is spawned.");
                }
                return failed;
            }
        }

        internal static NativeHermitVisual Create(Transform parent, int lane) {
            if (!Ready) throw new InvalidOperationException("Native Hermit Crab assets are still loading.");
            var crab=Object.Instantiate(model.Result, parent, false);
            crab.name="Native Hermit Crab "+(lane+1);
            crab.transform.localPosition=Vector3.zero;
            crab.transform.localRotation=Quaternion.identity;
            foreach (var child in crab.GetComponentsInChildren<Transform>(true)) child.gameObject.layer=RoR2.LayerIndex.defaultLayer.intVal;
            var animator=crab.GetComponentInChildren<Animator>(true);
            if (!animator || !animator.avatar) throw new InvalidOperationException("Native Hermit Crab FBX lacks its Animator/avatar.");
            animator.applyRootMotion=false; animator.fireEvents=false; animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            // The controller is detached so it does not drive the animator alongside the Playable
            // graph; its clips still reach the graph through Initialize.
            animator.runtimeAnimatorController=null;
            foreach (var renderer in crab.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterial=material.Result;
            var visual=crab.AddComponent<NativeHermitVisual>();
            visual.Initialize(animator, controller.Result.animationClips);
            visual.Sample(new CrabMotion { phase=CrabMotionPhase.Idle });
            var renderers=crab.GetComponentsInChildren<Renderer>(true);
            var bounds=renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Scales the wider horizontal extent to 2.4 units; for example, a crab 1.2 wide is
            // scaled by 2, and extents under 0.1 count as 0.1.
            float scale=2.4f/Mathf.Max(.1f,Mathf.Max(bounds.size.x,bounds.size.z));
            crab.transform.localScale*=scale;
            // Raises the crab by the scaled distance from its pivot down to its lowest bound, so
            // its bottom rests at the parent's origin height.
            crab.transform.localPosition=Vector3.up*(-(bounds.min.y-crab.transform.position.y)*scale);
            Debug.Log("[BazaarCasino] Native Hermit Crab "+(lane+1)+" ready: real mesh/avatar/material, RunForward, BurrowIn, Burrowed and BurrowOut clips.");
            return visual;
        }

        internal static void Release() {
            if (!started) return;
            if (model.IsValid()) Addressables.Release(model);
            if (controller.IsValid()) Addressables.Release(controller);
            if (material.IsValid()) Addressables.Release(material);
            // Clearing started lets a later Warm load again, and clearing reported lets a new
            // failure be logged.
            started=reported=false;
        }
    }

    /// <summary>Drives native RunForward and synchronized burrow clips from one Playable graph.</summary>
    internal sealed class NativeHermitVisual : MonoBehaviour {
        readonly AnimationClipPlayable[] clips=new AnimationClipPlayable[5];
        readonly float[] lengths=new float[5];
        /// <summary>
        /// current and previous index the mixer inputs being blended, with -1 meaning none yet;
        /// transition is the unscaled time at which the current phase began.
        /// </summary>
        PlayableGraph graph; AnimationMixerPlayable mixer; int current=-1,previous=-1; float transition;

        internal void Initialize(Animator animator, AnimationClip[] nativeClips) {
            // In manual update mode the graph only advances when Sample calls Evaluate.
            graph=PlayableGraph.Create("Casino Native Hermit Crab"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            mixer=AnimationMixerPlayable.Create(graph,5);
            string[] names={"RunForward","BurrowIn","Burrowed","BurrowOut","Idle, Single"};
            for (int i=0;i<names.Length;i++) {
                // Clips are matched by the name after a "|" using ordinal comparison; Sample casts
                // the phase to an int to pick an input, so this order decides which clip each
                // phase plays.
                var clip=nativeClips.FirstOrDefault(c=>c && c.name.EndsWith("|"+names[i],StringComparison.Ordinal));
                if (!clip) throw new InvalidOperationException("Native Hermit Crab clip missing: "+names[i]);
                lengths[i]=clip.length; clips[i]=AnimationClipPlayable.Create(graph,clip);
                clips[i].SetApplyFootIK(false); clips[i].SetApplyPlayableIK(false);
                graph.Connect(clips[i],0,mixer,i); mixer.SetInputWeight(i,0);
            }
            var output=AnimationPlayableOutput.Create(graph,"Native Hermit Crab pose",animator);
            output.SetSourcePlayable(mixer); graph.Play();
        }

        internal void Sample(CrabMotion pose) {
            if (!graph.IsValid()) return;
            int index=(int)pose.phase;
            if (current!=index) { previous=current; current=index; transition=Time.unscaledTime; }
            // The first phase appears at full weight, and later switches cross-fade over 0.08 s;
            // for example, 0.04 s after a switch both clips weigh 0.5.
            float blend=previous<0 ? 1 : Mathf.Clamp01((Time.unscaledTime-transition)/.08f);
            for (int i=0;i<clips.Length;i++)
                mixer.SetInputWeight(i, i==current ? blend : i==previous ? 1-blend : 0);
            // Run loops by using only the fractional part of progress, so 2.25 plays a quarter of
            // the way into the clip; other phases scale progress straight across the clip length.
            double time=pose.phase==CrabMotionPhase.Run
                ? pose.progress%1*lengths[index]
                : pose.progress*lengths[index];
            clips[index].SetTime(time);
            // Evaluate(0) applies the weights and times set above without advancing time.
            graph.Evaluate(0);
        }

        void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
}
