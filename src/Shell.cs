/*
 * Wraps a native library reached through QP5Module.QP5Proc16 in managed types: Shell owns one
 * native shell handle, SqlMatchingPieceList walks a chain of native pieces, and Snippet reads
 * fields of a native snippet. Most members pass an integer code plus up to three arguments to that
 * single entry point. Strings go in as temporary UTF-16 buffers that are freed as soon as the call
 * returns. Results come back either as integers or as addresses of UTF-16 strings, where -1 means
 * no string. Init, Cleanup and the Shell constructor share one static flag, so native memory is
 * reported to the GC once until Cleanup withdraws it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.ExceptionServices;
namespace Quest.QP5
{
	/// <summary>
	/// Holds one native shell handle, created for a language in the constructor. Instance members
	/// pass m_handle to the entry point, while static members pass 0 in its place and so act
	/// without any shell. The handle is released once, by Dispose or the finalizer, and is then set
	/// to null.
	/// </summary>
	public class Shell: IDisposable
	{
		unsafe public Language Language
		{
			get
			{
				// The raw integer is cast straight to Language with no range check, so an unknown
				// value still yields a Language value.
				return (Language)QP5Module.QP5Proc16(5139, this.m_handle, 0, 0);
			}
		}
		unsafe public void SetProductExtensions(ProductExtensions flags)
		{
			// Passes 0 instead of m_handle, so the flags are not tied to this instance even though
			// the method is an instance method.
			QP5Module.QP5Proc16(5030, 0, (int)flags, 0);
		}
		unsafe public ParseInfoVersion HighestShellParseInfoVersion
		{
			get
			{
				return (ParseInfoVersion)QP5Module.QP5Proc16(5177, this.m_handle, 0, 0);
			}
		}
		unsafe public static ParseInfoVersion HighestParseInfoVersion
		{
			get
			{
				// Static counterpart of HighestShellParseInfoVersion: no shell handle is passed,
				// so the answer does not depend on any Shell's language.
				return (ParseInfoVersion)QP5Module.QP5Proc16(5122, 0, 0, 0);
			}
		}
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe public bool SetParseInfoVersion(ParseInfoVersion version)
		{
			// Any nonzero native result maps to true and zero maps to false.
			return QP5Module.QP5Proc16(5121, this.m_handle, (int)version, 0) != 0;
		}
		unsafe public static Formatter GetBuiltinFormatter()
		{
			// The returned integer is wrapped as a Formatter handle without being checked.
			return new Formatter(QP5Module.QP5Proc16(5051, 0, 0, 0));
		}
		unsafe public static void LoadFormatOptionsFile(string filename)
		{
			// Fetches the same built-in formatter handle that GetBuiltinFormatter wraps, then
			// hands the file name to it. The name buffer is freed right after the call, so it is
			// valid only while that call runs.
			int formatter = QP5Module.QP5Proc16(5051, 0, 0, 0);
			IntPtr intPtr = Marshal.StringToHGlobalUni(filename);
			QP5Module.QP5Proc16(5052, formatter, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
		}
		unsafe public string ChunkTerminator
		{
			get
			{
				// A result of -1 means no string and gives "". Any other value is used as the
				// address of a null-terminated UTF-16 string, which is copied into a managed
				// string. The same pattern recurs in every string getter below.
				int num = QP5Module.QP5Proc16(5107, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				// The setter uses a different code from the getter. The unmanaged copy of value is
				// freed immediately after the call returns.
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5104, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public bool CommentedTerminatorEnabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5137, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				// The bool goes across as 1 or 0. The getter reads it back as nonzero or zero
				// through its own code.
				QP5Module.QP5Proc16(5134, this.m_handle, value ? 1 : 0, 0);
			}
		}
		unsafe public bool KeepAllWhitespaceInChunkText
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5185, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5184, this.m_handle, value ? 1 : 0, 0);
			}
		}
		unsafe public bool MySqlAnsiQuotes
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5157, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5154, this.m_handle, value ? 1 : 0, 0);
			}
		}
		/// <summary>
		/// Static, so it passes no shell handle and applies independently of any Shell instance.
		/// </summary>
		unsafe public static void IndentXml([MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			QP5Module.QP5Proc16(5056, 0, on_off ? 1 : 0, 0);
		}
		unsafe public bool DecimalPointIsComma
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5108, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5105, this.m_handle, value ? 1 : 0, 0);
			}
		}
		unsafe public bool BatchChunkTypeIsBatch
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// BatchChunkTypeIsBatch and BatchChunkTypeIsTopItem each have their own getter and
				// setter codes. Setting one here does not touch the other property's value.
				return QP5Module.QP5Proc16(5136, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5133, this.m_handle, value ? 1 : 0, 0);
			}
		}
		unsafe public bool BatchChunkTypeIsTopItem
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5103, this.m_handle, 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5102, this.m_handle, value ? 1 : 0, 0);
			}
		}
		unsafe public string StringDelimiter
		{
			get
			{
				int num = QP5Module.QP5Proc16(5109, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5106, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterPrefix
		{
			get
			{
				int num = QP5Module.QP5Proc16(5111, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5110, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterSuffix
		{
			get
			{
				int num = QP5Module.QP5Proc16(5148, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5158, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterEscape
		{
			get
			{
				int num = QP5Module.QP5Proc16(5149, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5159, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string UserBatchRegexp
		{
			get
			{
				int num = QP5Module.QP5Proc16(5169, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5168, this.m_handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public Dictionary<ChunkTypes, string> SupportedChunkTypes
		{
			get
			{
				// The ID list arrives as a pointer to a zero-terminated int array, and the loop
				// counts the entries before the terminator. For example, {3, 7, 0} gives count 2,
				// while a list whose first entry is 0 gives count 0.
				int* ids = (int*)QP5Module.QP5Proc16(5165, this.m_handle, 0, 0);
				int count = 0;
				if (*ids != 0)
				{
					do
					{
						count++;
					}
					while (ids[count] != 0);
				}
				// The names come back as a single newline-separated string, split below into one
				// entry per line.
				int num = QP5Module.QP5Proc16(5166, this.m_handle, 0, 0);
				string text;
				if (num == -1)
				{
					text = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					text = Marshal.PtrToStringUni(ptr);
				}
				string[] names = text.Split('\n');
				// IDs and names are paired by position, so both lists must have the same length.
				// For example, IDs {3, 7} with the text "a\nb" give two names and pass this check.
				if (names.Length != count)
				{
					throw new ArgumentOutOfRangeException("Chunktype ID and name lists have different length");
				}
				Dictionary<ChunkTypes, string> dictionary = new Dictionary<ChunkTypes, string>(count);
				int index = 0;
				if (0 < count)
				{
					do
					{
						// Dictionary.Add throws ArgumentException if the native list repeats an
						// ID.
						dictionary.Add((ChunkTypes)ids[index], names[index]);
						index++;
					}
					while (index < count);
				}
				return dictionary;
			}
		}
		unsafe public Dictionary<ChunkTypes, string> SupportedFriendlyChunkTypes
		{
			get
			{
				// Reads the same zero-terminated ID list as SupportedChunkTypes. Only the query
				// for the newline-separated names differs, and the names are paired with the IDs
				// the same way.
				int* ids = (int*)QP5Module.QP5Proc16(5165, this.m_handle, 0, 0);
				int count = 0;
				if (*ids != 0)
				{
					do
					{
						count++;
					}
					while (ids[count] != 0);
				}
				int num = QP5Module.QP5Proc16(5167, this.m_handle, 0, 0);
				string text;
				if (num == -1)
				{
					text = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					text = Marshal.PtrToStringUni(ptr);
				}
				string[] names = text.Split('\n');
				if (names.Length != count)
				{
					throw new ArgumentOutOfRangeException("Chunktype ID and name lists have different length");
				}
				Dictionary<ChunkTypes, string> dictionary = new Dictionary<ChunkTypes, string>(count);
				int index = 0;
				if (0 < count)
				{
					do
					{
						dictionary.Add((ChunkTypes)ids[index], names[index]);
						index++;
					}
					while (index < count);
				}
				return dictionary;
			}
		}
		unsafe public ChunkList Chunks(FileInfo file)
		{
			// Passes the file's full path, not the name as given, to the native side.
			string fullName = file.FullName;
			IntPtr intPtr = Marshal.StringToHGlobalUni(fullName);
			int num = QP5Module.QP5Proc16(5119, this.m_handle, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			ChunkList result;
			// A zero handle means no chunk list was produced, and the method returns null, so
			// callers must check for it.
			if (num == 0)
			{
				result = null;
			}
			else
			{
				// Pressure is added before the handle is wrapped, using the amount the ChunkList
				// type declares.
				GC.AddMemoryPressure(ChunkList.m_memory_pressure);
				result = new ChunkList(num);
			}
			return result;
		}
		unsafe public ChunkList Chunks(string text, ParseInfoVersion piVersion, ParseInfoFlag piFlags)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			int num = QP5Module.QP5Proc16(5117, this.m_handle, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure(ChunkList.m_memory_pressure);
				// The version and flags are applied to the new list's handle, not to the shell,
				// before it is wrapped.
				QP5Module.QP5Proc16(5221, num, (int)piVersion, 0);
				QP5Module.QP5Proc16(5262, num, (int)piFlags, 0);
				result = new ChunkList(num);
			}
			return result;
		}
		unsafe public ChunkList Chunks(string text, ParseInfoVersion piVersion)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			// Same as the three-argument overload, but no ParseInfoFlag call is made on the new
			// list.
			int num = QP5Module.QP5Proc16(5117, this.m_handle, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure(ChunkList.m_memory_pressure);
				QP5Module.QP5Proc16(5221, num, (int)piVersion, 0);
				result = new ChunkList(num);
			}
			return result;
		}
		unsafe public ChunkList Chunks(string text)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			// Same as the other text overloads, but neither a parse-info version nor flags are set
			// on the new list.
			int num = QP5Module.QP5Proc16(5117, this.m_handle, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure(ChunkList.m_memory_pressure);
				result = new ChunkList(num);
			}
			return result;
		}
		unsafe public static void Init(int license_code)
		{
			// The flag guard makes repeated Init calls, or Init after a Shell was created, add the
			// 100 MiB of pressure only once.
			QP5Module.QP5Proc16(5001, 0, license_code, 0);
			if (!m_have_memory_pressure)
			{
				m_have_memory_pressure = true;
				GC.AddMemoryPressure(m_qp5_memory_pressure);
			}
		}
		unsafe public static void Init()
		{
			QP5Module.QP5Proc16(5001, 0, 0, 0);
			if (!m_have_memory_pressure)
			{
				m_have_memory_pressure = true;
				GC.AddMemoryPressure(m_qp5_memory_pressure);
			}
		}
		unsafe public static void Cleanup()
		{
			// Pressure is removed only if the flag is set, which keeps GC.AddMemoryPressure and
			// GC.RemoveMemoryPressure balanced. After Cleanup, a later Init or new Shell adds the
			// pressure again.
			QP5Module.QP5Proc16(5099, 0, 0, 0);
			if (m_have_memory_pressure)
			{
				m_have_memory_pressure = false;
				GC.RemoveMemoryPressure(m_qp5_memory_pressure);
			}
		}
		unsafe public static void RuntimeCheck(string logfile_path, [MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(logfile_path);
			// The log path goes in the second argument and the on/off switch in the third, as 1 or
			// 0.
			QP5Module.QP5Proc16(5021, 0, intPtr.ToPointer(), on_off ? 1 : 0);
			Marshal.FreeHGlobal(intPtr);
		}
		unsafe public static string RuntimeProbe()
		{
			int num = QP5Module.QP5Proc16(5020, 0, 0, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public void SetLanguageExtensions(LanguageExtensions flags)
		{
			QP5Module.QP5Proc16(5138, this.m_handle, (int)flags, 0);
		}
		unsafe public static void Trace(string logfile_path, [MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(logfile_path);
			// Same argument layout as RuntimeCheck, with the path buffer freed right after the
			// call.
			QP5Module.QP5Proc16(5008, 0, intPtr.ToPointer(), on_off ? 1 : 0);
			Marshal.FreeHGlobal(intPtr);
		}
		public static void TruncateTracefile()
		{
		}
		unsafe public static void TraceMark(string mark)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(mark);
			QP5Module.QP5Proc16(5009, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
		}
		unsafe public static int Time
		{
			get
			{
				// Returns the raw native integer with no unit conversion.
				return QP5Module.QP5Proc16(5002, 0, 0, 0);
			}
		}
		unsafe public static string ProductVersion
		{
			get
			{
				int num = QP5Module.QP5Proc16(5003, 0, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
		}
		unsafe public static string FullProductVersion
		{
			get
			{
				int num = QP5Module.QP5Proc16(5004, 0, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
		}
		public string FormatterTag
		{
			get
			{
				return "";
			}
		}
		unsafe public static int GetChunkTypeIdByString(string s)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(s);
			// Returns the native integer as is. No string-to-ID failure value is interpreted here.
			int result = QP5Module.QP5Proc16(5065, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
		unsafe public static string GetChunkTypeStringById(int id)
		{
			int num = QP5Module.QP5Proc16(5064, 0, id, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public static string GetChunkTypeFriendlyStringById(int id)
		{
			int num = QP5Module.QP5Proc16(5063, 0, id, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public static Language GetLanguageIdByString(string s)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(s);
			int num = QP5Module.QP5Proc16(5023, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			// Cast to Language without validation, like the Language property.
			return (Language)num;
		}
		unsafe public static string GetLanguageStringById(Language id)
		{
			int num = QP5Module.QP5Proc16(5024, 0, (int)id, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string BuildSqlFromXml(string xml_snippet)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(xml_snippet);
			// Runs against this shell's handle, so the result depends on the shell's settings. A
			// result of -1 gives "".
			int num = QP5Module.QP5Proc16(5124, this.m_handle, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string TagSql(string SQL_text, SqlTaggingStyle setting)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(SQL_text);
			// The tagging style is passed as the third argument, and the SQL text buffer is freed
			// before the result string is read.
			int num = QP5Module.QP5Proc16(5524, this.m_handle, intPtr.ToPointer(), (int)setting);
			Marshal.FreeHGlobal(intPtr);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		public XPathObj CreateEmptyXPathObject()
		{
			return new XPathObj();
		}
		unsafe public static Formatter FormatterExperimental(int message, string param1, int param2)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(param1);
			// The caller picks the message code directly. Whatever integer comes back is wrapped
			// as a Formatter, with no check for zero or failure.
			int num = QP5Module.QP5Proc16(message, 0, intPtr.ToPointer(), param2);
			Marshal.FreeHGlobal(intPtr);
			return new Formatter(num);
		}
		unsafe public static void Experimental(int message, int param1, int param2)
		{
			// Forwards the caller's code and arguments unchanged and ignores the result.
			QP5Module.QP5Proc16(message, 0, param1, param2);
		}
		unsafe public static void SetSystemMessageCallback(SystemMessageCallbackDelegate callback)
		{
			// The native side receives only a function pointer. Storing the delegate in a static
			// field below keeps it reachable, since a collected delegate would leave that pointer
			// calling into freed code.
			IntPtr functionPointerForDelegate = Marshal.GetFunctionPointerForDelegate(callback);
			QP5Module.QP5Proc16(5046, 0, functionPointerForDelegate.ToPointer(), 3);
			m_systemMessageCallback = callback;
		}
		unsafe public static void ResetSystemMessageCallback()
		{
			// Passes a zero pointer to the same code used for registration. The stored delegate in
			// m_systemMessageCallback is left as it is.
			QP5Module.QP5Proc16(5046, 0, 0, 0);
		}
		unsafe public static void GenerateTestSystemMessage(int action)
		{
			QP5Module.QP5Proc16(5045, 0, action, 0);
		}
		unsafe public static int GetParseInfoFlagsUsedWithXPathExpr(string XPath_expr)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(XPath_expr);
			// Returns the native flags as a plain int rather than as ParseInfoFlag.
			int result = QP5Module.QP5Proc16(5360, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
		unsafe public string GetParseInfoFlagsAsString(ParseInfoFlag flags)
		{
			int num = QP5Module.QP5Proc16(5350, this.m_handle, (int)flags, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string GetKeywordList(KeywordListStyle style)
		{
			int num = QP5Module.QP5Proc16(5164, this.m_handle, (int)style, 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr(num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe private void ReleaseHandle()
		{
			// Uses the same release code as Dispose. Nulling the field makes a second call do
			// nothing.
			QP5S_SHELL* ptr = this.m_handle;
			if (ptr != null)
			{
				QP5Module.QP5Proc16(5101, ptr, 0, 0);
				this.m_handle = null;
			}
		}
		[HandleProcessCorruptedStateExceptions]
		protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing)
		{
			if (Disposing)
			{
				QP5S_SHELL* ptr = this.m_handle;
				if (ptr != null)
				{
					QP5Module.QP5Proc16(5101, ptr, 0, 0);
					this.m_handle = null;
				}
			}
			else
			{
				this.ReleaseHandle();
			}
		}
		unsafe private void DestroyHandle()
		{
			QP5S_SHELL* ptr = this.m_handle;
			if (ptr != null)
			{
				QP5Module.QP5Proc16(5101, ptr, 0, 0);
				this.m_handle = null;
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			// Suppressing finalization stops the finalizer from running Dispose(false) again after
			// an explicit Dispose.
			GC.SuppressFinalize(this);
		}
		~Shell()
		{
			// Fallback for shells that were never disposed; it releases the native handle during
			// finalization.
			this.Dispose(false);
		}
		unsafe public QP5S_SHELL* Handle
		{
			get
			{
				// Returns the raw pointer, which is null after disposal.
				return this.m_handle;
			}
		}
		unsafe public Shell(Language language)
		{
			// Registers the shared memory pressure if neither Init nor an earlier Shell did. The
			// new handle itself is stored unchecked.
			if (!m_have_memory_pressure)
			{
				m_have_memory_pressure = true;
				GC.AddMemoryPressure(m_qp5_memory_pressure);
			}
			this.m_handle = (QP5S_SHELL*)QP5Module.QP5Proc16(5005, 0, (int)language, 0);
		}
		private unsafe QP5S_SHELL* m_handle;
		private static bool m_have_memory_pressure = false;
		/// <summary>
		/// 104857600 bytes is 100 MiB. This single amount is added once and removed once, through
		/// m_have_memory_pressure.
		/// </summary>
		private static int m_qp5_memory_pressure = 104857600;
		/// <summary>
		/// Holds the registered callback delegate so it stays reachable while native code holds its
		/// function pointer.
		/// </summary>
		private static SystemMessageCallbackDelegate m_systemMessageCallback = null;
    }
	/// <summary>
	/// Acts as both the enumerable and its enumerator. GetEnumerator returns a fresh instance that
	/// starts from the same first piece, so separate foreach loops do not share a position.
	/// </summary>
	public class SqlMatchingPieceList : IEnumerable<Piece>, IEnumerator<Piece>
	{
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumeratorBase();
		}
		public virtual IEnumerator GetEnumeratorBase()
		{
			return this.GetEnumerator();
		}
		public virtual IEnumerator<Piece> GetEnumerator()
		{
			return new SqlMatchingPieceList(this.m_firstPiece);
		}
		object IEnumerator.Current
		{
			get
			{
				return this.Current;
			}
		}
		public virtual Piece Current
		{
			get
			{
				return this.m_currentPiece;
			}
		}
		public virtual void Reset()
		{
			// After Reset the current piece is null, so the next MoveNext starts again at the
			// first piece.
			this.m_currentPiece = null;
		}
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe public virtual bool MoveNext()
		{
			// On the first call the current piece is null, so it becomes the first piece and true
			// is returned. Later calls ask the native side for the piece after the current one,
			// and a zero result ends the walk. For example, pieces A→B give A, then B, then false.
			Piece currentPiece = this.m_currentPiece;
			bool result;
			if (currentPiece == null)
			{
				this.m_currentPiece = this.m_firstPiece;
				result = true;
			}
			else
			{
				QP5S_PIECE* handle = currentPiece.m_handle;
				// The piece handle is passed as an int, as the entry point's integer form
				// requires.
				int num = QP5Module.QP5Proc16(5379, (int)handle, 0, 0);
				if (num != 0)
				{
					// Each new Piece is given the same parent chunk taken from the first piece.
					this.m_currentPiece = new Piece(num, this.m_parentChunk);
					result = true;
				}
				else
				{
					result = false;
				}
			}
			return result;
		}
		private void ClearReferences()
		{
			this.m_parentChunk = null;
			this.m_firstPiece = null;
			this.m_currentPiece = null;
		}
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing)
		{
			// Only drops managed references; no native piece handle is released here.
			if (Disposing)
			{
				this.m_parentChunk = null;
				this.m_firstPiece = null;
				this.m_currentPiece = null;
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// first_piece is dereferenced for its parent chunk, so it must not be null.
		/// </summary>
		internal SqlMatchingPieceList(Piece first_piece)
		{
			this.m_firstPiece = first_piece;
			this.m_parentChunk = first_piece.m_parentChunk;
			this.m_currentPiece = null;
		}
		private Chunk m_parentChunk;
		private Piece m_firstPiece;
		private Piece m_currentPiece;
	}
	/// <summary>
	/// Thin wrapper over a native snippet handle. Every property queries the native side on each
	/// read, nothing is cached, and this class never releases the handle.
	/// </summary>
	public class Snippet
	{
		unsafe public string Text
		{
			get
			{
				int num = QP5Module.QP5Proc16(5795, this.m_handle, 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr(num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
		}
		unsafe public int Line
		{
			get
			{
				return QP5Module.QP5Proc16(5791, this.m_handle, 0, 0);
			}
		}
		unsafe public int Column
		{
			get
			{
				return QP5Module.QP5Proc16(5792, this.m_handle, 0, 0);
			}
		}
		unsafe public int Offset
		{
			get
			{
				return QP5Module.QP5Proc16(5793, this.m_handle, 0, 0);
			}
		}
		unsafe public int Size
		{
			get
			{
				return QP5Module.QP5Proc16(5794, this.m_handle, 0, 0);
			}
		}
		unsafe public QP5S_SNIPPET* Handle
		{
			get
			{
				return this.m_handle;
			}
		}
		unsafe internal Snippet(QP5S_SNIPPET* handle)
		{
			this.m_handle = handle;
		}
		/// <summary>
		/// Casts the integer handle to a snippet pointer and delegates to the pointer constructor.
		/// </summary>
		unsafe internal Snippet(int handle) : this((QP5S_SNIPPET*)handle)
		{
		}
		private unsafe QP5S_SNIPPET* m_handle;
	}
}
