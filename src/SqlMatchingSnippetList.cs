#pragma warning disable 1591

namespace Quest.QP5
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Serves as both the list and its own enumerator. Each GetEnumerator call builds a fresh
    /// instance, so two loops over the same list never share a position.
    /// </summary>
    public class SqlMatchingSnippetList : System.Collections.Generic.IEnumerable<Snippet>, System.Collections.Generic.IEnumerator<Snippet>
    {
        private Chunk m_parentChunk; // keeps the chunk, and so its list, alive while its snippets are read
        private Snippet m_firstSnippet;
        private Snippet m_currentSnippet; // null until MoveNext() is called, and again after Reset()

        internal SqlMatchingSnippetList(Snippet first_snippet, Chunk parent)
        {
            m_parentChunk = parent;
            m_firstSnippet = first_snippet;
            m_currentSnippet = null;
        }

        #region IEnumerable methods

        public virtual System.Collections.IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        }

        #endregion

        #region IEnumerator methods

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumeratorBase();
        }

        public virtual System.Collections.Generic.IEnumerator<Snippet> GetEnumerator()
        {
            return new SqlMatchingSnippetList(m_firstSnippet, m_parentChunk);
        }

        object System.Collections.IEnumerator.Current
        {
            get { return this.Current; }
        }

        public virtual Snippet Current
        {
            get { return m_currentSnippet; }
        }

        public virtual void Reset()
        {
            m_currentSnippet = null;
        }

        public virtual unsafe bool MoveNext()
        {
            Snippet currentSnippet = m_currentSnippet;
            // A null current snippet means iteration has not started. A null first snippet makes
            // the list empty.
            if (currentSnippet == null)
            {
                // This is the first time in this iterator that this method has been called.
                m_currentSnippet = m_firstSnippet; // possibly null
                return m_currentSnippet != null;
            }

            // This isn't the first time in this iterator that MoveNext() has been called.
            const int QP5_SN_GETNEXTSNIPPET = 5797;

            // Each later snippet comes from the engine, one per call, starting from the handle of
            // the snippet just returned. A handle of 0 ends the list.
            int next_handle = QP5Module.QP5Proc16(QP5_SN_GETNEXTSNIPPET, currentSnippet.Handle, 0, 0);
            if (next_handle != 0)
            {
                m_currentSnippet = new Snippet(next_handle);
                return true;
            }

            return false; // The iteration has ended; no more snippets to go.
        }

        #endregion IEnumerator methods

        private void ClearReferences()
        {
            m_parentChunk = null;
            m_firstSnippet = null;
            m_currentSnippet = null;

        }

        /// <summary>
        /// Disposing only drops the references, which lets the chunk and its list be collected. No
        /// engine call is made here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_parentChunk = null;
                m_firstSnippet = null;
                m_currentSnippet = null;
            }
        }

        #region IDisposable methods

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion IDisposable methods
    }
}
