/*
 * Seats a character body at a casino table chair and holds it there until it is released. Enter
 * records the state of the body's motors, rigidbody, colliders, model and animator, then moves the
 * body to the seat anchor and turns those parts off. While the seat is active, FixedUpdate,
 * LateUpdate and every camera's pre-cull callback re-pin the body, and the first LateUpdate also
 * bends the model's legs into a sitting pose. LateUpdate releases the seat when the body, table,
 * scene or connection no longer fits. Release puts every recorded value back, can return the body
 * to where it stood, and then removes the component.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BazaarCasino;

/// <summary>
/// A high execution order makes this script's Update-phase callbacks run after those of scripts
/// with a lower order in the same frame, so its pinning comes after their movement.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class CasinoSeat : MonoBehaviour, ICameraStateProvider
{
    internal CharacterBody Body { get; private set; } = null!;
    /// <summary>
    /// Falls back to the enum's default value when the table has been destroyed.
    /// </summary>
    internal TableKind Kind => table ? table.Kind : default;
    internal bool IsSeated => active;
    /// <summary>
    /// The seat counts as holding the body only while it is active, the player is in the bazaar,
    /// the body and its health component exist, and the anchor still accepts this body id,
    /// connection state, alive state and scene-exit state.
    /// </summary>
    internal bool PausesMovementState => active && CasinoPlugin.InBazaar && anchor != null && Body && Body.healthComponent
        && anchor.Keeps(Body.netId.Value, ConnectionAlive, Body.healthComponent.alive, RoR2.SceneExitController.isRunning);
    /// <summary>
    /// True during a seated hold except while Enter runs its own teleport, so that teleport alone
    /// is not blocked.
    /// </summary>
    internal bool BlocksForeignTeleport => PausesMovementState && !ownTeleport;
    /// <summary>
    /// Returns a root height for the body from its capsule height and from the largest drop between
    /// the root and the bottom of its solid colliders. For example, a root at y 10 with a collider
    /// bottom at 9.2 gives a floor of 0.8.
    /// </summary>
    internal static float Clearance(CharacterBody body)
    {
        var motor = body.characterMotor;
        var rigMotor = body.GetComponent<RigidbodyMotor>();
        var rigid = rigMotor && rigMotor.rigid ? rigMotor.rigid : body.GetComponent<Rigidbody>();
        float floor = 0f;
        // Skips disabled and trigger colliders, and when a rigidbody exists, colliders attached to
        // other bodies. Floor starts at 0, so it is never negative.
        foreach (var collider in body.GetComponentsInChildren<Collider>()) if (collider && collider.enabled && !collider.isTrigger
            && (!rigid || collider.attachedRigidbody == rigid)) floor = Mathf.Max(floor, body.transform.position.y - collider.bounds.min.y);
        return SeatPlacement.RootHeight(motor ? motor.capsuleHeight : 0f, floor);
    }
    /// <summary>
    /// Original local rotations of the leg bones bent by Pose, restored on release.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> bones = new();
    private readonly List<CameraRigController> cameras = new();
    /// <summary>
    /// Enabled state of each extra physics motor and solid collider before seating, keyed by
    /// component so Release can restore each one.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> extraMotors = new();
    private readonly Dictionary<Collider, bool> collisions = new();
    private WorldTable table = null!;
    private int slot;
    private bool active;
    private bool motorEnabled;
    private bool directionEnabled;
    private bool animatorEnabled;
    private bool posePending;
    private bool posed;
    private bool rigidMotorEnabled;
    private bool rigidKinematic;
    private bool rigidDirectionEnabled;
    private bool rigidGravity;
    internal bool TopView;
    private Vector3 standing;
    private Vector3 rootOffset;
    /// <summary>
    /// Model and rigidbody placement stored in the body's local space, so LockBody can rebuild them
    /// around the pinned root.
    /// </summary>
    private Vector3 modelPosition, modelOffset, rigidOffset;
    private Quaternion modelRotation, modelFacing, rigidFacing;
    private CharacterMotor motor = null!;
    private CharacterDirection? direction;
    private RigidbodyMotor? rigidMotor;
    private RigidbodyDirection? rigidDirection;
    private Rigidbody? rigid;
    private RigidbodyConstraints rigidConstraints;
    private RigidbodyInterpolation rigidInterpolation;
    private Transform hipsBone = null!;
    private Transform? model;
    private Animator? animator;
    private SeatAnchor anchor = null!;
    private bool ownTeleport;
    private bool rigidCollisions;
    /// <summary>
    /// Unscaled time before which PinNow does not log again.
    /// </summary>
    private float nextPinDiagnostic;
    /// <summary>
    /// Must be called once, on a newly added component. It records everything LockBody changes
    /// before changing anything, so Release can restore it exactly.
    /// </summary>
    internal void Enter(CharacterBody body, WorldTable target, SeatAnchor assigned, Vector3 returnPosition)
    {
        Body = body; table = target; anchor = assigned; slot = assigned.Slot; standing = returnPosition;
        motor = body.characterMotor; direction = body.characterDirection;
        rigidMotor = body.GetComponent<RigidbodyMotor>();
        rigidDirection = body.GetComponent<RigidbodyDirection>();
        rigid = rigidMotor && rigidMotor.rigid ? rigidMotor.rigid : body.GetComponent<Rigidbody>();
        // Height of the anchor above the chair foot, used only in the log. For example, anchor Y
        // 1.3 over a foot at 0.5 gives 0.8.
        rootOffset = Vector3.up * (anchor.Y - target.ChairFoot(slot).y);
        if (motor)
            motorEnabled = motor!.enabled;
        if (direction)
            directionEnabled = direction!.enabled;
        if (rigidMotor)
            rigidMotorEnabled = rigidMotor!.enabled;
        if (rigidDirection)
            rigidDirectionEnabled = rigidDirection!.enabled;
        if (rigid)
        {
            rigidKinematic = rigid!.isKinematic;
            rigidGravity = rigid!.useGravity;
            rigidConstraints = rigid!.constraints;
            rigidInterpolation = rigid!.interpolation;
            rigidCollisions = rigid!.detectCollisions;
            // Offset and facing are kept relative to the body transform, because LockBody moves
            // the transform first and then places the rigidbody from it.
            rigidOffset = body.transform.InverseTransformPoint(rigid!.position);
            rigidFacing = Quaternion.Inverse(body.transform.rotation) * rigid!.rotation;
        }
        // Inactive components are included, so every other physics motor is turned off while
        // seated and set back to its own earlier state.
        foreach (var candidate in body.GetComponentsInChildren<MonoBehaviour>(true))
            if (candidate && candidate is IPhysMotor && candidate != motor && candidate != rigidMotor)
                extraMotors[candidate] = candidate.enabled;
        // Only solid colliders are recorded; triggers stay as they are.
        foreach (var collider in body.GetComponentsInChildren<Collider>(true))
            if (collider && !collider.isTrigger)
                collisions[collider] = collider.enabled;
        model = body.modelLocator ? body.modelLocator.modelTransform : null;
        if (model)
        {
            modelPosition = model.localPosition;
            modelRotation = model.localRotation;
            modelOffset = body.transform.InverseTransformPoint(model.position);
            modelFacing = Quaternion.Inverse(body.transform.rotation) * model.rotation;
            animator = body.modelLocator.modelAnimator ? body.modelLocator.modelAnimator : model.GetComponent<Animator>();
            if (animator)
                animatorEnabled = animator!.enabled;
        }
        // Roulette starts in the top camera view; other tables use the side view.
        TopView = target.Kind == TableKind.Roulette;
        // Active must be set before the try block, because Release returns early when the seat is
        // not active and the catch relies on it to clean up.
        active = true;
        posePending = true;
        // If subscribing, teleporting, locking or camera setup throws, the catch undoes all of it
        // and destroys the component before rethrowing.
        try
        {
            Camera.onPreCull += BeforeSeatRender;
            if (RoR2.Util.HasEffectiveAuthority(body.gameObject))
            {
                // The finally clears the flag even if the teleport throws, so
                // BlocksForeignTeleport does not stay off.
                ownTeleport = true;
                try { TeleportHelper.TeleportGameObject(body.gameObject, new Vector3(anchor.X, anchor.Y, anchor.Z), Quaternion.Euler(0f, anchor.Yaw, 0f), true); }
                finally { ownTeleport = false; }
            }
            LockBody();AttachCamera();
            if (RoR2.Util.HasEffectiveAuthority(body.gameObject))
                UnityEngine.Debug.Log("[BazaarCasino] Local seat applied: " + Kind + ", slot " + slot + ", body " + body.netId.Value + " (" + body.name + "), root " + body.transform.position + ", clearance " + rootOffset.y + ", rigid motor " + (rigidMotor != null) + ", rigid direction " + (rigidDirection != null) + ", camera overrides " + cameras.Count);
        }
        catch
        {
            Release(true, true, "seat closed or host released it");
            throw;
        }
    }
    /// <summary>
    /// True on a server, or when any client connection is still connected.
    /// </summary>
    private bool ConnectionAlive => NetworkServer.active || NetworkClient.allClients.Any(c => c != null && c.isConnected);
    private void AttachCamera()
    {
        // Camera overrides apply only to the local player's own body.
        if (Body != (CasinoPlugin.LocalMaster ? CasinoPlugin.LocalMaster!.GetBody() : null))
            return;
        foreach (var rig in CameraRigController.readOnlyInstancesList)
        {
            // Runs on every frame, so rigs created after Enter are also taken over. The list keeps
            // no duplicates, so Release restores each rig once.
            if (rig && rig.targetBody == Body && !rig.IsOverrideCam(this))
            {
                rig.SetOverrideCam(this, 0.1f);
                if (!cameras.Contains(rig))
                    cameras.Add(rig);
            }
        }
    }
    /// <summary>
    /// Re-applied many times per frame. The anchor may replace the current root and yaw, and only
    /// yaw is kept in the rotation.
    /// </summary>
    private void LockBody()
    {
        var root = Body.transform.position;
        var yaw = Body.transform.eulerAngles.y;
        anchor.Pin(ref root.x, ref root.y, ref root.z, ref yaw);
        var rotation = Quaternion.Euler(0f, yaw, 0f);
        foreach (var candidate in extraMotors)
            if (candidate.Key)
                candidate.Key.enabled = false;
        foreach (var candidate in collisions)
            if (candidate.Key)
                candidate.Key.enabled = false;
        // The character motor is switched off and its internal motor is moved straight to the
        // root, so it does not pull the body back on the next simulation step.
        if (motor)
        {
            motor!.enabled = false;
            motor.velocity = Vector3.zero;
            motor.rootMotion = Vector3.zero;
            if (motor!.Motor)
                motor!.Motor!.SetPosition(root);
        }
        if (rigidMotor)
        {
            rigidMotor!.enabled = false;
            rigidMotor.moveVector = Vector3.zero;
        }
        if (rigidDirection)
        {
            rigidDirection!.enabled = false;
            rigidDirection.aimDirection = rotation * Vector3.forward;
        }
        if (rigid)
        {
            // Velocities are cleared while the body is still non-kinematic, before it is made
            // kinematic and frozen.
            if (!rigid!.isKinematic)
            {
                rigid.velocity = Vector3.zero;
                rigid.angularVelocity = Vector3.zero;
            }
            rigid.isKinematic = true;
            rigid.useGravity = false;
            rigid.constraints = RigidbodyConstraints.FreezeAll;
            rigid.interpolation = RigidbodyInterpolation.None;
            rigid.detectCollisions = false;
        }
        Body.transform.SetPositionAndRotation(root, rotation);
        if (rigid)
        {
            rigid!.position = Body.transform.TransformPoint(rigidOffset);
            rigid.rotation = rotation * rigidFacing;
        }
        if (model)
        {
            model.SetPositionAndRotation(Body.transform.TransformPoint(modelOffset), rotation * modelFacing);
            // Once posed, the whole model is lifted or lowered so the hips sit 0.78 above the
            // table's origin. For example, table at y 0 and hips at 0.6 moves the model up by
            // 0.18.
            if (posed && hipsBone)
                model.position += Vector3.up * (table.transform.position.y + 0.78f - hipsBone.position.y);
        }
        if (direction)
        {
            direction!.enabled = false;
            direction.pitch = 0f;
            direction.yaw = rotation.eulerAngles.y;
            direction.moveVector = Vector3.zero;
        }
        // The animator stays off, so it cannot overwrite the bent leg bones.
        if (animator)
            animator!.enabled = false;
        ClearInput();
        Body.isSprinting = false;
    }
    /// <summary>
    /// Clears movement, aims at the chair's facing, or at the body's forward if the table is gone,
    /// and pushes a released state to every button, so no skill, jump or interact fires while
    /// seated.
    /// </summary>
    internal void ClearInput()
    {
        if (Body && Body.inputBank)
        {
            var bank = Body.inputBank;
            bank.moveVector = Vector3.zero;
            bank.aimDirection = table ? table.ChairFacing(slot) * Vector3.forward : Body.transform.forward;
            bank.skill1.PushState(false);
            bank.skill2.PushState(false);
            bank.skill3.PushState(false);
            bank.skill4.PushState(false);
            bank.jump.PushState(false);
            bank.sprint.PushState(false);
            bank.interact.PushState(false);
            bank.activateEquipment.PushState(false);
            bank.activateKeyItem.PushState(false);
            bank.ping.PushState(false);
        }
    }
    /// <summary>
    /// Lets other code force a re-pin. Logging is limited to one line every 3 unscaled seconds,
    /// however often this is called.
    /// </summary>
    internal void PinNow(string reason)
    {
        if (!PausesMovementState || !table)
            return;
        LockBody();
        if (Time.unscaledTime >= nextPinDiagnostic)
        {
            nextPinDiagnostic = Time.unscaledTime + 3f;
            UnityEngine.Debug.Log("[BazaarCasino] Seat anchor enforced: body " + Body.netId.Value + ", " + reason + ", anchor " + new Vector3(anchor.X, anchor.Y, anchor.Z));
        }
    }
    private void BeforeSeatRender(Camera camera)
    { if (PausesMovementState && table) { LockBody(); AttachCamera(); } }
    /// <summary>
    /// Uses the humanoid bone map when the animator has one. Otherwise it takes the first transform
    /// under the model, inactive ones included, whose name matches any given name without regard to
    /// case.
    /// </summary>
    private Transform? Bone(HumanBodyBones human, params string[] names)
    {
        if (animator && animator!.isHuman)
        {
            var bone = animator!.GetBoneTransform(human);
            if (bone)
                return bone;
        }
        if (!model)
            return null;
        return model!.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => names.Any(n => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Stores only the first rotation seen for each bone, so a later call cannot replace the
    /// pre-pose value.
    /// </summary>
    private void Remember(Transform bone)
    { if (bone && !bones.ContainsKey(bone)) bones[bone] = bone.localRotation; }
    /// <summary>
    /// Runs once, from the first LateUpdate after Enter, after LockBody has placed the model and
    /// switched off the animator. Without hips, both thighs and both calves it changes nothing and
    /// leaves the seat unposed. Feet are optional, and Remember and Bend skip a missing one.
    /// </summary>
    private void Pose()
    {
        if (!model)
            return;
        var hips = Bone(HumanBodyBones.Hips, "pelvis", "hips", "hip", "mixamorig:Hips", "mixamorigHips");
        var leftThigh = Bone(HumanBodyBones.LeftUpperLeg, "thigh.l", "thigh_l", "L_Thigh", "upperleg.l", "mixamorig:LeftUpLeg", "mixamorigLeftUpLeg", "LeftUpLeg", "LeftUpperLeg", "L_UpperLeg", "thighL");
        var rightThigh = Bone(HumanBodyBones.RightUpperLeg, "thigh.r", "thigh_r", "R_Thigh", "upperleg.r", "mixamorig:RightUpLeg", "mixamorigRightUpLeg", "RightUpLeg", "RightUpperLeg", "R_UpperLeg", "thighR");
        var leftCalf = Bone(HumanBodyBones.LeftLowerLeg, "calf.l", "calf_l", "shin.l", "L_Calf", "mixamorig:LeftLeg", "mixamorigLeftLeg", "LeftLeg", "LeftLowerLeg", "L_LowerLeg", "calfL");
        var rightCalf = Bone(HumanBodyBones.RightLowerLeg, "calf.r", "calf_r", "shin.r", "R_Calf", "mixamorig:RightLeg", "mixamorigRightLeg", "RightLeg", "RightLowerLeg", "R_LowerLeg", "calfR");
        var leftFoot = Bone(HumanBodyBones.LeftFoot, "foot.l", "foot_l", "L_Foot", "mixamorig:LeftFoot", "mixamorigLeftFoot", "LeftFoot", "footL");
        var rightFoot = Bone(HumanBodyBones.RightFoot, "foot.r", "foot_r", "R_Foot", "mixamorig:RightFoot", "mixamorigRightFoot", "RightFoot", "footR");
        if (!hips || !leftThigh || !rightThigh || !leftCalf || !rightCalf)
            return;
        foreach (var bone in new[] { leftThigh!, rightThigh!, leftCalf!, rightCalf!, leftFoot!, rightFoot! }) Remember(bone);
        hipsBone = hips!;
        posed = true;
        // The hip height is corrected before bending, so the bends are measured from the seated
        // position.
        model.position += Vector3.up * (table.transform.position.y + 0.78f - hips!.position.y);
        var seatForward = table.ChairFacing(slot) * Vector3.forward;
        // Thighs are bent before calves, because rotating a thigh moves its calf and foot, and
        // each calf direction must be read afterwards. Thighs point along the chair's facing
        // tipped slightly down, and calves point straight down.
        Bend(leftThigh, leftCalf, seatForward - Vector3.up * 0.06f);
        Bend(rightThigh, rightCalf, seatForward - Vector3.up * 0.06f);
        Bend(leftCalf, leftFoot, Vector3.down);
        Bend(rightCalf, rightFoot, Vector3.down);
    }
    /// <summary>
    /// Rotates the bone in world space so the line to its child points along the given vector. It
    /// is skipped when the child lies within about 0.03 units, where the direction is not reliable.
    /// </summary>
    private static void Bend(Transform? bone, Transform? child, Vector3 vector)
    {
        if (bone && child && (child!.position - bone!.position).sqrMagnitude > .001f)
            bone.rotation = Quaternion.FromToRotation(child.position - bone.position, vector) * bone.rotation;
    }
    private void FixedUpdate()
    {
        if (!active)
            return;
        // Pins the body in the physics step only while the hold conditions and a live connection
        // hold; a failed check is left to LateUpdate to release.
        if (!PausesMovementState || !table || !ConnectionAlive)
            return;
        LockBody();
    }
    private void LateUpdate()
    {
        if (!active)
            return;
        // Any of these conditions ends the seat. The body goes back to its standing spot only if
        // the player is still in the bazaar and no scene exit is running.
        if (!CasinoPlugin.InBazaar || !table || !Body || !Body.healthComponent || !Body.healthComponent.alive || anchor == null
            || Body.netId.Value != anchor.BodyId || SceneExitController.isRunning || !ConnectionAlive)
        {
            Release(CasinoPlugin.InBazaar && !SceneExitController.isRunning, true,
                !ConnectionAlive ? "network disconnected" : "body, table or scene changed");
            return;
        }
        LockBody();
        if (posePending)
        {
            posePending = false;Pose();
        }
        // The correction is a difference from the current hip height, so after LockBody has
        // already applied it, this adds only what remains.
        if (posed && hipsBone && model)
            model.position += Vector3.up * (table.transform.position.y + 0.78f - hipsBone.position.y);
        AttachCamera();
    }
    /// <summary>
    /// Does nothing if the seat is already inactive, so repeated calls and the OnDestroy call are
    /// harmless. Restore order matters: bones before the model transform, and motors, colliders and
    /// rigidbody settings before any move back to the floor.
    /// </summary>
    internal void Release(bool returnToFloor, bool destroy = true, string reason = "seat closed or host released it")
    {
        if (!active)
            return;
        active = false;
        Camera.onPreCull -= BeforeSeatRender;
        // Camera overrides are released only on rigs that still use this seat, with a 0.35 second
        // blend back.
        foreach (var rig in cameras) if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0.35f);
        cameras.Clear();
        foreach (var savedPose in bones) if (savedPose.Key) savedPose.Key.localRotation = savedPose.Value;
        bones.Clear();
        if (model)
        {
            model!.localPosition = modelPosition;
            model.localRotation = modelRotation;
        }
        if (animator)
            animator!.enabled = animatorEnabled;
        if (direction)
            direction!.enabled = directionEnabled;
        if (motor)
        {
            motor!.enabled = motorEnabled;
            motor.velocity = Vector3.zero;
            motor.rootMotion = Vector3.zero;
        }
        if (rigidMotor)
            rigidMotor!.enabled = rigidMotorEnabled;
        if (rigidDirection)
            rigidDirection!.enabled = rigidDirectionEnabled;
        foreach (var previous in extraMotors) if (previous.Key) previous.Key.enabled = previous.Value;
        extraMotors.Clear();
        foreach (var previous in collisions) if (previous.Key) previous.Key.enabled = previous.Value;
        collisions.Clear();
        if (rigid)
        {
            rigid!.isKinematic = rigidKinematic;
            rigid.useGravity = rigidGravity;
            rigid.constraints = rigidConstraints;
            rigid.interpolation = rigidInterpolation;
            rigid.detectCollisions = rigidCollisions;
        }
        // The body with authority teleports. Otherwise the transform and the character motor are
        // moved directly, and the rigidbody is then synced to the transform.
        if (returnToFloor && Body && Body.healthComponent && Body.healthComponent.alive)
        {
            if (RoR2.Util.HasEffectiveAuthority(Body.gameObject))
                TeleportHelper.TeleportGameObject(Body.gameObject, standing, Body.transform.rotation, false);
            else
            {
                Body.transform.position = standing;
                if (motor && motor!.Motor) motor!.Motor!.SetPosition(standing);
            }
            if (rigid)
                rigid!.position = rigid!.transform.position;
        }
        if (Body && RoR2.Util.HasEffectiveAuthority(Body.gameObject))
            UnityEngine.Debug.Log("[BazaarCasino] Local seat released: " + Kind + ", body " + Body.netId.Value + ", reason " + reason + ", root " + Body.transform.position);
        // Passing destroy false avoids destroying the component again from OnDestroy.
        if (destroy) Destroy(this);
    }
    /// <summary>
    /// Gets position and focus from the table for the current view. The top view uses the table's
    /// forward as its up vector, which keeps the rotation defined when it looks straight down.
    /// </summary>
    public void GetCameraState(CameraRigController rig, ref CameraState state)
    {
        if (!table)
            return;
        table.TableCamera(TopView, out var position, out var focus);
        state.position = position;
        state.rotation = Quaternion.LookRotation(focus - position, TopView ? table.transform.forward : Vector3.up);
        state.fov = TopView ? 55f : 58f;
    }
    /// <summary>
    /// While seated, user look, user control and the HUD are all turned off for rigs that use this
    /// seat.
    /// </summary>
    public bool IsUserLookAllowed(CameraRigController rig) => !active;
    public bool IsUserControlAllowed(CameraRigController rig) => !active;
    public bool IsHudAllowed(CameraRigController rig) => !active;
    /// <summary>
    /// Cleanup if the component is destroyed without Release: state is restored in place, with no
    /// return to the floor.
    /// </summary>
    private void OnDestroy() => Release(false, false);
}
