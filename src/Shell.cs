using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
namespace Quest.QP5
{
	public class Shell: IDisposable
	{
		unsafe public Quest.QP5.Language Language
		{
			get
			{
				return (QP5.Language)QP5Module.QP5Proc16(5139, unchecked((int)this.m_handle), 0, 0);
			}
		}
		unsafe public void SetProductExtensions(Quest.QP5.ProductExtensions flags)
		{
			QP5Module.QP5Proc16(5030, 0, unchecked((int)flags), 0);
		}
		unsafe public Quest.QP5.ParseInfoVersion HighestShellParseInfoVersion
		{
			get
			{
				return (QP5.ParseInfoVersion)QP5Module.QP5Proc16(5177, unchecked((int)this.m_handle), 0, 0);
			}
		}
		unsafe public static Quest.QP5.ParseInfoVersion HighestParseInfoVersion
		{
			get
			{
				return (QP5.ParseInfoVersion)QP5Module.QP5Proc16(5122, 0, 0, 0);
			}
		}
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe public bool SetParseInfoVersion(Quest.QP5.ParseInfoVersion version)
		{
			return QP5Module.QP5Proc16(5121, unchecked((int)this.m_handle), unchecked((int)version), 0) != 0;
		}
		unsafe public static Quest.QP5.Formatter GetBuiltinFormatter()
		{
			return new QP5.Formatter(QP5Module.QP5Proc16(5051, 0, 0, 0));
		}
		unsafe public static void LoadFormatOptionsFile(string filename)
		{
			int formatter = QP5Module.QP5Proc16(5051, 0, 0, 0);
			IntPtr intPtr = Marshal.StringToHGlobalUni(filename);
			QP5Module.QP5Proc16(5052, formatter, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
		}
		unsafe public string ChunkTerminator
		{
			get
			{
				int num = QP5Module.QP5Proc16(5107, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5104, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public bool CommentedTerminatorEnabled
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5137, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5134, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public bool KeepAllWhitespaceInChunkText
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5185, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5184, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public bool MySqlAnsiQuotes
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5157, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5154, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public static void IndentXml([MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			QP5Module.QP5Proc16(5056, 0, (!on_off) ? 0 : 1, 0);
		}
		unsafe public bool DecimalPointIsComma
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5108, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5105, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public bool BatchChunkTypeIsBatch
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5136, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5133, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public bool BatchChunkTypeIsTopItem
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return QP5Module.QP5Proc16(5103, unchecked((int)this.m_handle), 0, 0) != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				QP5Module.QP5Proc16(5102, unchecked((int)this.m_handle), (!value) ? 0 : 1, 0);
			}
		}
		unsafe public string StringDelimiter
		{
			get
			{
				int num = QP5Module.QP5Proc16(5109, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5106, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterPrefix
		{
			get
			{
				int num = QP5Module.QP5Proc16(5111, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5110, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterSuffix
		{
			get
			{
				int num = QP5Module.QP5Proc16(5148, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5158, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string ParameterEscape
		{
			get
			{
				int num = QP5Module.QP5Proc16(5149, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5159, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public string UserBatchRegexp
		{
			get
			{
				int num = QP5Module.QP5Proc16(5169, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
			set
			{
				int handle = unchecked((int)this.m_handle);
				IntPtr intPtr = Marshal.StringToHGlobalUni(value);
				QP5Module.QP5Proc16(5168, handle, intPtr.ToPointer(), 0);
				Marshal.FreeHGlobal(intPtr);
			}
		}
		unsafe public Dictionary<Quest.QP5.ChunkTypes, string> SupportedChunkTypes
		{
			get
			{
				int* ids = (int*)QP5Module.QP5Proc16(5165, unchecked((int)this.m_handle), 0, 0);
				int count = 0;
				if (*ids != 0)
				{
					do
					{
						count++;
					}
					while (ids[count] != 0);
				}
				int num = QP5Module.QP5Proc16(5166, unchecked((int)this.m_handle), 0, 0);
				string text;
				if (num == -1)
				{
					text = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					text = Marshal.PtrToStringUni(ptr);
				}
				string[] names = text.Split(Convert.ToChar(10));
				if (names.Length != count)
				{
					throw new ArgumentOutOfRangeException("Chunktype ID and name lists have different length");
				}
				Dictionary<Quest.QP5.ChunkTypes, string> dictionary = new Dictionary<Quest.QP5.ChunkTypes, string>(count);
				int index = 0;
				if (0 < count)
				{
					do
					{
						dictionary.Add((QP5.ChunkTypes)ids[index], names[index]);
						index++;
					}
					while (index < count);
				}
				return dictionary;
			}
		}
		unsafe public Dictionary<Quest.QP5.ChunkTypes, string> SupportedFriendlyChunkTypes
		{
			get
			{
				int* ids = (int*)QP5Module.QP5Proc16(5165, unchecked((int)this.m_handle), 0, 0);
				int count = 0;
				if (*ids != 0)
				{
					do
					{
						count++;
					}
					while (ids[count] != 0);
				}
				int num = QP5Module.QP5Proc16(5167, unchecked((int)this.m_handle), 0, 0);
				string text;
				if (num == -1)
				{
					text = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					text = Marshal.PtrToStringUni(ptr);
				}
				string[] names = text.Split(Convert.ToChar(10));
				if (names.Length != count)
				{
					throw new ArgumentOutOfRangeException("Chunktype ID and name lists have different length");
				}
				Dictionary<Quest.QP5.ChunkTypes, string> dictionary = new Dictionary<Quest.QP5.ChunkTypes, string>(count);
				int index = 0;
				if (0 < count)
				{
					do
					{
						dictionary.Add((QP5.ChunkTypes)ids[index], names[index]);
						index++;
					}
					while (index < count);
				}
				return dictionary;
			}
		}
		unsafe public Quest.QP5.ChunkList Chunks(FileInfo file)
		{
			string fullName = file.FullName;
			IntPtr intPtr = Marshal.StringToHGlobalUni(fullName);
			int num = QP5Module.QP5Proc16(5119, unchecked((int)this.m_handle), intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			Quest.QP5.ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure((long)QP5.ChunkList.m_memory_pressure);
				result = new QP5.ChunkList(num);
			}
			return result;
		}
		unsafe public Quest.QP5.ChunkList Chunks(string text, Quest.QP5.ParseInfoVersion piVersion, Quest.QP5.ParseInfoFlag piFlags)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			int num = QP5Module.QP5Proc16(5117, unchecked((int)this.m_handle), intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			Quest.QP5.ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure((long)QP5.ChunkList.m_memory_pressure);
				QP5Module.QP5Proc16(5221, num, unchecked((int)piVersion), 0);
				QP5Module.QP5Proc16(5262, num, unchecked((int)piFlags), 0);
				result = new QP5.ChunkList(num);
			}
			return result;
		}
		unsafe public Quest.QP5.ChunkList Chunks(string text, Quest.QP5.ParseInfoVersion piVersion)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			int num = QP5Module.QP5Proc16(5117, unchecked((int)this.m_handle), intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			Quest.QP5.ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure((long)QP5.ChunkList.m_memory_pressure);
				QP5Module.QP5Proc16(5221, num, unchecked((int)piVersion), 0);
				result = new QP5.ChunkList(num);
			}
			return result;
		}
		unsafe public Quest.QP5.ChunkList Chunks(string text)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(text);
			int num = QP5Module.QP5Proc16(5117, unchecked((int)this.m_handle), intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			Quest.QP5.ChunkList result;
			if (num == 0)
			{
				result = null;
			}
			else
			{
				GC.AddMemoryPressure((long)QP5.ChunkList.m_memory_pressure);
				result = new QP5.ChunkList(num);
			}
			return result;
		}
		unsafe public static void Init(int license_code)
		{
			QP5Module.QP5Proc16(5001, 0, license_code, 0);
			if (!QP5.Shell.m_have_memory_pressure)
			{
				QP5.Shell.m_have_memory_pressure = true;
				GC.AddMemoryPressure((long)QP5.Shell.m_qp5_memory_pressure);
			}
		}
		unsafe public static void Init()
		{
			QP5Module.QP5Proc16(5001, 0, 0, 0);
			if (!QP5.Shell.m_have_memory_pressure)
			{
				QP5.Shell.m_have_memory_pressure = true;
				GC.AddMemoryPressure((long)QP5.Shell.m_qp5_memory_pressure);
			}
		}
		unsafe public static void Cleanup()
		{
			QP5Module.QP5Proc16(5099, 0, 0, 0);
			if (QP5.Shell.m_have_memory_pressure)
			{
				QP5.Shell.m_have_memory_pressure = false;
				GC.RemoveMemoryPressure((long)QP5.Shell.m_qp5_memory_pressure);
			}
		}
		unsafe public static void RuntimeCheck(string logfile_path, [MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(logfile_path);
			QP5Module.QP5Proc16(5021, 0, intPtr.ToPointer(), (!on_off) ? 0 : 1);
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
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public void SetLanguageExtensions(Quest.QP5.LanguageExtensions flags)
		{
			QP5Module.QP5Proc16(5138, unchecked((int)this.m_handle), unchecked((int)flags), 0);
		}
		unsafe public static void Trace(string logfile_path, [MarshalAs(UnmanagedType.U1)] bool on_off)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(logfile_path);
			QP5Module.QP5Proc16(5008, 0, intPtr.ToPointer(), (!on_off) ? 0 : 1);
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
					IntPtr ptr = new IntPtr((void*)num);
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
					IntPtr ptr = new IntPtr((void*)num);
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
				IntPtr ptr = new IntPtr((void*)num);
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
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public static Quest.QP5.Language GetLanguageIdByString(string s)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(s);
			int num = QP5Module.QP5Proc16(5023, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			return (QP5.Language)num;
		}
		unsafe public static string GetLanguageStringById(Quest.QP5.Language id)
		{
			int num = QP5Module.QP5Proc16(5024, 0, unchecked((int)id), 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string BuildSqlFromXml(string xml_snippet)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(xml_snippet);
			int num = QP5Module.QP5Proc16(5124, unchecked((int)this.m_handle), intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string TagSql(string SQL_text, Quest.QP5.SqlTaggingStyle setting)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(SQL_text);
			int num = QP5Module.QP5Proc16(5524, unchecked((int)this.m_handle), intPtr.ToPointer(), unchecked((int)setting));
			Marshal.FreeHGlobal(intPtr);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		public QP5.XPathObj CreateEmptyXPathObject()
		{
			return new QP5.XPathObj();
		}
		unsafe public static Quest.QP5.Formatter FormatterExperimental(int message, string param1, int param2)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(param1);
			int num = QP5Module.QP5Proc16(message, 0, intPtr.ToPointer(), param2);
			Marshal.FreeHGlobal(intPtr);
			return new QP5.Formatter(num);
		}
		unsafe public static void Experimental(int message, int param1, int param2)
		{
			QP5Module.QP5Proc16(message, 0, param1, param2);
		}
		unsafe public static void SetSystemMessageCallback(QP5.SystemMessageCallbackDelegate callback)
		{
			IntPtr functionPointerForDelegate = Marshal.GetFunctionPointerForDelegate(callback);
			QP5Module.QP5Proc16(5046, 0, functionPointerForDelegate.ToPointer(), 3);
			QP5.Shell.m_systemMessageCallback = callback;
		}
		unsafe public static void ResetSystemMessageCallback()
		{
			QP5Module.QP5Proc16(5046, 0, 0, 0);
		}
		unsafe public static void GenerateTestSystemMessage(int action)
		{
			QP5Module.QP5Proc16(5045, 0, action, 0);
		}
		unsafe public static int GetParseInfoFlagsUsedWithXPathExpr(string XPath_expr)
		{
			IntPtr intPtr = Marshal.StringToHGlobalUni(XPath_expr);
			int result = QP5Module.QP5Proc16(5360, 0, intPtr.ToPointer(), 0);
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
		unsafe public string GetParseInfoFlagsAsString(Quest.QP5.ParseInfoFlag flags)
		{
			int num = QP5Module.QP5Proc16(5350, unchecked((int)this.m_handle), unchecked((int)flags), 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe public string GetKeywordList(Quest.QP5.KeywordListStyle style)
		{
			int num = QP5Module.QP5Proc16(5164, unchecked((int)this.m_handle), unchecked((int)style), 0);
			string result;
			if (num == -1)
			{
				result = "";
			}
			else
			{
				IntPtr ptr = new IntPtr((void*)num);
				result = Marshal.PtrToStringUni(ptr);
			}
			return result;
		}
		unsafe private void ReleaseHandle()
		{
			QP5S_SHELL* ptr = this.m_handle;
			if (ptr != null)
			{
				QP5Module.QP5Proc16(5101, unchecked((int)ptr), 0, 0);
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
					QP5Module.QP5Proc16(5101, unchecked((int)ptr), 0, 0);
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
				QP5Module.QP5Proc16(5101, unchecked((int)ptr), 0, 0);
				this.m_handle = null;
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		~Shell()
		{
			this.Dispose(false);
		}
		unsafe public QP5S_SHELL* Handle
		{
			get
			{
				return this.m_handle;
			}
		}
		unsafe public Shell(Quest.QP5.Language language)
		{
			if (!QP5.Shell.m_have_memory_pressure)
			{
				QP5.Shell.m_have_memory_pressure = true;
				GC.AddMemoryPressure((long)QP5.Shell.m_qp5_memory_pressure);
			}
			this.m_handle = (QP5S_SHELL*)QP5Module.QP5Proc16(5005, 0, unchecked((int)language), 0);
		}
		private unsafe QP5S_SHELL* m_handle;
		private static bool m_have_memory_pressure = false;
		private static int m_qp5_memory_pressure = 104857600;
		private static QP5.SystemMessageCallbackDelegate m_systemMessageCallback = null;
    }
	public class SqlMatchingPieceList : IEnumerable<Quest.QP5.Piece>, IEnumerator<Quest.QP5.Piece>
	{
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumeratorBase();
		}
		public virtual IEnumerator GetEnumeratorBase()
		{
			return this.GetEnumerator();
		}
		public virtual IEnumerator<Quest.QP5.Piece> GetEnumerator()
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
		public virtual QP5.Piece Current
		{
			get
			{
				return this.m_currentPiece;
			}
		}
		public virtual void Reset()
		{
			this.m_currentPiece = null;
		}
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe public virtual bool MoveNext()
		{
			QP5.Piece currentPiece = this.m_currentPiece;
			bool result;
			if (currentPiece == null)
			{
				this.m_currentPiece = this.m_firstPiece;
				result = true;
			}
			else
			{
				QP5S_PIECE* handle = currentPiece.m_handle;
				int num = QP5Module.QP5Proc16(5379, unchecked((int)handle), 0, 0);
				if (num != 0)
				{
					this.m_currentPiece = new QP5.Piece(num, this.m_parentChunk);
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
		internal SqlMatchingPieceList(Quest.QP5.Piece first_piece)
		{
			this.m_firstPiece = first_piece;
			this.m_parentChunk = first_piece.m_parentChunk;
			this.m_currentPiece = null;
		}
		private Quest.QP5.Chunk m_parentChunk;
		private Quest.QP5.Piece m_firstPiece;
		private Quest.QP5.Piece m_currentPiece;
	}
	public class Snippet
	{
		unsafe public string Text
		{
			get
			{
				int num = QP5Module.QP5Proc16(5795, unchecked((int)this.m_handle), 0, 0);
				string result;
				if (num == -1)
				{
					result = "";
				}
				else
				{
					IntPtr ptr = new IntPtr((void*)num);
					result = Marshal.PtrToStringUni(ptr);
				}
				return result;
			}
		}
		unsafe public int Line
		{
			get
			{
				return QP5Module.QP5Proc16(5791, unchecked((int)this.m_handle), 0, 0);
			}
		}
		unsafe public int Column
		{
			get
			{
				return QP5Module.QP5Proc16(5792, unchecked((int)this.m_handle), 0, 0);
			}
		}
		unsafe public int Offset
		{
			get
			{
				return QP5Module.QP5Proc16(5793, unchecked((int)this.m_handle), 0, 0);
			}
		}
		unsafe public int Size
		{
			get
			{
				return QP5Module.QP5Proc16(5794, unchecked((int)this.m_handle), 0, 0);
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
		unsafe internal Snippet(int handle) : this((QP5S_SNIPPET*)handle)
		{
		}
		private unsafe QP5S_SNIPPET* m_handle;
	}
}
