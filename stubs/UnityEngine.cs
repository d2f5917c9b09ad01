// Stand-in for the Unity engine: just enough engine to run the plug-in's code, on a game clock that the example and the tests advance.
// A component added to a live object gets Awake, then Start before its first Update, then Update each frame.
// Objects loaded from a bundle are assets: nothing of theirs runs until they are instantiated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Copies the components with their field values onto a live object, which then comes alive.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copy keeps the original's name, where Unity appends "(Clone)"; a ZNetView on the
            // copy therefore records the plain name as its prefab.
            var copy = new GameObject(original.name, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var component in original.m_components.Skip(1))
            {
                copy.Attach(component.CloneTo(copy));
            }
            copy.m_live = true;
            foreach (var component in copy.m_components.ToArray())
            {
                component.Wake();
            }
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // This stub takes effect at once and accepts only a GameObject, where Unity also
            // destroys components and delays the destruction until the end of the current frame.
            var go = (GameObject)obj;
            go.m_live = false;
            GameObject.s_all.Remove(go);
            MonoBehaviour.Forget(go);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_live;

        public GameObject(string name) : this(name, true)
        {
        }

        // live is false for an asset
        internal GameObject(string name, bool live)
        {
            this.name = name;
            m_live = live;
            Attach(new Transform());
            s_all.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (m_live)
            {
                component.Wake();
            }
            return component;
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        // the stand-in's objects have no children: their parts stand on them
        public T[] GetComponentsInChildren<T>()
        {
            return m_components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponent<T>();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name => m_gameObject.name;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        internal Component CloneTo(GameObject go)
        {
            // MemberwiseClone is shallow, so lists, dictionaries and references to the original's
            // own objects are shared with the copy. Unity's Instantiate gives the clone its own
            // serialized lists and points references inside the prefab at the clone's parts.
            var copy = (Component)MemberwiseClone();
            copy.m_gameObject = go;
            return copy;
        }

        internal virtual void Wake()
        {
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 up => rotation * Vector3.up;
    }

    public class MonoBehaviour : Component
    {
        private class Scheduled
        {
            public MonoBehaviour m_owner;
            public double m_at;
            public float m_rate;
            public MethodInfo m_method;
            public IEnumerator m_routine;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        private static readonly List<Scheduled> s_scheduled = new List<Scheduled>();

        internal override void Wake()
        {
            s_live.Add(this);
            Call("Awake");
        }

        private void Call(string method)
        {
            GetType().GetMethod(method, Flags, null, Type.EmptyTypes, null)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            s_scheduled.Add(new Scheduled { m_owner = this, m_at = Time.s_now + time, m_rate = repeatRate, m_method = GetType().GetMethod(methodName, Flags) });
        }

        public void StartCoroutine(IEnumerator routine)
        {
            var scheduled = new Scheduled { m_owner = this, m_routine = routine };
            s_scheduled.Add(scheduled);
            // As in Unity, this runs to the first yield at once. A yield that is not a
            // WaitForSeconds makes the next step due now, so a coroutine started in Update steps
            // again later in the same Frame, where Unity resumes it on the next frame.
            Resume(scheduled);
        }

        private static void Resume(Scheduled scheduled)
        {
            if (!scheduled.m_routine.MoveNext())
            {
                s_scheduled.Remove(scheduled);
                return;
            }
            var wait = scheduled.m_routine.Current as WaitForSeconds;
            scheduled.m_at = Time.s_now + (wait != null ? wait.m_seconds : 0);
        }

        internal static void Forget(GameObject go)
        {
            s_live.RemoveAll(b => b.m_gameObject == go);
            s_scheduled.RemoveAll(s => s.m_owner.m_gameObject == go);
        }

        // One frame: Start where it is due, Update, then the invokes and coroutines that are due.
        internal static void Frame()
        {
            foreach (var behaviour in s_live.ToArray().Where(b => b.m_gameObject.m_live))
            {
                if (s_started.Add(behaviour))
                {
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            foreach (var scheduled in s_scheduled.ToArray())
            {
                if (scheduled.m_at > Time.s_now + 1e-6 || !scheduled.m_owner.m_gameObject.m_live)
                {
                    continue;
                }
                if (scheduled.m_routine != null)
                {
                    Resume(scheduled);
                }
                else
                {
                    scheduled.m_at += scheduled.m_rate;
                    scheduled.m_method.Invoke(scheduled.m_owner, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public static class Time
    {
        public const float deltaTime = 0.02f;
        internal static double s_now;

        // Lets the given game time pass, one frame at least.
        public static void Advance(float seconds)
        {
            // Unity has no such call, and its deltaTime varies from frame to frame. Here the clock
            // moves only through this call, in fixed 0.02 steps with a 1e-6 margin against float
            // drift: Advance(1) runs 50 frames and Advance(0) runs exactly one.
            var end = s_now + seconds;
            do
            {
                s_now += deltaTime;
                MonoBehaviour.Frame();
            }
            while (s_now < end - 1e-6);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);

        internal N.Vector3 Numeric => new N.Vector3(x, y, z);

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return N.Vector3.Distance(a.Numeric, b.Numeric);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        private const float Deg = (float)(Math.PI / 180.0);
        private N.Quaternion m_q;

        public static Quaternion identity => new Quaternion { m_q = N.Quaternion.Identity };

        // Unity's order: z, then x, then y, which is System.Numerics' roll, pitch, yaw
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion { m_q = N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg) };
        }

        public Vector3 eulerAngles
        {
            get
            {
                var q = m_q;
                var x = Math.Asin(Math.Clamp(2 * (q.W * q.X - q.Y * q.Z), -1f, 1f));
                var y = Math.Atan2(2 * (q.W * q.Y + q.X * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
                var z = Math.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.X * q.X + q.Z * q.Z));
                Func<double, float> degrees = r => (float)((r / Deg % 360 + 360) % 360);
                return new Vector3(degrees(x), degrees(y), degrees(z));
            }
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var v = N.Vector3.Transform(point.Numeric, rotation.m_q);
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0, 0, 0, 1);

        public static Color operator *(Color c, float f)
        {
            return new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return s_random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Resources
    {
        // assets and live objects alike
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            // Only components are searched, so asking for typeof(GameObject) gives an empty array
            // here, where Unity returns GameObjects as well.
            return GameObject.s_all.SelectMany(go => go.m_components).Where(type.IsInstanceOfType).ToArray();
        }
    }

    // A bundle file holds a line for each prefab: its name, then the full names of the component types it is made of.
    public class AssetBundle
    {
        private readonly Dictionary<string, GameObject> m_assets = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0 || parts[0].StartsWith("#"))
                    {
                        continue;
                    }
                    var asset = new GameObject(parts[0], false);
                    foreach (var typeName in parts.Skip(1))
                    {
                        asset.AddComponent(typeof(AssetBundle).Assembly.GetType(typeName, true));
                    }
                    bundle.m_assets[asset.name] = asset;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            m_assets.TryGetValue(name, out var asset);
            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored, so objects already loaded stay usable either way, where
            // Unity's Unload(true) destroys them too.
            m_assets.Clear();
        }
    }

    public enum ParticleSystemRingBufferMode
    {
        Disabled,
        PauseUntilReplaced
    }

    public enum ParticleSystemCurveMode
    {
        Constant
    }

    // No particles are simulated: the system keeps whether it emits and at what rate.
    public class ParticleSystem : Component
    {
        public float time;
        internal bool m_emitting = true;
        internal MinMaxCurve m_rateOverTime;

        /// <summary>
        /// This returns a new, unattached MainModule on each access, so values set on it are lost,
        /// where Unity's module writes them through to the particle system.
        /// </summary>
        public MainModule main => new MainModule();
        public EmissionModule emission => new EmissionModule { m_system = this };

        public struct MainModule
        {
            public float duration;
            public bool loop;
            public int maxParticles;
            public ParticleSystemRingBufferMode ringBufferMode;
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_system;

            public bool enabled { get => m_system.m_emitting; set => m_system.m_emitting = value; }
            public MinMaxCurve rateOverTime { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }

            // blank art has no bursts
            public int burstCount => 0;

            public int GetBursts(Burst[] bursts)
            {
                return 0;
            }
        }

        public struct Burst
        {
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
        }
    }

    public class Material
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }

        public Color GetColor(string name)
        {
            m_colors.TryGetValue(name, out var value);
            return value;
        }
    }

    public class MeshRenderer : Component
    {
        private Material m_material;

        // each renderer gets a material of its own, as in the engine
        public Material material => m_material ?? (m_material = new Material());
    }
}
