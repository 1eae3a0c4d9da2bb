using System;

namespace Quest.QP5
{
    #region Piece
    /*!
     * @brief A token of a parsed Chunk, as enumerated by PieceList or found by
     * Chunk.SqlMatchingPieces.
     */
    public class Piece
    {
        #region Construction
        /*!
         * Construct from handle.
         * @param handle A handle of a piece.
         * @param parent The Chunk that owns the Piece.
         */
        unsafe internal Piece(QP5S_PIECE * handle, Chunk parent)
        {
            // The Piece keeps a reference to its parent Chunk as well as the raw handle, so the
            // chunk stays reachable by the GC for as long as the piece is.
            m_handle = handle;
            m_parentChunk = parent;
        }
        /*!
         * Construct from a handle returned as int by the engine.
         */
        unsafe internal Piece(int handle, Chunk parent) : this((QP5S_PIECE *)handle, parent)
        {
        }
        #endregion // Construction
        #region Data members
        /// <summary>
        /// This is a raw engine pointer; Piece never releases it and only passes it back to the
        /// engine.
        /// </summary>
        internal unsafe QP5S_PIECE * m_handle;
        internal Chunk m_parentChunk;
        #endregion // Data members
    } // Piece (class)
    #endregion // Piece
} // Quest.QP5 (namespace)
