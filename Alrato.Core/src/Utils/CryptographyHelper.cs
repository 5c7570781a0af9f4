/*
 * Wraps Windows DPAPI to turn passwords into Base64 text that can be stored in config files, and
 * back again. Encryption uses CurrentUser scope with no extra entropy, so a blob only decrypts for
 * the same Windows user, and every decrypt method here must use the same scope and null entropy.
 * Text is encoded as UTF-8 on both sides. Each method zeroes its temporary byte buffers, and
 * unmanaged BSTR copies are zeroed and freed in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Alrato.Core.Utils
{
    /// <summary>
    /// 加密辅助工具类
    /// </summary>
    public static class CryptographyHelper
    {
        /// <summary>
        /// 使用 DataProtectionScope.CurrentUser 保护（加密）密码
        /// </summary>
        /// <param name="password">原始密码（SecureString）</param>
        /// <returns>加密后的 Base64 字符串，存储到配置文件中安全</returns>
        public static string ProtectPassword(SecureString password)
        {
            // Starts at Zero so the finally block knows whether a BSTR was actually allocated.
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // 将 SecureString 转换为非托管内存中的 Unicode 字符串
                unmanagedString = Marshal.SecureStringToBSTR(password);
                string plainText = Marshal.PtrToStringBSTR(unmanagedString);

                // 转为 UTF-8 字节数组
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

                // Nested try so the plain bytes are cleared whether Protect succeeds or throws.
                try
                {
                    // 使用 CurrentUser 范围的 DPAPI 加密
                    byte[] encryptedBytes = ProtectedData.Protect(
                        plainBytes,
                        null,  // entropy（可选附加熵，此处不用）
                        DataProtectionScope.CurrentUser);

                    // 转为 Base64 便于存储
                    return Convert.ToBase64String(encryptedBytes);
                }
                finally
                {
                    // 清零临时字节数组
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
            finally
            {
                // 释放非托管内存
                if (unmanagedString != IntPtr.Zero)
                {
                    // ZeroFreeBSTR overwrites the memory before releasing it.
                    Marshal.ZeroFreeBSTR(unmanagedString);
                }
            }
        }

        /// <summary>
        /// 使用 DataProtectionScope.CurrentUser 解密密码
        /// </summary>
        /// <param name="protectedPassword">加密后的 Base64 字符串</param>
        /// <returns>原始密码</returns>
        public static string UnprotectPassword(string protectedPassword)
        {
            // 解密
            byte[] encryptedBytes = Convert.FromBase64String(protectedPassword);
            // Convert.FromBase64String above throws FormatException on non-Base64 input; Unprotect
            // throws CryptographicException for a blob from another user or corrupted data.
            // Neither is caught here.
            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                null,
                DataProtectionScope.CurrentUser);

            try
            {
               // UTF-8 must match the encoding ProtectPassword used before encrypting.
               return Encoding.UTF8.GetString(decryptedBytes);
            }
            finally
            {
                // 清零临时解密字节数组
                Array.Clear(decryptedBytes, 0, decryptedBytes.Length);
            }
        }

        /// <summary>
        /// 解密密码并返回 SecureString（简化版，不自动清理原始字符串）
        /// </summary>
        /// <param name="protectedPassword">加密后的 Base64 字符串</param>
        /// <returns>原始密码（SecureString）</returns>
        public static SecureString UnprotectPasswordToSecureString(string protectedPassword)
        {
            // 注意：调用者需要在使用后手动释放 SecureString
            // 如果不需要手动管理，建议使用 UnprotectPassword 然后立即转换

            byte[] encryptedBytes = Convert.FromBase64String(protectedPassword);
            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                null,
                DataProtectionScope.CurrentUser);

            try
            {
                SecureString securePassword = new SecureString();
                // Decodes all bytes to chars, then appends them one by one; an empty password
                // gives an empty SecureString.
                foreach (char c in Encoding.UTF8.GetChars(decryptedBytes))
                {
                    securePassword.AppendChar(c);
                }
                // Read-only from here on; the caller owns the returned instance and should dispose
                // it.
                securePassword.MakeReadOnly();
                return securePassword;
            }
            finally
            {
                Array.Clear(decryptedBytes, 0, decryptedBytes.Length);
            }
        }

        /// <summary>
        /// Copies a SecureString into a plain string through a temporary BSTR, which is zeroed and
        /// freed afterwards; null input throws ArgumentNullException.
        /// </summary>
        public static string SecureStringToString(SecureString secureString)
        {
            if (secureString == null)
            {
                throw new ArgumentNullException(nameof(secureString));
            }

            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToBSTR(secureString);

                return Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(valuePtr);
                }
            }
        }
    }
}
