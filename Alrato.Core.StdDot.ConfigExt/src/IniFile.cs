/*
 * Reads and writes one INI file through the Windows kernel32 profile-string functions, with the
 * path fixed at construction. Typed getters read the raw text through the string overload and then
 * convert it; typed setters format the value as text and pass it to the single write call.
 * Overloads without a section argument use CurField, so CurField must be set before they are
 * called. ReadSections and ReadKeys split the zero-separated name list that the byte-buffer call
 * fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel.Design.Serialization;
using System.CodeDom;
using System.Text;
using System.Windows.Forms;

namespace Alrato.Core.StdDot.ConfigExt
{
    public class IniFile
    {
        /// <summary>
        /// Copies the value for section/key into retVal, or copies def when the key is absent, and
        /// returns the number of characters copied without the terminating null.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        private static extern uint GetPrivateProfileString(
            string section,
            string key,
            string def,
            StringBuilder retVal,
            int size,
            string filePath);

        /// <summary>
        /// Byte-buffer variant for name lists, which hold several zero-terminated names one after
        /// another.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
        private static extern uint GetPrivateProfileStringA(
           string section,
           string key,
           string def,
           Byte[] retVal,
           int size,
           string filePath);

        /// <summary>
        /// A null key removes the whole section, and ClearSection relies on this.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(
            string section,
            string key,
            string val,
            string filePath);

        public IniFile(string fileName)
        {
            m_fileName = fileName;

            // May create the directory and an empty file, so constructing an instance can touch
            // the disk.
            EnsureFileExist();
        }

        public IniFile(string fileName, string curField)
        {
            m_fileName = fileName;
            // Section used by every overload that takes only a key.
            CurField = curField;

            EnsureFileExist();
        }

        public string CurField { get; set; }

        public List<string> ReadSections()
        {
            return ReadSections(m_fileName);
        }

        public List<string> ReadSections(string iniFilename)
        {
            List<string> result = new List<string>();

            Byte[] buf = new Byte[65536];
            // Null section and key make the call list every section name, each followed by a zero
            // byte; len counts bytes up to, but not including, the final list terminator.
            uint len = GetPrivateProfileStringA(null, null, null, buf, buf.Length, iniFilename);
            int j = 0;
            // Each zero byte closes one name: for "A\0B\0\0", len is 4, zeros at 1 and 3 yield "A"
            // and "B", and j moves past each zero.
            for (int i = 0; i < len; i++)
                if (buf[i] == 0)
                {
                    result.Add(Encoding.Default.GetString(buf, j, i - j));
                    j = i + 1;
                }

            return result;
        }

        public List<string> ReadKeys(string SectionName)
        {
            return ReadKeys(SectionName, m_fileName);
        }

        public List<string> ReadKeys(string SectionName, string iniFilename)
        {
            List<string> result = new List<string>();

            Byte[] buf = new Byte[65536];
            // A null key with a real section lists that section's keys in the same zero-separated
            // form.
            uint len = GetPrivateProfileStringA(SectionName, null, null, buf, buf.Length, iniFilename);
            int j = 0;
            for (int i = 0; i < len; i++)
                if (buf[i] == 0)
                {
                    result.Add(Encoding.Default.GetString(buf, j, i - j));
                    j = i + 1;
                }

            return result;
        }

        public bool SetValueOfKey(string field, string key, string value)
        {
            return WritePrivateProfileString(field, key, value, m_fileName);
        }
        public bool SetValueOfKey(string field, string key, int nValue)
        {
            // Formatted with the current culture, which matches how the int getter parses it back.
            return SetValueOfKey(field, key, string.Format("{0}", nValue));
        }

        public bool SetValueOfKey(string field, string key, byte byteValue)
        {
            return SetValueOfKey(field, key, string.Format("{0}", byteValue));
        }

        public bool SetValueOfKey(string field, string key, bool bValue)
        {
            // Written as "True" or "False", which Convert.ToBoolean reads back.
            return SetValueOfKey(field, key, string.Format("{0}", bValue));
        }

        public bool SetValueOfKey(string field, string key, double dValue, int decimalPlaces = 2)
        {
            // The "F" format rounds to decimalPlaces, e.g. 3.14159 with 2 becomes "3.14"; the
            // separator follows the current culture.
            return SetValueOfKey(field, key, string.Format("{0}", dValue.ToString("F" + decimalPlaces.ToString())));
        }

        public bool GetValueOfKey(string field, string key, ref string value)
        {
            // 读取缓冲
            int nSize = 2560;
            StringBuilder sb = new StringBuilder(nSize);
            // 读取实际长度
            uint i = GetPrivateProfileString(field, key, "", sb, nSize, m_fileName);

            if (i > 0)
            {
                value = sb.ToString();
            }

            return i != 0;
        }

        public bool GetValueOfKey(string field, string key, ref int nValue)
        {
            string value = string.Empty;
            if (GetValueOfKey(field, key, ref value))
            {
                // Falls back to a double for text such as "2.6", which Convert.ToInt32 rounds to
                // 3; a half like "2.5" rounds to the even 2.
                if (!Int32.TryParse(value, out nValue))
                {
                    var dValue = 0.0;
                    if (!double.TryParse(value, out dValue))
                    {
                        // Text that is neither int nor double throws instead of returning false,
                        // so false only ever means the key had no text.
                        throw new FormatException(string.Format("未处理的格式, 内容：{0}", value));
                    }

                    nValue = Convert.ToInt32(dValue);
                }
                return true;
            }
            return false;
        }

        public bool GetValueOfKey(string field, string key, ref byte bValue)
        {
            string value = string.Empty;
            if (GetValueOfKey(field, key, ref value))
            {
                // Throws for non-numeric text or values above 255 rather than returning false.
                bValue = Convert.ToByte(value);
                return true;
            }
            return false;
        }

        public bool GetValueOfKey(string field, string key, ref bool bValue)
        {
            string value = string.Empty;
            if (GetValueOfKey(field, key, ref value))
            {
                // Accepts "true"/"false" in any case; text such as "1" throws a FormatException.
                bValue = Convert.ToBoolean(value);
                return true;
            }
            return false;
        }
        public bool GetValueOfKey(string field, string key, ref double dValue)
        {
            string value = string.Empty;
            if (GetValueOfKey(field, key, ref value))
            {
                // Parsed with the current culture, so a file written under a comma-decimal culture
                // needs the same culture to read.
                dValue = Convert.ToDouble(value);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns "" when the key is missing or empty.
        /// </summary>
        public string GetValueOfKey(string field, string key)
        {
            var value = "";
            GetValueOfKey(field, key, ref value);
            return value;
        }


        public bool GetValueOfKey(string key, ref string value)
        {
            return GetValueOfKey(CurField, key, ref value);
        }

        public bool GetValueOfKey(string key, ref int value)
        {
            return GetValueOfKey(CurField, key, ref value);
        }
        public bool GetValueOfKey(string key, ref bool value)
        {
            return GetValueOfKey(CurField, key, ref value);
        }

        public bool GetValueOfKey(string key, ref double value)
        {
            return GetValueOfKey(CurField, key, ref value);
        }

        public bool GetValueOfKey(string key, ref byte value)
        {
            return GetValueOfKey(CurField, key, ref value);
        }

        /// <summary>
        /// 确认文件是否存在,如果不存在创建
        /// </summary>
        private void EnsureFileExist()
        {
            // Only a path containing a backslash gets its directory and file created; a bare name
            // such as "app.ini" skips both steps.
            int pos = m_fileName.LastIndexOf("\\");
            if (pos >= 0)
            {
                string Directory = m_fileName.Substring(0, m_fileName.LastIndexOf("\\"));
                if (!System.IO.Directory.Exists(Directory))
                {
                    System.IO.Directory.CreateDirectory(Directory);
                }

                if (!System.IO.File.Exists(m_fileName))
                {
                    // Opening and closing the writer leaves an empty file.
                    StreamWriter sw = new StreamWriter(m_fileName);
                    sw.Close();
                }
            }
        }

        public string GetValueOfKey(string key)
        {
            var value = "";
            GetValueOfKey(CurField, key, ref value);
            return value;
        }

        /// <summary>
        /// Returns false when the key is missing, but conversion exceptions still reach the caller.
        /// </summary>
        public bool GetValueOfKeyB(string key)
        {
            bool bValue = false;
            GetValueOfKey(CurField, key, ref bValue);
            return bValue;
        }

        /// <summary>
        /// Returns 0 for a missing key.
        /// </summary>
        public int GetValueOfKeyI(string key)
        {
            int nValue = 0;
            GetValueOfKey(CurField, key, ref nValue);
            return nValue;
        }

        public double GetValueOfKeyD(string key)
        {
            double dValue = 0;
            GetValueOfKey(CurField, key, ref dValue);
            return dValue;
        }

        public bool SetValueOfKey(string key, string value)
        {
            return SetValueOfKey(CurField, key, value);
        }

        public bool SetValueOfKey(string key, bool value)
        {
            return SetValueOfKey(CurField, key, value);
        }

        public bool SetValueOfKey(string key, int value)
        {
            return SetValueOfKey(CurField, key, value);
        }

        public bool SetValueOfKey(string key, double value)
        {
            // Always writes two decimal places in the CurField section.
            return SetValueOfKey(CurField, key, value, 2);
        }

        public bool SetValueOfKey(string key, byte value)
        {
            return SetValueOfKey(CurField, key, value);
        }

        /// <summary>
        /// The section list is read once before deleting, so deletions don't disturb the loop.
        /// </summary>
        public void ClearAllSection()
        {
            // Deletes every section listed in the file, one at a time.
            foreach (string section in ReadSections())
                ClearSection(section);
        }

        public void ClearSection(string Section)
        {
            // Null key and value delete the named section with all its keys.
            SetValueOfKey(Section, null, null);
        }


        /// <summary>
        /// Used by every call except the ReadSections and ReadKeys overloads that take an explicit
        /// filename.
        /// </summary>
        private readonly string m_fileName;
    }

    /// <summary>
    /// Holds one key and its value as text.
    /// </summary>
    public class IniFileItem
    {
        public string key { get; set; }
        public string value { get; set; }
        public IniFileItem()
        {

        }
    }
}
