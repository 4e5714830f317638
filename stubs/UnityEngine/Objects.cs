/*
 * Stand-in for the Unity engine: objects, components and the frame loop. AddComponent calls
 * Awake at once; PlayerLoop.Step, which the host calls once a frame, calls Start on a component's
 * first frame (an IEnumerator Start runs as a coroutine), then Update on all, resumes the
 * coroutines whose wait is over, then LateUpdate on all and OnGUI on all. Application.Quit calls
 * OnApplicationQuit. Loading a scene destroys every root object not kept with DontDestroyOnLoad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Objects live in a global list and behaviours in PlayerLoop's list. Destroy flags an object
    /// and its components, so component queries and the frame loop skip them and they compare equal
    /// to null. Messages are found by reflection and cached per type and name.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            // Destruction takes effect at once and sends no OnDestroy; Unity destroys at the end
            // of the frame and sends OnDestroy.
            target.destroyed = true;
            if (target is GameObject go)
            {
                foreach (var c in go.components) c.destroyed = true;
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                GameObject.all.Remove(go);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            all.Add(this);
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public GameObject() : this("New Game Object") { }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                PlayerLoop.behaviours.Add(b);
                // Awake runs even on an inactive object and OnEnable is never sent; Unity waits
                // for activation and follows Awake with OnEnable.
                b.Send("Awake");
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            PlayerLoop.coroutines.Add(c);
            c.Resume();
            return c;
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Unity calls its messages by name, whatever their visibility.
        internal object Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try
            {
                return m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Unity] {type.Name}.{message}: {e.InnerException}");
                return null;
            }
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly IEnumerator _routine;
        float _resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Due => !done && Time.realtimeSinceStartup >= _resumeAt;

        internal void Resume()
        {
            // Only destruction stops a coroutine here; in Unity, deactivating the owner's
            // GameObject stops it too.
            if (!_owner)
            {
                done = true;
                return;
            }
            try
            {
                done = !_routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Unity] coroutine of {_owner.GetType().Name}: {e}");
                done = true;
            }
            // Any yield but WaitForSecondsRealtime, a nested coroutine included, resumes next
            // frame; Unity waits for the nested one to finish.
            _resumeAt = !done && _routine.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.waitTime : 0f;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; set; }
    }

    /// <summary>
    /// The engine's frame, driven by the host: each Step is one frame of simulated time.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>The simulated length of one frame, in seconds.</summary>
        public const float FrameSeconds = 0.1f;

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.Where(b => b.isActiveAndEnabled).ToList();
        }

        public static void Step()
        {
            Time.Advance(FrameSeconds);
            foreach (var b in Live().Where(b => !b.started))
            {
                b.started = true;
                if (b.Send("Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (var b in Live()) b.Send("Update");
            foreach (var c in coroutines.Where(c => c.Due).ToList()) c.Resume();
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Live()) b.Send("LateUpdate");
            GUI.BeginFrame();
            // OnGUI is sent once per frame, where Unity sends it once per GUI event, Layout and
            // Repaint at least.
            foreach (var b in Live()) b.Send("OnGUI");
            Input.EndFrame();
        }

        internal static void Quit()
        {
            foreach (var b in Live()) b.Send("OnApplicationQuit");
        }

        internal static void LoadScene()
        {
            // Objects go at once, whereas Unity finishes LoadScene in the next frame.
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && !g.kept).ToList()) Object.Destroy(go);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// This keeps localPosition, so the world position moves; Unity's SetParent keeps the world
        /// position by default.
        /// </summary>
        public void SetParent(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        // Positions and scales only: nothing in the stand-in rotates.
        public Matrix4x4 localToWorldMatrix =>
            (_parent != null ? _parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Inverse(localScale)) * Matrix4x4.TRS(localPosition * -1f, Vector3.one)
            * (_parent != null ? _parent.worldToLocalMatrix : Matrix4x4.identity);

        static Vector3 Inverse(Vector3 s) => new Vector3(1f / s.x, 1f / s.y, 1f / s.z);

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = _parent != null ? _parent.lossyScale : Vector3.one;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
