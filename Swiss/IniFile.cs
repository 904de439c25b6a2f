using System;
using System.Collections.Specialized;

using System.IO;
using System.Collections;
using System.Reflection;
using EncryptIt;

using System.Windows.Forms; // Aplication -- ProductName
using System.Diagnostics;   // Debug

namespace Swiss {
	
	public class IniFile : CollectionBase, IDisposable {
		bool fDirty = false;
		string fFileName;
		int fCommentPadding;
    bool fIgnoreComment;

		public IniFile() {
			CommentPadding = 72;
      IgnoreComment = false;
		}

		public IniFile(string IniFileName):this() {
			LoadFromFile(IniFileName);
		}

    public int CommentPadding {
      get {
        return fCommentPadding;
      }
      set {
        fCommentPadding = value;
      }
    }

    public bool Dirty {
			get {
				return fDirty;
			}
			set {
				fDirty = value;
			}
		}

    public bool IgnoreComment {
      get {
        return fIgnoreComment;
      }
      set {
        fIgnoreComment = value;
      }
    }

    /// <summary>
    /// Gets or sets the Contents of a Ini File
    /// </summary>
    [IsTestedAttribute]
		public string Text
		{
			[IsTestedAttribute]
			get {
				return _GetText();
			}
			[IsTestedAttribute]
			set {
				_SetText(value);
			}
		}

		public string FileName {
			get {
				return fFileName;
			}
		}

		[IsTestedAttribute]
		private IniFileLine this[int index]
		{
			get {
				return (IniFileLine) List[index];
			}
			set {
				fDirty = true;
				List[index] = value;
			}
		}

    private bool Contains(IniFileLine value) {
			return List.Contains(value);
		}

    /// <summary>
    /// Clears or clears and resets a Ini File
    /// </summary>
    [IsTestedAttribute]
		public new void Clear() {
			base.Clear();
			fDirty = true;
		}

    /// <summary>
    /// Deletes a Key from a Section of a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    [IsTestedAttribute]
		public void DeleteKey(string aSection, string aKey) {
			// Only the first matching entry is removed. Removing breaks the loop right away, which
			// avoids changing the list while it is being enumerated.
			foreach (IniFileLine il in this) {
				if (il.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) &&
				    il.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
					Remove(il);
					break;
				}
			}
		}

		public void Dispose() {
			if (Dirty) {
				Debug.WriteLine("Warning: IniFile modified but not saved!");
			}
			// Clearing through Text leaves Dirty set, so a second Dispose prints the warning
			// again. Unsaved changes are discarded, never saved.
			Text = "";
		}

    /// <summary>
    ///  Clears and entire section without retaining it (even if it was the last one)
    /// </summary>
    /// <param name="aSection"></param>
    [IsTestedAttribute]
		public void EraseSection(string aSection) {
			// Walking backwards keeps the indexes of entries not yet visited valid while entries
			// are removed.
			for (int i = Count - 1; i >= 0; i--) {
				if (this[i].Section.Equals(aSection, StringComparison.OrdinalIgnoreCase)) {
					fDirty = true;
					this.RemoveAt(i);
				}
			}
		}

		void IDisposable.Dispose() {
			Dispose();
		}

    /// <summary>
    /// Inserts a value into a Ini File
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    [IsTestedAttribute]
		public void Insert(int index, IniFileLine value) {
			fDirty = true;
			List.Insert(index, value);
		}

    /// <summary>
    /// Loads contents of a Ini File From a File
    /// </summary>
    /// <param name="aFileName"></param>
    [IsTestedAttribute]
		public void LoadFromFile(string aFileName) {
			_SetFileName(aFileName);
			// The folder and an empty file are created if they are missing, so loading a new name
			// always succeeds and leaves an empty file on disk.
			if (!Directory.Exists(Path.GetDirectoryName(fFileName))) {
				Directory.CreateDirectory(Path.GetDirectoryName(fFileName));
			}
			if (!File.Exists(fFileName)) {
				FileStream fs = File.Create(fFileName);
				fs.Close();
			}
			using (StreamReader sr = new StreamReader(fFileName)) {
				Text = sr.ReadToEnd();
			}
			// Dirty is cleared after the Text setter has marked the content as changed, so a fresh
			// load counts as unchanged.
			fDirty = false;
		}

