// The stand-in's own host entry (not a Unity API): the host calls EngineLoop.RunRuntimeInitializers at start-up and EngineLoop.Step once a frame;
// it advances Time and sends MonoBehaviour messages as Unity's player loop does. Also Unity's Time (UnityEngine).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Only these messages are sent by this stub; Unity also sends others, such as
        /// OnApplicationQuit and OnApplicationFocus.
        /// </summary>
        internal enum Message { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnTransformChildrenChanged, Count }

        static readonly Dictionary<Type, Action<MonoBehaviour>[]> _messages = new Dictionary<Type, Action<MonoBehaviour>[]>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Object> _endOfFrame = new List<Object>();
        static readonly List<Action> _endOfFrameActions = new List<Action>();
        static readonly List<Action> _inputUpdate = new List<Action>();
        static readonly List<(Object obj, float time)> _timed = new List<(Object, float)>();
        static float _fixedAccumulator;
        static readonly MainThreadContext _mainThread = new MainThreadContext();

        // As Unity's UnitySynchronizationContext: an await begun on the main thread resumes there, in the player loop.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            internal void Run() { while (_queue.TryDequeue(out var item)) item.Item1(item.Item2); }
        }

        internal static bool InFrame { get; private set; }
        internal static int InputFrame => InFrame ? Time.frameCount : Time.frameCount + 1;

        public static void RunRuntimeInitializers(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(_mainThread);
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => LoadOrder(x.a.loadType));
            foreach (var (m, _) in methods.ToList()) m.Invoke(null, null);
        }

        static int LoadOrder(RuntimeInitializeLoadType type) => type switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4
        };

        public static void Step(float deltaTime)
        {
            InFrame = true;
            Time.deltaTime = deltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            var input = _inputUpdate.ToArray();
            _inputUpdate.Clear();
            foreach (var action in input) action();
            RunStarts();
            _fixedAccumulator += Time.deltaTime;
            var frameDelta = Time.deltaTime;
            // Nothing caps the fixed steps run in one frame here; Unity limits that catch-up
            // through Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0f && _fixedAccumulator >= Time.fixedDeltaTime)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                // Only deltaTime is swapped during fixed steps; inside FixedUpdate Unity also
                // makes Time.time return the fixed-step time, which this stub leaves at the
                // frame's time.
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll(Message.FixedUpdate);
                if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.deltaTime = frameDelta;
            SendAll(Message.Update);
            _mainThread.Run();
            SendAll(Message.LateUpdate);
            for (int i = _timed.Count - 1; i >= 0; i--)
                if (_timed[i].time <= Time.time)
                {
                    _endOfFrame.Add(_timed[i].obj);
                    _timed.RemoveAt(i);
                }
            InFrame = false;
            var doomed = _endOfFrame.ToArray();
            _endOfFrame.Clear();
            foreach (var obj in doomed) Object.DestroyImmediate(obj);
            var actions = _endOfFrameActions.ToArray();
            _endOfFrameActions.Clear();
            foreach (var action in actions) action();
        }

        static void RunStarts()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var mb in _behaviours.ToArray())
                    if (!mb._started && mb._live)
                    {
                        mb._started = true;
                        any = true;
                        Send(mb, Message.Start);
                    }
            }
        }

        static void SendAll(Message message)
        {
            foreach (var mb in _behaviours.ToArray())
                if (mb._live && mb._started) Send(mb, message);
        }

        internal static void DestroyAtEndOfFrame(Object obj) => _endOfFrame.Add(obj);
        internal static void AtEndOfFrame(Action action) => _endOfFrameActions.Add(action);
        // Input handled between frames is handled in the next frame's input update, as Unity does before the frame's scripts.
        internal static void AtInputUpdate(Action action) { if (InFrame) action(); else _inputUpdate.Add(action); }
        internal static void DestroyLater(Object obj, float delay) => _timed.Add((obj, Time.time + delay));

        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb._order = attr?.order ?? 0;
            int i = _behaviours.FindLastIndex(b => b._order <= mb._order);
            _behaviours.Insert(i + 1, mb);
        }

        internal static void Unregister(MonoBehaviour mb) => _behaviours.Remove(mb);

        internal static void Send(MonoBehaviour mb, Message message)
        {
            var type = mb.GetType();
            if (!_messages.TryGetValue(type, out var table)) _messages[type] = table = BuildTable(type);
            try
            {
                table[(int)message]?.Invoke(mb);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> _argMessages = new Dictionary<(Type, string), MethodInfo>();

        // A message with an argument (a collision, a controller hit) to every script on the object, disabled ones too, as Unity sends it.
        internal static void Send<T>(GameObject go, string message, T arg)
        {
            foreach (var c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                var key = (mb.GetType(), message);
                if (!_argMessages.TryGetValue(key, out var method))
                {
                    for (var t = key.Item1; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, new[] { typeof(T) }, null);
                    _argMessages[key] = method;
                }
                try
                {
                    method?.Invoke(mb, new object[] { arg });
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
            }
        }

        static Action<MonoBehaviour>[] BuildTable(Type type)
        {
            var table = new Action<MonoBehaviour>[(int)Message.Count];
            for (int i = 0; i < table.Length; i++)
            {
                var name = ((Message)i).ToString();
                for (var t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    var p = Expression.Parameter(typeof(MonoBehaviour));
                    table[i] = Expression.Lambda<Action<MonoBehaviour>>(Expression.Call(Expression.Convert(p, t), m), p).Compile();
                    break;
                }
            }
            return table;
        }
    }

    /// <summary>
    /// Time advances only by the delta the host passes to EngineLoop.Step, with no time scale
    /// applied, unlike Unity's Time.timeScale.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }
}
