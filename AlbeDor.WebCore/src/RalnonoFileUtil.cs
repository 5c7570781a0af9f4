/*
 * Offers two file helpers: a SHA-1 fingerprint of a file's contents, and a check for whether
 * another handle has the file open.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlbeDor.WebCore
{
    public class RalnonoFileUtil
    {
        /// <summary>
        /// 获取文件的hashCode码
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetHashCode(string fileName)
        {
            try
            {
                // FileShare.ReadWrite lets hashing proceed while another process has the file open
                // for writing; any open or read failure lands in the catch and yields null.
                using (FileStream file = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                    byte[] hashValue = sha1.ComputeHash(file);

                    StringBuilder stringBuilder = new StringBuilder();
                    // SHA-1 gives 20 bytes, each written as two uppercase hex digits, so the
                    // result is 40 characters.
                    for (int i = 0; i < hashValue.Length; i++)
                    {
                        stringBuilder.Append(hashValue[i].ToString("X2"));
                    }

                    return stringBuilder.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 判断文件是否被打开
        /// </summary>
        /// <param name="pathName"></param>
        /// <returns></returns>
        public static bool IsFileLocked(string pathName)
        {
            try
            {
                if (!File.Exists(pathName)) return false;
                // A missing file has already returned false. Opening with FileShare.None fails if
                // any other handle is open, and any other failure, such as denied access, is also
                // reported as locked.
                using (FileStream file = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    file.Close();
                }
            }
            catch //文件被打开
            {
                return true;
            }
            return false;
        }
    }
}
