// Stand-in for Unity's player loop: a frame loop that the host ticks (Engine.Frame), with Time,
// coroutines and the MonoBehaviour messages (Start, FixedUpdate, Update, LateUpdate, OnGUI).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The stand-in's own loop: not a Unity API. The host calls <see cref="Frame"/>.</summary>
    public static partial class Engine
    {
        /// <summary>Seconds of game time per frame: one fixed step per frame, 50 frames a second.</summary>
        public const float FrameSeconds = 0.02f;

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<float, Action>> Timed = new List<KeyValuePair<float, Action>>();
        private static readonly List<Action> EndOfFrameActions = new List<Action>();
        private static string _gameRoot;

        /// <summary>Folder standing for the game's install folder (BepInEx, config, data below it).</summary>
        public static string GameRoot
        {
            get
            {
                if (_gameRoot == null)
                {
                    string env = Environment.GetEnvironmentVariable("LYCANS_GAME_DIR");
                    GameRoot = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "lycans-game") : env;
                }
                return _gameRoot;
            }
            set { _gameRoot = Path.GetFullPath(value); Directory.CreateDirectory(_gameRoot); }
        }

        internal static void Register(MonoBehaviour behaviour) { if (!Behaviours.Contains(behaviour)) Behaviours.Add(behaviour); }
        internal static void Unregister(MonoBehaviour behaviour) => Behaviours.Remove(behaviour);
        internal static void Later(float seconds, Action action) => Timed.Add(new KeyValuePair<float, Action>(Time.time + seconds, action));
        internal static void EndOfFrame(Action action) => EndOfFrameActions.Add(action);

        /// <summary>Runs frames one after the other.</summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>One frame: Start, FixedUpdate, Update (and coroutines), LateUpdate, OnGUI, end of frame.</summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour b in live) if (!b.Destroyed) b.EnsureStarted();
            Each(live, "FixedUpdate");
            Coroutines(typeof(WaitForFixedUpdate));
            Each(live, "Update");
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled) b.RunInvokes();
            Coroutines(null);
            foreach (var entry in Timed.Where(t => t.Key <= Time.time).ToList())
            {
                Timed.Remove(entry);
                Guard(entry.Value);
            }
            Each(live, "LateUpdate");
            GUI.BeginPass();
            Event[] inputEvents = Input.MouseEvents().Concat(Input.KeyEvents()).ToArray();
            foreach (MonoBehaviour b in live)
                if (b.isActiveAndEnabled && MonoBehaviour.FindMessage(b.GetType(), "OnGUI") != null)
                {
                    // The frame's mouse events, key presses and typed characters first (one event each, shared: a used one stops there).
                    foreach (Event inputEvent in inputEvents)
                        if (inputEvent.type != EventType.Used) { Event.current = inputEvent; b.CallMessage("OnGUI", null); }
                    // Unity sends a Layout event before every other event, input events included.
                    // Here Layout comes once, after the input events, just ahead of Repaint.
                    foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
                    {
                        Event.current = new Event { type = type, mousePosition = Input.GuiMousePosition };
                        b.CallMessage("OnGUI", null);
                    }
                }
            GUI.EndPass();
            Coroutines(typeof(WaitForEndOfFrame));
            foreach (Action action in EndOfFrameActions.ToArray()) { EndOfFrameActions.Remove(action); Guard(action); }
            Input.EndFrame();
        }

        private static void Each(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour b in live)
                if (b.isActiveAndEnabled && b.Started) b.CallMessage(message, null);
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Steps the coroutines waiting for this kind of yield (null: frame and time waits).</summary>
        private static void Coroutines(Type kind)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b.Destroyed || !b.isActiveAndEnabled) continue;
                foreach (Coroutine co in b.Coroutines.ToArray())
                {
                    if (co.Done) continue;
                    object wait = co.Waiting;
                    bool ready;
                    if (kind != null) ready = wait != null && wait.GetType() == kind;
                    else if (wait is WaitForFixedUpdate || wait is WaitForEndOfFrame) ready = false;
                    else ready = IsReady(wait);
                    if (ready) StepCoroutine(co);
                }
            }
        }

        private static bool IsReady(object wait)
        {
            switch (wait)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= w.Until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.Until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine c: return c.Done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void StepCoroutine(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!more) { co.Stack.Pop(); co.Waiting = null; continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { co.Stack.Push(nested); continue; }
                if (current is WaitForSeconds w) w.Until = Time.time + w.Seconds;
                if (current is WaitForSecondsRealtime r) r.Until = Time.realtimeSinceStartup + r.waitTime;
                co.Waiting = current;
                if (current is Coroutine c && c.Done) continue;
                if ((current is CustomYieldInstruction y && !y.keepWaiting) || (current is AsyncOperation op && op.isDone)) continue;
                return;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            co.Owner?.Coroutines.Remove(co);
        }
    }

    public static partial class Time
    {
        private static readonly DateTime Began = DateTime.UtcNow;
        public static float time { get; private set; }
        public static float deltaTime => frameDelta * timeScale;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => frameDelta;
        /// <summary>
        /// Setting this changes no step here, since Frame always advances by FrameSeconds. In Unity
        /// it sets the physics step, and a frame may run zero or several FixedUpdate calls.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = Engine.FrameSeconds;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unity smooths this over recent frames; here it equals deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time;
        /// <summary>
        /// This counts from when this class was initialised, not from when the player started as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - Began).TotalSeconds;
        public static double timeAsDouble => time;
        public static int frameCount { get; private set; }
        private static float frameDelta;

        internal static void Advance(float seconds)
        {
            frameDelta = seconds;
            time += seconds * timeScale;
            unscaledTime += seconds;
            frameCount++;
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal float Until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < Until;
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; } = true;
        /// <summary>
        /// Progress here is only 0 or 1, where Unity reports the load's progress in between.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }
        private Action<AsyncOperation> _completed;
        protected internal void Complete() { isDone = true; _completed?.Invoke(this); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>
        /// This is fixed at false; Unity gives true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        /// <summary>
        /// Both are empty here, so nothing appears, where Unity draws these lines in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[Unity " + type + "] " + text);
            Application.RaiseLog(text, type == LogType.Exception && message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }
}
