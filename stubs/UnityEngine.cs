// Stand-in for the Unity engine's core (UnityEngine.CoreModule and the small modules beside it):
// objects and their lifetime, GameObjects, components and behaviours with their messages, the
// transform hierarchy, the frame with coroutines, time, input, cameras, renderers, textures,
// sprites, lights, audio, JSON and scenes. It renders nothing and plays no sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public class Object {
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        string objectName = "";
        public Object() { live.Add(this); }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object o) { if (o) EngineLoop.pendingDestroy.Add(o); }
        /// <summary>
        /// Marks the root of the hierarchy as kept, so a child's whole tree survives LoadScene.
        /// Unity acts only on root objects and warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }
        /// <summary>
        /// A null original throws NullReferenceException here, where Unity throws
        /// ArgumentException. Only GameObjects and components can be copied, though Unity also
        /// copies other objects such as ScriptableObjects.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.CloneHierarchy(parent, worldPositionStays);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        internal virtual void OnDestroyed() { }
        internal void DestroyNow() {
            if (destroyed) return;
            OnDestroyed(); destroyed = true; live.Remove(this);
        }
    }

    public class ScriptableObject : Object {
        /// <summary>
        /// Runs no Awake or OnEnable on the new instance, though Unity calls both for a
        /// ScriptableObject it creates.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true, persistent;
        internal Scene scene;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types) {
            this.name = name; scene = SceneManager.GetActiveScene(); all.Add(this);
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public void SetActive(bool value) {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy; activeSelf_ = value;
            if (was != activeInHierarchy) ActivationChanged(was);
        }
        internal void ActivationChanged(bool was) {
            foreach (var go in transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToArray()) {
                bool now = go.activeInHierarchy;
                foreach (var behaviour in go.components.OfType<Behaviour>().ToArray()) {
                    if (now && !was) behaviour.Activate();
                    else if (!now && was) behaviour.Deactivate();
                }
            }
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            // UI components live on rect transforms, so the plain transform is swapped for one.
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || type == typeof(Canvas)) EnsureRectTransform();
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }
        void Attach(Component component) { component.gameObject = this; components.Add(component); }
        void EnsureRectTransform() {
            if (transform is RectTransform) return;
            var old = transform; var rect = new RectTransform();
            rect.gameObject = this; components[components.IndexOf(old)] = rect; transform = rect;
            rect.AdoptFrom(old); old.DestroyNow();
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
        internal override void OnDestroyed() {
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy) foreach (var behaviour in components.OfType<Behaviour>().ToArray()) behaviour.Deactivate();
            foreach (var component in components.ToArray()) component.DestroyNow();
            transform.parentTransform?.children.Remove(transform);
            all.Remove(this);
        }
        internal GameObject CloneHierarchy(Transform parent, bool worldPositionStays) {
            var map = new Dictionary<Object, Object>();
            var copy = CloneInto(map);
            // Only fields declared with an Object type are redirected to the copies. References
            // held in arrays, lists or other containers still point into the original hierarchy,
            // while Unity remaps serialized references wherever they sit.
            foreach (var component in map.Values.OfType<Component>())
                foreach (var field in Fields(component.GetType()))
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out var remapped)) field.SetValue(component, remapped);
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (var go in copy.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject))
                if (go.activeInHierarchy) foreach (var behaviour in go.components.OfType<Behaviour>()) behaviour.Activate();
            return copy;
        }
        GameObject CloneInto(Dictionary<Object, Object> map) {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { layer = layer, tag = tag, activeSelf_ = false };
            map[this] = copy;
            copy.transform.CopyPose(transform); map[transform] = copy.transform;
            foreach (var component in components.Where(c => !(c is Transform))) {
                var clone = component.Clone(); clone.gameObject = copy; copy.components.Add(clone); map[component] = clone;
            }
            foreach (Transform child in transform) child.gameObject.CloneInto(map).transform.SetParent(copy.transform, false);
            copy.activeSelf_ = activeSelf_;
            return copy;
        }
        static IEnumerable<FieldInfo> Fields(Type type) {
            for (; type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType)) yield return field;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override string GetName() => gameObject ? gameObject.name : "";
        internal override void SetName(string value) { if (gameObject) gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var found = new List<T>(); transform.Collect(found, includeInactive); return found.ToArray();
        }
        public T[] GetComponentsInParent<T>() {
            // Includes components on inactive objects. Unity's overload without includeInactive
            // leaves those out.
            var found = new List<T>(); for (var t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.components.OfType<T>()); return found.ToArray();
        }
        public T GetComponentInParent<T>() {
            for (var t = transform; t != null; t = t.parent) if (t.gameObject.activeInHierarchy) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal virtual Component Clone() {
            // Makes a shallow copy of every field, private and unserialized ones included, so a
            // list or other reference held in a field is shared with the original. Unity copies
            // serialized data and gives other fields their initial values.
            var copy = (Component)MemberwiseClone();
            live.Add(copy);
            if (copy is MonoBehaviour behaviour) behaviour.ResetLifecycle();
            return copy;
        }
        internal override void OnDestroyed() { gameObject?.components.Remove(this); }
    }

    public class Behaviour : Component {
        bool enabledValue = true;
        internal bool awake, enabledCalled;
        public bool enabled {
            get => enabledValue;
            set {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject && gameObject.activeInHierarchy) { if (value) Activate(); else Disable(); }
            }
        }
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy;
        internal void Activate() {
            if (!awake) { awake = true; Message("Awake"); }
            if (enabledValue && !enabledCalled && this && gameObject.activeInHierarchy) { enabledCalled = true; Message("OnEnable"); }
        }
        internal void Deactivate() { Disable(); if (this is MonoBehaviour m) m.StopAllCoroutines(); }
        void Disable() { if (enabledCalled) { enabledCalled = false; Message("OnDisable"); } }
        internal override void OnDestroyed() {
            if (gameObject && gameObject.activeInHierarchy) Disable();
            if (awake) Message("OnDestroy");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            base.OnDestroyed();
        }
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal void Message(string name) {
            var type = GetType();
            if (!messages.TryGetValue((type, name), out var method)) {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, name)] = method;
            }
            if (method == null) return;
            // The message is a parameterless method, and any value it returns is dropped, so an
            // IEnumerator Start never runs its body. Unity starts such a Start as a coroutine.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        internal void ResetLifecycle() { awake = enabledCalled = started = false; coroutines = new List<Coroutine>(); }
        /// <summary>
        /// Starts even when the object is inactive, running up to the first yield. Unity refuses
        /// with an error on an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine); coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine coroutine) { if (coroutine == null) return; coroutine.done = true; coroutines.Remove(coroutine); }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float resumeScaled = float.MinValue, resumeUnscaled = float.MinValue;
        int steppedFrame = -1;
        Coroutine waitingFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Ready => !done && steppedFrame != Time.frameCount && Time.time >= resumeScaled && Time.unscaledTime >= resumeUnscaled && (waitingFor == null || waitingFor.done);
        /// <summary>Runs to the next yield; a yielded IEnumerator runs nested, as in the engine.</summary>
        internal void Step() {
            waitingFor = null; steppedFrame = Time.frameCount;
            while (!done && stack.Count > 0) {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                var yielded = stack.Peek().Current;
                if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
                if (yielded is WaitForSeconds wait) resumeScaled = Time.time + wait.seconds;
                else if (yielded is WaitForSecondsRealtime real) resumeUnscaled = Time.unscaledTime + real.seconds;
                else if (yielded is Coroutine other) waitingFor = other;
                return;
            }
            Finish();
        }
        void Finish() { done = true; owner.coroutines.Remove(this); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

    /// <summary>The stand-in's frame; the host program calls RunFrame once per rendered frame.</summary>
    public static class EngineLoop {
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
        static int Order(Type type) {
            if (!order.TryGetValue(type, out int value)) order[type] = value = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return value;
        }
        static MonoBehaviour[] Running() => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>()
            .Where(b => b.isActiveAndEnabled).OrderBy(b => Order(b.GetType())).ToArray();
        /// <summary>Time, input edges, FixedUpdate, Start, Update, coroutines, LateUpdate, cameras, then pending Destroys.</summary>
        public static void RunFrame(float deltaTime) {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            // FixedUpdate runs exactly once per frame, whatever deltaTime is. Unity runs it once
            // per fixed timestep, which can be zero or several times in a frame.
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) { Start(b); b.Message("FixedUpdate"); }
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) { Start(b); b.Message("Update"); }
            foreach (var b in GameObject.all.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray())
                foreach (var c in b.coroutines.ToArray()) if (b && c.Ready) c.Step();
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) b.Message("LateUpdate");
            foreach (var camera in Object.FindObjectsOfType<Camera>().Where(c => c.enabled)) camera.Render();
            FlushDestroys();
        }
        static void Start(MonoBehaviour b) { if (!b.started) { b.started = true; b.Message("Start"); } }
        internal static void FlushDestroys() {
            while (pendingDestroy.Count > 0) {
                var batch = pendingDestroy.ToArray(); pendingDestroy.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }
    }

    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        internal static void Advance(float dt) {
            frameCount++; unscaledDeltaTime = dt; unscaledTime += dt; deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    /// <summary>
    /// Members count up from zero, so their numbers differ from Unity's key codes. A key stored or
    /// passed as a number names a different key here.
    /// </summary>
    public enum KeyCode {
        None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, LeftControl
    }

    /// <summary>Reads the key and mouse state that the host program sets for the coming frame.</summary>
    public static class Input {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static readonly bool[] mouse = new bool[3], mouseBefore = new bool[3];
        public static Vector3 mousePosition { get; set; }
        /// <summary>Stand-in only: the keys and mouse buttons held during the next frame.</summary>
        public static void Hold(IEnumerable<KeyCode> keys, params int[] mouseButtons) {
            held.Clear(); foreach (var k in keys) held.Add(k);
            for (int i = 0; i < 3; i++) mouse[i] = mouseButtons.Contains(i);
        }
        static int frame = -1;
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly bool[] mouseDown = new bool[3];
        internal static void BeginFrame() {
            down.Clear(); foreach (var k in held) if (!before.Contains(k)) down.Add(k);
            before.Clear(); foreach (var k in held) before.Add(k);
            for (int i = 0; i < 3; i++) { mouseDown[i] = mouse[i] && !mouseBefore[i]; mouseBefore[i] = mouse[i]; }
            frame = Time.frameCount;
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => frame == Time.frameCount && down.Contains(key);
        public static bool GetMouseButton(int button) => mouse[button];
        public static bool GetMouseButtonDown(int button) => frame == Time.frameCount && mouseDown[button];
    }

    public static class Debug {
        /// <summary>Stand-in only: where log lines go; the console by default.</summary>
        public static Action<string> sink = Console.WriteLine;
        public static void Log(object message) => sink("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => sink("[Warning: Unity Log] " + message);
        public static void LogError(object message) => sink("[Error  : Unity Log] " + message);
        public static void LogException(Exception e) => sink("[Error  : Unity Log] " + e);
    }

    public static class Application {
        /// <summary>
        /// These are fixed values: batch mode always reads false and focus always reads true,
        /// whatever the host does. Unity reports the actual state.
        /// </summary>
        public static bool isBatchMode => false;
        public static bool isFocused => true;
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => o).ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Transform : Component, IEnumerable {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position_ = Vector3.zero, scale_ = Vector3.one;
        Quaternion rotation_ = Quaternion.identity;
        internal virtual Vector3 GetLocalPosition() => position_;
        internal virtual void SetLocalPosition(Vector3 value) => position_ = value;
        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => rotation_; set => rotation_ = value; }
        public Vector3 localScale { get => scale_; set => scale_ = value; }
        public Vector3 localEulerAngles { get => rotation_.eulerAngles; set => rotation_ = Quaternion.Euler(value); }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public Vector3 position {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => parentTransform == null ? rotation_ : parentTransform.rotation * rotation_;
            set => rotation_ = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 lossyScale => parentTransform == null ? scale_ : Vector3.Scale(parentTransform.lossyScale, scale_);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetParent(Transform newParent, bool worldPositionStays) {
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position; Quaternion turn = rotation; Vector3 scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) {
                position = world; rotation = turn;
                var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                scale_ = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (was != gameObject.activeInHierarchy) gameObject.ActivationChanged(was);
        }
        public Vector3 TransformPoint(Vector3 p) {
            var local = localPosition + rotation_ * Vector3.Scale(scale_, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p) {
            var inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(rotation_) * (inParent - localPosition);
            return new Vector3(v.x / scale_.x, v.y / scale_.y, v.z / scale_.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) {
            var local = rotation_ * Vector3.Scale(scale_, v);
            return parentTransform == null ? local : parentTransform.TransformVector(local);
        }
        /// <summary>Turns a local surface normal into a world one (inverse transpose of the scale).</summary>
        internal Vector3 TransformNormal(Vector3 n) {
            var local = rotation_ * new Vector3(n.x / scale_.x, n.y / scale_.y, n.z / scale_.z);
            return parentTransform == null ? local.normalized : parentTransform.TransformNormal(local);
        }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public Transform Find(string path) {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        internal void Collect<T>(List<T> found, bool includeInactive) {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in children.ToArray()) child.Collect(found, includeInactive);
        }
        internal void CopyPose(Transform other) { SetLocalPosition(other.localPosition); rotation_ = other.rotation_; scale_ = other.scale_; }
        internal void AdoptFrom(Transform old) {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            old.parentTransform = null;
            CopyPose(old);
            foreach (var child in old.children) { child.parentTransform = this; children.Add(child); }
            old.children.Clear();
        }
        internal override Component Clone() => throw new InvalidOperationException("Transforms are copied with their GameObject.");
    }

    public sealed class RectTransform : Transform {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        float z;
        /// <summary>
        /// A rect whose parent is not a RectTransform, such as a root canvas, gets its size from
        /// sizeDelta alone, which is 100 by 100 by default. Unity sizes a screen-space root canvas
        /// to the screen.
        /// </summary>
        Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorPoint {
            get {
                var r = ParentRect;
                return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x), r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        internal override Vector3 GetLocalPosition() { var a = AnchorPoint + anchoredPosition; return new Vector3(a.x, a.y, z); }
        internal override void SetLocalPosition(Vector3 value) { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        /// <summary>The rectangle in local space, laid out inside the parent's rect by the anchors.</summary>
        public Rect rect {
            get {
                var r = ParentRect;
                float w = r.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = r.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public Vector2 offsetMin {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
        }
        public Vector2 offsetMax {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
        }
    }

    public delegate void CameraCallback(Camera camera);
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }

    public sealed class Camera : Behaviour {
        public static CameraCallback onPreCull, onPostRender;
        /// <summary>Stand-in only: the screen the view renders to.</summary>
        public static int screenWidth = 1920, screenHeight = 1080;
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        /// <summary>Renders nothing; runs the cull and post-render callbacks that a render raises.</summary>
        public void Render() { onPreCull?.Invoke(this); onPostRender?.Invoke(this); }
        float TanHalf => Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        float Aspect => (float)screenWidth / screenHeight;
        public Ray ScreenPointToRay(Vector3 screen) {
            float x = (screen.x / screenWidth * 2 - 1) * TanHalf * Aspect, y = (screen.y / screenHeight * 2 - 1) * TanHalf;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1));
        }
        public Vector3 WorldToScreenPoint(Vector3 world) {
            var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            return new Vector3((local.x / (local.z * TanHalf * Aspect) + 1) * .5f * screenWidth, (local.y / (local.z * TanHalf) + 1) * .5f * screenHeight, local.z);
        }
    }

    public sealed class RenderTexture : Object {
        /// <summary>
        /// Width, height and depth are ignored, each call makes a fresh texture, and release
        /// destroys it at once. Unity hands out pooled textures of the asked size and takes them
        /// back into the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture();
        public static void ReleaseTemporary(RenderTexture texture) => texture.DestroyNow();
    }

    public sealed class Material : Object {
        internal static readonly Material Default = new Material();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color> { ["_Color"] = Color.white };
        readonly HashSet<string> keywords = new HashSet<string>();
        Material() { }
        public Material(Material source) { colors = new Dictionary<string, Color>(source.colors); keywords = new HashSet<string>(source.keywords); }
        public Color color { get => colors["_Color"]; set => colors["_Color"] = value; }
        /// <summary>
        /// True only for _Color and for color properties that were set. Unity asks the material's
        /// shader.
        /// </summary>
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public sealed class Mesh : Object {
        Vector3[] points = new Vector3[0];
        public Vector3[] vertices { get => points; set => points = value ?? new Vector3[0]; }
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Computes nothing, and the mesh holds no normals, while Unity calculates them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public Bounds bounds {
            get {
                if (points.Length == 0) return new Bounds();
                var low = points.Aggregate(Vector3.Min); var high = points.Aggregate(Vector3.Max);
                return new Bounds((low + high) * .5f, high - low);
            }
        }
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType type) {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            float h = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? .5f : 1;
            // Each primitive mesh is two corner vertices with no triangles, which gives only the
            // bounds: 1 unit each way for cube and sphere, and 2 units tall for capsule and
            // cylinder. Unity builds full meshes.
            return primitives[type] = new Mesh { vertices = new[] { new Vector3(-.5f, -h, -.5f), new Vector3(.5f, h, .5f) } };
        }
    }

    public sealed class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component {
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
        /// <summary>The world-space box around the local bounds.</summary>
        public Bounds bounds => Physics.WorldBox(transform, LocalBounds.center, LocalBounds.size);
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds => sprite ? sprite.bounds : new Bounds();
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>Takes the size from a PNG's header; anything else is refused.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable) {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            // Only the size is read and no pixels are decoded, while Unity decodes the whole image
            // into the texture.
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return width > 0 && height > 0;
        }
        public void SetPixels(Color[] colors) => pixels = colors;
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4());
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        public Bounds bounds => new Bounds(new Vector3((rect.width * .5f - pivot.x) / pixelsPerUnit, (rect.height * .5f - pivot.y) / pixelsPerUnit, 0),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public sealed class Light : Behaviour {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10;
        public float intensity { get; set; } = 1;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public static class RenderSettings {
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(.2f, .2f, .2f);
        public static Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public sealed class AudioClip : Object {
        float[] samples = new float[0];
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels)); return true; }
    }
    public sealed class AudioSource : Behaviour {
        public AudioClip clip { get; set; }
        /// <summary>
        /// Has no effect here, because nothing starts playing when the source wakes. Unity plays
        /// the clip on awake when this is set.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1;
        public float spatialBlend { get; set; }
        /// <summary>
        /// Stays true after Play until Pause or Stop, since no clip ever plays through. In Unity it
        /// turns false when a clip that does not loop ends.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
    public sealed class AudioListener : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>Serializes public fields as the engine does, through Newtonsoft.Json.</summary>
    public static class JsonUtility {
        /// <summary>
        /// Lists public instance fields only, so private fields marked SerializeField are left out,
        /// though Unity writes them.
        /// </summary>
        sealed class Fields : Newtonsoft.Json.Serialization.DefaultContractResolver {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();
        }
        static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Fields() };
        public static string ToJson(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, settings);
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings);
    }
}

namespace UnityEngine.Rendering {
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
    public struct SphericalHarmonicsL2 {
        Color ambient;
        public void AddAmbientLight(Color color) => ambient = new Color(ambient.r + color.r, ambient.g + color.g, ambient.b + color.b, 1);
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public class UnityEvent {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
    public class UnityEvent<T0> {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var call in listeners.ToArray()) call(arg); }
    }
}

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode { Single, Additive }
    public struct Scene {
        internal int id;
        internal string sceneName;
        public string name => sceneName;
        public int handle => id;
        public bool isLoaded => id != 0 && SceneManager.loaded.Contains(id);
        public bool IsValid() => id != 0;
    }
    public static class SceneManager {
        internal static readonly HashSet<int> loaded = new HashSet<int>();
        /// <summary>
        /// The starting scene's id is not in the loaded set, so isLoaded is false and
        /// GetSceneByName finds nothing until LoadScene runs. Unity's first scene counts as loaded.
        /// </summary>
        static Scene active = new Scene { id = 1, sceneName = "" };
        static int nextId = 2;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneByName(string name) => active.sceneName == name && active.isLoaded ? active : default;
        /// <summary>
        /// Unloads every object of the old scene but those kept on load, lets populate build the new
        /// scene's objects (what the scene file holds in the engine), then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string name, Action populate = null) {
            // Old objects are destroyed immediately, with their OnDestroy messages, and populate
            // runs before the call returns. Unity completes a LoadScene on the next frame.
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && !g.persistent).ToArray()) go.DestroyNow();
            loaded.Remove(active.id);
            active = new Scene { id = nextId++, sceneName = name }; loaded.Add(active.id);
            populate?.Invoke();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