    /// <summary>
    /// Reads in a number, bool, string, double, or datetime from a Ini file (Read<T>())
    /// </summary>
    /// <typeparam name="T">a number, bool, string, double, or datetime:string too!</typeparam>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
		public T Read<T>(string aSection, string aKey, T aDefaultValue) {
			Type t = typeof(T);
			switch (t.Name) {
				case "String": return (T)(object)ReadString(aSection, aKey, (string)(object)aDefaultValue);
				case "Int32": return (T)(object)ReadInteger(aSection, aKey, (int)(object)aDefaultValue);
				case "Byte": return (T)(object)ReadByte(aSection, aKey, (byte)(object)aDefaultValue);
				case "Boolean": return (T)(object)ReadBool(aSection, aKey, (bool)(object)aDefaultValue);
				case "Double": return (T)(object)ReadDouble(aSection, aKey, (double)(object)aDefaultValue);
				case "DateTime":
					var dt = (DateTime)(object)aDefaultValue;
					// A DateTime whose time part is zero is handled as a date; one whose date part
					// is zero (tick 0 plus a time) is handled as a time; anything else is handled
					// as a full date and time. Midnight on 1 Jan 0001 counts as a date.
					if (dt.Date.Ticks == dt.Ticks) {
						return (T)(object)ReadDate(aSection, aKey, (DateTime)(object)aDefaultValue);
					} else if (dt.Date.Ticks == 0) {
						return (T)(object)ReadTime(aSection, aKey, (DateTime)(object)aDefaultValue);
					} else {
						return (T)(object)ReadDateTime(aSection, aKey, (DateTime)(object)aDefaultValue);
					}
				case "Byte[]":
					var bytes = (byte[])(object)aDefaultValue;
					// The array passed as the default decides how many elements are expected and
					// receives the parsed values; the returned checksum is discarded.
					ReadStruct(aSection, aKey, ref bytes);
					return (T)(object)bytes;
				case "UInt16[]":
					var uint16s = (UInt16[])(object)aDefaultValue;
					ReadStruct(aSection, aKey, ref uint16s);
					return (T)(object)uint16s;
				case "UInt32[]":
					var uint32s = (UInt32[])(object)aDefaultValue;
					ReadStruct(aSection, aKey, ref uint32s);
					return (T)(object)uint32s;
				default:
					Debug.WriteLine(string.Format("Unsupported Type '{0}' for 'Read<T>'", t.Name));
					return aDefaultValue;
			}
		}

