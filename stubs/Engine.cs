// Stand-in for the Unity engine core (objects, hierarchy, frame loop, math, input, logging, JSON).
// Not Unity: a plain console stand-in that lets the plugin's code run; it draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal bool destroyed; int id = ++nextId;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (bool)a ? (bool)b && ReferenceEquals(a, b) : !(bool)b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        internal virtual Object Copy() { var copy = (Object)MemberwiseClone(); copy.id = ++nextId; return copy; }
        /// <summary>
        /// Destroys at once in this stub: OnDisable and OnDestroy run and the object leaves its
        /// parent immediately. Unity defers destruction until after the current frame's update
        /// loop.
        /// </summary>
        public static void Destroy(Object target) => StandIn.Loop.Destroy(target);
        public static T FindObjectOfType<T>() where T : Object =>
            StandIn.Loop.Components.OfType<T>().FirstOrDefault(c => c && (c as Component).gameObject.activeInHierarchy);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var copy = StandIn.Loop.Clone(source, map);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }
    }

    public class ScriptableObject : Object { }
    public sealed class Sprite : Object { }
    public class Material : Object { }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform => components[0] as Transform;
        /// <summary>
        /// Always attaches a RectTransform, even when no types are listed; Unity gives a plain
        /// Transform unless RectTransform is requested.
        /// </summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name; Attach(new RectTransform());
            foreach (var type in types) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; StandIn.Loop.Activate(this); }
        void Attach(Component component) { component.gameObject = this; component.name = name; components.Add(component); StandIn.Loop.Components.Add(component); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) StandIn.Loop.Refresh(behaviour);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentTransform) if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => destroyed ? throw new MissingReferenceException(GetType().Name) : owner; internal set => owner = value; }
        internal GameObject Owner => owner;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class MissingReferenceException : Exception
    { public MissingReferenceException(string type) : base("The object of type '" + type + "' has been destroyed but you are still trying to access it.") { } }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; if (this is MonoBehaviour m) StandIn.Loop.Refresh(m); } }
        public bool isActiveAndEnabled => this && on && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine, owner = this };
            // Unlike Unity, this also starts on an inactive object; Unity refuses there and logs
            // an error.
            if (routine.MoveNext()) StandIn.Loop.Coroutines.Add(coroutine);
            return coroutine;
        }
        internal override Object Copy() { var copy = (MonoBehaviour)base.Copy(); copy.awoken = copy.started = copy.live = false; return copy; }
    }

    /// <summary>
    /// Has position and scale but no rotation, so TransformPoint and lossyScale ignore rotation,
    /// unlike Unity's Transform.
    /// </summary>
    public class Transform : Component
    {
        internal Transform parentTransform; internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored and local values never change; Unity adjusts them when it
        /// is true so the world pose is kept.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value; value?.children.Add(this);
            if (Owner) StandIn.Loop.Activate(Owner);
        }
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children; list.Remove(this); list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (var part in path.Split('/')) if ((found = found?.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return found;
        }
        public bool IsChildOf(Transform ancestor) { for (var t = this; t != null; t = t.parentTransform) if (t == ancestor) return true; return false; }
        public virtual Vector3 localPosition { get; set; }
        public Vector3 lossyScale { get { var s = localScale; for (var t = parentTransform; t != null; t = t.parentTransform) s = Vector3.Scale(s, t.localScale); return s; } }
        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + Vector3.Scale(localScale, point);
            return parentTransform ? parentTransform.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (parentTransform ? parentTransform.InverseTransformPoint(point) : point) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        internal override Object Copy() { var copy = (Transform)base.Copy(); copy.children = new List<Transform>(); copy.parentTransform = null; return copy; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;
        Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                var p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect; var r = rect;
                return new Vector2(p.x + p.width * anchorMin.x + pivot.x * (p.width * (anchorMax.x - anchorMin.x)),
                    p.y + p.height * anchorMin.y + pivot.y * (p.height * (anchorMax.y - anchorMin.y)));
            }
        }
        public override Vector3 localPosition { get => AnchorReference + anchoredPosition; set => anchoredPosition = (Vector2)value - AnchorReference; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var change = value - offsetMin; sizeDelta -= change; anchoredPosition += Vector2.Scale(change, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var change = value - offsetMax; sizeDelta += change; anchoredPosition += Vector2.Scale(change, pivot); }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode();
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        /// <summary>
        /// Prints #RRGGBB and drops alpha; Unity's Color.ToString prints RGBA with four floats.
        /// </summary>
        public override string ToString() => "#" + ((Color32)this).ToString();
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        /// <summary>
        /// Hex RRGGBB without alpha; Unity prints RGBA(r, g, b, a).
        /// </summary>
        public override string ToString() => $"{r:X2}{g:X2}{b:X2}";
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
    }

    public static class Time
    {
        /// <summary>
        /// A fixed clock: each Frame adds Step, 0.05 by default, instead of measuring real time as
        /// Unity does.
        /// </summary>
        public static float unscaledDeltaTime => StandIn.Loop.Step;
        public static float unscaledTime => StandIn.Loop.Now;
    }

    public enum KeyCode
    {
        None = 0, Tab = 9, Escape = 27,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>Stand-in: the host presses (true) or releases (false) a key; a press counts as down for the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed) { if (pressed && held.Add(key)) down.Add(key); else if (!pressed) held.Remove(key); }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }

    public static class JsonUtility
    {
        sealed class PublicFields : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
        }
        /// <summary>
        /// Reads and writes public instance fields only, through Newtonsoft.Json. Unity's
        /// JsonUtility also handles private fields marked SerializeField, and it does not support
        /// dictionaries or a top-level array, which Newtonsoft accepts.
        /// </summary>
        static readonly Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings
        { ContractResolver = new PublicFields(), ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace };
        public static string ToJson(object value, bool prettyPrint) => Newtonsoft.Json.JsonConvert.SerializeObject(value,
            prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, settings);
        public static T FromJson<T>(string json)
        {
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, settings); }
            catch (Newtonsoft.Json.JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message, error); }
        }
    }

    public class Camera : Behaviour { }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>Stand-in frame loop: Unity's message order and coroutines, driven by the host with a fixed clock.</summary>
    public static class Loop
    {
        public static float Step = 0.05f;
        public static float Now { get; private set; }
        public static readonly List<Component> Components = new List<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Action> later = new List<Action>();
        /// <summary>Runs after each frame's LateUpdate (canvas layout and meshes).</summary>
        public static event Action AfterLateUpdate;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
        }

        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (behaviour.destroyed) return;
            bool running = behaviour.Owner.activeInHierarchy;
            if (running && !behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
            bool on = running && behaviour.enabled && !behaviour.destroyed;
            if (on == behaviour.live) return;
            behaviour.live = on;
            if (!on) Coroutines.RemoveAll(c => c.owner == behaviour && !behaviour.Owner.activeInHierarchy);
            Send(behaviour, on ? "OnEnable" : "OnDisable");
        }

        internal static void Activate(GameObject root)
        {
            foreach (var component in root.components.ToArray()) if (component is MonoBehaviour m) Refresh(m);
            foreach (var child in root.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.parentTransform?.children.Remove(go.transform);
                foreach (var component in go.components.Skip(1).Reverse().ToArray()) Destroy(component);
                Components.Remove(go.transform); go.transform.destroyed = go.destroyed = true;
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour m)
                {
                    if (m.live) { m.live = false; Send(m, "OnDisable"); }
                    if (m.awoken) Send(m, "OnDestroy");
                    Coroutines.RemoveAll(c => c.owner == m);
                }
                Components.Remove(component); component.Owner.components.Remove(component);
                component.destroyed = true;
            }
            else target.destroyed = true;
        }

        /// <summary>
        /// Copies use MemberwiseClone, so every field, private ones included, is copied, and lists
        /// and other references are shared with the original. Only fields typed directly as Object
        /// are remapped into the copy. Unity copies only serialized fields, deeply, and also remaps
        /// references inside arrays and lists.
        /// </summary>
        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = CloneTree(source, map);
            foreach (var twin in map.Values.OfType<Component>().ToArray()) Relink(twin, map);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.Copy(); copy.components = new List<Component>();
            map[source] = copy;
            foreach (var component in source.components)
            {
                var twin = (Component)component.Copy(); twin.gameObject = copy;
                copy.components.Add(twin); Components.Add(twin); map[component] = twin;
            }
            foreach (var child in source.transform.children)
            {
                var twin = CloneTree(child.gameObject, map).transform;
                twin.parentTransform = copy.transform; copy.transform.children.Add(twin);
            }
            return copy;
        }

        static void Relink(Component twin, Dictionary<Object, Object> map)
        {
            for (var type = twin.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(twin) is Object value && map.TryGetValue(value, out var local))
                        field.SetValue(twin, local);
        }

        /// <summary>Runs an action at the start of the next frame.</summary>
        public static void Later(Action action) => later.Add(action);

        public static void Frame()
        {
            Now += Step;
            var pending = later.ToArray(); later.Clear();
            foreach (var action in pending) action();
            var live = Components.OfType<MonoBehaviour>().Where(b => b.live).ToArray();
            foreach (var b in live) if (b.live && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b.live) Send(b, "Update");
            // Every coroutine advances once per frame whatever it yields; WaitForSeconds, nested
            // coroutines and other yield instructions are not waited on as Unity would.
            foreach (var c in Coroutines.ToArray())
            {
                if (!Coroutines.Contains(c)) continue;
                bool more;
                try { more = c.routine.MoveNext(); } catch (Exception error) { Debug.LogError(error); more = false; }
                if (!more) Coroutines.Remove(c);
            }
            foreach (var b in live) if (b.live) Send(b, "LateUpdate");
            AfterLateUpdate?.Invoke();
            Input.down.Clear();
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }
        public static void RunFor(float seconds) => Run((int)Math.Ceiling(seconds / Step));
    }
}
