/*
 * Tests the singleton helpers on scene objects. MonoSingletonProperty instances are placed under a
 * slash-separated path, and a MonoSingleton subclass is renewed after Dispose. CoroutineManager
 * must forward engine messages to its events. Every test runs inside a Scene, and Frames advances
 * time so that deferred destruction and coroutines can proceed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    /// <summary>
    /// The test checks that this path puts the object under the same parent as ResourcesManager.
    /// </summary>
    [MonoSingletonPath("[Resources]/CountedManager")]
    public class CountedManager : MonoBehaviour, ISingleton
    {
        /// <summary>
        /// Counts OnSingletonInit calls, which must happen exactly once for each created instance.
        /// </summary>
        public int Inits;

        public void OnSingletonInit()
        {
            Inits++;
        }
    }

    public class GameManager : MonoSingleton<GameManager>
    {
    }

    public class SingletonTests
    {
        [Fact]
        public void PropertySingletonSitsOnItsPathUntilDisposed()
        {
            using (new Scene())
            {
                CoroutineManager coroutines = CoroutineManager.Instance;
                Assert.Same(coroutines.gameObject, GameObject.Find("[Coroutine]/CoroutineManager"));
                Assert.Same(coroutines, CoroutineManager.Instance);
                // Two different managers end up under one shared parent object.
                Assert.Same(ResourcesManager.Instance.transform.parent, AssetBundleManager.Instance.transform.parent);

                CountedManager first = MonoSingletonProperty<CountedManager>.Instance;
                Assert.Same(first, MonoSingletonProperty<CountedManager>.Instance);
                Assert.Same(first.gameObject, GameObject.Find("[Resources]/CountedManager"));
                Assert.Same(ResourcesManager.Instance.transform.parent, first.transform.parent);
                Assert.Equal(1, first.Inits);

                // The test expects that Dispose in unit test mode removes the object at once,
                // because Find returns null without a frame passing. The static flag is reset in
                // finally so later tests run normally.
                SingletonCreator.IsUnitTestMode = true;
                try
                {
                    MonoSingletonProperty<CountedManager>.Dispose();
                }
                finally
                {
                    SingletonCreator.IsUnitTestMode = false;
                }
                Assert.Null(GameObject.Find("[Resources]/CountedManager"));
                CountedManager second = MonoSingletonProperty<CountedManager>.Instance;
                // A new instance is built after Dispose and initialised once on its own, so Inits
                // starts again at 1.
                Assert.NotSame(first, second);
                Assert.Equal(1, second.Inits);
            }
        }

        [Fact]
        public void DerivedSingletonIsRenewedAfterDispose()
        {
            using (Scene scene = new Scene())
            {
                GameManager first = GameManager.Instance;
                // Without a path attribute the object sits at the scene root under the class name.
                Assert.Same(first.gameObject, GameObject.Find("GameManager"));
                first.Dispose();
                // Outside unit test mode the instance survives Dispose until a frame has run, and
                // only then does Instance build a new one.
                Assert.Same(first, GameManager.Instance);
                scene.Frames(1, 0.02f);
                Assert.NotSame(first, GameManager.Instance);
            }
        }

        [Fact]
        public void CoroutineManagerHandsTheEngineMessagesOn()
        {
            using (Scene scene = new Scene())
            {
                CoroutineManager manager = CoroutineManager.Instance;
                int updates = 0, destroyed = 0;
                bool waited = false;
                List<bool> paused = new List<bool>(), focused = new List<bool>();
                manager.onUpdate += () => updates++;
                manager.onDestroy += () => destroyed++;
                manager.onApplicationPause += paused.Add;
                manager.onApplicationFocus += focused.Add;
                manager.StartCoroutine(Wait(0.5f, () => waited = true));

                // Four frames of 0.1 s give four updates but only 0.4 s, short of the coroutine's
                // 0.5 s; the fifth frame reaches 0.5 s and runs the callback.
                scene.Frames(4, 0.1f);
                Assert.Equal(4, updates);
                Assert.False(waited);
                scene.Frames(1, 0.1f);
                Assert.True(waited);

                GameObject host = GameObject.Find("[Coroutine]/CoroutineManager");
                // SendMessage calls the engine callbacks directly, and each one forwards its bool
                // argument to the matching event.
                host.SendMessage("OnApplicationPause", true);
                host.SendMessage("OnApplicationFocus", false);
                Assert.Equal(new[] { true }, paused);
                Assert.Equal(new[] { false }, focused);

                Object.Destroy(host);
                scene.Frames(2, 0.1f);
                Assert.Equal(1, destroyed);
                // Updates go from 5 to 6 over the two frames: one more Update runs before the
                // destruction takes effect and none after, and onDestroy fires once.
                Assert.Equal(6, updates);
            }
        }

        private static IEnumerator Wait(float seconds, System.Action then)
        {
            yield return new WaitForSeconds(seconds);
            then();
        }
    }
}
