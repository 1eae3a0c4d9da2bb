using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Quest.QP5
{
    #region Message
    /*!
     * @brief A message of the engine: a parse, formatter or XPath message.
     */
    public class Message
    {
        #region Message identifiers
        private const int QP5_MSG_GETTEXT = 5454;
        private const int QP5_MSG_GETSEVERITY = 5455;
        private const int QP5_MSG_GETTYPE = 5456;
        #endregion // Message identifiers
        #region Construction
        /*!
         * Construct from the list handle and the message's index in it.
         */
        internal Message(int list_handle, int index)
        {
            m_listHandle = list_handle;
            m_index = index;
        }
        #endregion // Construction
        #region Properties
        /*!
         * Text of the message.
         */
        public unsafe String Text
        {
            get
            {
                ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_MSG_GETTEXT, m_listHandle, m_index, 0);
                // -1 is the engine's "no text" result; it is never passed to PtrToStringUni.
                if (p == (ushort *)-1)
                {
                    return "";
                } // if
                return Marshal.PtrToStringUni(new IntPtr(p));
            } // get
        } // Text
        /*!
         * Severity of the message.
         */
        public Severity Severity
        {
            get
            {
                return (Severity)QP5Module.QP5Proc16(QP5_MSG_GETSEVERITY, m_listHandle, m_index, 0);
            } // get
        } // Severity
        /*!
         * Type of the message.
         */
        public MessageType Type
        {
            get
            {
                return (MessageType)QP5Module.QP5Proc16(QP5_MSG_GETTYPE, m_listHandle, m_index, 0);
            } // get
        } // Type
        #endregion // Properties
        #region Data members
        private int m_listHandle;
        private int m_index;
        #endregion // Data members
    } // Message (class)
    #endregion // Message
    #region MessageList
    /*!
     * @brief A sequence of Message objects.
     */
    public class MessageList : IEnumerable<Message>, IEnumerator<Message>
    {
        #region Construction
        /*!
         * Construct from the number of messages and the engine's message list handle.
         */
        internal MessageList(int count, int list_handle)
        {
            m_count = count;
            m_listHandle = list_handle;
            // -1 means "before the first message": Current stays null until MoveNext succeeds.
            m_index = -1;
        } // MessageList
        #endregion // Construction
        #region IEnumerable<Message> members
        /*!
         * Returns the enumerator.
         */
        public virtual IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        } // GetEnumeratorBase
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumeratorBase();
        } // GetEnumerable
        /*!
         * Returns the enumerator.
         */
        public virtual IEnumerator<Message> GetEnumerator()
        {
            // Each foreach starts again from the first message, and an enumeration already in
            // progress restarts with it.
            Reset();
            return this;
        } // GetEnumerator
        #endregion // IEnumerable
        #region Properties
        /*!
         * Returns the number of Message objects in this collection.
         */
        public int Count
        {
            get
            {
                return m_count;
            } // get
        } // Count (property)
        #endregion
        #region IEnumerator<Message>
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            } // get
        } // System.Collections.IEnumerator.Current
        /*!
         * Returns the element that is currently being pointed to.
         */
        public virtual Message Current
        {
            get
            {
                return m_currentMessage;
            } // get
        } // Current (property)
        /*!
         * Resets the enumerator to the first element.
         */
        public virtual void Reset()
        {
            m_index = -1;
            m_currentMessage = null;
        } // Reset
        /*!
         * Move to next object in the iterator.
         * @return A value indicating whether there are more Items to return.
         */
        public virtual bool MoveNext()
        {
            // With a count of 3, indices 0, 1 and 2 are produced and the fourth call returns
            // false. A count of 0 ends at once.
            if (m_index + 1 >= m_count)
            {
                m_currentMessage = null;
                return false; // No more
            } // if
            m_index++;
            // A new Message is created on each step. Earlier ones keep working because they hold
            // only the handle and an index.
            m_currentMessage = new Message(m_listHandle, m_index);
            return true;
        } // MoveNext
        #endregion // IEnumerator<Message>
        #region IDisposable Members
        /*!
         * @brief Releases the references held by this object.
         */
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed reference is dropped; no native list is released here.
            if (disposing)
            {
                m_currentMessage = null;
            }
        }
        /*!
         * @brief Releases the references held by this object.
         */
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        } // Dispose
        #endregion
        #region Data members
        private int m_count;
        private int m_listHandle;
        private int m_index;
        private Message m_currentMessage;
        internal Chunk m_parentChunk; // a chunk's messages live as long as the chunk and its list
        #endregion // Data members
    } // MessageList (class)
    #endregion // MessageList
} // Quest.QP5 (namespace)
