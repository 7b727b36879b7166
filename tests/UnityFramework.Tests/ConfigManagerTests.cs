/*
 * Checks that ConfigManager.Init reads the JSON config from StreamingAssets, lets a
 * PersistentDataPath copy take precedence, and requests a quit when the config is incomplete or
 * not JSON.
 */
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    public class ConfigManagerTests
    {
        private static string Config(string width)
        {
            // Every value is a JSON string; the asserts expect buildWidth and buildHeight to come
            // back as floats, for example "720" as 720f.
            return "{\"buildWidth\":\"" + width + "\",\"buildHeight\":\"1280\",\"HttpURLHead\":\"http://127.0.0.1:1/api/\",\"pingIPAddress\":\"127.0.0.1\"}";
        }

        [Fact]
        public void ReadsTheStreamingAssetsConfig()
        {
            using (Scene scene = new Scene())
            {
                Scene.Write(Scene.Bundles + "/" + Define_Path.config_name, Config("720"));
                Assert.True(scene.Run(ConfigManager.Instance.Init()));

                ConfigManager config = ConfigManager.Instance;
                Assert.Equal(720f, config.BuildWidth);
                Assert.Equal(1280f, config.BuildHeight);
                Assert.Equal("http://127.0.0.1:1/api/", config.HttpURLHead);
                Assert.Equal("127.0.0.1", config.PingIPAddress);
                Assert.Equal(Application.version, config.Version);
                Assert.False(scene.Quit);
            }
        }

        [Fact]
        public void PersistentDataConfigWins()
        {
            using (Scene scene = new Scene())
            {
                Scene.Write(Scene.Bundles + "/" + Define_Path.config_name, Config("720"));
                // The copy under PersistentDataPath/Platform must win over the StreamingAssets
                // one: 1024 rather than 720.
                Scene.Write(Define_Path.PersistentDataPath + "/" + Define_Path.Platform + "/" + Define_Path.config_name, Config("1024"));
                Assert.True(scene.Run(ConfigManager.Instance.Init()));
                Assert.Equal(1024f, ConfigManager.Instance.BuildWidth);
            }
        }

        [Theory]
        [InlineData("{\"buildWidth\":\"720\",\"HttpURLHead\":\"http://127.0.0.1:1/\"}")]
        [InlineData("not json")]
        public void BadConfigQuits(string text)
        {
            using (Scene scene = new Scene())
            {
                Scene.Write(Scene.Bundles + "/" + Define_Path.config_name, text);
                scene.Run(ConfigManager.Instance.Init());
                Assert.True(scene.Quit);
            }
        }
    }
}
