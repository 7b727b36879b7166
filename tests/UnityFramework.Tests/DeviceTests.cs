/*
 * Tests DeviceManager's network check and DeviceEventHandle's mapping of native messages to
 * broadcasts, and that a broadcast reaches only listeners registered at that time. Listeners are
 * added to the static BroadcastManager and removed in finally blocks, so no test leaves a listener
 * behind for another.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void DeviceManagerConfirmsTheNetworkByPing()
        {
            using (Scene scene = new Scene())
            {
                // pingIPAddress is the local address, so the first check can get a reply.
                Scene.Write(Scene.Bundles + "/" + Define_Path.config_name,
                    "{\"buildWidth\":\"720\",\"buildHeight\":\"1280\",\"HttpURLHead\":\"\",\"pingIPAddress\":\"127.0.0.1\"}");
                Assert.True(scene.Run(ConfigManager.Instance.Init()));
                List<string> changes = new List<string>();
                Callback<ENETWORKTYPE, ENETWORKTYPE> listener = (previous, now) => changes.Add(previous + ">" + now);
                BroadcastManager.AddListener(ConstBroadcast.BROADCAST_NETWORK_STATE_CHANGED, listener);
                try
                {
                    DeviceManager device = DeviceManager.Instance;
                    Assert.Equal(DeviceModel.EDITOR, device.CurrentDevice.DeviceModel);
                    Assert.Equal(QualitySettingCustom.FAST, device.QualitySetting);
                    Assert.Equal("127.0.0.1", device.PingIPAddress);
                    // The first completed check must broadcast one change ending in Wifi; the text
                    // before the arrow is whatever state came before.
                    Assert.True(scene.RunUntil(() => changes.Count == 1));
                    Assert.EndsWith(">Wifi", changes[0]);

                    // Reading the state starts a new check; text that is not an IP address gets no reply.
                    device.PingIPAddress = "not-an-ip";
                    Assert.Equal(ENETWORKTYPE.Wifi, device.NetworkState);
                    // 33 frames of 0.1 s give 3.3 s of game time for the check against the bad
                    // address to report None.
                    scene.Frames(33, 0.1f);
                    Assert.Equal("Wifi>None", changes[changes.Count - 1]);
                }
                finally
                {
                    BroadcastManager.RemoveListener(ConstBroadcast.BROADCAST_NETWORK_STATE_CHANGED, listener);
                }
            }
        }

        [Fact]
        public void NativeMessagesBecomeBroadcasts()
        {
            using (new Scene())
            {
                string result = null, uuid = null;
                Callback<string> onResult = s => result = s, onUuid = s => uuid = s;
                BroadcastManager.AddListener(ConstBroadcast.BROADCAST_DEVICE_CALLBACK, onResult);
                BroadcastManager.AddListener(ConstBroadcast.BROADCAST_ANDROID_ON_GET_UUID, onUuid);
                try
                {
                    DeviceEventHandle handle = DeviceEventHandle.Instance;
                    GameObject host = GameObject.Find("[Device]/DeviceEventHandle");
                    // The string argument reaches the one-parameter methods by name, and the test
                    // expects each to broadcast its value before SendMessage returns.
                    host.SendMessage("DeviceCallback", "x");
                    host.SendMessage("ReceiveDeviceUuid", "uuid-1");
                    Assert.Equal("x", result);
                    Assert.Equal("uuid-1", uuid);
                    // The asserts expect GetDeviceUUID to give null here and IsInstalledPackage to
                    // report false.
                    Assert.Null(handle.GetDeviceUUID());
                    Assert.False(handle.IsInstalledPackage("com.example"));
                }
                finally
                {
                    BroadcastManager.RemoveListener(ConstBroadcast.BROADCAST_DEVICE_CALLBACK, onResult);
                    BroadcastManager.RemoveListener(ConstBroadcast.BROADCAST_ANDROID_ON_GET_UUID, onUuid);
                }
            }
        }

        [Fact]
        public void BroadcastReachesOnlyCurrentListeners()
        {
            int calls = 0;
            Callback listener = () => calls++;
            // Broadcasting a key with no listeners does nothing. After RemoveListener the key is
            // gone, so the last broadcast also does nothing and calls stays 1.
            BroadcastManager.Broadcast("test.nobody");
            BroadcastManager.AddListener("test.key", listener);
            BroadcastManager.Broadcast("test.key");
            BroadcastManager.RemoveListener("test.key", listener);
            BroadcastManager.Broadcast("test.key");
            Assert.Equal(1, calls);
        }
    }
}
