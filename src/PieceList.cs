using System;
using System.Collections;
using System.Collections.Generic;

namespace Quest.QP5
{
	#region PieceList
    /*!
     * @brief A sequence of Piece objects.
     */
    public class PieceList : IEnumerable<Piece>, IEnumerator<Piece>
    {
        #region Message identifiers
        /// <summary>
        /// The first-piece message takes the chunk handle; the next-piece message takes the current
        /// piece's handle.
        /// </summary>
        private const int QP5_CK_GETFIRSTPIECE = 5330;
        private const int QP5_CK_GETNEXTPIECE = 5701;
        #endregion // Message identifiers
        #region Construction
        /*!
         * Construct from parent Chunk.
         */
        internal PieceList(Chunk parent)
        {
            // A new list starts before the first piece: Current is null and the first MoveNext
            // asks for the chunk's first piece.
            m_parentChunk = parent;
            m_currentPiece = null;
            m_done = false;
        } // PieceList (private constructor)
        #endregion
        #region IEnumerator<Piece> members
        /*!
         * Returns the enumerator.
         * @return An enumerator for this collection.
         */
        public virtual IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        } // GetEnumeratorBase
        /*!
         * Returns the enumerator.
         * @return An enumerator for this collection.
         */
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumeratorBase(); // Just call overriden function
        } // GetEnumerable
        /*!
         * Returns the enumerator.
         * @return An enumerator for this collection.
         */
        public virtual IEnumerator<Piece> GetEnumerator()
        {
            // Each enumeration gets its own PieceList positioned before the first piece, so nested
            // or repeated foreach loops never share position with this object.
            return new PieceList(m_parentChunk); // A new enumerator from the first piece
        } // GetEnumerator
        #endregion // IEnumerable
        #region Properties
        /*!
         * Returns the number of Piece objects in this collection.
         */
        public int Count
        {
            get
            {
                // Count comes from the chunk, not from the enumerator, so it does not depend on
                // how far enumeration has gone.
                return (m_parentChunk.PieceCount);
            } // get
        } // Count (property)
        #endregion
        #region IEnumerator<Piece>
        /*!
         * Returns the element that is currently being pointed to.
         */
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
        public virtual Piece Current
        {
            get
            {
                return m_currentPiece;
            } // get
        } // Current (property)
        /*!
         * Resets the enumerator to the first element in the iterator.
         */
        public virtual void Reset()
        {
            // Set back to start
            m_currentPiece = null;
            // Clearing both fields restores the start state, so the next MoveNext asks for the
            // first piece again.
            m_done = false;
        } // Reset
        /*!
         * Move to next object in the iterator.
         * @return A value indicating whether there are more Items to return.
         */
        public virtual unsafe bool MoveNext()
        {
            // Once the end is reached, this returns false without calling the engine until Reset
            // is called.
            if (m_done) return false;

			QP5S_PIECE*  piece_handle;

            // A null current piece means enumeration has not started, so the chunk's first piece
            // is requested; otherwise the engine steps on from the current piece's handle.
            if (m_currentPiece == null)
                piece_handle = (QP5S_PIECE*)QP5Module.QP5Proc16(QP5_CK_GETFIRSTPIECE, m_parentChunk.Handle, 0, 0);
            else
                piece_handle = (QP5S_PIECE*)QP5Module.QP5Proc16(QP5_CK_GETNEXTPIECE, m_currentPiece.m_handle, 0, 0);

            // A null handle ends the sequence; for a chunk with no pieces, the first MoveNext
            // already returns false.
            if (piece_handle != null)
            {
                m_currentPiece = new Piece(piece_handle, m_parentChunk);
                return true;
            } // If retrieved OK
            else
            {
                // Current reads null after the end.
                m_currentPiece = null;
                m_done = true;
                return false; // No more
            } // Else end of pieces
        } // MoveNext
        #endregion // IEnumerator<Piece>
        #region IDisposable Members
                       
        /*!
         * @brief Releases the unmanaged resources used by this object.
         */
		protected virtual void Dispose(bool disposing) 
		{
            if (disposing)
            {
                // This only drops references; no engine handle is released here.
                this.m_currentPiece	= null;
                this.m_parentChunk	= null;
            }
		}

        /*!
         * @brief Releases the unmanaged resources used by this object.
         */
        public void Dispose()
        {
            // The class was dispossed manually
            Dispose(true);
            GC.SuppressFinalize(this);
        } // Dispose
        #endregion
        #region Data members
        private Chunk m_parentChunk;
        private Piece m_currentPiece;
        private bool m_done;
        #endregion // Data members
    } // PieceList (class)
    #endregion
} // Quest.QP5 (namespace)
