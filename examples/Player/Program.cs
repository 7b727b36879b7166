/*
 * Runs the framework as a console program. Main starts the Start coroutine, then calls
 * EngineLoop.RunFrame with the measured seconds since the previous frame, sleeping 16 ms between
 * frames, until a frame returns true. Start first runs config loading to its end, then registers
 * two broadcast listeners and logs the device state.
 */
using System.Collections;
using System.Threading;
using UnityEngine;
using UnityFramework;

namespace Player
{
    /// <summary>
    /// Does the host's part: loads the config, shows the device, quits on Escape, and runs frames at
    /// about 60 a second until Application.Quit.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            CoroutineManager.Instance.StartCoroutine(Start());

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            float last = 0f;
            bool quit = false;
            while (!quit)
            {
                // The delta is measured rather than fixed, so it covers the sleep plus the frame's
                // own work: a frame that took 20 ms passes 0.02.
                float now = (float)watch.Elapsed.TotalSeconds;
                quit = EngineLoop.RunFrame(now - last);
                last = now;
                Thread.Sleep(16);
            }
        }

        private static IEnumerator Start()
        {
            // Init is stepped by hand and each of its yields is passed on, so this coroutine waits
            // just as Init does, and the config reads below happen only after Init has finished.
            IEnumerator init = ConfigManager.Instance.Init();
            while (init.MoveNext())
                yield return init.Current;

            ConfigManager config = ConfigManager.Instance;
            Debug.Log("Config: version " + config.Version + ", build " + config.BuildWidth + "x" + config.BuildHeight
                + ", HttpURLHead " + config.HttpURLHead + ", pingIPAddress " + config.PingIPAddress);

            BroadcastManager.AddListener<ENETWORKTYPE, ENETWORKTYPE>(ConstBroadcast.BROADCAST_NETWORK_STATE_CHANGED,
                (previous, now) => Debug.Log("Network state: " + previous + " -> " + now));
            // Application.Quit converts to the parameterless Callback, so a broadcast on this key
            // with no arguments makes the current frame return true and ends the loop.
            BroadcastManager.AddListener(ConstBroadcast.BROADCAST_ON_ANDROID_BACK_BUTTON, Application.Quit);

            DeviceManager device = DeviceManager.Instance;
            Debug.Log("Device: model " + device.CurrentDevice.DeviceModel + ", quality " + device.QualitySetting
                + ", screen " + device.ScreenWidth + "x" + device.ScreenHeight + ", network " + device.NetworkState);
            Debug.Log("Press Escape to quit.");
        }
    }
}
