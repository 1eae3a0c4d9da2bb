/*
 * Wraps a native formatter handle and forwards each operation to QP5Module.QP5Proc16 as a numeric
 * request code, the handle and two arguments. The option loaders copy a managed string into
 * unmanaged UTF-16 memory, pass its pointer, free it once the call returns and turn a nonzero
 * result into true. The message queries read a count and a list handle in separate calls and wrap
 * them in a MessageList. Dispose passes the handle to request 5061 and sets it to null, so any
 * later Dispose call does nothing.
 */
namespace Quest.QP5
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class Formatter : IDisposable
    {
        /// <summary>
        /// Null means there is no native object: IsValid then returns false and the release step is
        /// skipped.
        /// </summary>
        unsafe private QP5S_FORMATTER* m_handle;

        unsafe internal Formatter(QP5S_FORMATTER* handle)
        {
            m_handle = handle;
        }

        /// <summary>
        /// Reinterprets an int returned by QP5Proc16 as the pointer, so an int of 0 gives a null
        /// handle.
        /// </summary>
        unsafe internal Formatter(int handle) : this((QP5S_FORMATTER*)handle)
        {
        }

        /// <summary>
        /// Leaves m_handle null, so IsValid reports false for an instance built this way.
        /// </summary>
        Formatter()
        {
        }

        unsafe private void FinalizeHandle()
        {
            QP5S_FORMATTER* pFm = m_handle;
            if (pFm != null)
            {
                QP5Module.QP5Proc16(5061, pFm, 0, 0);
                m_handle = null;
            }
        }

        unsafe private void DestroyHandle()
        {
            QP5S_FORMATTER* pFm = m_handle;
            if (pFm != null)
            {
                QP5Module.QP5Proc16(5061, pFm, 0, 0);
                m_handle = null;
            }
        }

        unsafe public QP5S_FORMATTER* Handle
        {
            get { return m_handle; }
        }

        unsafe public bool IsValid()
        {
            return (m_handle == null ? false : true);
        }

        /// <summary>
        /// Sends request 5055 with a last argument of 0, where AddOrReplaceXmlOptions sends 1. The
        /// copied string is freed right after the call, so its pointer is valid only while the call
        /// runs.
        /// </summary>
        unsafe public bool LoadXmlOptions(string xmldata)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(xmldata);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5055, m_handle, wcs, 0);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        unsafe public bool AddOrReplaceXmlOptions(string xmldata)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(xmldata);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5055, m_handle, wcs, 1);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        /// <summary>
        /// Follows the same pattern as the XML loaders but with request 5052 and a file path
        /// instead of XML text. The last argument is 0 here and 1 in
        /// AddOrReplaceOptionsFromInifile.
        /// </summary>
        unsafe public bool LoadOptionsFromInifile(string INI_path)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(INI_path);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5052, m_handle, wcs, 0);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        unsafe public bool AddOrReplaceOptionsFromInifile(string INI_path)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(INI_path);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5052, m_handle, wcs, 1);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        /// <summary>
        /// Each access makes two fresh native calls, one for the count and one for the list, and
        /// builds a new MessageList.
        /// </summary>
        unsafe public MessageList Messages
        {
            get
            {
                int message_count = QP5Module.QP5Proc16(5451, m_handle, 0, 0);
                int list_handle = QP5Module.QP5Proc16(5450, m_handle, 0, 0);

                return new MessageList(message_count, list_handle);
            }
        }

        unsafe public int MessageCount
        {
            get { return QP5Module.QP5Proc16(5451, m_handle, 0, 0); }
        }

        unsafe public bool HasErrorMessages
        {
            get
            {
                bool ok_status;
                int i = QP5Module.QP5Proc16(5452, m_handle, 0, 0);
                ok_status = (i == 0 ? false : true);
                return ok_status;
            }
        }

        unsafe public void SetNewlineStyle(NewlineStyle style)
        {
            QP5Module.QP5Proc16(5319, m_handle, (int)style, 0);
        }

        /// <summary>
        /// Reads the native result as a pointer to a null-terminated UTF-16 string, except that a
        /// result of -1 becomes an empty string without being read.
        /// </summary>
        unsafe public string FormatterExperimental(int message, int param1, int param2)
        {
            ushort* param;
            IntPtr str_handle;

            param = (ushort*)QP5Module.QP5Proc16(message, m_handle, param1, param2);

            string str;
            if (param == (ushort*)(-1))
                str = "";
            else
            {
                str_handle = new IntPtr(param);
                str = Marshal.PtrToStringUni(str_handle);
            }
            return str;
        }

        /// <summary>
        /// Wraps the returned int without checking it, so a result of 0 yields a Formatter whose
        /// IsValid is false.
        /// </summary>
        unsafe public Formatter FormatterExperimental(int message, string param1, int param2)
        {
            ushort* param;
            System.IntPtr pStr = Marshal.StringToHGlobalUni(param1);
            param = (ushort*)pStr.ToPointer();
            int handle = QP5Module.QP5Proc16(message, this.m_handle, param, param2);
            Marshal.FreeHGlobal(pStr);
            return new Formatter(handle); // note possible null 
        }


        #region IDisposable methods

        /// <summary>
        /// Both branches pass the handle to request 5061 and then null it, so a second call finds
        /// null and does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                QP5S_FORMATTER* pFm = m_handle;
                if (pFm != null)
                {
                    QP5Module.QP5Proc16(5061, pFm, 0, 0);
                    m_handle = null;
                }
            }
            else // Finalize() i.e. destructor
            {
                FinalizeHandle();
            }
        }

        /// <summary>
        /// Calling SuppressFinalize after Dispose(true) tells the runtime that this object needs no
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion IDisposable methods
    }
}
