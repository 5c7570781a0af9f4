/*
 * Computes a file's MD5 digest as Base64 text, with a variant for files held open by another
 * process. ComputeFileMd5Ex first reads the file directly. On a locking IOException it hashes a
 * temporary copy unless told to throw; otherwise it rethrows through ExceptionUtils with lock
 * information added.
 */
using LockCheck;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Alrato.Core.Utils
{
    public static class Md5Utils
    {
        /// <summary>
        /// 扩展的文件md5方法
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="throwWhenFileLocked">如果文件被锁定，是否抛出异常，如果为false，将会复制一个临时文件来计算；计算完后删除临时文件</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string ComputeFileMd5Ex(string filePath, bool throwWhenFileLocked = false)
        {
            try
            {
                return ComputeFileMd5(filePath);
            }
            catch (IOException ex)
            {
                // Only locking errors take the copy path; other IOExceptions, such as a missing
                // file, fall through to the rethrow logic.
                if (ExceptionUtils.IsFileLocked(ex) && !throwWhenFileLocked)
                {
                    // GetTempFileName creates an empty file, which is why Copy is told to
                    // overwrite.
                    var tempFile = Path.GetTempFileName();
                    try
                    {
                        File.Copy(filePath, tempFile, true);
                        return ComputeFileMd5(tempFile);
                    }
                    finally
                    {
                        // Runs even when copying or hashing fails, so no temporary file is left
                        // behind.
                        File.Delete(tempFile);
                    }
                }

                // 在抛出异常的情况下获得锁定有关的更多信息。
                if (ExceptionUtils.RethrowWithLockingInformation(ex, filePath))
                {
                    // 代码将永远不会到达这里
                    return "";
                }

                // Reached when no locking information could be added; rethrows keeping the
                // original stack.
                throw;
            }
        }



        /// <summary>
        /// 计算文件md5值。如果文件被占用，则抛出异常
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static string ComputeFileMd5(string filePath)
        {
            using (var md5=MD5.Create())
            {
                using (var reader = File.OpenRead(filePath))
                {
                    // The 16-byte digest becomes 24 Base64 characters including padding, not the
                    // usual 32 hex digits.
                    return Convert.ToBase64String(md5.ComputeHash(reader));
                }
            }
        }
    }
}
