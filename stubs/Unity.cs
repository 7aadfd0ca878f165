// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI), not Unity's code: only the members that the mod, the
// example and the tests call. Engine.Step is the frame loop that the host calls to advance time; there is no physics,
// a NavMeshAgent walks straight to its destination and rotations turn about the vertical axis only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> all = new List<Object>();
        internal static readonly List<(Object target, float time)> delayedDestroys = new List<(Object, float)>();
        private bool destroyed;

        public Object()
        {
            all.Add(this);
        }

        public virtual string name { get; set; }

        /// <summary>
        /// With no delay the object is gone at once here; Unity destroys it only after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0)
            {
                delayedDestroys.Add((obj, Time.time + t));
                return;
            }
            obj.destroyed = true;
            all.Remove(obj);
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.components)
                {
                    component.destroyed = true;
                    all.Remove(component);
                }
                all.OfType<Transform>().Where(t => ReferenceEquals(t.parent, gameObject.transform)).ToList().ForEach(t => Destroy(t.gameObject));
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// Only a new empty GameObject named after the original plus (Clone) is made here; Unity
        /// copies the original's components and children.
        /// </summary>
        public static GameObject Instantiate(GameObject original) => new GameObject(original.name + "(Clone)");

        public static T[] FindObjectsOfType<T>() where T : Object => all.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeSelf).ToArray();

        private static bool Alive(Object obj) => (object)obj != null && !obj.destroyed;
        public static implicit operator bool(Object obj) => Alive(obj);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Message("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Message(string method) => ((Action)Delegate.CreateDelegate(typeof(Action), this, method, false, false))?.Invoke();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }
    }

    public class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeAt;
        private int lastFrame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal void Resume()
        {
            if (lastFrame == Time.frameCount || Time.time < resumeAt)
            {
                return;
            }
            lastFrame = Time.frameCount;
            done = !routine.MoveNext();
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // The frame loop that the host calls: Start once, then Update, coroutines, agents and delayed destroys.
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var behaviour in Object.all.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour && behaviour.gameObject.activeSelf)
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Message("Start");
                    }
                    behaviour.Message("Update");
                }
            }
            // Coroutines of deactivated behaviours still resume here; Unity stops them when their
            // GameObject is deactivated.
            foreach (var behaviour in Object.all.OfType<MonoBehaviour>().ToList())
            {
                behaviour.coroutines.ToList().ForEach(c => c.Resume());
                behaviour.coroutines.RemoveAll(c => c.done);
            }
            Object.all.OfType<AI.NavMeshAgent>().ToList().ForEach(a => a.Move());
            foreach (var due in Object.delayedDestroys.Where(d => d.time <= Time.time).ToList())
            {
                Object.delayedDestroys.Remove(due);
                Object.Destroy(due.target);
            }
        }

        public static void Reset()
        {
            Object.all.Clear();
            Object.delayedDestroys.Clear();
            Time.time = 0;
            Random.random = new System.Random(0);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0 and put back to that seed by Engine.Reset, so runs repeat; Unity seeds its
        /// generator differently each run.
        /// </summary>
        internal static System.Random random = new System.Random(0);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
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

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>
        /// A zero vector gives 90 degrees here, because its normalized form is zero and the dot
        /// product is 0; Unity returns 0 for it.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float dot = a.x * b.x + a.y * b.y + a.z * b.z;
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, dot))) * 180 / Math.PI);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float y, w;

        public static Quaternion identity => new Quaternion { w = 1 };

        public static Quaternion LookRotation(Vector3 forward)
        {
            double yaw = Math.Atan2(forward.x, forward.z);
            return new Quaternion { y = (float)Math.Sin(yaw / 2), w = (float)Math.Cos(yaw / 2) };
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            double yaw = 2 * Math.Atan2(rotation.y, rotation.w);
            float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
            return new Vector3(point.x * cos + point.z * sin, point.y, point.z * cos - point.x * sin);
        }
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => parameters[name] = value;
        /// <summary>
        /// A trigger stays true here until it is set false; Unity resets it once a transition uses
        /// it.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var value) && value;
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public readonly List<AudioClip> played = new List<AudioClip>();
        public float pitch = 1, volume = 1, spatialBlend, maxDistance = 500;
        public AudioRolloffMode rolloffMode;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            played.Add(clip);
            Console.WriteLine($"[{Time.time,7:F2}s] sound: {clip.name} from {name}");
        }

        /// <summary>
        /// Stop does nothing in this stub; in Unity it stops playback.
        /// </summary>
        public void Stop()
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var value) ? value : 0;
    }

    public enum ForceMode
    {
        Force,
        Impulse
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool detectCollisions = true;
        /// <summary>
        /// Mass is not used here, as if it were 1; Unity divides Force and Impulse by the body's
        /// mass.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += mode == ForceMode.Impulse ? force : force * Time.deltaTime;
    }

    public class Collider : Component
    {
    }

    public class AssetBundle : Object
    {
        internal string path;
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path), path = path } : null;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Component
    {
        public float speed = 3.5f;
        private bool hasDestination;
        public Vector3 destination { get; private set; }

        public void SetDestination(Vector3 target)
        {
            destination = target;
            hasDestination = true;
        }

        public void Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasDestination = false;
        }

        internal void Move()
        {
            Vector3 way = destination - transform.position;
            if (!hasDestination || way.magnitude < 1e-4f)
            {
                return;
            }
            transform.rotation = Quaternion.LookRotation(way);
            transform.position = way.magnitude <= speed * Time.deltaTime ? destination : transform.position + way.normalized * speed * Time.deltaTime;
        }
    }
}
