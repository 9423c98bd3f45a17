// Stand-in for the Unity engine, which no registry serves: only the types and members that src/
// uses, plus the host's part (Engine: one scene and its frame loop) that example/ and tests/ drive.
// It prints one line for each engine event: scene load, quit, destroy, instantiate, force, destination.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// The host's part: the one scene's objects and the frame loop Unity would run over them.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> ourObjects = new List<GameObject>();
        private static readonly HashSet<Component> ourStarted = new HashSet<Component>();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine, float ResumeAt)> ourCoroutines = new List<(MonoBehaviour, IEnumerator, float)>();
        private static readonly List<Task> ourPending = new List<Task>();
        private static readonly FrameContext ourContext = new FrameContext();
        private static readonly List<string> ourLog = new List<string>();

        /// <summary>Game time in seconds, advanced by each Step.</summary>
        public static float Time { get; private set; }

        public static bool HasQuit { get; internal set; }

        /// <summary>Whether a Task that a message returned still runs.</summary>
        public static bool Busy => ourPending.Any(task => !task.IsCompleted);

        /// <summary>Every line printed since the last Reset.</summary>
        public static IReadOnlyList<string> Log => ourLog;

        internal static KeyCode[] KeysUp { get; private set; }

        /// <summary>The scene's objects that are not destroyed.</summary>
        public static IEnumerable<GameObject> Objects => ourObjects.Where(gameObject => !gameObject.myDestroyed);

        internal static IEnumerable<Component> Components => Objects.SelectMany(gameObject => gameObject.Components);

        /// <summary>Empties the scene and the log, as loading a new scene would.</summary>
        public static void Reset()
        {
            ourObjects.Clear();
            ourStarted.Clear();
            ourCoroutines.Clear();
            ourPending.Clear();
            ourLog.Clear();
            Time = 0f;
            HasQuit = false;
        }

        public static void Print(string line)
        {
            ourLog.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// One frame: Start for new behaviours, Update, due coroutines, work posted to the frame's
        /// SynchronizationContext, then the removal of destroyed objects with their OnDestroy.
        /// </summary>
        public static void Step(float deltaTime, params KeyCode[] keysUp)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ourContext);
            KeysUp = keysUp;
            Time += deltaTime;
            foreach (var behaviour in Components.OfType<MonoBehaviour>().Where(ourStarted.Add).ToList())
            {
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Components.OfType<MonoBehaviour>().ToList())
            {
                Call(behaviour, "Update");
            }
            foreach (var coroutine in ourCoroutines.Where(coroutine => coroutine.ResumeAt <= Time).ToList())
            {
                ourCoroutines.Remove(coroutine);
                Advance(coroutine.Owner, coroutine.Routine);
            }
            ourContext.Run();
            foreach (var gameObject in ourObjects.Where(gameObject => gameObject.myDestroyed).ToList())
            {
                ourObjects.Remove(gameObject);
                ourCoroutines.RemoveAll(coroutine => coroutine.Owner.gameObject == gameObject);
                gameObject.SendMessage("OnDestroy");
            }
            ourPending.RemoveAll(task => task.IsCompleted);
            KeysUp = null;
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        /// <summary>Steps frames of 50 ms, about twenty a second, until done or seconds run out.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Step(0.05f);
                Thread.Sleep(50);
            }
            return done();
        }

        /// <summary>Calls a message method of any access and return type, as Unity does.</summary>
        internal static void Call(Component component, string message, params object[] args)
        {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                if (method?.Invoke(component, args) is Task task)
                {
                    ourPending.Add(task);
                }
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        /// <summary>Runs a coroutine to its next yield and keeps it until the wait is over.</summary>
        internal static void Advance(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                ourCoroutines.Add((owner, routine, Time + ((routine.Current as WaitForSeconds)?.Seconds ?? 0f)));
            }
        }

        /// <summary>Holds async continuations until the frame runs them, as Unity's context does.</summary>
        private class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> myWork = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                myWork.Enqueue((callback, state));
            }

            public void Run()
            {
                for (int count = myWork.Count; count > 0 && myWork.TryDequeue(out var work); count--)
                {
                    work.Callback(work.State);
                }
            }
        }
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>Removes the object at the end of the frame, after calling its OnDestroy.</summary>
        public static void Destroy(GameObject gameObject)
        {
            Engine.Print("destroy " + gameObject.name);
            gameObject.myDestroyed = true;
        }

        /// <summary>Copies the object's pose and components into a new object named "(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            foreach (var component in original.Components.Skip(1))
            {
                copy.Attach((Component)component.MemberwiseClone());
            }
            Engine.Print("instantiate " + copy.name);
            return copy;
        }

        public static T FindObjectOfType<T>()
        {
            return Engine.Components.OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool myDestroyed;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Engine.ourObjects.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            return new GameObject(type.ToString());
        }

        public static GameObject Find(string name)
        {
            return Engine.Objects.FirstOrDefault(gameObject => gameObject.name == name);
        }

        /// <summary>Adds the component and calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        /// <summary>Calls the method on every component that has it.</summary>
        public void SendMessage(string methodName, params object[] args)
        {
            foreach (var component in Components.ToList())
            {
                Engine.Call(component, methodName, args);
            }
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            Engine.Call(component, "Awake");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Advance(this, routine);
        }
    }

    /// <summary>World pose only; children are kept for Find.</summary>
    public class Transform : Component
    {
        private readonly List<Transform> myChildren = new List<Transform>();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = new Quaternion(0f, 0f, 0f, 1f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent)
        {
            parent.myChildren.Add(this);
        }

        public Transform Find(string name)
        {
            return myChildren.FirstOrDefault(child => child.gameObject.name == name);
        }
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

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public void Normalize()
        {
            this = this * (1f / magnitude);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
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
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Print(message?.ToString());

        public static void LogWarning(object message) => Engine.Print(message?.ToString());

        public static void LogException(Exception exception) => Engine.Print(exception.GetType().Name + ": " + exception.Message);
    }

    public static class Input
    {
        /// <summary>True in the frame whose Step was given the key.</summary>
        public static bool GetKeyUp(KeyCode key) => Engine.KeysUp?.Contains(key) == true;
    }

    public enum KeyCode
    {
        M
    }

    public enum PrimitiveType
    {
        Cylinder
    }

    public static class Random
    {
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;
                do
                {
                    point = new Vector3(Next(), Next(), Next());
                }
                while (point.magnitude > 1f);
                return point;
            }
        }

        private static float Next() => (float)(System.Random.Shared.NextDouble() * 2.0 - 1.0);
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public class Rigidbody : Component
    {
        public void AddForce(Vector3 force) => Engine.Print($"force {force} on {gameObject.name}");
    }

    public class Collider : Component { }

    public static class Application
    {
        public static void Quit()
        {
            Engine.Print("quit");
            Engine.HasQuit = true;
        }
    }

    public class ScriptableObject : Object { }

    public class Texture2D : Object { }

    public class Sprite : Object { }

    /// <summary>Base of RuleTile&lt;T&gt;; its own neighbour rules are plain ints.</summary>
    public class RuleTile
    {
        public virtual Type m_NeighborType => typeof(int);
    }
}

namespace UnityEngine.AI
{
    /// <summary>Keeps the destination; moving along a nav mesh is the engine's and not done here.</summary>
    public class NavMeshAgent : Component
    {
        public bool isStopped { get; set; }

        private Vector3? myDestination;

        /// <summary>Prints only a new destination, since callers set it every frame.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!target.Equals(myDestination))
            {
                Engine.Print($"{gameObject.name} destination {target}");
            }
            myDestination = target;
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.Print("load scene " + sceneName);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction myCalls;

        public void AddListener(UnityAction call) => myCalls += call;

        public void Invoke() => myCalls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent();
    }
}
