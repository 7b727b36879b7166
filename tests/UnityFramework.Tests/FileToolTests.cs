/*
 * Exercises FileTool and EncryptTool on real files in a temporary folder. It covers writing,
 * replacing, reading and deleting text, texture round trips through PNG and JPG, and MD5 of a
 * string and of a file. xUnit builds a fresh instance for each test, so every test gets its own
 * folder, and Dispose removes it afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    public class FileToolTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests that run side by side from sharing files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "uf-files-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A test that fails before writing anything leaves no folder, and Directory.Delete
            // would throw on a missing one.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void TextIsWrittenReplacedAndRead()
        {
            // The nested a/b folders do not exist yet, so the first write must create them.
            string sub = folder + "/a/b";
            FileTool.WriteTxtFile(sub, "t.txt", "first");
            // The text comes back with a trailing newline, and the second write must replace the
            // file rather than append to it.
            Assert.Equal("first" + Environment.NewLine, FileTool.LoadTxtFile(sub, "t.txt"));
            FileTool.WriteTxtFile(sub, "t.txt", "second");
            Assert.Equal("second" + Environment.NewLine, FileTool.LoadTxtFile(FileTool.GetFullPath(sub + "/", "t.txt")));
            Assert.True(FileTool.ExistsFile(sub + "/t.txt"));
            FileTool.DeleteFile(sub, "t.txt");
            // A deleted file reads as an empty string from LoadTxtFile but as null from ReadByte.
            Assert.Equal("", FileTool.LoadTxtFile(sub, "t.txt"));
            Assert.Null(FileTool.ReadByte(sub, "t.txt"));
        }

        [Fact]
        public void TexturesAreWrittenAsPngOrJpgAndLoadedBack()
        {
            Bitmap image = new Bitmap(3, 2);
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                    image.SetPixel(x, y, Color.FromArgb(255, x * 80, y * 120, 40));
            MemoryStream png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            // LoadImage replaces the 2x2 size with the PNG's own 3x2 size.
            Texture2D texture = new Texture2D(2, 2);
            Assert.True(texture.LoadImage(png.ToArray()));

            FileTool.WriteTextureFile(folder, "t.png", texture);
            Texture2D loaded = FileTool.LoadTextureFile(folder, "t.png");
            // PNG is lossless, so every pixel of the 3x2 image must survive the write and the load
            // exactly.
            using (Bitmap back = new Bitmap(new MemoryStream(loaded.EncodeToPNG())))
            {
                Assert.Equal(image.Size, back.Size);
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 2; y++)
                        Assert.Equal(image.GetPixel(x, y), back.GetPixel(x, y));
            }

            FileTool.WriteTextureFile(folder, "t.jpg", texture, 1);
            byte[] jpg = File.ReadAllBytes(folder + "/t.jpg");
            // A JPEG file starts with FF D8, which shows that the .jpg name chose JPEG encoding.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpg[0], jpg[1] });

            File.WriteAllText(folder + "/not.png", "not an image");
            // Bytes that are not an image and a missing file both give null rather than an
            // exception.
            Assert.Null(FileTool.LoadTextureFile(folder, "not.png"));
            Assert.Null(FileTool.LoadTextureFile(folder, "absent.png"));
        }

        [Fact]
        public void Md5OfStringsAndFiles()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptTool.GetMD5String("abc"));
            FileTool.CreateDirectory(folder);
            File.WriteAllText(folder + "/abc.txt", "abc");
            int size = -1;
            // size receives the file length, 3 bytes for abc, and the file hash matches the string
            // hash of the same text.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptTool.MD5EncryptFromFile(folder + "/abc.txt", ref size));
            Assert.Equal(3, size);
            // Another open read handle must not stop the hash from opening the file.
            using (File.OpenRead(folder + "/abc.txt"))
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptTool.MD5EncryptFromFile(folder + "/abc.txt", ref size));

            Exception error = Assert.Throws<Exception>(() => EncryptTool.MD5EncryptFromFile(folder + "/absent.txt", ref size));
            Assert.StartsWith("GetMD5HashFromFile() fail,error:", error.Message);
            // On a missing file the error comes back as a plain Exception with this prefix, and
            // size is reset from 3 to 0.
            Assert.Equal(0, size);
        }
    }
}
