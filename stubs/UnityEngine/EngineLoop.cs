// UnityEngine stand-in, not the Unity engine: a plain replacement written for this project so that
// UnityFramework runs under Mono. This file: the engine's frame loop (messages, coroutines, deferred
// destroys, quit), Time, Application, Debug, Input, Screen and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's part of the engine. RunFrame sets Time.deltaTime, calls Update on every live
    /// behaviour, resumes coroutines, calls OnGUI, then does the deferred destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Stopwatch realTime = Stopwatch.StartNew();
        private static double gameTime;
        private static long frameCount;
        internal static bool quitRequested;

        /// <summary>Runs one frame; true when Application.Quit has been called since the previous call.</summary>
        public static bool RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            gameTime += deltaTime;
            frameCount++;
            Input.ReadTerminal();

            foreach (MonoBehaviour behaviour in Behaviours())
                SendMessage(behaviour, "Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.owner.destroyed)
                    coroutines.Remove(coroutine);
                else if (coroutine.frame < frameCount && coroutine.ready())
                    Step(coroutine);
            }
            foreach (MonoBehaviour behaviour in Behaviours())
                SendMessage(behaviour, "OnGUI");

            Object[] doomed = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object obj in doomed)
                DestroyNow(obj);

            if (!quitRequested)
                return false;
            quitRequested = false;
            foreach (MonoBehaviour behaviour in Behaviours())
                SendMessage(behaviour, "OnApplicationQuit");
            foreach (GameObject obj in objects.ToArray())
                if (obj.transform.parent == null)
                    DestroyNow(obj);
            return true;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return objects.Where(o => !o.destroyed).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            bool running;
            try
            {
                running = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                running = false;
            }
            if (!running)
            {
                coroutines.Remove(coroutine);
                return;
            }
            coroutine.frame = frameCount;
            object wait = coroutine.routine.Current;
            if (wait is WaitForSeconds)
            {
                double until = gameTime + ((WaitForSeconds)wait).seconds;
                coroutine.ready = () => gameTime >= until;
            }
            else if (wait is WaitForSecondsRealtime)
            {
                double until = realTime.Elapsed.TotalSeconds + ((WaitForSecondsRealtime)wait).seconds;
                coroutine.ready = () => realTime.Elapsed.TotalSeconds >= until;
            }
            else if (wait is AsyncOperation)
            {
                AsyncOperation operation = (AsyncOperation)wait;
                coroutine.ready = () => operation.isDone;
            }
            else
            {
                // Anything else yielded, including a Coroutine, resumes on the next frame in this
                // stub, whereas Unity waits for a yielded Coroutine to finish.
                coroutine.ready = () => true;
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !pendingDestroy.Contains(obj))
                pendingDestroy.Add(obj);
        }

        /// <summary>A GameObject goes with its children and components; each behaviour gets OnDestroy.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
                return;
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (Component component in gameObject.components.ToArray())
                    DestroyNow(component);
                gameObject.transform.parent = null;
                objects.Remove(gameObject);
            }
            else if (obj is Component)
            {
                SendMessage((Component)obj, "OnDestroy");
                ((Component)obj).gameObject.components.Remove((Component)obj);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Calls a message found by name, private ones too. With a value, a method taking one
        /// parameter is preferred, else one taking none.
        /// </summary>
        internal static void SendMessage(Component target, string name, params object[] args)
        {
            if (!(target is MonoBehaviour) || target.destroyed)
                return;
            MethodInfo method = FindMessage(target.GetType(), name, args.Length);
            if (method == null && args.Length > 0)
                method = FindMessage(target.GetType(), name, (args = new object[0]).Length);
            if (method == null)
                return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string name, int parameterCount)
        {
            MethodInfo found;
            if (messages.TryGetValue((type, name, parameterCount), out found))
                return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
            messages[(type, name, parameterCount)] = found;
            return found;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Func<bool> ready;
        internal long frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>Waits in game time, the sum of the frames' deltaTime.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool done;

        public bool isDone
        {
            get { return done; }
            internal set { done = value; }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11,
        LinuxEditor = 16,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            // This stub always returns LinuxEditor, whereas Unity reports the platform actually
            // running.
            get { return RuntimePlatform.LinuxEditor; }
        }

        /// <summary>The running program's assembly version.</summary>
        public static string version
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).GetName().Version.ToString(); }
        }

        public static string dataPath
        {
            get { return Directory.GetCurrentDirectory() + "/Assets"; }
        }

        public static string streamingAssetsPath
        {
            get { return dataPath + "/StreamingAssets"; }
        }

        public static string persistentDataPath
        {
            get { return Directory.GetCurrentDirectory() + "/PersistentData"; }
        }

        public static NetworkReachability internetReachability
        {
            get
            {
                bool up = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // This stub never returns ReachableViaCarrierDataNetwork, whereas Unity reports
                // that value on mobile data.
                return up ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
            }
        }

        /// <summary>At the end of the frame: OnApplicationQuit to every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            EngineLoop.quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public enum KeyCode
    {
        Escape = 27,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>True in the frame in which the key was typed on the terminal.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        internal static void ReadTerminal()
        {
            down.Clear();
            if (Console.IsInputRedirected)
                return;
            // This stub recognises only Escape, and only from an interactive terminal, whereas
            // Unity's GetKeyDown covers every KeyCode.
            while (Console.KeyAvailable)
                if (Console.ReadKey(true).Key == ConsoleKey.Escape)
                    down.Add(KeyCode.Escape);
        }
    }

    public static class Screen
    {
        public static int width
        {
            // This stub fixes the size at 1280x720, whereas Unity gives the current screen or
            // window size.
            get { return 1280; }
        }

        public static int height
        {
            get { return 720; }
        }
    }
}
