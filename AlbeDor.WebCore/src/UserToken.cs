/*
 * Turns a user session into an opaque string and back. The fields are joined with '|', encoded as
 * UTF-16 and encrypted with Rijndael, using a key and IV derived from a fixed password and salt,
 * then base64-encoded. Parse reverses these steps and returns null on any failure. Expiry is
 * checked separately against LastActiveTime.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlbeDor.WebCore
{
    public class UserToken
    {
        private const string TokenPassword = "<token-password>";

        /// <summary>
        /// 24 * 7 = 168 hours. IsExpired takes the limit as an argument, so callers pass this value
        /// themselves.
        /// </summary>
        public static double ExpireHours = 24 * 7;

        /// <summary>
        /// Empty input returns null. Closing the CryptoStream flushes and unpads the last block
        /// into the MemoryStream. A wrong key or corrupted data throws at that point, and Parse
        /// turns this into null.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv)
        {
            if (cipherData.Length == 0)
            {
                return null;
            }

            MemoryStream memoryStream = new MemoryStream();
            Rijndael rijndael = Rijndael.Create();
            rijndael.Key = key;
            rijndael.IV = iv;
            CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(cipherData, 0, cipherData.Length);
            cryptoStream.Close();
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Returns null for empty input, but ToString always holds eight '|' separators, so input
        /// from Encrypt(UserToken) is never empty.
        /// </summary>
        private static byte[] Encrypt(byte[] clearData, byte[] key, byte[] iv)
        {
            if (clearData.Length == 0)
            {
                return null;
            }

            MemoryStream memoryStream = new MemoryStream();
            Rijndael rijndael = Rijndael.Create();
            rijndael.Key = key;
            rijndael.IV = iv;
            CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(clearData, 0, clearData.Length);
            cryptoStream.Close();
            return memoryStream.ToArray();
        }
        public static string Encrypt(UserToken userToken)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(userToken.ToString());
            // A new derivation object is made on every call, so the first GetBytes(32) always
            // gives the same 256-bit key and the next GetBytes(16) the same 128-bit IV. Parse must
            // request them in the same order and sizes.
            PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(TokenPassword, Encoding.ASCII.GetBytes("<token-salt>"));
            return Convert.ToBase64String(Encrypt(bytes, passwordDeriveBytes.GetBytes(32), passwordDeriveBytes.GetBytes(16)));
        }

        /// <summary>
        /// Any failure returns null: bad base64, a decryption error or a malformed field. Example:
        /// "" decodes to no bytes, Decrypt returns null, and GetString(null) throws.
        /// </summary>
        public static UserToken Parse(string token)
        {
            try
            {
                byte[] array = Convert.FromBase64String(token);
                PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(TokenPassword, Encoding.ASCII.GetBytes("<token-salt>"));
                byte[] bytes = Decrypt(array, passwordDeriveBytes.GetBytes(32), passwordDeriveBytes.GetBytes(16));
                string str = Encoding.Unicode.GetString(bytes);
                var tmp = new UserToken();
                tmp.FromString(str);
                return tmp;
            }
            catch (Exception)
            {
                return null;
            }
            
        }

        public string UserId { get; set; }

        public string UserName { get; set; }
        public string AccountId { get; set; }

        public string Mobile { get; set; }

        public DateTime LastActiveTime { get; set; }

        public string Mac { get; set; }

        public string AppType { get; set; }

        public bool IsExternal { get; set; }

        public bool IsHelp { get; set; }

        /// <summary>
        /// Uses local time and a strict comparison. Example: with the last activity 170 hours ago
        /// and a limit of 168 hours, the token is expired.
        /// </summary>
        public bool IsExpired(double expireHours)
        {
            return (DateTime.Now - LastActiveTime).TotalHours > expireHours;
        }

        public string ToEncrypt()
        {
            return Encrypt(this);
        }

        /// <summary>
        /// Example: account "a1", user "u1" and app type "web" give "a1-u1-web"; null parts become
        /// empty.
        /// </summary>
        public string GetKey()
        {
            return AccountId + "-" + UserId + "-" + AppType;
        }

        /// <summary>
        /// The field order is UserId, AccountId, UserName, not the order of the properties, and
        /// FromString depends on it. The time is formatted with the current culture, so parsing it
        /// back needs the same culture, and a '|' inside any field shifts every later field.
        /// </summary>
        public override string ToString()
        {
            return $"{UserId}|{AccountId}|{UserName}|{Mobile}|{LastActiveTime}|{Mac}|{IsExternal}|{IsHelp}|{AppType}";
        }

        /// <summary>
        /// Fewer than nine parts throw IndexOutOfRangeException. A boolean that does not parse
        /// leaves its property unchanged.
        /// </summary>
        public void FromString(string str)
        {
            string[] array = str.Split('|');
            UserId = array[0];
            AccountId = array[1];
            UserName = array[2];
            Mobile = array[3];
            LastActiveTime = DateTime.Parse(array[4]);
            Mac = array[5];
            bool isExternal = false;
            if (Boolean.TryParse(array[6], out isExternal))
            {
                IsExternal = isExternal;
            }
            bool isHelp = false;
            if (Boolean.TryParse(array[7], out isHelp))
            {
                IsHelp = isHelp;
            }
            AppType = array[8];
        }

        /// <summary>
        /// Sets only the id and the user name. LastActiveTime stays DateTime.MinValue, so IsExpired
        /// returns true for any ordinary limit until it is set. A missing "id" or "userName" throws
        /// NullReferenceException.
        /// </summary>
        public static UserToken Create(JObject jo) => new UserToken { UserId = jo["id"].ToString(), UserName = jo["userName"].ToString() };
    }
        
}
