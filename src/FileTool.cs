/*
 * Wraps System.IO calls for the text, image and raw byte files that a Unity program keeps on disk.
 * Most methods take a directory and a file name and join them through GetFullPath, which adds a
 * "/" only when the directory lacks a trailing one. The write methods create the directory first
 * through CreateDirectory. Texture loading reads its bytes through ReadByte, so a missing or
 * unreadable file gives a null texture instead of an exception. The text and byte readers report a
 * missing file with "" or null rather than throwing.
 */
using System.IO;
using UnityEngine;

namespace UnityFramework
{
    /// <summary>
    /// 文件帮助类(所有的路径最后都没有"/")
    /// </summary>
    public class FileTool
    {
        #region TxtFile 文本文件读写

        /// <summary>
        /// 读取text文件内容(完整路径，比如：“D://123/456”，不包含名字)
        /// </summary>
        /// <param name="path">txt文件所在目录（不包括"/"）</param>
        /// <param name="name">txt文件名字</param>
        /// <returns>文本内容</returns>
        public static string LoadTxtFile(string path, string name)
        {
            // The joined path goes to the single-argument overload, so a missing file gives ""
            // here as well.
            path = GetFullPath(path, name);
            return LoadTxtFile(path);
        }

        /// <summary>
        /// 读取text文件内容
        /// </summary>
        /// <param name="path">文件全路径，比如：“D://123/456/xxx.txt”</param>
        /// <returns>文本内容</returns>
        public static string LoadTxtFile(string path)
        {
            StreamReader sr = null;
            // A missing file and an empty file both return "", so the result alone cannot tell
            // them apart.
            if (File.Exists(path))
            {//文件存在
                sr = File.OpenText(path);
                string txt = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                return txt;
            }
            return "";
        }

        /// <summary>
        /// 写入文本到本地（文件存在则覆盖）
        /// </summary>
        /// <param name="path">文件所在目录</param>
        /// <param name="name">写入的txt文本名字</param>
        /// <param name="txt">文件的内容</param>
        public static void WriteTxtFile(string path, string name, string txt)
        {
            // Opening a writer inside a directory that does not exist would throw, so the
            // directory is created first.
            CreateDirectory(path);
            StreamWriter sw;
            FileInfo file = new FileInfo(GetFullPath(path, name));
            if (!file.Exists)
            {//文件不存在
                sw = file.CreateText();
            }
            else
            {//文件存在
                // Deleting the file first means AppendText starts from an empty file, which gives
                // the overwrite behaviour; AppendText creates the file again.
                file.Delete();
                sw = file.AppendText();
            }
            // WriteLine adds a line terminator after txt, so the stored content is txt plus a
            // newline, and LoadTxtFile returns that trailing newline too.
            sw.WriteLine(txt);
            sw.Close();
            sw.Dispose();
        }

        #endregion

        #region Texture2D读取和写入

        /// <summary>
        /// 读取图片本地数据
        /// </summary>
        /// <param name="path">本地目录</param>
        /// <param name="name">文件名</param>
        /// <returns>图片数据</returns>
        public static Texture2D LoadTextureFile(string path, string name)
        {
            byte[] bytes = ReadByte(path, name);
            if (bytes != null)
            {
                // The 2x2 size is only a starting size; LoadImage replaces it with the dimensions
                // of the decoded image.
                Texture2D texture = new Texture2D(2, 2);
                // LoadImage returns false when the bytes cannot be decoded as an image, and that
                // case also yields null.
                if (texture.LoadImage(bytes))
                {
                    return texture;
                }
                return null;
            }
            else return null;
        }

        /// <summary>
        /// Encodes the texture and writes it to disk, replacing any existing file. encodeType 0
        /// selects PNG and any other value selects JPG. A null texture writes nothing and creates
        /// no directory.
        /// </summary>
        public static void WriteTextureFile(string path, string name, Texture2D tex, int encodeType = 0)
        {
            if (tex != null)
            {
                CreateDirectory(path);
                byte[] bytes = null;
                if (encodeType == 0)
                {//0 png , 1 jpg
                    bytes = tex.EncodeToPNG();
                }
                else
                {
                    bytes = tex.EncodeToJPG();
                }
                // The name is used exactly as given, so its extension is not changed to match the
                // chosen encoding.
                File.WriteAllBytes(GetFullPath(path, name), bytes);
            }
        }
       

        #endregion

        #region ByteFile ReadWrite

        /// <summary>
        /// 读取bytes文件
        /// </summary>
        /// <param name="path">byte文件所在目录</param>
        /// <param name="name">byte文件名（后缀名必须要有）</param>
        /// <returns></returns>
        public static byte[] ReadByte(string path, string name)
        {
            // Any exception from joining, opening or reading is logged with Debug.Log and turned
            // into null, the same result as a missing file.
            try
            {
                path = GetFullPath(path, name);
                if (File.Exists(path))
                {
                    FileStream fs = File.OpenRead(path);
                    // The buffer is sized from the stream length, so the whole file is requested
                    // in one Read call.
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);
                    fs.Close();
                    fs.Dispose();
                    return bytes;
                }
                return null;
            }
            catch(System.Exception e)
            {
                Debug.Log("Catch ReadByte error = " +e);
                return null;
            }
        }

        #endregion Byte

        #region Common Method

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="path"></param>
        public static void CreateDirectory(string path)
        {
            // The existence check skips the create call when the directory is already there.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// 文件是否存在
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExistsFile(string path)
        {
            // Unlike most methods here, this one takes a complete file path rather than a
            // directory and a name.
            FileInfo file = new FileInfo(path);
            return file.Exists;
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        public static void DeleteFile(string path, string name)
        {
            string fullPath = GetFullPath(path, name);
            DeleteFile(fullPath);
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="fullPath"></param>
        public static void DeleteFile(string fullPath)
        {
            // Deleting a file that does not exist does nothing and raises no error.
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        /// <summary>
        /// 文件拼接
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="name">文件名字（带后缀）</param>
        /// <returns></returns>
        public static string GetFullPath(string path, string name)
        {
            // Null parts become empty strings, so a null directory with the name "a.txt" yields
            // "/a.txt".
            if (path == null)
            {
                path = "";
            }
            if (name == null)
            {
                name = "";
            }
            if (path.EndsWith("/"))
            {
                return path + name;
            }
            else
            {
                return path + "/" + name;
            }
        }
        #endregion
    }
}
