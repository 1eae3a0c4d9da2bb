/*
 * Wraps native parse items from the QP5 library as managed objects and walks them through XPath
 * iterators. PiItem holds one native item pointer, and each property passes it to
 * QP5Module.QP5Proc16, turning a null handle or a string pointer of -1 into an empty or zero
 * default. Selection methods build an XPathIter rooted at the item, and PiItemList steps through
 * that iterator, asking for the first match on the first MoveNext and for the next match after
 * that. Items a list yields share the list's iterator as their parent, and an item's Dispose
 * releases its native handle once.
 */
#pragma warning disable 1591

namespace Quest.QP5
{
    using System.Collections.Generic;
    using System;
    using System.Collections;
    using System.Xml;
    using System.Runtime.InteropServices;

    public class PiItem : System.IDisposable
    {
        /// <summary>
        /// Native item pointer owned by this object; it is null when the item was built from a null
        /// result or after Dispose, and every property then returns its default.
        /// </summary>
        unsafe private QP5S_PI_ITEM* m_handle;

        /// <summary>
        /// Keeps the iterator that produced this item reachable for as long as the item is, and is
        /// passed on to items reached through GetAttribute.
        /// </summary>
        public XPathIter m_parentXPathIter;

        unsafe internal PiItem(QP5S_PI_ITEM* handle, XPathIter parent)
        {
            m_handle = handle;
            m_parentXPathIter = parent;
        }

        /// <summary>
        /// Lets callers pass the int that QP5Proc16 returns, as SelectSingleItem does, by casting
        /// it to the item pointer.
        /// </summary>
        unsafe internal PiItem(int handle, XPathIter parent) : this((QP5S_PI_ITEM*)handle, parent)
        {
        }

        /// <summary>
        /// A null handle, for example after Dispose, yields TypeUnknown instead of calling into
        /// native code.
        /// </summary>
        public virtual unsafe PiItemValueType Type
        {
            get
            {
                if (m_handle != null)
                {
                    return (PiItemValueType)QP5Module.QP5Proc16(5520, m_handle, 0, 0);
                }
                else
                {
                    return PiItemValueType.TypeUnknown;
                }
            }
        }

        unsafe private void ReleaseHandle()
        {
            if (m_handle != null)
            {
                QP5Module.QP5Proc16(5195, m_handle, 0, 0);
                m_handle = null;
            }
        }

        public virtual unsafe string Name
        {
            get
            {
                if (m_handle == null)
                {
                    return "";
                }

                // The native call returns a pointer to a NUL-terminated UTF-16 string, or -1 when
                // there is no name; both the -1 case and a null handle give "".
                ushort* pName = (ushort*)QP5Module.QP5Proc16(5521, m_handle, 0, 0);
                if (pName == (ushort*)-1)
                {
                    return "";
                }
                IntPtr converted = new IntPtr(pName);
                // PtrToStringUni copies characters up to the terminating NUL into a new managed
                // string.
                return Marshal.PtrToStringUni(converted);
            }
        }

        public virtual unsafe int Tag
        {
            get
            {
                if (m_handle != null)
                {
                    return QP5Module.QP5Proc16(5522, m_handle, 0, 0);
                }
                else
                {
                    return 0;
                }
            }
        }

        public virtual unsafe int Line
        {
            get
            {
                if (m_handle != null)
                {
                    return QP5Module.QP5Proc16(5280, m_handle, 0, 0);
                }
                else
                {
                    return 0;
                }
            }
        }

        public virtual unsafe int Column
        {
            get
            {
                if (m_handle != null)
                {
                    return QP5Module.QP5Proc16(5281, m_handle, 0, 0);
                }
                else
                {
                    return 0;
                }
            }
        }

        public virtual unsafe int Offset
        {
            get
            {
                if (m_handle != null)
                {
                    return QP5Module.QP5Proc16(5282, m_handle, 0, 0);
                }
                else
                {
                    return 0;
                }
            }
        }

