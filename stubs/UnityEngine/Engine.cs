// Stand-in for Unity's UnityEngine assembly (objects, components, frame loop, maths, input, resources).
// It holds only what the plugin, the game stand-in and the host call. Unity's null rules apply:
// a destroyed object compares equal to null and converts to false. EngineLoop.Frame() runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsGone(o);

        public static bool operator ==(Object a, Object b) =>
            IsGone(a) || IsGone(b) ? IsGone(a) && IsGone(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Compares references only, so a destroyed object does not Equals null here, unlike Unity,
        /// whose Equals follows the == rules.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        internal Object CloneRaw() => (Object)MemberwiseClone();

        /// <summary>Destroys at once; a GameObject takes its components and children along.</summary>
        public static void Destroy(Object obj)
        {
            if (IsGone(obj))
            {
                return;
            }
            // No OnDisable or OnDestroy message is sent, unlike Unity.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                GameObject.live.Remove(gameObject);
                foreach (Component c in gameObject.components)
                {
                    c.destroyed = true;
                }
                foreach (GameObject child in GameObject.live.Where(g => g.transform.parent == gameObject.transform).ToArray())
                {
                    Destroy(child);
                }
            }
        }

        /// <summary>Clones a GameObject with its components under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject original works here; Unity also takes a component, cloning its
            // object and returning the copy's matching component.
            return (T)(Object)((GameObject)(Object)original).Clone(parent);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // The Transform is kept out of the components list, so GetComponent<Transform>() gives
            // null here, unlike Unity.
            transform = new Transform { gameObject = this };
            live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                // Only Awake is sent; Unity would also send OnEnable.
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy)
            {
                // Only this object's own components are woken, not those of children that become
                // active with it, unlike Unity.
                foreach (Component c in components.ToArray())
                {
                    c.Wake();
                }
            }
        }

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name, without Unity's "(Clone)" suffix, and the
            // original's children are not copied.
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.parent = parent;
            foreach (Component c in components)
            {
                // A memberwise copy: fields that point at components of the original still point
                // there, whereas Unity remaps them to the matching objects of the copy.
                var clone = (Component)c.CloneRaw();
                clone.gameObject = copy;
                clone.awoken = false;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.started = false;
                }
                copy.components.Add(clone);
            }
            copy.SetActive(activeSelf);
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (!awoken && !destroyed)
            {
                awoken = true;
                Send("Awake");
            }
        }

        /// <summary>Calls a message method by name, private or public; an exception is logged as Unity logs it.</summary>
        internal void Send(string message)
        {
            MethodInfo method = null;
            for (Type t = GetType(); method == null && t != null; t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  : Unity Log] " + ex.InnerException);
            }
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
        }

        private static readonly List<Routine> routines = new List<Routine>();
        internal bool started;

        /// <summary>Runs to the first yield at once; every yield resumes on the next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                routines.Add(new Routine { Owner = this, Body = routine });
            }
        }

        public void StopAllCoroutines()
        {
            routines.RemoveAll(r => ReferenceEquals(r.Owner, this));
        }

        internal static void RunCoroutines()
        {
            foreach (Routine r in routines.ToArray())
            {
                // Yielded values are never read, so every yield waits exactly one frame, and
                // routines of inactive owners keep running, unlike Unity.
                if (routines.Contains(r) && (!r.Owner || !r.Body.MoveNext()))
                {
                    routines.Remove(r);
                }
            }
        }
    }

    /// <summary>Stand-in only: the engine's player loop, one call a frame.</summary>
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time.time += Time.deltaTime;
            Microphone.Advance();
            AudioSource.Advance();
            List<MonoBehaviour> behaviours = GameObject.live
                .Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>())
                .ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in behaviours.Where(b => b))
            {
                b.Send("Update");
            }
            MonoBehaviour.RunCoroutines();
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        /// <summary>
        /// A fixed 1/60 s frame, unlike Unity, where it varies from frame to frame.
        /// </summary>
        public static float deltaTime => 1f / 60f;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Degrees; rotates about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(float deg, int axis)
            {
                double half = deg * Math.PI / 360.0;
                float s = (float)Math.Sin(half);
                return new Quaternion(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f, (float)Math.Cos(half));
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }

        /// <summary>Spherical interpolation with t clamped to [0, 1].</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            double wa = 1 - t, wb = t;
            if (dot < 0.9995)
            {
                double theta = Math.Acos(dot), sin = Math.Sin(theta);
                wa = Math.Sin((1 - t) * theta) / sin;
                wb = Math.Sin(t * theta) / sin;
            }
            var q = new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y), (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
            float norm = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / norm, q.y / norm, q.z / norm, q.w / norm);
        }
    }

    public enum KeyCode
    {
        Return = 13,
        T = 116,
        V = 118,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>The text typed during this frame.</summary>
        public static string inputString { get; private set; } = "";

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // Stand-in only: the host's hands on the keyboard.
        public static void Press(KeyCode key)
        {
            if (held.Add(key))
            {
                down.Add(key);
            }
        }

        public static void Release(KeyCode key) => held.Remove(key);

        public static void Type(string text) => inputString += text;

        internal static void EndFrame()
        {
            down.Clear();
            inputString = "";
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out Object asset) && asset ? asset as T : null;

        /// <summary>Every live component of the type, on inactive objects and prefabs too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.live.SelectMany(g => g.components).OfType<T>().ToArray();

        // Stand-in only: the game registers its assets under their Resources path.
        public static void Register(string path, Object asset) => assets[path] = asset;
    }
}
