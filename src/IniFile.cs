using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Calmefen.Common
{
	/// <summary>
	/// Wrapper over the Win32 private-profile INI functions.
	/// </summary>
	public class IniFile
    {

        #region import kernel

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileSection(string section, Byte[] lpszReturnBuffer, int nSize, string lpFileName);

        #endregion

        private string m_Path = "";

		public string Path
		{
			get { return m_Path; }
			set
			{
				// The path is stored as absolute because relative paths given to the profile API
				// are resolved in the Windows directory.
				FileInfo fi = new FileInfo(value);
				m_Path = fi.FullName;
			}
        }

		#region Construction/Destructions

		public IniFile()
        {
        }

		public IniFile(string path)
		{
			this.Path = path;
		}

		#endregion


        /// <summary>
        /// Section 지정에 대한 Key로 Value 값읽기
        /// </summary>
        /// <param name="Section">섹션명 지정</param>
        /// <param name="Key">키이름 지정</param>
        /// <returns></returns>
        public string ReadValue(string section, string key, int maxLength = 1024)
        {
            // Values longer than maxLength minus 1 characters are truncated by the API.
            StringBuilder sb = new StringBuilder(maxLength);
            // A missing key returns an empty string, not null.
            GetPrivateProfileString(section, key, "", sb, maxLength, Path);
            return sb.ToString();
        }

        /// <summary>
        /// 값쓰기
        /// </summary>
        /// <param name="Section">섹션명 지정</param>
        /// <param name="Key">키이름 지정</param>
        /// <param name="Value">내용 지정</param>
        public long WriteValue(string section, string key, string value)
		{
			return WritePrivateProfileString(section, key, value, m_Path);
		}

		/// <summary>
		/// Section 지정에 대한 Key 리스트를 돌려준다
		/// </summary>
		/// <param name="section"></param>
		/// <returns></returns>
		public IList<string> GetKeys(string section)
		{
			FileInfo fi = new FileInfo(m_Path);
			// The file size is used as the buffer size, which is always large enough for one
			// section's text, and a missing file throws here.
			byte[] keyValues = new byte[fi.Length];
			GetPrivateProfileSection(section, keyValues, keyValues.Length, m_Path);

			// ASCII decoding turns any non-ASCII characters into '?'.
			string buffer = Encoding.ASCII.GetString(keyValues);

			// --------------------------------------------------
			// [KEY = VALUE {0}KEY = VALUE {0}KEY = VALUE {0}]
			// [KEY = VALUE {0}KEY = VALUE {0}KEY = VALUE {0}{0}]

			string[] keys = buffer.Trim('\0').Split('\0');
			IList<string> keyList = new List<string>();
			foreach (var ss in keys)
			{
				// Comment lines and lines without a key before '=' are skipped, and duplicate keys
				// are kept.
				if (!ss.StartsWith(";") && !ss.StartsWith("//"))
				{
					int index = ss.IndexOf("=");
					if (index > 0)
					{
						keyList.Add(ss.Substring(0, index).Trim());
					}
				}
			}

			return keyList;
		}

		/// <summary>
		/// Section 지정에 대한 KeyValue 리스트를 돌려준다
		/// </summary>
		/// <param name="section"></param>
		/// <returns></returns>
		public IList<KeyValuePair<string, string>> GetKeyValueList(string section)
		{
			FileInfo fi = new FileInfo(m_Path);
			byte[] keyValues = new byte[fi.Length];
			GetPrivateProfileSection(section, keyValues, keyValues.Length, m_Path);

			string buffer = Encoding.ASCII.GetString(keyValues);

			// --------------------------------------------------
			// [KEY = VALUE {0}KEY = VALUE {0}KEY = VALUE {0}]
			// [KEY = VALUE {0}KEY = VALUE {0}KEY = VALUE {0}{0}]

			string[] keys = buffer.Trim('\0').Split('\0');
			IList<KeyValuePair<string, string>> keyList = new List<KeyValuePair<string, string>>();
			foreach (var ss in keys)
			{
				if (!ss.StartsWith(";") && !ss.StartsWith("//"))
				{
					int index = ss.IndexOf("=");
					if (index > 0)
					{
						string key = ss.Substring(0, index).Trim();
						// Everything after the first '=' is the value, so a value may itself
						// contain '='.
						string value = ss.Substring(index + 1).Trim();
						keyList.Add(new KeyValuePair<string, string>(key, value));
					}
				}
			}

			return keyList;
		}
    }
}