        public virtual unsafe int Size
        {
            get
            {
                if (m_handle != null)
                {
                    return QP5Module.QP5Proc16(5283, m_handle, 0, 0);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Value, SqlText and ContextPath follow the same pattern as Name, each with its own native
        /// call and the same -1 and null-handle handling.
        /// </summary>
        public virtual unsafe string Value
        {
            get
            {
                if (m_handle == null)
                {
                    return "";
                }

                ushort* pValue = (ushort*)QP5Module.QP5Proc16(5523, m_handle, 0, 0);
                if (pValue == (ushort*)-1)
                {
                    return "";
                }
                IntPtr converted = new IntPtr(pValue);
                return Marshal.PtrToStringUni(converted);
            }
        }

        public virtual unsafe string SqlText
        {
            get
            {
                if (m_handle == null)
                {
                    return "";
                }

                ushort* pValue = (ushort*)QP5Module.QP5Proc16(5284, m_handle, 0, 0);
                if (pValue == (ushort*)-1)
                {
                    return "";
                }
                IntPtr converted = new IntPtr(pValue);
                return Marshal.PtrToStringUni(converted);
            }
        }

        public virtual unsafe string ContextPath
        {
            get
            {
                if (m_handle == null)
                {
                    return "";
                }

                ushort* pValue = (ushort*)QP5Module.QP5Proc16(5240, m_handle, 0, 0);
                if (pValue == (ushort*)-1)
                {
                    return "";
                }
                IntPtr converted = new IntPtr(pValue);
                return Marshal.PtrToStringUni(converted);
            }
        }

        /// <summary>
        /// Fetches the item's parse information as text and loads it into a new XmlDocument; empty
        /// text gives null rather than an empty document, and malformed text makes LoadXml throw an
        /// XmlException.
        /// </summary>
        public unsafe XmlDocument ParseInfo()
        {
            ushort* pInfo = (ushort*)QP5Module.QP5Proc16(5285, m_handle, 0, 0);
            string myInfoObj;
            if (pInfo == (ushort*)-1)
            {
                myInfoObj = "";
            }
            else
            {
                IntPtr converted = new IntPtr(pInfo);
                myInfoObj = Marshal.PtrToStringUni(converted);
            }
            if (myInfoObj.Length > 0)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(myInfoObj);
                return doc;
            }
            return null;
        }

        /// <summary>
        /// Same native call as ParseInfo, but returns the raw text without XML parsing, with "" in
        /// the -1 case.
        /// </summary>
        public unsafe string ParseInfoAsString()
        {
            ushort* pInfo = (ushort*)QP5Module.QP5Proc16(5285, m_handle, 0, 0);
            string myInfoObj;
            if (pInfo == (ushort*)-1)
            {
                myInfoObj = "";
            }
            else
            {
                IntPtr converted = new IntPtr(pInfo);
                myInfoObj = Marshal.PtrToStringUni(converted);
            }
            return myInfoObj;
        }

        unsafe public PiItem GetAttribute(string attrName)
        {
            // The name is copied into an unmanaged UTF-16 buffer that only has to outlive the
            // native call, so it is freed right after the call.
            IntPtr atn = Marshal.StringToHGlobalUni(attrName);
            ushort* patn = (ushort*)atn.ToPointer();
            QP5S_PI_ITEM* ph = (QP5S_PI_ITEM*)QP5Module.QP5Proc16(5223, m_handle, patn, 0);
            Marshal.FreeHGlobal(atn);
            // The result is always wrapped, even a null pointer, so callers receive a PiItem whose
            // properties return defaults rather than a null reference.
            return new PiItem(ph, this.m_parentXPathIter);
        }

        public unsafe string GetAttributeValue(string attrName)
        {
            IntPtr atn = Marshal.StringToHGlobalUni(attrName);
            ushort* patn = (ushort*)atn.ToPointer();
            // The attribute name is marshalled and freed as in GetAttribute, and the value is read
            // like Name, with -1 giving "".
            ushort* pValue = (ushort*)QP5Module.QP5Proc16(5256, m_handle, patn, 0);
            Marshal.FreeHGlobal(atn);
            if (pValue == (ushort*)-1)
            {
                return "";
            }
            IntPtr converted = new IntPtr(pValue);
            return Marshal.PtrToStringUni(converted);
        }

        unsafe public PiItem SelectSingleItem(XPathObj XPathObj)
        {
            // A fresh iterator rooted at this item is created for each call, and the returned item
            // keeps it as its parent.
            XPathIter xpath = new XPathIter(XPathObj, this);
            // Uses the same native call that PiItemList.MoveNext uses for its first item, so only
            // the first match is returned.
            return new PiItem(QP5Module.QP5Proc16(5197, xpath.Handle, 0, 0), xpath);
        }

        unsafe public PiItem SelectSingleItem(string XPathExpr)
        {
            XPathIter xpath = new XPathIter(XPathExpr, this);
            return new PiItem(QP5Module.QP5Proc16(5197, xpath.Handle, 0, 0), xpath);
        }

        public PiItemList SelectItems(XPathObj XPathObj)
        {
            // No native query happens here; matches are fetched only when the returned list is
            // enumerated.
            return new PiItemList(new XPathIter(XPathObj, this));
        }

        public PiItemList SelectItems(string XPathExpr)
        {
            return new PiItemList(new XPathIter(XPathExpr, this));
        }

        public PiItemList Children()
        {
            // Children and Attributes are SelectItems over shared predefined XPathObj instances.
            return new PiItemList(new XPathIter(XPathObj.XPathObject4Children, this));
        }

        public PiItemList Attributes()
        {
            return new PiItemList(new XPathIter(XPathObj.XPathObject4Attributes, this));
        }

        public XPathIter CreateXPathIterator(XPathObj XPathObj)
        {
            return new XPathIter(XPathObj, this);
        }

        public XPathIter CreateXPathIterator(string XPathExpr)
        {
            return new XPathIter(XPathExpr, this);
        }

        /// <summary>
        /// Exposes the raw pointer without transferring ownership; it becomes null once this item
        /// is disposed.
        /// </summary>
        unsafe public QP5S_PI_ITEM* Handle
        {
            get
            {
                return this.m_handle;
            }
        }

        /// <summary>
        /// Releases the native handle only on the disposing path; since the class declares no
        /// finalizer, Dispose(false) does nothing here.
        /// </summary>
        unsafe protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                if (m_handle != null)
                {
                    // Release the handle, for example call QP5 to release it in
                    // native code.
                    QP5Module.QP5Proc16(5195, m_handle, 0, 0);

                    // Set our handle to null to avoid a double release
                    m_handle = null;
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Acts as both the sequence and its enumerator; GetEnumerator hands out a new PiItemList on
    /// the same XPathIter, so enumerations in progress share one native iterator position.
    /// </summary>
    public class PiItemList : System.Collections.Generic.IEnumerable<PiItem>, System.Collections.Generic.IEnumerator<PiItem>
    {
        private PiItem m_currentPiItem;
        private XPathIter m_parentXPathIter;
        /// <summary>
        /// Set once the native iterator returns null, so later MoveNext calls return false without
        /// calling native code again.
        /// </summary>
        private bool m_done;

        internal PiItemList(XPathIter iter)
        {
            m_parentXPathIter = iter;
            m_currentPiItem = null;
            m_done = false;
        }

        private PiItemList()
        {
        }

        public virtual System.Collections.IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumeratorBase();
        }

        /// <summary>
        /// The new instance starts with no current item and m_done false, so its first MoveNext
        /// asks for the first match.
        /// </summary>
        public virtual IEnumerator<PiItem> GetEnumerator()
        {
            return new PiItemList(m_parentXPathIter);
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public virtual PiItem Current
        {
            get
            {
                return m_currentPiItem;
            }
        }

        /// <summary>
        /// Clears only the managed state; the next MoveNext requests the first match again from the
        /// shared iterator.
        /// </summary>
        public virtual void Reset()
        {
            m_currentPiItem = null;
            m_done = false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool MoveNext()
        {
            if (m_done)
                return false;
            QP5S_PI_ITEM* piHandle;
            // With no current item, the first-match call is used; every later step uses the
            // next-match call.
            if (m_currentPiItem == null)
            {
                piHandle = (QP5S_PI_ITEM*)QP5Module.QP5Proc16(5197, m_parentXPathIter.Handle, 0, 0);
            }
            else
            {
                piHandle = (QP5S_PI_ITEM*)QP5Module.QP5Proc16(5198, m_parentXPathIter.Handle, 0, 0);
            }
            // A non-null pointer becomes a new PiItem tied to the list's iterator, and the
            // previous Current is simply replaced, not disposed.
            if (piHandle != null)
            {
                m_currentPiItem = new PiItem(piHandle, m_parentXPathIter);
                return true;
            }
            // A null pointer ends the enumeration, e.g. three matches give true three times and
            // then false on the fourth call.
            m_done = true;
            return false;
        }

        private void ClearReferences()
        {
            m_currentPiItem = null;
            m_parentXPathIter = null;
        }

        /// <summary>
        /// Only drops managed references; the shared XPathIter and the yielded items are not
        /// disposed here.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                m_currentPiItem = null;
                m_parentXPathIter = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
    
#pragma warning restore 1591
