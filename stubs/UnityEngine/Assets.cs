// UnityEngine stand-in, not the Unity engine: a plain replacement written for this project so that
// UnityFramework runs under Mono. This file: Resources, AssetBundle (a bundle is a folder), the asset
// types, audio without a sound device, and Texture2D on System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>Turns a file into an asset by its extension.</summary>
    internal static class AssetFile
    {
        internal static Object Load(string file)
        {
            if (file == null)
                return null;
            string name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav":
                    return new AudioClip(name, File.ReadAllBytes(file));
                case ".txt":
                case ".xml":
                case ".json":
                case ".bytes":
                    return new TextAsset(name, File.ReadAllText(file));
            }
            if (name == "AssetBundleManifest")
                return new AssetBundleManifest(file);
            return new Object { name = name };
        }
    }

    /// <summary>Assets are the files under dataPath/Resources, found by their path without extension.</summary>
    public static class Resources
    {
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset = AssetFile.Load(Find(path));
            return systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static ResourceRequest LoadAsync(string path)
        {
            return new ResourceRequest { asset = AssetFile.Load(Find(path)), isDone = true };
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation { isDone = true };
        }

        private static string Find(string path)
        {
            string full = Application.dataPath + "/Resources/" + path;
            string folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder))
                return null;
            return Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full));
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>A bundle is a folder; its assets are the files in it.</summary>
    public class AssetBundle : Object
    {
        private readonly string folder;

        private AssetBundle(string folder)
        {
            this.folder = folder;
            name = Path.GetFileName(folder);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return Directory.Exists(path) ? new AssetBundle(path) : null;
        }

        private IEnumerable<string> Files()
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        }

        private string Relative(string file)
        {
            return file.Substring(folder.Length + 1).Replace('\\', '/');
        }

        /// <summary>Lower-case paths of the files, relative to the bundle.</summary>
        public string[] GetAllAssetNames()
        {
            return Files().Select(f => Relative(f).ToLowerInvariant()).ToArray();
        }

        /// <summary>The asset whose file name without extension, or relative path, matches.</summary>
        public Object LoadAsset(string name)
        {
            string file = Files().FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Relative(f), name, StringComparison.OrdinalIgnoreCase));
            return AssetFile.Load(file);
        }

        public AssetBundleRequest LoadAssetAsync(string name)
        {
            return new AssetBundleRequest { asset = LoadAsset(name), isDone = true };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            destroyed = true;
        }
    }

    /// <summary>Read from the text file AssetBundleManifest: one line "bundle: dep1 dep2" for each bundle that has dependencies.</summary>
    public class AssetBundleManifest : Object
    {
        private readonly Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

        internal AssetBundleManifest(string file)
        {
            name = "AssetBundleManifest";
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    dependencies[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public string[] GetAllDependencies(string assetBundleName)
        {
            string[] found;
            return dependencies.TryGetValue(assetBundleName, out found) ? (string[])found.Clone() : new string[0];
        }
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        internal TextAsset(string name, string text)
        {
            this.name = name;
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class AudioClip : Object
    {
        /// <summary>Seconds, from the RIFF header: data size over byte rate.</summary>
        public float length { get; private set; }

        internal AudioClip(string name, byte[] wav)
        {
            this.name = name;
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ")
                    byteRate = BitConverter.ToInt32(wav, pos + 16);
                else if (id == "data" && byteRate > 0)
                    length = (float)size / byteRate;
                pos += 8 + size + (size & 1);
            }
        }

        public bool UnloadAudioData()
        {
            return true;
        }
    }

    /// <summary>There is no sound device: the source only holds the state that playing would have.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    public class AudioListener : Component
    {
        public static bool pause { get; set; }
    }

    /// <summary>An image held by System.Drawing (libgdiplus under Mono).</summary>
    public class Texture2D : Object
    {
        private Bitmap bitmap;

        public Texture2D(int width, int height)
        {
            bitmap = new Bitmap(width, height);
        }

        /// <summary>Replaces the image with the decoded PNG or JPG; false for bytes that are not an image.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (Image image = Image.FromStream(stream))
                    bitmap = new Bitmap(image);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public byte[] EncodeToPNG()
        {
            return Encode(ImageFormat.Png);
        }

        public byte[] EncodeToJPG()
        {
            return Encode(ImageFormat.Jpeg);
        }

        private byte[] Encode(ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}
