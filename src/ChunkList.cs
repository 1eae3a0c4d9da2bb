using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Quest.QP5
{
    #region ChunkList class
    /*!
     * @brief An ordered sequence of Chunk elements that can be enumerated.
     */
    public class ChunkList : IEnumerable<Chunk>, IDisposable
    {
        /*!
         * A constant that defines how much memory is assumed to be being
         * utilized per instance.
         */
        public static int m_memory_pressure = 1000000;

        #region Message identifiers
        /// <summary>
        /// Each constant selects the engine operation QP5Module.QP5Proc16 performs on a list or
        /// chunk handle, so the values must match the engine's identifiers.
        /// </summary>
        private const int QP5_CL_FREE = 5202;
        private const int QP5_CL_GETPIOPTIONS = 5261;
        private const int QP5_CL_SETPIOPTIONS = 5221;
        private const int QP5_CL_RANGE = 5161;
        private const int CL_GETLANGUAGE = 5233;
        private const int CL_GETCOUNT = 5234;
        private const int QP5_CL_STARTCANCELING = 5026;
        private const int QP5_CL_STOPCANCELING = 5027;
        private const int QP5_LF_FIRSTCHUNK = 5201;
        private const int CK_NEXTCHUNK = 5301;
        #endregion // Message identifiers

        #region Construction
        #region Destruction
        /*!
         * @brief Releases the unmanaged resources used by the ChunkList class.
         */
        private unsafe void DisposeSafeContext()
        {
            // This performs the same release as the disposing branch of Dispose, run from the
            // finalizer. The handle is copied to a local, freed, then cleared, so a later call
            // sees null and frees nothing.
            QP5S_CHUNKLIST * h = m_handle;
            if (h != null)
            {
                // The amount removed is whatever m_memory_pressure holds at this moment, since the
                // field is public and writable.
                QP5Module.QP5Proc16(QP5_CL_FREE, h, 0, 0);
                m_handle = null;
                // Tell the Memory manager about memory we just released.
                GC.RemoveMemoryPressure(m_memory_pressure);
            }
        } // DisposeSafeContext
        #endregion // Destruction
        /*!
         * Constructs with a specified handle.
         * @param handle A handle corresponding to a valid underlying ChunkList object.
         */
        unsafe internal ChunkList(QP5S_CHUNKLIST * handle)
        {
            // The list takes ownership of the handle, which is freed by Dispose or otherwise by
            // the finalizer. A null handle is accepted and makes Disposed true.
            m_handle = handle;
        }
        /*!
         * Constructs with a handle returned as int by the engine.
         */
        unsafe internal ChunkList(int handle) : this((QP5S_CHUNKLIST *)handle)
        {
        }
        #endregion // Construction
        #region Handle
        /*!
         * @property Handle
         * @brief The internal handle.
         */
        public unsafe QP5S_CHUNKLIST * Handle
        {
            get
            {
                return m_handle;
            } // get
        } // Handle (property)
        #endregion // Handle
        #region Properties

        /*!
         * Sets or gets the ParseInfo format version.
         */
        public unsafe ParseInfoVersion ParseInfoVersion
        {
            get
            {
                return (ParseInfoVersion)QP5Module.QP5Proc16(QP5_CL_GETPIOPTIONS, m_handle, 0, 0);
            } // get
            set
            {
                QP5Module.QP5Proc16(QP5_CL_SETPIOPTIONS, m_handle, (int)value, 0);
            } // set
        } // ParseInfoVersion (property)

        /*!
         * @brief Returns a chunklist corresponding to a selected range of
         * chunks.
         * @param offset The zero based offset.
         * @param size The number of chars to include.
         * @return A ChunkList.
         */
        public unsafe ChunkList GetFragmentChunkList (int offset, int size)
        {
            // The returned list owns the fragment handle and frees it on its own Dispose or
            // finalization. offset and size reach the engine unchecked.
            return new ChunkList ((QP5S_CHUNKLIST *) QP5Module.QP5Proc16 (QP5_CL_RANGE, m_handle, offset, size));
        }

        /*!
         * @brief Sets the ParseInfo format version of the chunks contained in the list.
         *
         * Defines the version of ParseInfo that will be produced.
         * Acceptable vales are PIFLAG_VERSION0 and PIFLAG_VERSION1. Default
         * is PIFLAG_VERSION0.
         *
         * @param version The desired ParseInfo version.
         * @return true if the version is set successfully; otherwise false.
         */
        public unsafe bool SetParseInfoVersion(ParseInfoVersion version)
        {
            return QP5Module.QP5Proc16(QP5_CL_SETPIOPTIONS, m_handle, (int)version, 0) != 0;
        } // SetParseInfoVersion
        /*!
         * The tag name of the Formatter used to create this ChunkList (typically SimpleFormatter).
         */
        public String FormatterTag
        {
            get
            {
                // This is always an empty string; the engine is not consulted.
                return "";
            } // get
        } // FormatterTag (property)
        /*!
         * Language of the contents of the set, or single chunk.
         */
        public unsafe Language Language
        {
            get
            {
                return (Language)QP5Module.QP5Proc16(CL_GETLANGUAGE, m_handle, 0, 0);
            } // get
        } // Language
        /*!
         * Number of elements contained in ChunkList.
         */
        public unsafe int Count
        {
            get
            {
                // The value is read from the engine on every access and never cached.
                return QP5Module.QP5Proc16(CL_GETCOUNT, m_handle, 0, 0);
            } // get
        }// Count
        #endregion // Properties

        #region Cancellation

        /*!
         * Prevents further methods on this list from completing until StopCanceling.
         */
        public unsafe void StartCanceling()
        {
            // The engine's result is ignored. Pair each call with StopCanceling, since later
            // methods on this list do not complete until then.
            QP5Module.QP5Proc16(QP5_CL_STARTCANCELING, m_handle, 0, 0);
        } // StartCanceling
        /*!
         * Restores ability for subsequent methods on this list to complete.
         */
        public unsafe void StopCanceling()
        {
            QP5Module.QP5Proc16(QP5_CL_STOPCANCELING, m_handle, 0, 0);
        } // StopCanceling

        #endregion // Cancellation
        #region Disposal
        /*!
         * @brief Returns whether the chunklist's memory handle is null.
         * @return A boolean.
         */
        public unsafe bool Disposed
        {
            get
            {
                // This is also true for a list built from a null handle, such as a fragment for
                // which the engine returned null.
                return m_handle == null;
            } // get
        } // Disposed
        #endregion // Disposal
        #region IEnumerable Members
        /*!
         * Return the Enumerator for this collection.
         */
        public virtual System.Collections.IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        } // GetEnumeratorBase
        /*!
         * Return the Enumerator for this collection.
         */
        System.Collections.IEnumerator 
            System.Collections.IEnumerable.GetEnumerator()
        {
            // Routing through the virtual GetEnumeratorBase lets a derived class's override also
            // serve non-generic enumeration.
            return this.GetEnumeratorBase(); // Just call overriden function
        } // GetEnumerable
        /*!
         * Return the Enumerator for this collection.
         */
        public virtual unsafe IEnumerator<Chunk> GetEnumerator()
        {
            // The enumerator holds this list as well as its handle, which keeps the list
            // reachable, and so unfinalized, while iteration runs.
            return new ChunkListEnumerator(m_handle, this);
        } // GetEnumerator
        #endregion // IEnumerable
        #region ChunkList Enumerator Class
        /*!
         * Chunk enumerator controls iteration over a ChunkList
         */
        private class ChunkListEnumerator : IEnumerator<Chunk>
        {
            // Constructor
            //
            unsafe public ChunkListEnumerator(QP5S_CHUNKLIST * handle, ChunkList parent)
            {
                m_parentChunkList = parent;
                m_chunkListHandle = handle;
                m_currentChunk = null;
                m_nextChunkHandle = null;
            } // ChunkListEnumerator (unsafe constructor)
            #region IEnumerator Members
            /*!
             * Get current chunk.
             */
            object System.Collections.IEnumerator.Current
            {
                get 
                {
                    return Current;
                } // get
            } // Current
            /*!
             * Get current chunk.
             */
            public virtual Chunk Current
            {
                get
                {
                    return m_currentChunk;
                } // get
            } // Current (property)
            /*!
             * Reset iterator to initial position.
             */
            public virtual void Reset()
            {
                // With no current chunk, the next MoveNext starts again from the first chunk, and
                // the read-ahead handle is ignored on that path.
                m_currentChunk = null;
            } // Reset
            /*!
             * Move to next object in the iterator.
             * @return A value indicating whether there are more Items to return.
             */
            unsafe public virtual bool MoveNext()
            {
                QP5S_CHUNK * h;

                // A null current chunk means iteration has not started or was reset.
                if (m_currentChunk == null)
                {
                    // Get first chunk
                    h = (QP5S_CHUNK *)QP5Module.QP5Proc16(QP5_LF_FIRSTCHUNK, m_chunkListHandle, 0, 0);
                    // If empty chunk list
                    if (h == null)
                    {
                        return false; // no more chunks
                    } // If empty chunk list
                } // if no currentChunk
                else
                {
                    // Get next chunk
                    h = m_nextChunkHandle;
                    // This handle was read ahead by the previous MoveNext, and null means the last
                    // chunk has been passed.
                    if (h == null)
                    {
                        return false; // no more chunks
                    } // if
                } // else

                // Each step builds a new Chunk wrapper, so two passes over the list give distinct
                // objects for the same engine chunk.
                Chunk chunk = new Chunk(h, m_parentChunkList);
                m_currentChunk = chunk;
                // Get next chunk
                m_nextChunkHandle = (QP5S_CHUNK *)QP5Module.QP5Proc16(CK_NEXTCHUNK, chunk.Handle, 0, 0);
                return true;

            } // MoveNext

            #endregion // IEnumerator Members
            #region IDisposable Members
            
			/*!
             * Releases resources used by object.
             */
			protected virtual void Dispose(bool disposing) 
			{
                // Only references are dropped; no engine memory is freed and the Chunks handed out
                // are not disposed.
                if (disposing)
                {
                    m_currentChunk = null;
                    m_parentChunkList = null;
                }
			} // Dispose
            /*!
             * Releases resources used by object.
             */
            public void Dispose()
            {
                // The class was dispossed manually
                Dispose(true);
                GC.SuppressFinalize(this);
            } // Dispose
            #endregion
            #region Data members
            unsafe private QP5S_CHUNKLIST * m_chunkListHandle;
            unsafe private QP5S_CHUNK * m_nextChunkHandle;
            private Chunk m_currentChunk;
            private ChunkList m_parentChunkList;

            #endregion // Data members
        } // ChunkListEnumerator Class
        #endregion

        #region IDisposable Members
        // Implementing a dispose method
        //
        /*!
		 * A safe dispose method.
		 */
        [HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose(bool disposing) 
		{
			// true means a caller disposed explicitly; false means the finalizer is running.
			if ( disposing )
			{	// The class was dispossed manually
				QP5S_CHUNKLIST * h = this.m_handle;
				if ( h != null )
				{
					// The handle is cleared right after this call, so a repeated Dispose or the
					// finalizer frees nothing.
					QP5Module.QP5Proc16(QP5_CL_FREE, h, 0, 0);
					m_handle = null;
					// Tell the Memory manager about memory we just released.
					GC.RemoveMemoryPressure(m_memory_pressure);
                } // If
            }
			else
			{	// The class was collected by the garbage collector. So, we must be
				// extra careful to be sure that this method is thread safe (because it
				// could be run in the context of any thread).
				DisposeSafeContext();
			} // else
        } // Dispose

        /*! 
		 *	Releases the resources used by the class.
		 */ 
        public void Dispose()
        {
			Dispose(true);
			// After an explicit free, the finalizer is skipped.
			GC.SuppressFinalize(this);
		} // Dispose
        /*!
         *	Frees the list when it is collected without Dispose.
         */
        ~ChunkList()
        {
            // This frees the engine list when the object is collected without Dispose having been
            // called.
            Dispose(false);
        } // ~ChunkList
        #endregion // IDisposable Members
        #region Data members
        private unsafe QP5S_CHUNKLIST * m_handle;
        #endregion // Data members
    } // ChunkList
    #endregion // ChunkList
} // Quest.QP5 (namespace)
