// Stand-in of Unity's player loop: MonoBehaviour messages as Unity sends them (Awake/OnEnable on
// activation, Start before the first Update, FixedUpdate/Update/LateUpdate each frame, coroutines,
// OnDisable/OnDestroy, OnApplicationQuit), plus a queue that hands work to the main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            this.coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal float wakeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.stack.Push(routine);
        }

        /// <summary>Runs the routine up to its next yield and records what it waits for.</summary>
        internal void Step()
        {
            this.waitingFor = null;
            while (this.stack.Count > 0)
            {
                IEnumerator top = this.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; this.stack.Clear(); }
                if (!more) { if (this.stack.Count > 0) this.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { this.stack.Push(nested); continue; }
                this.waitingFor = y;
                if (y is WaitForSeconds w) this.wakeTime = Time.time + w.seconds;
                return;
            }
            this.done = true;
            this.owner.coroutines.Remove(this);
        }

        internal bool ReadyAtFrame => !(this.waitingFor is WaitForEndOfFrame) &&
            (!(this.waitingFor is WaitForSeconds) || Time.time >= this.wakeTime) &&
            (!(this.waitingFor is Coroutine c) || c.done);
    }

    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>Runs the action on the main thread at the start of the next frame.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>One frame: posted work, Start, FixedUpdate, Update, coroutines, LateUpdate, end of frame.</summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            while (posted.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            foreach (MonoBehaviour b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            Time.fixedTimeAsDouble = Math.Max(Time.fixedTimeAsDouble, Time.time - 0.3333);
            while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "FixedUpdate");
            }
            foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "Update");
            ResumeCoroutines(false);
            foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "LateUpdate");
            ResumeCoroutines(true);
            Time.frameCount++;
        }

        /// <summary>Quits as Unity does: every behaviour gets OnApplicationQuit.</summary>
        public static void Quit()
        {
            MonoBehaviour[] all;
            lock (behaviours) all = behaviours.ToArray();
            // Only OnApplicationQuit is sent here, while Unity then also tears the scene down, so
            // its behaviours get OnDisable and OnDestroy as well.
            foreach (MonoBehaviour b in all) Send(b, "OnApplicationQuit");
        }

        private static MonoBehaviour[] Live() { lock (behaviours) return behaviours.Where(b => b.isActiveAndEnabled).ToArray(); }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour b in Live())
            {
                foreach (Coroutine c in b.coroutines.ToArray())
                {
                    if (endOfFrame ? c.waitingFor is WaitForEndOfFrame : c.ReadyAtFrame) c.Step();
                }
            }
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Awake, then OnEnable, for a component of an object active in the hierarchy.</summary>
        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                lock (behaviours) behaviours.Add(b);
                Send(b, "Awake");
            }
            if (b.enabled && !b.enableCalled && b.gameObject.activeInHierarchy)
            {
                b.enableCalled = true;
                Send(b, "OnEnable");
            }
        }

        private static void Disable(MonoBehaviour b)
        {
            // Every disable clears the coroutines, including setting enabled to false, unlike
            // Unity, which stops a behaviour's coroutines only when its GameObject is deactivated
            // or the behaviour is destroyed.
            b.coroutines.Clear();
            if (!b.enableCalled) return;
            b.enableCalled = false;
            Send(b, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive) Walk(go, now);
        }

        private static void Walk(GameObject go, bool activate)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (activate) Activate(c);
                else if (c is MonoBehaviour b) Disable(b);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Walk(child.gameObject, activate);
            }
        }

        internal static void EnabledChanged(Behaviour c)
        {
            if (!(c is MonoBehaviour b) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Activate(b);
            else Disable(b);
        }

        internal static void Destroyed(Component c, bool wasActive)
        {
            if (!(c is MonoBehaviour b)) return;
            Disable(b);
            if (b.awoken) Send(b, "OnDestroy");
            lock (behaviours) behaviours.Remove(b);
        }

        /// <summary>Destroys the objects of the scene being replaced, keeping DontDestroyOnLoad ones.</summary>
        internal static void UnloadSceneObjects()
        {
            GameObject[] all;
            lock (GameObject.SceneObjects) all = GameObject.SceneObjects.ToArray();
            foreach (GameObject go in all)
            {
                if (go.transform.parent == null && !go.dontDestroyOnLoad) Object.Destroy(go);
            }
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double fixedTimeAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            if (frameCount == 0) clock.Restart();
            float now = realtimeSinceStartup;
            // deltaTime is the full real time since the last frame, without Unity's cap at
            // Time.maximumDeltaTime, so a long stall gives one large step here even though the
            // fixed steps above are limited.
            deltaTime = frameCount == 0 ? 0f : now - time;
            time = now;
        }
    }

    public static class Application
    {
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// A fixed name is returned here, where Unity reads the company name from the Player
        /// settings.
        /// </summary>
        public static string companyName => "DefaultCompany";
        public static string productName => System.IO.Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        /// <summary>
        /// The fullscreen flag is ignored and the new size shows at once, while Unity applies a
        /// resolution switch only when the current frame is finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class Input
    {
        private static readonly ConcurrentQueue<(Vector3 position, bool pressed)> changes = new ConcurrentQueue<(Vector3, bool)>();
        private static bool held, wasHeld;

        public static Vector3 mousePosition { get; private set; }
        /// <summary>
        /// Only the left button, 0, exists here, so any other button always reads false, unlike
        /// Unity, which also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && held && !wasHeld;
        public static bool GetMouseButton(int button) => button == 0 && held;
        public static bool GetMouseButtonUp(int button) => button == 0 && !held && wasHeld;

        /// <summary>The input device: moves the mouse to a screen pixel with the left button pressed or not; each change is seen for one frame.</summary>
        public static void Mouse(float x, float y, bool pressed) => changes.Enqueue((new Vector3(x, y, 0), pressed));

        internal static void BeginFrame()
        {
            wasHeld = held;
            if (changes.TryDequeue(out var change)) (mousePosition, held) = change;
        }
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    public static class Debug
    {
        private sealed class Logger : ILogger
        {
            public bool logEnabled { get; set; } = true;
        }

        public static ILogger unityLogger { get; } = new Logger();

        private static void Write(string level, object message)
        {
            if (unityLogger.logEnabled) Console.Out.WriteLine($"[{level}] {message}");
        }

        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }
}
