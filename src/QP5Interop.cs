using System;
using System.Runtime.InteropServices;

namespace Quest.QP5
{
    // Opaque handle types of the QP5 engine: the wrapper only ever holds pointers to them.
    public struct QP5S_SHELL { }
    public struct QP5S_CHUNKLIST { }
    public struct QP5S_CHUNK { }
    public struct QP5S_PIECE { }
    public struct QP5S_PI_ITEM { }
    public struct QP5S_SNIPPET { }
    public struct QP5S_FORMATTER { }
    public struct QP5S_OPTGUI { }
    public struct QP5S_XPATHOBJ { }
    public struct QP5S_XPATHITER { }

    /*!
     * @brief The engine's single entry point, QP5Proc16, with the forms the wrapper calls it in.
     *
     * Handles and returned strings travel as int; strings passed in travel as pointers.
     */
    internal class QP5Module
    {
        /// <summary>
        /// Every wrapper call goes through this single export. The message selects the operation,
        /// and it decides what the handle and the two parameters mean.
        /// </summary>
        [DllImport("qp5", EntryPoint = "QP5Proc16")]
        private static extern unsafe int Proc(int message, void* handle, IntPtr param1, int param2);

        internal static unsafe int QP5Proc16(int message, void* handle, int param1, int param2)
        {
            // The four overloads differ only in how the caller holds the handle and param1; all of
            // them widen to the one extern signature.
            return Proc(message, handle, (IntPtr)param1, param2);
        }

        internal static unsafe int QP5Proc16(int message, void* handle, void* param1, int param2)
        {
            return Proc(message, handle, (IntPtr)param1, param2);
        }

        internal static unsafe int QP5Proc16(int message, int handle, int param1, int param2)
        {
            return Proc(message, (void*)handle, (IntPtr)param1, param2);
        }

        internal static unsafe int QP5Proc16(int message, int handle, void* param1, int param2)
        {
            return Proc(message, (void*)handle, (IntPtr)param1, param2);
        }
    }
}