    /// <summary>
    /// Reads a boolean from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
		[IsTestedAttribute]
		public bool ReadBool(string aSection, string aKey, bool aDefaultValue) {
			int i;
			// Booleans are stored as integers: any non-zero integer reads as true, and text such
			// as "True" fails to parse and yields the default.
			return !ValueExists(aSection, aKey) || !Int32.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out i) ? aDefaultValue : i != 0;
		}

    /// <summary>
    /// Reads a Comment from a Section & Key
    /// </summary>
    /// <returns>Comment</returns>
    [IsTestedAttribute]
		public string ReadComment(string aSection, string aKey) {
      var sc = "";

			foreach (IniFileLine item in this)
			{
        if (item.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) &&
            item.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
          sc = item.Comment;
          break;
        }
			}

      return sc;
    }

    /// <summary>
    /// Returns a Date/Time only from the File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefault"></param>
    /// <returns></returns>
    [IsTestedAttribute]
    public DateTime ReadDate(string aSection, string aKey, DateTime aDefault) {
      var sDate = ReadString(aSection, aKey, aDefault.ToString());
      var dtValue = new DateTime(); // min
      return !ValueExists(aSection, aKey) ||
             !DateTime.TryParse(sDate, out dtValue) ? aDefault.Date : dtValue.Date;
    }

    /// <summary>
    /// Returns a Date/Time from the File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefault"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public DateTime ReadDateTime(string aSection, string aKey, DateTime aDefault) {
			string sDate = ReadString(aSection, aKey, aDefault.ToString());
			var dtValue = new DateTime(); // min
			return !ValueExists(aSection, aKey) || !DateTime.TryParse(sDate, out dtValue) ? aDefault : dtValue;
		}

    /// <summary>
    /// Reads a decimal number from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
    [IsTestedAttribute]
    public double ReadDouble(string aSection, string aKey, double aDefaultValue) {
			var i = 0.00;
			return !ValueExists(aSection, aKey) || !Double.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out i) ? aDefaultValue : i;
		}

    /// <summary>
    /// Reads a Ini File encrpyted string
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefault"></param>
    /// <param name="aSaltAndKeys"></param>
    /// <returns></returns>
    public string ReadEncryptedString(string aSection, string aKey, string aDefault, SaltAndKeys aSaltAndKeys) {
			if (ValueExists(aSection, aKey)) {
				using (EncryptIt.EncryptIt encr = new EncryptIt.EncryptIt(aSaltAndKeys)) {
					// Decryption is attempted only when the key exists; its result or failure
					// comes straight from EncryptIt.
					return encr.Decrypt(ReadString(aSection, aKey, ""));
				}
			} else {
				return aDefault;
			}
		}

    /// <summary>
    /// Reads a number from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public int ReadInteger(string aSection, string aKey, int aDefaultValue) {
			int i;
			return !ValueExists(aSection, aKey) || !Int32.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out i) ? aDefaultValue : i;
		}

    /// <summary>
    /// Reads a number from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public byte ReadByte(string aSection, string aKey, byte aDefaultValue) {
			int i;
			// Values outside 0..255 fall back to the default instead of being truncated.
			return !ValueExists(aSection, aKey) || !Int32.TryParse(ReadString(aSection, aKey, aDefaultValue.ToString()), out i) ? aDefaultValue :
				i < 0 || i > 255 ? aDefaultValue : (byte)i;
		}

    /// <summary>
    /// Reads a single section's values from a Ini File, returns a String Dictionary of values
    /// </summary>
    /// <param name="aSection"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public StringDictionary ReadSection(string aSection) {
			var section = new StringDictionary();
			foreach (IniFileLine il in this) {
        // Like the other lookups, the section name is matched ignoring case. StringDictionary.Add
        // throws if the same key appears twice in the section, and it stores keys in lower case.
        if (il.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && il.Key.Trim().Length > 0)
        section.Add(il.Key, il.Value);
      }
			return section;
		}

    /// <summary>
    /// Reads the String Collection of a Section's Values from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public StringCollection ReadSectionValues(string aSection) {
			var section = new StringCollection();
			foreach (IniFileLine il in this) {
        if (il.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) && il.Value.Trim().Length > 0)
          section.Add(il.Value);
      }
			return section;
		}

    /// <summary>
    /// Gets all the Section Headers from a Ini File
    /// </summary>
    /// <returns></returns>
    [IsTestedAttribute]
		public StringCollection ReadSections() {
			var sections = new StringCollection();
			foreach (IniFileLine il in this) {
				// Section names are collected case-sensitively in order of first appearance, so
				// "Main" and "main" both appear.
				if (!sections.Contains(il.Section))
					sections.Add(il.Section);
			}
			return sections;
		}

    /// <summary>
    /// Reads a string from a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefaultValue"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public string ReadString(string aSection, string aKey, string aDefaultValue) {
			foreach (IniFileLine item in this)
			{
				if (item.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) &&
				    item.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
					return item.Value;
				}
			}
			return aDefaultValue;
		}

    // A pseudo checksum based on a string of byte values
    public byte ReadChecksum(string aSection, string aKey) {
			return CalcCheckSum(ReadString(aSection, aKey, ""));
		}

    // Reads a string of byte values and converts them to a byte array of given size, counting
    // Two hex nibbles for each byte, returns a pseudo checksum of the byte values
		public byte ReadStruct(string aSection, string aKey, ref byte[] aValue) {
			string s = ReadString(aSection, aKey, "");
			var byte_size = 2;    // 2 Hex nibbles per byte
			// The stored hex length divided by two must equal the array length supplied by the
			// caller. On a mismatch the array is left untouched and 0 is returned. A trailing odd
			// nibble is ignored by the integer division. Invalid hex throws a FormatException from
			// Convert.
			if (s.Length / byte_size != aValue.Length) {
				Debug.WriteLine(string.Format("Struct size mismatch {0} {1}", s.Length / byte_size, aValue.Length));
				return 0;
			}
			for (int i = 0; i < aValue.Length; i++) {
				aValue[i] = Convert.ToByte(s.Substring(i * byte_size, byte_size), 16);
			}
			return CalcCheckSum(s);
		}

    // Reads a string of uint16 values and converts them to a uint16 array of given size, counting
    // Four hex nibbles for each word, returns a pseudo checksum of the word values
		public byte ReadStruct(string aSection, string aKey, ref ushort[] aValue) {
			string s = ReadString(aSection, aKey, "");
			var word_size = 4;    // 4 Hex nibbles per word
			// The stored hex length divided by four must equal the caller's array length; on a
			// mismatch the array is left untouched and 0 is returned.
			if (s.Length / word_size != aValue.Length) {
				Debug.WriteLine(string.Format("Struct size mismatch {0} {1}", s.Length / word_size, aValue.Length));
				return 0;
			}
			for (int i = 0; i < aValue.Length; i++) {
				aValue[i] = Convert.ToUInt16(s.Substring(i * word_size, word_size), 16);
			}
			return CalcCheckSum(s);
		}

    // Reads a string of uint32 values and converts them to a uint32 array of given size, counting
    // Eight hex nibbles for each dword, returns a pseudo checksum of the dword values
    public byte ReadStruct(string aSection, string aKey, ref uint[] aValue) {
			string s = ReadString(aSection, aKey, "");
			var dword_size = 8;     // 8 Hex nibbles per dword
			// The stored hex length divided by eight must equal the caller's array length; on a
			// mismatch the array is left untouched and 0 is returned.
			if (s.Length / dword_size != aValue.Length) {
				Debug.WriteLine(string.Format("Struct size mismatch {0} {1}", s.Length / dword_size, aValue.Length));
				return 0;
			}
			for (int i = 0; i < aValue.Length; i++) {
				aValue[i] = Convert.ToUInt32(s.Substring(i * dword_size, dword_size), 16);
			}
			return CalcCheckSum(s);
		}

    /// <summary>
    /// Returns a time only from the File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aDefault"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public DateTime ReadTime(string aSection, string aKey, DateTime aDefault) {
			string sDate = ReadString(aSection, aKey, aDefault.ToString());
			var dtValue = new DateTime(); // min
			// Unlike ReadDate, this does not check ValueExists, so it parses the default's own
			// text when the key is missing. That gives the default's time of day placed on 1 Jan
			// 0001, not the default itself.
			return !DateTime.TryParse(sDate, out dtValue) ? aDefault : new DateTime(0) + dtValue.TimeOfDay;
		}

    /// <summary>
    /// Save the Ini File to a file
    /// </summary>
    /// <param name="aFileName"></param>
    [IsTestedAttribute]
		public void SaveToFile(string aFileName) {
			_SetFileName(aFileName);
			if (!Directory.Exists(Path.GetDirectoryName(fFileName))) {
				Directory.CreateDirectory(Path.GetDirectoryName(fFileName));
			}
			using (StreamWriter sw = new StreamWriter(fFileName)) {
				sw.Write(Text);
			}
			fDirty = false;
		}

    /// <summary>
    /// Rename the file by creating a new version and updating the source Ini File object
    /// </summary>
    /// <param name="aFileName">Full Path or File Name existing, or new</param>
		[IsTestedAttribute]
		public void Rename(string aFileName) {
			var oldname = FileName;
			// The new file is saved first, and the old one is deleted only afterwards, unless the new
			// name resolves to the same path as the old one.
			SaveToFile(aFileName);
			if (File.Exists(oldname) && !oldname.Equals(FileName, StringComparison.OrdinalIgnoreCase)) {
				File.Delete(oldname);
			}
		}

    /// <summary>
    /// Checks to see if a section exists within a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <returns></returns>
    [IsTestedAttribute]
		public bool SectionExists(string aSection) {
			foreach (IniFileLine item in this) {
				if (item.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}

		public void TestStatus(bool tested) {
			Console.WriteLine("[{0}]", this.ToString());
			Console.WriteLine(";Start of class test status...");
			// This lists the public methods declared on IniFile whose IsTested flag equals the
			// argument, so passing false lists only the untested ones.
			foreach (var member in typeof(IniFile).GetMethods()) {
				if (member.DeclaringType.Name.Equals("IniFile", StringComparison.OrdinalIgnoreCase) &&
				    IsMemberTested(member) == tested) {
					if (IsMemberTested(member)) {
						Console.WriteLine("{0}.{1}()=tested", member.DeclaringType.Name, member.Name);
					} else {
						Console.WriteLine("{0}.{1}()=untested", member.DeclaringType.Name, member.Name);
					}
				}
			}
			Console.WriteLine(";...End of test status");
		}

    /// <summary>
    /// Rewrite the Ini File to it's original location
    /// </summary>
		public void UpdateFile() {
			SaveToFile(fFileName);
		}

    /// <summary>
    /// Tests to see if a Ini File Section and/or Key Value exists 
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param> pass aKey("") to see if just the section exists
    /// <returns></returns>
    [IsTestedAttribute]
		public bool ValueExists(string aSection, string aKey) {
			foreach (IniFileLine item in this) {
				if (item.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase) &&
				    item.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}

		public void Write<T>(string aSection, string aKey, T aValue) {
			Write<T>(aSection, aKey, aValue, string.Empty);
		}
		
		public void Write<T>(string aSection, string aKey, T aValue, string aComment) {
			Type t = typeof(T);
			switch (t.Name) {
				case "String": WriteString(aSection, aKey, (string)(object)aValue, aComment); break;
				case "Int32": WriteInteger(aSection, aKey, (Int32)(object)aValue, aComment); break;
				case "Byte": WriteByte(aSection, aKey, (byte)(object)aValue, aComment); break;
				case "Boolean": WriteBool(aSection, aKey, (Boolean)(object)aValue, aComment); break;
				case "Double": WriteDouble(aSection, aKey, (Double)(object)aValue, aComment); break;
				case "DateTime":
					var dt = (DateTime)(object)aValue;
					if (dt.Date.Ticks == dt.Ticks) {
						WriteDate(aSection, aKey, (DateTime)(object)aValue, aComment); break;
					} else if (dt.Date.Ticks == 0) {
						WriteTime(aSection, aKey, (DateTime)(object)aValue, aComment); break;
					} else {
						WriteDateTime(aSection, aKey, (DateTime)(object)aValue, aComment); break;
					}
				case "Byte[]": WriteStruct(aSection, aKey, (byte[])(object)aValue, aComment); break;
				case "UInt16[]": WriteStruct(aSection, aKey, (UInt16[])(object)aValue, aComment); break;
				case "UInt32[]": WriteStruct(aSection, aKey, (UInt32[])(object)aValue, aComment); break;
				default:
					Debug.WriteLine(string.Format("Unsupported Type '{0}' for 'Write<T>'", t.Name));
					break;
			}
		}

    /// <summary>
    /// Writes a boolean to a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteBool(string aSection, string aKey, bool aValue, string aComment) {
			WriteInteger(aSection, aKey, aValue ? 1 : 0, aComment);
		}

    [IsTestedAttribute]
		public void WriteBool(string aSection, string aKey, bool aValue) {
			WriteBool(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a Date value to a Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteDate(string aSection, string aKey, DateTime aValue, string aComment) {
			// Dates and numbers are written with Convert.ToString under the current culture and
			// read back with the current culture's TryParse, so a file moved between cultures can
			// fail to parse and fall back to the default.
			WriteString(aSection, aKey, Convert.ToString(aValue.Date), aComment);
		}

    [IsTestedAttribute]
		public void WriteDate(string aSection, string aKey, DateTime aValue) {
			WriteDate(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a Date & Time value to a Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteDateTime(string aSection, string aKey, DateTime aValue, string aComment) {
			WriteString(aSection, aKey, Convert.ToString(aValue), aComment);
		}

    [IsTestedAttribute]
		public void WriteDateTime(string aSection, string aKey, DateTime aValue) {
			WriteDateTime(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a Double value to an Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteDouble(string aSection, string aKey, double aValue, string aComment) {
			WriteString(aSection, aKey, Convert.ToString(aValue), aComment);
		}

    [IsTestedAttribute]
		public void WriteDouble(string aSection, string aKey, double aValue) {
			WriteDouble(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes an encrypted string to an Ini file.  Ini File Values are Case Insensitive
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    /// <param name="aSaltAndKeys"></param>
    public void WriteEncryptedString(string aSection, string aKey, string aValue, string aComment, SaltAndKeys aSaltAndKeys) {
			using (EncryptIt.EncryptIt encr = new EncryptIt.EncryptIt(aSaltAndKeys)) {
				WriteString(aSection, aKey, encr.Encrypt(aValue), aComment);
			}
		}

    public void WriteEncryptedString(string aSection, string aKey, string aValue, SaltAndKeys aSaltAndKeys) {
			WriteEncryptedString(aSection, aKey, aValue, "", aSaltAndKeys);
		}

    /// <summary>
    /// Writes a number to an Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteInteger(string aSection, string aKey, Int32 aValue, string aComment) {
			WriteString(aSection, aKey, Convert.ToString(aValue), aComment);
		}

    [IsTestedAttribute]
		public void WriteInteger(string aSection, string aKey, Int32 aValue) {
			WriteInteger(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a number to an Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteByte(string aSection, string aKey, byte aValue, string aComment) {
			WriteString(aSection, aKey, Convert.ToString(aValue), aComment);
		}

    [IsTestedAttribute]
		public void WriteByte(string aSection, string aKey, byte aValue) {
			WriteByte(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a string to a Ini File
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    [IsTestedAttribute]
		public void WriteString(string aSection, string aKey, string aValue) {
			WriteString(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a string to a Ini file with a comment.  Ini File Values are Case Insensitive
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteString(string aSection, string aKey, string aValue, string aComment) {
			var index = -1;
			// Scanning remembers the position of the last entry in the matching section, so a new
			// key is inserted right after that section's last line, keeping the section together.
			// If no entry of the section exists, the line goes to the end and a new header is
			// produced on save.
			foreach (IniFileLine item in this) {
				// Sections and keys are matched ignoring case; an existing key keeps its original
				// spelling and only its value and comment are replaced.
				if (item.Section.Equals(aSection, StringComparison.OrdinalIgnoreCase)) {
					index = IndexOf(item);
					if (item.Key.Equals(aKey, StringComparison.OrdinalIgnoreCase)) {
						item.Value = aValue;
						// The comment is always overwritten, so writing without a comment clears
						// any comment the key had.
						item.Comment = aComment;
						fDirty = true;
						return;
					}
				}
			}
			if (index == -1) {
				Add(new IniFileLine(aSection, aKey, aValue, aComment));
			} else {
				Insert(index + 1, new IniFileLine(aSection, aKey, aValue, aComment));
			}
		}

    /// <summary>
    /// Writes a string of Hex Nibbles representing each byte in the Byte array.
    /// This method also permits comments to be added to Ini File entry.  Ini File 
    /// Values are Case Insensitive
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    /// <returns>A pseudo checksum of the bytes converted</returns>
		public byte WriteStruct(string aSection, string aKey, byte[] aValue, string aComment) {
			var byte_size = 2;      // two nibbles per byte
			// Each byte is written as exactly two upper-case hex digits, with no separator, so
			// ReadStruct can split the string at fixed widths.
			var s = string.Join(string.Empty, Array.ConvertAll(aValue, x => x.ToString(String.Format("X{0}", byte_size))));
			WriteString(aSection, aKey, s, aComment);
			Debug.WriteLine(s);
			return CalcCheckSum(s);
		}

		public byte WriteStruct(string aSection, string aKey, byte[] aValue) {
			return WriteStruct(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a string of Hex Nibbles representing each word in the UInt16 array.
    /// This method also permits comments to be added to Ini File entry.  Ini File 
    /// Values are Case Insensitive
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    /// <returns>A pseudo checksum of the UInt16s converted</returns>
		public byte WriteStruct(string aSection, string aKey, UInt16[] aValue, string aComment) {
			var word_size = 4;      // four nibbles per word
			var s = string.Join(string.Empty, Array.ConvertAll(aValue, x => x.ToString(String.Format("X{0}", word_size))));
			WriteString(aSection, aKey, s, aComment);
			Debug.WriteLine(s);
			return CalcCheckSum(s);
		}

		public byte WriteStruct(string aSection, string aKey, UInt16[] aValue) {
			return WriteStruct(aSection, aKey, aValue, "");
		}
		
    /// <summary>
    /// Writes a string of Hex Nibbles representing each UInt32 in the UInt32 array.
    /// This method also permits comments to be added to Ini File entry.  Ini File 
    /// Values are Case Insensitive
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    /// <returns>A pseudo checksum of the UInt32s converted</returns>
		public byte WriteStruct(string aSection, string aKey, UInt32[] aValue, string aComment) {
			var dword_size = 8;     // eight nibbles per dword
			var s = string.Join(string.Empty, Array.ConvertAll(aValue, x => x.ToString(String.Format("X{0}", dword_size))));
			WriteString(aSection, aKey, s, aComment);
			Debug.WriteLine(s);
			return CalcCheckSum(s);
		}

		public byte WriteStruct(string aSection, string aKey, UInt32[] aValue) {
			return WriteStruct(aSection, aKey, aValue, "");
		}

    /// <summary>
    /// Writes a Time value to a Ini File with a given comment
    /// </summary>
    /// <param name="aSection"></param>
    /// <param name="aKey"></param>
    /// <param name="aValue"></param>
    /// <param name="aComment"></param>
    [IsTestedAttribute]
		public void WriteTime(string aSection, string aKey, DateTime aValue, string aComment) {
			// Only the TimeSpan is written, for example "13:45:00", which ReadTime then parses as
			// a time on today's date and keeps only TimeOfDay.
			WriteString(aSection, aKey, Convert.ToString(aValue.TimeOfDay), aComment);
		}

    [IsTestedAttribute]
		public void WriteTime(string aSection, string aKey, DateTime aValue) {
			WriteTime(aSection, aKey, aValue, "");
		}

		protected override void OnInsert(int index, object value) {
		}

		protected override void OnRemove(int index, object value) {
		}

		protected override void OnSet(int index, object oldValue, object newValue) {
		}

		protected override void OnValidate(object value) {
			// The exact type is required, so subclasses of IniFileLine are rejected as well.
			if (value.GetType() != typeof(IniFileLine))
				throw new ArgumentException("value must be of type IniLine.", "value");
		}

    private class SectionSorter : IComparer {

      public int Compare(object x, object y) {
				IniFileLine il1 = (IniFileLine)x;
				IComparable ic1 = il1.Section;
				IniFileLine il2 = (IniFileLine)y;
				IComparable ic2 = il2.Section;
				// Sections are compared with the culture-sensitive String.CompareTo, and
				// ArrayList.Sort is not stable, so lines within a section may be reordered.
				return ic1.CompareTo(ic2);
      }

    }

    [IsTestedAttribute]
		private static bool IsMemberTested(MemberInfo member) {
			foreach (var item in member.GetCustomAttributes(true))
			{
				if (item is IsTestedAttribute)
					return true;
			}
			return false;
		}

    [IsTestedAttribute]
		private int Add(IniFileLine value) {
			fDirty = true;
			return List.Add(value);
		}
		
    /// <summary>
    /// The checksum adds the string two hex digits at a time as bytes, wrapping at 256, then
    /// inverts all bits. For example "0102" gives 1+2=3, then 3 XOR 0xFF = 0xFC; an empty string
    /// gives 0xFF. Wider values are summed byte by byte in the order written.
    /// </summary>
    private byte CalcCheckSum(string aValue) {
			var byte_size = 2;
			byte checksum = 0;
			for (int i = 0; i < aValue.Length / byte_size; i++) {
				checksum += Convert.ToByte(aValue.Substring(i * byte_size, byte_size), 16);
			}
			checksum ^= 0xff;
			return checksum;
		}

		private int IndexOf(IniFileLine value) {
			return List.IndexOf(value);
		}
		
    private void Remove(IniFileLine value) {
			fDirty = true;
			List.Remove(value);
		}
		
    private void Sort() {
			fDirty = true;
			InnerList.Sort(new SectionSorter());
		}
		
    [IsTestedAttribute]
		private string _GetText() {
			StringWriter ts = new StringWriter();
			var lastSection = "";

			foreach (IniFileLine item in this) {
        // Entries with an empty section, the lines before the first header, are written before it.
        // One that comes after a header is left out, as it would need a header of its own.
        if (item.Section.Length == 0 && lastSection.Length > 0) continue;

        // A header is written whenever the section differs from the previous entry, ignoring case.
        // Entries of one section that are not adjacent produce a repeated header.
        if (!lastSection.Equals(item.Section, StringComparison.OrdinalIgnoreCase)) {
          if (lastSection.Length > 0) {
            ts.WriteLine("");
          }
          ts.WriteLine("[{0}]", item.Section);
          lastSection = item.Section;
        }
        if (item.Comment.Length == 0) {
					if (item.Key.Length == 0) {
						if (item.Value.Length > 0) {
							// Entries with a value but no key, which the parser never makes
							// itself, are written as comments, so their value comes back as
							// comment text on reload.
							ts.WriteLine(";Value only Line: '{0}'", item.Value);
						} else {
							ts.WriteLine(";Empty Line");
						}
					} else {
						ts.WriteLine("{0}={1}", item.Key, item.Value);
					}
				} else {
					if (item.Key.Length == 0) {
						if (item.Value.Length > 0) {
							ts.WriteLine(";Value only Line with Comment: '{0}' ;{1}", item.Value, item.Comment);
						} else {
							// A comment-only entry is written as the empty key padded to
							// CommentPadding, then ";comment", which puts the comment in the same
							// column as comments on key lines.
							ts.WriteLine("{0};{1}", item.Key.PadRight(CommentPadding), item.Comment);
						}
					} else {
						// The value is padded so that the comment's semicolon starts in column
						// CommentPadding, counting the key and '='. For example key "Port", value
						// "80" and padding 72 give the value padded to 67 characters. If key plus
						// '=' is longer than CommentPadding, PadRight gets a negative width and
						// throws.
						ts.WriteLine("{0}={1};{2}", item.Key, item.Value.PadRight(CommentPadding - item.Key.Length - 1), item.Comment);
          }
				}
			}
			return ts.ToString();
		}

    [IsTestedAttribute]
		private void _SetText(string value) {
			using (StringReader tr = new StringReader(value)) {
				// The list is cleared before parsing, so assigning Text replaces the whole content
				// and sets Dirty; LoadFromFile resets Dirty afterwards.
				Clear();

        try {
          var section = "";
          while (tr.Peek() > -1) {
            // Each line is trimmed before parsing, so leading indentation and trailing spaces
            // never reach section names, keys or values.
            var line = tr.ReadLine().Trim();
            string comment = "";
            // Everything after the first semicolon is taken as the comment, so a value can never
            // contain a semicolon unless IgnoreComment is set, in which case the semicolon and
            // what follows stay in the value.
            if (!IgnoreComment && line.Contains(";")) {
              comment = line.Substring(line.IndexOf(";") + 1).Trim();
              line = line.Substring(0, line.IndexOf(";")).Trim();
            }

            // A line holding only a comment is kept as an entry with an empty key and value, so
            // the comment survives a round trip; each such line adds one entry to Count.
            if (line.Length == 0 & comment.Length > 0) { // empty lines just with comments cause the size(count) of the ini file to grow!
              Add(new IniFileLine(section, "", "", comment));
            } else if (line.StartsWith("[") & line.EndsWith("]")) { // section
              section = line.Substring(1, line.Length - 2);
            }
            else if (line.Contains("=")) { // value
              var key = line.Substring(0, line.IndexOf("="));
              var value_ = line.Substring(line.IndexOf("=") + 1);
              Add(new IniFileLine(section, key, value_, comment));
            }
          }
        } catch (Exception ex) {
          // Any parse failure is rethrown wrapped, with the original exception kept as
          // InnerException.
          throw new Exception("Error parsing String", ex);
        }
			}
		}

    internal void _SetFileName(string IniFileName) {
      // A bare file name (one with no directory part) is placed under the user's application-data
      // folder in a subfolder named after the product; any other path is made absolute against the
      // current directory. For example "app.ini" becomes ApplicationData\ProductName\app.ini,
      // while ".\app.ini" is not bare and resolves to the working directory.
      var exePath = Path.GetDirectoryName(Application.ExecutablePath);
      if (IniFileName == Path.GetFileName(IniFileName)) {
        var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var appDataSubDir = Application.ProductName;
        if (string.IsNullOrEmpty(appDataSubDir)) {
          // When ProductName is empty, the last folder of the executable's directory is used
          // instead, with any extension stripped by ChangeExtension, which can leave a trailing
          // dot.
          var folders = exePath.Split(System.IO.Path.DirectorySeparatorChar);
          appDataSubDir = Path.ChangeExtension(folders[folders.Length - 1], "");
        }
        fFileName = Path.Combine(Path.Combine(appDataDir, appDataSubDir), IniFileName);
      } else {
        fFileName = Path.GetFullPath(IniFileName);
      }
    }

  }

  /// <summary>
  /// Class to hold one line from the ini file.
  /// </summary>
  public class IniFileLine {
    private string fComment;
    private string fKey;
    private string fSection;
    private string fValue;

    public IniFileLine(string aSection, string aKey, string aValue, string aComment) {
      // Every part is trimmed, and a null argument throws NullReferenceException; the property
      // setters assign without trimming.
      Section = aSection.Trim();
      Key = aKey.Trim();
      Value = aValue.Trim();
      Comment = aComment.Trim();
    }

    public IniFileLine(string aSection, string aKey, object aValue, string aComment) :
      this(aSection, aKey, aValue.ToString(), aComment) { }

    public string Comment {
      get {
        return fComment;
      }
      set {
        fComment = value;
      }
    }

    public string Key {
      get {
        return fKey;
      }
      set {
        fKey = value;
      }
    }

    public string Section {
      get {
        return fSection;
      }
      set {
        fSection = value;
      }
    }

    public string Value {
      get {
        return fValue;
      }
      set {
        fValue = value;
      }
    }
  }

	internal class IsTestedAttribute : Attribute {
		public override string ToString() {
			return "Tested";
		}
	}

}
