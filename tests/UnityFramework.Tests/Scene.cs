using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

// The managers are process-wide singletons, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UnityFramework.Tests
{
    /// <summary>
    /// A temporary current directory with its own Assets/ (and the platform's empty manifest bundle).
    /// Dispose quits the application, which destroys every object, and removes the directory.
    /// </summary>
    public sealed class Scene : IDisposable
    {
        private readonly string previous = Directory.GetCurrentDirectory();
        public readonly string Root;
        public bool Quit;

        public Scene()
        {
            Root = Path.Combine(Path.GetTempPath(), "uf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            Write(Bundles + "/" + Define_Path.Platform + "/AssetBundleManifest", "");
        }

        public static string Bundles
        {
            get { return Define_Path.StreamingAssetsPath + "/" + Define_Path.Platform; }
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Frames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
                Quit |= EngineLoop.RunFrame(deltaTime);
        }

        /// <summary>
        /// Runs frames until done holds, at most maxFrames and 10 s; tells whether it held.
        /// As in the engine, each frame lasts at least its deltaTime (and 1 ms) in real time.
        /// </summary>
        public bool RunUntil(Func<bool> done, float deltaTime = 0.02f, int maxFrames = 1000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            for (int i = 0; i < maxFrames && !done() && watch.Elapsed.TotalSeconds < 10; i++)
            {
                Frames(1, deltaTime);
                double ahead = (i + 1) * Math.Max(deltaTime, 0.001) - watch.Elapsed.TotalSeconds;
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(ahead, 0.001)));
            }
            return done();
        }

        /// <summary>Runs the routine on CoroutineManager until it has finished or the application quit.</summary>
        public bool Run(IEnumerator routine)
        {
            bool finished = false;
            CoroutineManager.Instance.StartCoroutine(Then(routine, () => finished = true));
            return RunUntil(() => finished || Quit) && finished;
        }

        private static IEnumerator Then(IEnumerator routine, Action finished)
        {
            while (routine.MoveNext())
                yield return routine.Current;
            finished();
        }

        public void Dispose()
        {
            Application.Quit();
            EngineLoop.RunFrame(0);
            Directory.SetCurrentDirectory(previous);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
