/*
 * Tests AudioManager against short silent WAV files it writes into a bundle folder. Private
 * AudioSource fields are read by reflection, so the tests can check the clip and playing state
 * directly. Frame steps of a known length check when a sound's finish callback fires, and that
 * queued sounds start one per frame.
 */
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    public class AudioTests
    {
        /// <summary>A silent 8 kHz, 8-bit mono WAV of the given length.</summary>
        private static void WriteWav(string path, float seconds)
        {
            // The WAV header fields follow the RIFF standard. 36 + size is the file length minus
            // 8. 16 is the fmt chunk size. Then come PCM format 1, one channel, 8000 samples/s, a
            // byte rate of 8000 (one byte per sample), block align 1 and 8 bits. For example, 0.5
            // s gives 4000 data bytes and a RIFF size of 4036.
            int size = (int)(8000 * seconds);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + size);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                w.Write(8000);
                w.Write((short)1);
                w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(size);
                w.Write(new byte[size]);
            }
        }

        private static Scene AudioScene()
        {
            Scene scene = new Scene();
            WriteWav(Scene.Bundles + "/audio/sounds/click.wav", 0.5f);
            WriteWav(Scene.Bundles + "/audio/sounds/beep.wav", 0.3f);
            return scene;
        }

        private static AudioSource Source(string field)
        {
            // Reads a private field by name, so renaming _audioMusic or _audioSound in
            // AudioManager breaks these tests at run time, not at compile time.
            return (AudioSource)typeof(AudioManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AudioManager.Instance);
        }

        [Fact]
        public void MusicLoadsFromABundleAndLoops()
        {
            using (Scene scene = AudioScene())
            {
                AudioManager audio = AudioManager.Instance;
                // The test expects AudioManager to sit on a GameObject named AudioManager under a
                // root named [Audio].
                Assert.Same(audio.gameObject, GameObject.Find("[Audio]/AudioManager"));
                AudioSource music = Source("_audioMusic");
                audio.PlayMusic("audio", "click");
                Assert.True(scene.RunUntil(() => music.clip != null));
                Assert.Equal("click", music.clip.name);
                Assert.True(music.loop && music.isPlaying);

                audio.PushMusic();
                Assert.False(music.isPlaying);
                audio.ContinueMusic();
                Assert.True(music.isPlaying);
                audio.StopMusic();
                Assert.False(music.isPlaying);
                // Once stopped, playing the same music again must be playing at once, without a
                // frame.
                audio.PlayMusic("audio", "click");
                Assert.True(music.isPlaying);
            }
        }

        [Fact]
        public void SoundCallbackFiresAfterTheClipOrOnStop()
        {
            using (Scene scene = AudioScene())
            {
                int fired = 0, stopped = 0;
                AudioSource sound = Source("_audioSound");
                AudioManager.Instance.PlaySound("audio", "click", false, clip => fired++);
                Assert.True(scene.RunUntil(() => sound.clip != null));
                Assert.True(sound.isPlaying);
                // click lasts 0.5 s. Four frames of 0.1 s reach 0.4 s, so the callback has not
                // fired; two more reach 0.6 s, and it must have fired exactly once.
                scene.Frames(4, 0.1f);
                Assert.Equal(0, fired);
                scene.Frames(2, 0.1f);
                Assert.Equal(1, fired);

                AudioManager.Instance.PlaySound(sound.clip, false, 1, clip => stopped++);
                scene.Frames(1, 0.1f);
                // Stopping early must still fire the callback, once.
                AudioManager.Instance.StopSound();
                Assert.Equal(1, stopped);
                Assert.False(sound.isPlaying);
            }
        }

        [Fact]
        public void QueuedSoundsStartOneAFrame()
        {
            using (Scene scene = AudioScene())
            {
                AssetBundle bundle = AssetBundle.LoadFromFile(Scene.Bundles + "/audio");
                AudioClip click = (AudioClip)bundle.LoadAsset("click"), beep = (AudioClip)bundle.LoadAsset("beep");
                AudioSource sound = Source("_audioSound");
                AudioManager.Instance.PlaySound(click);
                AudioManager.Instance.PlaySound(beep);
                // Each frame starts one queued sound, so click plays first and beep replaces it on
                // the next frame.
                scene.Frames(1, 0.02f);
                Assert.Same(click, sound.clip);
                scene.Frames(1, 0.02f);
                Assert.Same(beep, sound.clip);

                AudioClip got = click;
                // A null clip must call the callback at once, with null, before any frame runs.
                AudioManager.Instance.PlaySound(null, false, 1, clip => got = clip);
                Assert.Null(got);
            }
        }
    }
}
