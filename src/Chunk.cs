using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Quest.QP5
{
    #region Chunk
    /*!
     * @brief A LogicLine within a ChunkList.
     *
     * Chunk objects are members of ChunkList objects and can be iterated
     * with the enumerator defined by ChunkList. They cannot be instantiated
     * by an application and come into existance through the use methods
     * like ChunkListMethods.Parse and ChunkList.GetFragmentChunkList.
     */
    public class Chunk : IDisposable, IParsable
    {
        #region Message identifiers
        /// <summary>
        /// Each constant selects the operation QP5Module.QP5Proc16 performs on the handle passed
        /// with it. A value must match the engine's own identifier for that request, and the
        /// request decides how the two int parameters and the int result are read.
        /// </summary>
        private const int QP5_CK_CONTFREE = 5305;
        private const int QP5_CK_PARSE = 5336;
        private const int QP5_CK_GETPIOPTIONS = 5260;
        private const int QP5_CK_SETPIOPTIONS = 5312;
        private const int QP5_CK_GETPIOUT = 5313;
        private const int QP5_CK_GETPIOUTFILE = 5271;
        private const int QP5_CK_GETXFORM = 5314;
        private const int QP5_XF_PLAIN = 5051;
        private const int QP5_XF_CASEONLY = 5032;
        private const int QP5_CK_CONTTOXML = 5345;
        private const int CK_COMPARESWITHSQL = 5378;
        private const int CK_COMPARESWITHSQLTEXT = 5374;
        private const int QP5_CK_GETTEXT = 5321;
        private const int QP5_CK_TERMINATORTEXT = 5332;
        private const int QP5_CK_GETCONTENTTYPE = 5315;
        private const int QP5_CK_GETPCONTENT = 5326;
        private const int QP5_CK_GETCONTENTNAME = 5333;
        private const int QP5_CK_GETLANGUAGE = 5324;
        private const int CK_GETLINE = 5341;
        private const int CK_GETCOLUMN = 5342;
        private const int CK_GETOFFSET = 5343;
        private const int CK_GETSIZE = 5344;
        private const int QP5_CK_GETMESSAGECOUNT = 5337;
        private const int QP5_GETMYLIST = 5308;
        private const int QP5_CK_HASERRORMESSAGES = 5425;
        private const int IP_CANBEPARSED = 5397;
        private const int QP5_CK_GETPIECECOUNT = 5331;
        private const int CK_SQLMATCHINGPIECES = 5377;
        private const int CK_SQLMATCHINGPIECES2 = 5376;
        private const int CK_SQLREGEXPMATCH = 5375;
        private const int CK_SQLREGEXPMATCHSNIPPET = 5395;
        private const int PII_VALUEANY = 5197;
        private const int PI_XPATHVALUE = 5131;
        private const int QP5_CK_GETFORMATTEDOFFSET = 5238;
        private const int QP5_CK_GETINPUTOFFSET = 5239;
        #endregion // Message identifiers
        #region Construction
        /*!
         * Construct from handle.
         * @param handle A handle of a LogicLine.
         * @param parent The ChunkList that owns the Chunk.
         */
        unsafe internal Chunk( QP5S_CHUNK * handle, ChunkList parent)
        {
            // Dispose hands this handle to the engine to free, so two Chunk objects wrapping the
            // same handle must not both be disposed.
            m_handle = handle;
            // Holding the parent keeps the owning ChunkList reachable, so its finalizer cannot
            // free the list while this Chunk is still referenced.
            m_parentChunkList = parent;
        }
        #endregion
        #region IParsable Members
        /*!
         * @brief Parses this chunk.
         * @return true if the Chunk was parsed successfully; otherwise false.
         */
        public unsafe bool Parse()
        {
            // Zero from the engine means the parse failed; any other value counts as success.
            return QP5Module.QP5Proc16(QP5_CK_PARSE, m_handle, 0, 0) != 0;
        }
        /*!
         * @brief Sets the ParseInfo format version.
         *
         * Defines the version of ParseInfo that will be produced.
         * Acceptable vales are PIFLAG_VERSION0 and PIFLAG_VERSION1. Default
         * is PIFLAG_VERSION0.
         *
         * @return The current ParseInfo version.
         */
        public unsafe ParseInfoVersion ParseInfoVersion
        {
            get
            {
                // The engine's int is cast straight to the enum, so a value outside
                // ParseInfoVersion's members passes through unchecked.
                return (ParseInfoVersion) QP5Module.QP5Proc16(QP5_CK_GETPIOPTIONS, m_handle, 0, 0);
            } // get
            set
            {
                // The engine's result is dropped here; call SetParseInfoVersion to learn whether
                // the version was accepted.
                QP5Module.QP5Proc16(QP5_CK_SETPIOPTIONS, m_handle, (int)value, 0);
            } // set
        } // ParseInfoVersion (property)
        /*!
         * @brief Sets the ParseInfo format version of the chunk and all the those in the list.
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
            return QP5Module.QP5Proc16(QP5_CK_SETPIOPTIONS, m_handle, (int)version, 0) != 0;
        } // SetParseInfoVersion
        /*!
         * @brief Retrieves ParseInfo associated with this chunk.
         * @param flags Can be used to filter out some ParseInfo Pieces.
         * @return An XmlDocument or null if there is no ParseInfo.
         */
        public virtual unsafe XmlDocument ParseInfo(ParseInfoFlag flags)
        {
            String piString;
            // A result of -1 is the engine's signal that there is no text. Any other value is read
            // as a null-terminated UTF-16 string and copied into a managed string.
            ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_GETPIOUT, m_handle, (int) flags, 0);

            if (p == (ushort *)-1)
            {
                piString = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                piString = Marshal.PtrToStringUni(t);
            } // else

            // An empty result, whether from -1 or a zero-length string, yields null instead of an
            // empty XmlDocument.
            if (piString.Length > 0)
            {
                // Load PI into XmlDocument.
                XmlDocument returnXmlDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch DTDs or other external resources named
                // in the engine's output.
                returnXmlDoc.XmlResolver = null;
                // LoadXml throws XmlException when the text is not well-formed XML, and the
                // exception is not caught here.
                returnXmlDoc.LoadXml(piString);
                return returnXmlDoc;
            } // if
            
            return null;
        } // ParseInfo
        /*!
         * @brief Retrieves ParseInfo using result of a formatting operation.
         * associated with this chunk.
         * @param flags Can be used to filter out some ParseInfo Pieces.
         * @return A string representation of the pi XmlDocument.
         */
        public virtual unsafe string ParseInfoAsString(ParseInfoFlag flags)
        {
            String piString;
            // This is the same request as ParseInfo, but the text is returned without parsing, and
            // -1 becomes an empty string rather than null.
            ushort* p = (ushort*)QP5Module.QP5Proc16(QP5_CK_GETPIOUT, m_handle, (int)flags, 0);

            if (p == (ushort *)-1)
            {
                piString = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                piString = Marshal.PtrToStringUni(t);
            } // else

            return piString;
        } // ParseInfoAsString
        /*!
         * @brief Retrieves ParseInfo using result of a formatting operation.
         * a file streamed.
         * @param flags Can be used to filter out some ParseInfo Pieces.
         * @return true if stream was created successfully; otherwise false.
         */
        public virtual unsafe bool WriteParseInfoIntoHandle(ParseInfoFlag flags, SafeFileHandle file_handle)
        {
            // DangerousGetHandle takes no reference on file_handle, so the caller must keep it
            // open until this call returns. ToInt32 throws OverflowException if the handle value
            // does not fit in 32 bits.
            IntPtr handle = file_handle.DangerousGetHandle();
            return (QP5Module.QP5Proc16(QP5_CK_GETPIOUTFILE, m_handle, (int)flags, handle.ToInt32()) != 0);
        } // WriteParseInfoIntoHandle
        #endregion // IParsable
        #region Formatting Operations
        /*!
         * Formats input text of the Chunk using a specified Formatter's parse
         * chunk list, and return the input text untouched on case changes, but with the
         * specified tags removed.
         * @param formatter The Formatter.
         * @return The formatted text.
         */
        public unsafe string FormattedText(Formatter formatter)
        {
            String xformString;
            // The formatter's handle travels in the first int parameter, and a null formatter
            // throws NullReferenceException before the call.
            ushort* p = (ushort*)QP5Module.QP5Proc16(QP5_CK_GETXFORM, this.m_handle, formatter.Handle, 0);

            if (p == (ushort *)-1)
            {
                xformString = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                xformString = Marshal.PtrToStringUni(t);
            } // else

            return xformString;
        } // FormattedText(Formatter)
        /*!
         * Formats input text of the Chunk using this Formatter's parse chunk
         * list, and return the input text untouched on case changes, but with the
         * specified tags removed.
         * @returns The formatted text.
         * @note This method may be preferable when there are no tags that shouldn't
         * be removed.
         */
        public unsafe string FormattedText()
        {
            String xformString;
            // The plain formatter comes from the engine itself, so this request needs no chunk
            // handle.
            QP5S_FORMATTER * f = (QP5S_FORMATTER *)QP5Module.QP5Proc16(QP5_XF_PLAIN, null, 0, 0);
            // The formatter pointer is passed as an int, in the same slot that
            // FormattedText(Formatter) fills with formatter.Handle.
            ushort* p = (ushort*)QP5Module.QP5Proc16(QP5_CK_GETXFORM, m_handle, (int)f, 0);

            if (p == (ushort *)-1)
            {
                xformString = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                xformString = Marshal.PtrToStringUni(t);
            } // else

            return xformString;
        } // FormattedText()
        /*!
         * Formats input text of the Chunk using the SimpleCaseOnlyFormatter's parse chunk
         * list, and return the input text untouched on case changes, but with the
         * specified tags removed.
         * @returns The formatted text.
         */
        public unsafe string FormattedCaseOnlyText()
        {
            String xformString;
            // This works like FormattedText(), except that the engine supplies its case-only
            // formatter.
            QP5S_FORMATTER * f = (QP5S_FORMATTER *)QP5Module.QP5Proc16(QP5_XF_CASEONLY, null, 0, 0);
            ushort* p = (ushort*)QP5Module.QP5Proc16(QP5_CK_GETXFORM, m_handle, (int)f, 0);

            if (p == (ushort *)-1)
            {
                xformString = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                xformString = Marshal.PtrToStringUni(t);
            } // else

            return xformString;
        } // FormattedCaseOnlyText
        #endregion // Formatting Operations
        #region Xml Operations
        /*!
         * @brief Returns an XML representation of the internal state of a     
         * parsed Chunk.
         *
         * Call this method to trace the results of parsing or formatting to aid in
         * debugging. The output is Xml text.
         * @return An XmlDocument containing the XML that represents the chunk.
         */
        public unsafe XmlDocument ChunkXml()
        {
            String s;
            // -1 means the engine has no XML for this chunk. Like an empty string, it makes
            // ChunkXml return null.
            ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_CONTTOXML, m_handle, 0, 0);

            if (p == (ushort *)-1)
            {
                s = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                s = Marshal.PtrToStringUni(t);
            } // else

            if (s.Length > 0)
            {
                // Load Xml into XmlDocument.
                //
                XmlDocument returnXmlDoc = new XmlDocument();
                returnXmlDoc.XmlResolver = null;
                // As in ParseInfo, malformed text makes LoadXml throw XmlException.
                returnXmlDoc.LoadXml(s);
                return returnXmlDoc;
            } // if

            return null;
        } 
        /*!
         * @brief Returns an XML representation of the internal state of a     
         * parsed Chunk.
         *
         * Call this method to trace the results of parsing or formatting to aid in
         * debugging.The output is Xml text.
         * @return An string containing the XML that represents the chunk.
         */
        public unsafe string ChunkXmlAsString()
        {
            String s;
            // This is the same request as ChunkXml, but the string is returned without parsing, so
            // no XmlException can arise here.
            ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_CONTTOXML, m_handle, 0, 0);

            if (p == (ushort *)-1)
            {
                s = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                s = Marshal.PtrToStringUni(t);
            } // else

            return s;
        } // ChunkXmlAsString
        #endregion // Xml Operations
        #region Comparison
        /*!
         * @brief Compares the variable portions of two Chunks.
         *
         * The two chunks are compared for SQL COALESCING operations.
         * Constant entities in both pages will be ignored.
         * 
         * @param chunk Another chunk.
         * @param flags Controls the comparison behaviour.
         * @returns TRUE if equal.
         */
        public unsafe bool ComparesWithSql(Chunk chunk, SqlCompareFlag flags)
        {
            // The other chunk's handle is narrowed to int for the call, and a null chunk throws
            // NullReferenceException before the engine is reached.
            return (QP5Module.QP5Proc16(CK_COMPARESWITHSQL, m_handle, (int)chunk.m_handle, (int)flags) != 0);
        } // ComparesWithSql(Chunk)
        /*!
         * @brief Compares the variable portions of a Chunk with another.
         *
         * The two chunks are compared for SQL COALESCING operations.
         * Constant entities in the Chunk will be ignored.
         * Chunks other than text type are ignored.
         * 
         * @param text A string.
         * @param flags Controls the comparison behaviour.
         * @returns TRUE if equal.
         */
        public unsafe bool ComparesWithSql(String text, SqlCompareFlag flags)
        {
            // StringToHGlobalUni copies text into a null-terminated unmanaged UTF-16 buffer for
            // the engine.
            IntPtr t = Marshal.StringToHGlobalUni(text);
            ushort * p = (ushort *)t.ToPointer();
            int res = QP5Module.QP5Proc16(CK_COMPARESWITHSQLTEXT, m_handle, p, (int)flags);
            // The buffer is freed as soon as the call returns, so the engine may only read it
            // during the call.
            Marshal.FreeHGlobal(t);
            return (res != 0);
        } // ComparesWithSql(string)
        #endregion
        #region Propeties
        /*!
         * Text value of this Chunk including case and partial case marks.
         */
        public virtual unsafe String Text
        {
            get
            {
                String text;
                // -1 from the engine yields an empty string rather than null.
                ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_GETTEXT, m_handle, 0, 0);

                if (p == (ushort *)-1)
                {
                    text = "";
                } // if
                else
                {
                    IntPtr t = new IntPtr(p);
                    text = Marshal.PtrToStringUni(t);
                } // else

                return text;
            } // get
        } // Text
        /*!
         * Terminator string value of this Chunk.
         * In reality this returns the text between the current chunk and it's
         * successor.
         */
        public unsafe String Terminator
        {
            get
            {
                String text;
                // This is the text after this chunk up to its successor; -1 yields an empty
                // string.
                ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_TERMINATORTEXT, m_handle, 0, 0);

                if (p == (ushort *)-1)
                {
                    text = "";
                } // if
                else
                {
                    IntPtr t = new IntPtr(p);
                    text = Marshal.PtrToStringUni(t);
                } // else

                return text;
            } // get
        } // Terminator
        /*!
         * Content Type of the Chunk.
         */
        public virtual unsafe ChunkTypes ChunkType
        {
            get
            {
                // ChunkType and ContentType issue the same request, but only ChunkType is virtual.
                // A derived class that overrides it leaves ContentType unchanged.
                return (ChunkTypes)QP5Module.QP5Proc16(QP5_CK_GETCONTENTTYPE, m_handle, 0, 0);
            } // get
        } // ContentType
        /*!
         * Content Type of the Chunk.
         */
        public unsafe ChunkTypes ContentType
        {
            get
            {
                return (ChunkTypes)QP5Module.QP5Proc16(QP5_CK_GETCONTENTTYPE, m_handle, 0, 0);
            } // get
        } // ContentType
        /*!
         * Content Subtype of the Chunk.
         */
        public virtual unsafe ChunkTypes ChunkSubtype
        {
            get
            {
                // This uses a different request from ChunkType, though the result is cast to the
                // same ChunkTypes enum.
                return (ChunkTypes)QP5Module.QP5Proc16(QP5_CK_GETPCONTENT, m_handle, 0, 0);
            } // get
        } // ChunkSubtype
        /*!
         * Name of contents.
         */
        public virtual unsafe String Name
        {
            get
            {
                String text;
                ushort * p = (ushort *)QP5Module.QP5Proc16(QP5_CK_GETCONTENTNAME, m_handle, 0, 0);

                if (p == (ushort *)-1)
                {
                    text = "";
                } // if
                else
                {
                    IntPtr t = new IntPtr(p);
                    text = Marshal.PtrToStringUni(t);
                } // else

                return text;
            } // get
        } // Name
        /*!
         * Language of Chunk.
         */
        public unsafe Language Language
        {
            get
            {
                return (Language)QP5Module.QP5Proc16(QP5_CK_GETLANGUAGE, m_handle, 0, 0);
            } // get
        } // Language property
        /*!
         * Line index of chunk.
         */
        public virtual unsafe int Line
        {
            get
            {
                // Line, Column, Offset and Size return raw engine values with no range check or
                // base adjustment here.
                return QP5Module.QP5Proc16(CK_GETLINE, m_handle, 0, 0);
            } // get
        } // Line
        /*!
         * Column index of the chunk.
         */
        public virtual unsafe int Column
        {
            get
            {
                return QP5Module.QP5Proc16(CK_GETCOLUMN, m_handle, 0, 0);
            } // get
        } // Column
        /*!
         * Offset of Chunk from start of the input.
         */
        public virtual unsafe int Offset
        {
            get
            {
                return QP5Module.QP5Proc16(CK_GETOFFSET, m_handle, 0, 0);
            } // get
        } // Offset
        /*!
         * Size of Chunk in number of bytes.
         */
        public virtual unsafe int Size
        {
            get
            {
                return QP5Module.QP5Proc16(CK_GETSIZE, m_handle, 0, 0);
            } // get
        } // Size
        /*!
         * Message associated with this Chunk.
         */
        public unsafe MessageList Messages
        {
            get
            {
                // The count and the list handle are fetched in two separate calls, and every read
                // of Messages builds a new MessageList. Setting m_parentChunk lets the list refer
                // back to this Chunk.
                return new MessageList(
                    QP5Module.QP5Proc16(QP5_CK_GETMESSAGECOUNT, m_handle, 0, 0), 
                    QP5Module.QP5Proc16(QP5_GETMYLIST, m_handle, 0, 0)
                    ) { m_parentChunk = this };
            } // get
        } // Messages
        /*!
         * Number of messages associated with this Chunk.
         */
        public unsafe int MessageCount
        {
            get
            {
                // This is the same request that supplies the count to MessageList in Messages,
                // without building a list.
                return QP5Module.QP5Proc16(QP5_CK_GETMESSAGECOUNT, m_handle, 0, 0);
            } // get
        } // MessageCount
        /*!
         * HasErrorMessages.
         */
        public unsafe bool HasErrorMessages
        {
            get
            {
                // Any nonzero engine result counts as true.
                return (QP5Module.QP5Proc16(QP5_CK_HASERRORMESSAGES, m_handle, 0, 0) != 0);
            } // get
        } // HasErrorMessages
        /*!
         * CanBeParsed.
         */
        public unsafe bool CanBeParsed
        {
            get
            {
                return (QP5Module.QP5Proc16(IP_CANBEPARSED, m_handle, 0, 0) != 0);
            } // get
        } // CanBeParsed
        #endregion // Properties
        #region Piece List Operations

        /*!
         * Number of pieces.
         */
        public unsafe int PieceCount
        {
            get
            {
                // The count comes from the engine, while Pieces below builds a new PieceList on
                // every read.
                return QP5Module.QP5Proc16(QP5_CK_GETPIECECOUNT, m_handle, 0, 0);
            } // get
        } // PieceCount
        /*!
         * PieceList.
         */
        public PieceList Pieces
        {
            get
            {
                return new PieceList(this);
            } // get
        } // Pieces
        #endregion // Piece List Operations
        #region SQL Search Operations
        /*!
         * Finds the next occurrence of a search piece in this Chunk; constants
         * are ignored.
         * @param piece The search term.
         * @param flags Controls how the search is conducted.
         * @return A list of matching pieces, or null if there is no match.
         */
        public unsafe SqlMatchingPieceList SqlMatchingPieces(Piece piece, SqlSearchFlag flags)
        {
            QP5S_PIECE * p;

            // A null result means no match. Otherwise the returned piece seeds the
            // SqlMatchingPieceList, and the piece's handle is narrowed to int for the call.
            p = (QP5S_PIECE *)QP5Module.QP5Proc16(CK_SQLMATCHINGPIECES, m_handle, (int)piece.m_handle, (int)flags);

            // Check for sqlmatchingpieces error
            if (p != null)
            {
                return (new SqlMatchingPieceList(new Piece(p, this)));
            } // if
            return null;
        } // SqlMatchingPieces
        /*!
         *
         * Finds the next occurrence of any part of a chunk text exists in another Chunk. The Chunk
         * except that constant ignored.
         *
         * @param chunk The chunk to find in this Chunk.
         * @param flags Controls how the search is conducted.
         * @return If found then a Piece is returned that contains one of the pieces from
         * the source Chunk. The returned Piece is automatically added to the pieces list
         * owned by the target chunk.
         */
        public unsafe SqlMatchingPieceList SqlMatchingPieces(Chunk chunk, SqlSearchFlag flags)
        {
            QP5S_PIECE * p;

            // This matches the Piece overload, but the search term is another chunk's handle; a
            // null chunk throws NullReferenceException.
            p = (QP5S_PIECE *)QP5Module.QP5Proc16(CK_SQLMATCHINGPIECES2, m_handle, (int)chunk.m_handle, (int)flags);

            // Check for sqlmatchingpieces error
            if (p != null)
            {
                return (new SqlMatchingPieceList(new Piece(p, this)));
            } // if
            return null;
        } // SqlMatchingPieces
        /*!
         * @brief Determines whether the content part of a chunk matches the regular expression in any reachable place.
         * @param text A Regex pattern.
         * @param flags Controls how the search is conducted.
         * @return If an exact match is found the Piece where the match point from the Chunk
         * is copied into an internal temporary piece in the list owned by this chunk. Otherwise null.
         */
        public unsafe SqlMatchingPieceList SqlMatchingPieces(String text, SqlSearchFlag flags)
        {
            Int32 p;
            IntPtr t = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
            ushort * regexpPattern = (ushort *)t.ToPointer();
            // Here the engine returns the matching piece as an Int32 rather than a pointer, and
            // zero means no match.
            p = QP5Module.QP5Proc16(CK_SQLREGEXPMATCH, m_handle, regexpPattern, (int)flags);
            // The pattern buffer is freed right after the call, so the engine may only read it
            // during the call.
            Marshal.FreeHGlobal(t);

            // Check for sqlmatchingpieces error
            if (p != 0)
            {
                return (new SqlMatchingPieceList(new Piece(p, this)));
            } // if
            return null;
        } // SqlMatchingPieces
        /*!
         * @brief Determines whether the content part of a chunk matches the regular expression in any reachable place.
         * @param text A Regex pattern.
         * @param flags Controls how the search is conducted.
         * @return If an exact match is found the snippet where the match is copied into an internal temporary snippet in the list owned by this chunk. Otherwise null.
         */
        public unsafe SqlMatchingSnippetList SqlMatchingSnippets(String text, SqlSearchFlag flags)
        {
            Int32 u;
            IntPtr t = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
            ushort * regexpPattern = (ushort *)t.ToPointer();
            // This follows the same pattern as the regex piece search; a nonzero result is wrapped
            // as a Snippet and the list is tied to this Chunk.
            u = QP5Module.QP5Proc16(CK_SQLREGEXPMATCHSNIPPET, m_handle, regexpPattern, (int)flags);
            Marshal.FreeHGlobal(t);

            // Check for sqlmatchingpieces error
            if (u != 0)
            {
                return (new SqlMatchingSnippetList(new Snippet(u), this));
            } // if
            return null;
        } // SqlMatchingSnippets

        #endregion // SQL Search Operations
        #region XPath Querying Operations
        /*!
         * @brief Selects a single item based on a result of a previous
         * XPath operation.
         * @param XPathObj A result of another XPath operation created outside the current chunk.
         * @return A PiItem object.
         */
        public unsafe PiItem SelectSingleItem(XPathObj XPathObj)
        {
            // A fresh iterator bound to this chunk is built on each call and handed to PiItem
            // together with the engine's value.
            XPathIter iter = new XPathIter(XPathObj, this);
            return new PiItem(QP5Module.QP5Proc16(PII_VALUEANY, iter.Handle, 0, 0), iter);
        } // SelectSingleItem
        /*!
         * @brief Selects a single item using a xpath.
         * @param XPathExpr An XPath expression.
         * @return A PiItem object.
         */
        public unsafe PiItem SelectSingleItem(String XPathExpr)
        {
            XPathIter iter = new XPathIter(XPathExpr, this);
            return new PiItem(QP5Module.QP5Proc16(PII_VALUEANY, iter.Handle, 0, 0), iter);
        } // SelectSingleItem
        /*!
         * @brief Selects a Pi item given an Xpath then returns its stringvalue.
         * @param XPathExpr An XPath expression.
         * @return A string value.
         */
        public unsafe String SelectSingleItemStringValue(String XPathExpr)
        {
            IntPtr t = Marshal.StringToHGlobalUni(XPathExpr);
            ushort * p = (ushort *)t.ToPointer();
            // p is reused for the engine's answer, while t still holds the XPath buffer so it can
            // be freed afterwards.
            p = (ushort *)QP5Module.QP5Proc16(PI_XPATHVALUE, m_handle, p, 0);
            Marshal.FreeHGlobal(t);
            String desc;
            // -1 from the engine yields an empty string.
            if (p == (ushort *)-1)
            {
                desc = "";
            } // if
            else
            {
                IntPtr s = new IntPtr(p);
                desc = Marshal.PtrToStringUni(s);
            } // else

            return desc;
        } // SelectSingleItem
        /*!
         * @brief Returns an item list containing the result of an xpath selection
         * operation.
         * @param XPathObj A result of another XPath operation created outside the current chunk.
         * @return A PiItemList. Never null, but may be empty.
         */
        public PiItemList SelectItems(XPathObj XPathObj)
        {
            // Each call builds a new XPathIter bound to this chunk, and nothing is cached between
            // calls.
            return new PiItemList(new XPathIter(XPathObj, this));
        } // SelectItems
        /*!
         * @brief Returns an item list containing the result of an xpath selection.
         * @param XPathExpr An XPath expression.
         * @return A PiItemList.
         */
        public PiItemList SelectItems(String XPathExpr)
        {
            return new PiItemList(new XPathIter(XPathExpr, this));
        } // SelectItems
        /*!
         * @brief Retrieves all children of the current chunk's ParseInfo node.
         * @return A PiItemList. Never null, but may be empty.
         */
        public PiItemList Children()
        {
            // Children and Attributes use the predefined XPathObj selections rather than an
            // expression string.
            return new PiItemList(new XPathIter(XPathObj.XPathObject4Children, this));
        } // Children
        /*!
         * @brief Retrieves all attributes of the current chunk's ParseInfo node.
         * @return A PiItemList. Never null, but may be empty.
         */
        public PiItemList Attributes()
        {
            return new PiItemList(new XPathIter(XPathObj.XPathObject4Attributes, this));
        } // Attributes
        /*!
         * @brief Retrieves an XPathIter for iterating over a selection defined
         * by an XPathObj. The iterator is typically used to implement lazy
         * evaluation on selection results. Complements methods like SelectItems. that
         * return all results at once.
         * @param XPathObj A result of another XPath operation created outside the current chunk.
         * @return An XPath Iter that can be used to iterate over the results of a selection operation.
         */
        public XPathIter CreateXPathIterator(XPathObj XPathObj)
        {
            return new XPathIter(XPathObj, this);
        } // CreateXPathIterator
        /*!
         * @brief Retrieves an XPathIter for iterating over a selection defined
         * by an XPath. The iterator is typically used to implement lazy
         * evaluation on selection results. Complements methods like SelectItems. that
         * return all results at once.
         * @param XPathExpr A result of another XPath expression created in place.
         * @return An XPath Iter that can be used to iterate over the results of a selection operation.
         */
        public XPathIter CreateXPathIterator(String XPathExpr)
        {
            return new XPathIter(XPathExpr, this);
        } // CreateXPathIterator

        #endregion // XPath Querying Operations
        #region Miscellaneous Operations
        #endregion // Miscellaneous Operations
        #region Handle
        /*!
         * @brief Returns the internal handle.
         *
         * The internal handle is intended for use only by the class methods.
         */
        public unsafe QP5S_CHUNK * Handle
        {
            get
            {
                return m_handle;
            } // get
        } // Handle
        /*!
         * @brief A utility function for a number of commands.
         *
         * Returns a string derived from a method that takes two integer parameters. 
         * Param1 and param2 meaning will vary by command.
         * @param message           A Chunk message obtainable in the Chunk class. 
         * @param param1            An applicable parm.
         * @param param2            An applicable parm.
         */
        public unsafe String GenericStringLongLong(int message, int param1, int param2)
        {
            // The result is always read as a UTF-16 string pointer, so message must be a request
            // that returns one. -1 becomes an empty string.
            ushort * p = (ushort *)QP5Module.QP5Proc16(message, m_handle, param1, param2);
            String desc;
            if (p == (ushort *)-1)
            {
                desc = "";
            } // if
            else
            {
                IntPtr t = new IntPtr(p);
                desc = Marshal.PtrToStringUni(t);
            } // else

            return desc;
        } // GenericStringLongLong
        #endregion // Handle
        #region Utility Operations
        /*!
         * @brief Get the input index without tag fromthe formatted index with tag.
         *
         * @param offset The zero based index
         */
        public unsafe int GetOffsetInput2Formatted (int offset)
        {
			// The offset goes to the engine unchanged, and the engine's mapped offset comes back
			// with no range check.
			return QP5Module.QP5Proc16(QP5_CK_GETFORMATTEDOFFSET, this.m_handle, offset, 0);
		} // GetOffsetInput2Formatted

        /*!
         * @brief Get the formatted index with tag from the input index without tag.
         *
         * @param offset The zero based index
         */
        public unsafe int GetOffsetFormatted2Input (int offset)
        {
			return QP5Module.QP5Proc16(QP5_CK_GETINPUTOFFSET, this.m_handle, offset, 0);
		} // GetOffsetFormatted2Input

        #endregion // Utility Operations
        #region IDisposable Support
        /*!
         * @brief Releases the unmanaged resources used by this object.
         */
        protected virtual unsafe void Dispose(bool disposing)
        {
            // Chunk has no finalizer, so the engine chunk is freed only through an explicit
            // Dispose(); Dispose(false) does nothing.
            if (disposing)
            {
                QP5S_CHUNK * h = this.m_handle;
                if (h != null)
                {
                    QP5Module.QP5Proc16(QP5_CK_CONTFREE, h, 0, 0);
                    // Clearing the handle makes a second Dispose on this object free nothing.
                    m_handle = null;
                }
            }
        } // Dispose
        /*!
         * @brief Releases the unmanaged resources used by this object.
         */
        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize has an effect only if a derived class adds a finalizer.
            GC.SuppressFinalize(this);
        } // Dispose
        #endregion // IDisposable Support
        #region Data members
        private unsafe QP5S_CHUNK * m_handle;
        private ChunkList m_parentChunkList;
        #endregion // Data members
    } // Chunk (class)
    #endregion // Chunk class
} // Quest.QP5 (namespace)
