/*
 * Produces lowercase hex MD5 digests, one for a string's UTF-8 bytes and one for a file's
 * contents. The file variant also reports the file's length in bytes through its ref parameter.
 */
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace UnityFramework
{
    public class EncryptTool
    {
        public static string GetMD5String(string str)
        {
            var md5 = new MD5CryptoServiceProvider();
            byte[] strBytes = Encoding.UTF8.GetBytes(str);
            byte[] strDes = md5.ComputeHash(strBytes);

            // The 16-byte digest always appends 32 hex characters, so null never survives the
            // loop.
            string result = null;
            for (int i = 0; i < strDes.Length; i++)
            {
                result += strDes[i].ToString("x2");
            }
            return result;
        }


        /// <summary>
        /// 计算文件的MD5值
        /// </summary>
        public static string MD5EncryptFromFile(string fileName, ref int size)
        {
            try
            {

                byte[] retVal = null;
                // Reset first so that a failed open leaves size at zero.
                size = 0;

                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Recorded before hashing, because ComputeHash reads the stream to its end.
                    size = (int)file.Length;

                    MD5 md5 = new MD5CryptoServiceProvider();
                    retVal = md5.ComputeHash(file);
                    file.Close();
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                // Any failure, such as a missing file, is rethrown as a plain Exception that
                // carries only the original message.
                throw new System.Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }
    }
}
