/*
 * Compiles XPath expressions into a native object (XPathObj) and runs them against a Chunk, Piece
 * or PiItem to get a native result iterator (XPathIter), all through QP5Module.QP5Proc16 request
 * codes. An XPathIter can be built from a compiled XPathObj or directly from an expression string.
 * Either way, it keeps a reference to the owning Chunk and reports 10000 bytes of memory pressure
 * to the garbage collector until its handle is released. Enumerating an XPathIter yields PiItem
 * objects that point back to it, and a PiItem-based XPathIter uses that link to find its Chunk.
 */
namespace Quest.QP5
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;

    public class XPathObj : IDisposable
    {
        /// <summary>
        /// Created by request 5900 in the public constructor and released by request 5193.
        /// </summary>
        unsafe private QP5S_XPATHOBJ* m_handle;

        /// <summary>
        /// Shared objects compiled once with "*" and "@*". Each is built on the first access to its
        /// property and then reused by every caller.
        /// </summary>
        unsafe private static XPathObj m_xpo4children;
        unsafe private static XPathObj m_xpo4attributes;

        unsafe private void FinalizeHandle()
        {
            QP5S_XPATHOBJ* pX = m_handle;
            if (pX != null)
            {
                QP5Module.QP5Proc16(5193, pX, 0, 0);
                m_handle = null;
            }
        }

        internal unsafe static XPathObj XPathObject4Children
        {
            get
            {
                // Returns the cached object if there is one; otherwise it creates one and compiles
                // the expression "*" into it with tag 0.
                if (m_xpo4children == null)
                {
                    m_xpo4children = new XPathObj();
                    m_xpo4children.CompileAndAddXPathExpr("*", 0);
                }
                return m_xpo4children;
            }
        }

        internal unsafe static XPathObj XPathObject4Attributes
        {
            get
            {
                if (m_xpo4attributes == null)
                {
                    m_xpo4attributes = new XPathObj();
                    m_xpo4attributes.CompileAndAddXPathExpr("@*", 0);
                }
                return m_xpo4attributes;
            }
        }

        /// <summary>
        /// Passes a null handle because there is no native object yet; the result of the call
        /// becomes m_handle.
        /// </summary>
        unsafe public XPathObj()
        {
            m_handle = (QP5S_XPATHOBJ*)QP5Module.QP5Proc16(5900, null, 0, 0);
        }

        unsafe private void DestroyHandle()
        {
            QP5S_XPATHOBJ* pX = m_handle;
            if (pX != null)
            {
                QP5Module.QP5Proc16(5193, pX, 0, 0);
                m_handle = null;
            }
        }

        unsafe public QP5S_XPATHOBJ* XPathObject
        {
            get { return m_handle; }
        }

        /// <summary>
        /// If there is an error, the Messages list will contain it.
        /// </summary>
        unsafe public void CompileAndAddXPathExpr(string XPathExpr, int tag)
        {
            ushort* param;
            IntPtr str_handle;
            System.IntPtr pStr = Marshal.StringToHGlobalUni(XPathExpr);
            param = (ushort*)pStr.ToPointer();
            // The same variable is reused: it first sends the expression pointer and then holds
            // the result. The result is read as a UTF-16 string unless it is -1.
            param = (ushort*)QP5Module.QP5Proc16(5903, m_handle, param, tag);
            Marshal.FreeHGlobal(pStr);

            if (param != (ushort*)(-1))
            {
                str_handle = new IntPtr(param);
                string str = Marshal.PtrToStringUni(str_handle);
            }
        }

        /// <summary>
        /// Gets the count from request 5905 and the list from request 5902, with both calls made
        /// fresh on every access.
        /// </summary>
        unsafe public MessageList Messages
        {
            get
            {
                int message_count = QP5Module.QP5Proc16(5905, m_handle, 0, 0);
                int list_handle = QP5Module.QP5Proc16(5902, m_handle, 0, 0);

                return new MessageList(message_count, list_handle);
            }
        }

        unsafe public int MessageCount
        {
            get { return QP5Module.QP5Proc16(5905, m_handle, 0, 0); }
        }

        unsafe public bool HasErrorMessages
        {
            get
            {
                bool ok_status;
                int i = QP5Module.QP5Proc16(5906, m_handle, 0, 0);
                ok_status = (i == 0 ? false : true);
                return ok_status;
            }
        }

        /// <summary>
        /// Both branches send the handle to request 5193 and then null it, so a later call finds
        /// null and does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing) // users who declare their variables with 'using' keyword
            {
                QP5S_XPATHOBJ* pX = m_handle;
                if (pX != null)
                {
                    QP5Module.QP5Proc16(5193, pX, 0, 0);
                    m_handle = null;
                }
            }
            else // Finalize() i.e. destructor
            {
                FinalizeHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);  // vital, to prevent the destructor from being called more than once.
        }

        unsafe public QP5S_XPATHOBJ* Handle
        {
            get { return m_handle; }
        }
    }


    public class XPathIter : IDisposable
    {
        /// <summary>
        /// Holds the Chunk that the iterator was built on. Each constructor fills it, either
        /// directly or through the Piece's or PiItem's own parent chain.
        /// </summary>
        Chunk m_parentChunk;
        unsafe QP5S_XPATHITER* m_handle;


        /// <summary>
        /// Takes the Chunk from the XPathIter that produced piItem. If piItem.m_parentXPathIter is
        /// null, the first line throws NullReferenceException. Request 5089 runs the compiled
        /// XPathObj on the item.
        /// </summary>
        public unsafe XPathIter(XPathObj parent, PiItem piItem)
        {
            m_parentChunk = piItem.m_parentXPathIter.m_parentChunk;
            m_handle = (QP5S_XPATHITER*)QP5Module.QP5Proc16(5089, piItem.Handle, parent.XPathObject, 0);
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        /// <summary>
        /// Request 5087 runs the compiled XPathObj on the piece's handle.
        /// </summary>
        public unsafe XPathIter(XPathObj parent, Piece piece)
        {
            m_parentChunk = piece.m_parentChunk;
            m_handle = (QP5S_XPATHITER*)QP5Module.QP5Proc16(5087, piece.m_handle, parent.XPathObject, 0);
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        /// <summary>
        /// Static initializers run before any constructor, so this value is 10000 by the time a
        /// constructor calls AddMemoryPressure. The same amount is removed when the handle is
        /// released.
        /// </summary>
        private static int m_memory_pressure = 10000;

        /// <summary>
        /// Request 5086 runs the compiled XPathObj on the chunk's handle.
        /// </summary>
        public unsafe XPathIter(XPathObj parent, Chunk chunk)
        {
            m_parentChunk = chunk;
            m_handle = (QP5S_XPATHITER*)QP5Module.QP5Proc16(5086, chunk.Handle, parent.XPathObject, 0);
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        /// <summary>
        /// The string overloads send the expression as a temporary UTF-16 pointer that is freed
        /// right after the call. Each kind of source has its own request code: 5205 for a PiItem,
        /// 5226 for a Piece and 5196 for a Chunk.
        /// </summary>
        public unsafe XPathIter(string XPathExpr, PiItem piItem)
        {
            m_parentChunk = piItem.m_parentXPathIter.m_parentChunk;
            int itr_handle;
            ushort* param;
            IntPtr pStr = Marshal.StringToHGlobalUni(XPathExpr);
            param = (ushort*)pStr.ToPointer();
            itr_handle = QP5Module.QP5Proc16(5205, piItem.Handle, param, 0);
            Marshal.FreeHGlobal(pStr);
            m_handle = (QP5S_XPATHITER*)itr_handle;
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        public unsafe XPathIter(string XPathExpr, Piece piece)
        {
            m_parentChunk = piece.m_parentChunk;
            int itr_handle;
            ushort* param;
            IntPtr pStr = Marshal.StringToHGlobalUni(XPathExpr);
            param = (ushort*)pStr.ToPointer();
            itr_handle = QP5Module.QP5Proc16(5226, piece.m_handle, param, 0);
            Marshal.FreeHGlobal(pStr);
            m_handle = (QP5S_XPATHITER*)itr_handle;
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        public unsafe XPathIter(string XPathExpr, Chunk chunk)
        {
            m_parentChunk = chunk;
            int itr_handle;
            ushort* param;
            IntPtr pStr = Marshal.StringToHGlobalUni(XPathExpr);
            param = (ushort*)pStr.ToPointer();
            itr_handle = QP5Module.QP5Proc16(5196, chunk.Handle, param, 0);
            Marshal.FreeHGlobal(pStr);
            m_handle = (QP5S_XPATHITER*)itr_handle;
            System.GC.AddMemoryPressure(m_memory_pressure);
        }

        /// <summary>
        /// Removes the memory pressure only inside the null check, so this happens once per
        /// released handle.
        /// </summary>
        private unsafe void FinalizeHandle()
        {
            QP5S_XPATHITER* pX = m_handle;
            if (pX != null)
            {
                QP5Module.QP5Proc16(5194, pX, 0, 0);
                m_handle = null;
                System.GC.RemoveMemoryPressure(m_memory_pressure);
            }
        }

        private unsafe void DestroyHandle()
        {
            QP5S_XPATHITER* pX = m_handle;
            if (pX != null)
            {
                QP5Module.QP5Proc16(5194, pX, 0, 0);
                m_handle = null;
                System.GC.RemoveMemoryPressure(m_memory_pressure);
            }
        }

        /// <summary>
        /// Passes the limit straight to request 5150 on this iterator.
        /// </summary>
        unsafe public void SetExpressionMaxResults(int limit)
        {
            QP5Module.QP5Proc16(5150, m_handle, limit, 0);
        }

        /// <summary>
        /// Gets the count from request 5907 and the list from 5207; HasErrorMessages uses request
        /// 5199.
        /// </summary>
        unsafe public MessageList Messages
        {
            get
            {
                int message_count = QP5Module.QP5Proc16(5907, m_handle, 0, 0);
                int list_handle = QP5Module.QP5Proc16(5207, m_handle, 0, 0);

                return new MessageList(message_count, list_handle);
            }
        }

        unsafe public int MessageCount
        {
            get { return QP5Module.QP5Proc16(5907, m_handle, 0, 0); }
        }

        unsafe public bool HasErrorMessages
        {
            get
            {
                bool ok_status;
                int i = QP5Module.QP5Proc16(5199, m_handle, 0, 0);
                ok_status = (i == 0 ? false : true);
                return ok_status;
            }
        }

        /// <summary>
        /// Sends any request code along with a string argument. The result is read as a UTF-16
        /// string unless it equals -1, in which case an empty string is returned.
        /// </summary>
        public unsafe string GenericInternal(int message, string param1, int param2)
        {
            ushort* param;
            IntPtr str_handle;
            System.IntPtr pStr = Marshal.StringToHGlobalUni(param1);
            param = (ushort*)pStr.ToPointer();
            param = (ushort*)QP5Module.QP5Proc16(message, m_handle, param, param2);
            Marshal.FreeHGlobal(pStr);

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
        /// True after Dispose, and also when the constructor's request returned 0.
        /// </summary>
        public unsafe bool Disposed
        {
            get { return (m_handle == null ? true : false); }
        }

        /// <summary>
        /// Each call returns a new enumerator positioned before the first item. The enumerator
        /// holds this XPathIter, which keeps it reachable during enumeration.
        /// </summary>
        public virtual unsafe System.Collections.IEnumerator GetEnumerator()
        {
            if (m_handle != null)
                return new XPathIterEnumerator(m_handle, this);
            return new XPathIterEnumerator(null, this);
        }

        public unsafe QP5S_XPATHITER* Handle
        {
            get { return m_handle; }
        }

        /// <summary>
        /// On either branch, the handle goes to request 5194, is set to null, and the 10000 bytes
        /// of memory pressure are removed. A second call does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                QP5S_XPATHITER* pX = m_handle;
                if (pX != null)
                {
                    QP5Module.QP5Proc16(5194, pX, 0, 0);
                    m_handle = null;
                    System.GC.RemoveMemoryPressure(m_memory_pressure);
                }
            }
            else // Finalize() i.e. destructor
            {
                FinalizeHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Walks the native iterator: request 5197 fetches the first item and 5198 fetches each
        /// later one, and a null result ends the walk.
        /// </summary>
        private class XPathIterEnumerator : System.Collections.IEnumerator
        {
            private XPathIter m_parentXPathIter;

            unsafe private QP5S_XPATHITER* m_iter;
            private PiItem m_currentPiItem;
            /// <summary>
            /// Once this is true, MoveNext returns false without any further native calls until
            /// Reset is called.
            /// </summary>
            private bool m_done;

            public unsafe XPathIterEnumerator(QP5S_XPATHITER* iterator, XPathIter parent)
            {
                m_parentXPathIter = parent;
                m_iter = iterator;
                m_currentPiItem = null;
                m_done = false;
            }

            public virtual object Current // overrides IEnumerator
            {
                get { return m_currentPiItem; }
            }


            /// <summary>
            /// Clearing the current item makes the next MoveNext use request 5197 again, which
            /// restarts from the first result.
            /// </summary>
            public virtual void Reset() // overrides IEnumerator
            {
                m_currentPiItem = null;
                m_done = false;
            }

            /// <summary>
            /// Example with two results, A and B: the first call gets A from 5197 and returns true,
            /// and the second gets B from 5198 and returns true. The third call gets null, sets
            /// m_done and returns false. Current still returns B afterwards, because it is not
            /// cleared at the end.
            /// </summary>
            public virtual unsafe bool MoveNext() // overrides IEnumerator
            {
                if (m_done)
                    return false;

                QP5S_PI_ITEM* nextpi;
                if (m_currentPiItem == null)
                {
                    nextpi = (QP5S_PI_ITEM*)QP5Module.QP5Proc16(5197, m_iter, 0, 0);
                }
                else
                {
                    nextpi = (QP5S_PI_ITEM*)QP5Module.QP5Proc16(5198, m_iter, 0, 0);
                }

                if (nextpi != null)
                {
                    // Each PiItem receives this enumerator's XPathIter, which the PiItem-based
                    // XPathIter constructors use to reach the Chunk.
                    m_currentPiItem = new PiItem(nextpi, m_parentXPathIter);
                    return true;
                }

                m_done = true;
                return false;

            }
        }
    }
}
