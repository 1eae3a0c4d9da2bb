/*
 * Drives a native options dialog through QP5Module.QP5Proc16. A constructor creates the dialog for
 * a parent window, and the string properties and file methods then read or write option text
 * through request codes on that handle. Getters read the result as a UTF-16 string pointer and
 * treat -1 as empty. Setters and file methods copy the managed string into unmanaged memory, which
 * is freed once the call returns. Version works without an instance. Dispose hands the handle to
 * request 5041 and sets it to null.
 */
#pragma warning disable 1591

namespace Quest.QP5
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class OptGui : IDisposable
    {
        /// <summary>
        /// A constructor sets this from the result of request 5040, and Dispose sets it back to
        /// null.
        /// </summary>
        unsafe private QP5S_OPTGUI* m_handle;

        unsafe private void FinalizeHandle()
        {
            QP5S_OPTGUI* pO = m_handle;
            if (pO != null)
            {
                QP5Module.QP5Proc16(5041, pO, 0, 0);
                m_handle = null;
            }
        }

        /// <summary>
        /// Adds language and extensions into one int and sends it with the window handle to request
        /// 5040, using no existing handle. ToInt32 throws OverflowException if the window handle
        /// does not fit in 32 bits.
        /// </summary>
        unsafe public OptGui(Language language, IntPtr window_handle, OptGuiExtension extensions)
        {
            m_handle = (QP5S_OPTGUI*)QP5Module.QP5Proc16(5040, null,
                window_handle.ToInt32(), (int)language + (int)extensions);
        }

        /// <summary>
        /// Behaves like the three-argument constructor with an extensions value of 0, because only
        /// the language is sent.
        /// </summary>
        unsafe public OptGui(Language language, IntPtr window_handle)
        {
            m_handle = (QP5S_OPTGUI*)QP5Module.QP5Proc16(5040, null,
                window_handle.ToInt32(), (int)language);
        }

        unsafe private void DestroyHandle()
        {
            QP5S_OPTGUI* pO = m_handle;
            if (pO != null)
            {
                QP5Module.QP5Proc16(5041, pO, 0, 0);
                m_handle = null;
            }
        }

        /// <summary>
        /// The getter uses request 5073 and the setter uses 5072; the getter turns a result of -1
        /// into an empty string.
        /// </summary>
        unsafe public string Data
        {
            get
            {
                ushort* param;
                IntPtr str_handle;

                param = (ushort*)QP5Module.QP5Proc16(5073, m_handle, 0, 0);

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

            set
            {
                ushort* param;
                System.IntPtr pStr = Marshal.StringToHGlobalUni(value);
                param = (ushort*)pStr.ToPointer();
                QP5Module.QP5Proc16(5072, m_handle, param, 0);
                Marshal.FreeHGlobal(pStr);
            }
        }

        unsafe public void Resize()
        {
            QP5Module.QP5Proc16(5047, m_handle, 0, 0);
        }

        /// <summary>
        /// A nonzero result from request 5074 maps to true, and 0 maps to false.
        /// </summary>
        unsafe public bool IsModified()
        {
            int b;
            bool ok_status;
            b = QP5Module.QP5Proc16(5074, m_handle, 0, 0);
            ok_status = (b == 0 ? false : true);
            return ok_status;
        }

        unsafe public void ResetModified()
        {
            QP5Module.QP5Proc16(5075, m_handle, 0, 0);
        }

        unsafe public void SetPageDefaults()
        {
            QP5Module.QP5Proc16(5077, m_handle, 0, 0);
        }

        /// <summary>
        /// Reads with request 5070 and writes with 5071, using the same string conversions as Data.
        /// </summary>
        unsafe public string ExampleSettings
        {
            get
            {
                ushort* param;
                IntPtr str_handle;

                param = (ushort*)QP5Module.QP5Proc16(5070, m_handle, 0, 0);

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

            set
            {
                ushort* param;
                System.IntPtr pStr = Marshal.StringToHGlobalUni(value);
                param = (ushort*)pStr.ToPointer();
                QP5Module.QP5Proc16(5071, m_handle, param, 0);
                Marshal.FreeHGlobal(pStr);
            }
        }

        /// <summary>
        /// Reads with request 5078 and writes with 5079. The setter releases its copied string
        /// before it returns.
        /// </summary>
        unsafe public string ControlSettings
        {
            get
            {
                ushort* param;
                IntPtr str_handle;

                param = (ushort*)QP5Module.QP5Proc16(5078, m_handle, 0, 0);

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

            set
            {
                ushort* param;
                System.IntPtr pStr = Marshal.StringToHGlobalUni(value);
                param = (ushort*)pStr.ToPointer();
                QP5Module.QP5Proc16(5079, m_handle, param, 0);
                Marshal.FreeHGlobal(pStr);
            }
        }

        /// <summary>
        /// Static, so it passes a null handle and can be read before any OptGui exists.
        /// </summary>
        unsafe public static string Version
        {
            get
            {
                ushort* param;
                IntPtr str_handle;

                param = (ushort*)QP5Module.QP5Proc16(5082, null, 0, 0);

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
        }

        /// <summary>
        /// Sends request 5083 with the path as a temporary UTF-16 pointer; a nonzero result means
        /// true.
        /// </summary>
        unsafe public bool LoadOptionsFromInifile(string INI_path)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(INI_path);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5083, m_handle, wcs, 0);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        /// <summary>
        /// Uses request 5085; StoreNonQP5OptionsIntoInifile differs only by using 5084.
        /// </summary>
        unsafe public bool StoreQP5OptionsIntoInifile(string INI_path)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(INI_path);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5085, m_handle, wcs, 0);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }

        unsafe public bool StoreNonQP5OptionsIntoInifile(string INI_path)
        {
            bool ok_status;

            IntPtr pStr = Marshal.StringToHGlobalUni(INI_path);
            ushort* wcs = (ushort*)pStr.ToPointer();
            int i = QP5Module.QP5Proc16(5084, m_handle, wcs, 0);
            Marshal.FreeHGlobal(pStr);
            ok_status = (i != 0 ? true : false);

            return ok_status;
        }



        /// <summary>
        /// Both branches send the handle to request 5041 and set it to null, so repeated calls do
        /// nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                QP5S_OPTGUI* pO = m_handle;
                if (pO != null)
                {
                    QP5Module.QP5Proc16(5041, pO, 0, 0);

                    m_handle = null;
                }
            }
            else // Finalize() i.e. destructor
            {
                FinalizeHandle();
            }
        }

        /// <summary>
        /// Calls Dispose(true) and then SuppressFinalize, following the standard IDisposable
        /// pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
