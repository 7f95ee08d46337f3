// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, MonoBehaviour with its
// messages and coroutines, Time, ScriptableObject, LayerMask, and one call that runs a frame (Engine.Frame).
// There is no engine here: only the plain work that the plug-in and the host's part rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object o)
        {
            // Destruction takes effect at once here, while Unity defers Destroy until after the
            // current Update loop.
            if (Alive(o)) o.Kill();
        }

        internal virtual void Kill() => destroyed = true;

        /// <summary>
        /// This does nothing here, while Unity moves the object into its own scene so that a scene
        /// load leaves it alive.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Component.all.OfType<T>().Where(c => c && (c as Component).gameObject.activeInHierarchy).ToArray();

        /// Copie profonde de la hierarchie et de ses composants ; les champs qui pointent dans la copie sont
        /// rediriges vers les copies.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.SetPositionAndRotation(position, rotation);
            if (copy.activeInHierarchy) copy.Notify(true);
            return copy;
        }

        static GameObject Copy(GameObject o, Dictionary<Object, Object> map)
        {
            var g = new GameObject(o.name) { tag = o.tag, layer = o.layer, hideFlags = o.hideFlags };
            g.activeSelf = o.activeSelf;
            map[o] = g;
            map[o.transform] = g.transform;
            g.transform.localPosition = o.transform.localPosition;
            g.transform.localRotation = o.transform.localRotation;
            g.transform.localScale = o.transform.localScale;
            foreach (var c in o.components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone keeps every field and shares arrays and lists with the original,
                // whereas Unity clones through serialization, so serialized collections become new
                // copies and non-serialized fields start from their defaults.
                var n = (Component)c.MemberwiseClone();
                n.id = ++lastId;
                if (n is MonoBehaviour b) b.awoken = false;
                map[c] = g.Attach(n);
            }
            foreach (var child in o.transform.children)
                Copy(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every shape gets only a MeshRenderer and a BoxCollider, whereas Unity also adds a
            // MeshFilter and a collider that matches the shape, such as a SphereCollider for a
            // sphere.
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Component.all.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            if (c is MonoBehaviour b && activeInHierarchy) b.Switch(true);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.OfType<T>());
                foreach (var child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Notify(!was);
        }

        /// Awake/OnEnable (ou OnDisable) pour les comportements de l'objet et de ses enfants actifs.
        internal void Notify(bool on)
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToArray()) b.Switch(on);
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Notify(on);
        }

        internal override void Kill()
        {
            if (activeInHierarchy) Notify(false);
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components) c.Dead();
            transform.SetParent(null, false);
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> all = new List<Component>();
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, while Unity's default skips components on
            // inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T c) return c;
            return default;
        }

        /// Appelle la methode de ce nom (privee aussi) sur chaque MonoBehaviour de l'objet.
        public void SendMessage(string methodName)
        {
            // A missing receiver passes silently here, while Unity's default RequireReceiver logs
            // an error.
            foreach (var b in gameObject.components.OfType<MonoBehaviour>().ToArray()) b.Send(methodName);
        }

        internal void Dead()
        {
            all.Remove(this);
            base.Kill();
        }

        internal override void Kill()
        {
            if (this is MonoBehaviour b && gameObject.activeInHierarchy) b.Send("OnDisable");
            gameObject.components.Remove(this);
            Dead();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            // The parents' localScale is left out, while in Unity a parent's scale also scales the
            // child's offset.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only changes the flag here, while Unity sends OnEnable or OnDisable when
        /// it changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;

        internal void Switch(bool on)
        {
            if (on && !awoken)
            {
                awoken = true;
                Send("Awake");
            }
            Send(on ? "OnEnable" : "OnDisable");
        }

        internal void Send(string name)
        {
            var key = (GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + e.InnerException); }
        }

        /// <summary>
        /// There is no check that the object is active, while Unity refuses to start a coroutine on
        /// an inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) Coroutine.running.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        internal int frame;
        float until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// Reprend la routine quand ce qu'elle attend est fini : null (image suivante), WaitForSeconds, Coroutine.
        internal void Step()
        {
            // Only a destroyed owner ends the routine here, while Unity also stops it when the
            // owner's GameObject is deactivated.
            if (!owner) done = true;
            if (done || Time.time < until || routine.Current is Coroutine c && !c.done) return;
            frame = Time.frameCount;
            try { done = !routine.MoveNext(); }
            catch (Exception e)
            {
                done = true;
                Console.WriteLine("[Exception] " + e);
            }
            if (!done && routine.Current is WaitForSeconds w) until = Time.time + w.seconds;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time;
        /// <summary>
        /// Every frame advances time by exactly this amount, while Unity measures each frame's real
        /// duration.
        /// </summary>
        public static float deltaTime = 1f / 30f;
        public static int frameCount;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "Player" => 3, "Props" => 6, _ => -1 };
    }

    /// Une image : Update, coroutines, LateUpdate, rendu de chaque camera active, OnGUI.
    public static class Engine
    {
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Each("Update");
            foreach (var c in Coroutine.running.ToArray())
                if (c.frame != Time.frameCount) c.Step();
            Coroutine.running.RemoveAll(c => c.done);
            Each("LateUpdate");
            foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
            {
                RenderPipelineManager.Begin(cam);
                Camera.onPreCull?.Invoke(cam);
            }
            GUI.texts.Clear();
            Each("OnGUI");
            GUI.click = null;
        }

        static void Each(string message)
        {
            // No Start message is ever sent here, while Unity calls Start once before a
            // behaviour's first Update.
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                if (b && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }
    }
}
