// Stand-in for the Unity engine (UnityEngine.dll), which no registry serves: a plain object model
// with the members that the plugin, the mod stand-ins and the example host use. No rendering,
// physics or asset loading; the host drives frames through PlayerLoop.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private int _id;
        private bool _destroyed;

        public string name { get; set; }

        public Object() { Register(); }

        internal void Register()
        {
            _id = ++_nextId;
            _destroyed = false;
            Live.Add(this);
        }

        public int GetInstanceID() => _id;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction takes effect at once in this stub, running OnDestroy and detaching the
        /// object from its parent, whereas Unity's Destroy waits until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Dead(obj)) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// Only GameObjects can be copied in this stub, while Unity's Instantiate also clones
        /// components and other objects.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object =>
            (T)(Object)((original as GameObject)?.Clone(null) ?? throw new NotSupportedException("Only GameObjects are instantiated."));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal Scene Scene = SceneManager.GetActiveScene();
        private bool _active = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public Scene scene => transform.parent != null ? transform.parent.gameObject.scene : Scene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake runs here even when the GameObject is inactive, and OnEnable and Start are
            // never called. Unity defers Awake until the object is first active.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components.OfType<T>()) return c;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)", transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._active = _active;
            copy.transform.position = transform.position;
            copy.transform.SetParent(parent);
            // Components are shallow member copies and no Awake runs on the copy, unlike Unity,
            // which calls Awake on the new object's behaviours when it is active.
            foreach (var component in Components.Where(c => !(c is Transform))) copy.Components.Add(component.CloneFor(copy));
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            while (transform.childCount > 0) Destroy(transform.GetChild(transform.childCount - 1).gameObject);
            foreach (var component in Components.ToArray()) Destroy(component);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.Register();
            copy.gameObject = owner;
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Awake, Update and OnDestroy are found by name, private ones included, as Unity does.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            try { GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// worldPositionStays is ignored and positions are stored only as world positions, so
        /// moving a parent never moves its children, unlike in Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Insert(Math.Max(0, Math.Min(index, parent._children.Count)), this);
        }
    }

    public sealed class RectTransform : Transform { }

    /// <summary>A point collider at its object's position.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The point argument is ignored.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 point) => transform.position;
    }

    public sealed class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and those outside the scene included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>The host's frame: advances the clocks, then runs Update on each enabled, active MonoBehaviour.</summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Only Update is called here; Start, LateUpdate and FixedUpdate never run, unlike in
            // Unity.
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { Handle = 1 };

        /// <summary>Moving an object to the default scene keeps it outside any scene, as a prefab asset is.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.Scene = scene;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        internal readonly List<UnityAction> Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveAllListeners() => Listeners.Clear();
        public void Invoke() { foreach (var call in Listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
        public int fontSize { get; set; } = 14;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Button)base.CloneFor(owner);
            copy.onClick = new ButtonClickedEvent();
            copy.onClick.Listeners.AddRange(onClick.Listeners);
            return copy;
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float flexibleHeight { get; set; } = -1f;
    }
}
