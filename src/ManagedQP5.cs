/*
 * Declares the numeric codes and option values used with parse info, plus IParsable, which exposes
 * a chunk of source text with its position and returns its parse info as an XmlDocument, a string,
 * or written to a file handle, each selected by ParseInfoFlag values.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Xml;

namespace Quest.QP5
{
    /// <summary>
    /// Several names share one value, such as Sybase, SybaseTSql and SybaseAse at 50, so converting
    /// 50 back to a name yields only one of them.
    /// </summary>
    public enum Language
    {
        Sybase = 50,
        zOS = 41,
        Udb = 40,
        Teradata = 80,
        Oranames = 12,
        Netezza = 70,
        Ntz = 70,
        Rman = 11,
        PgSQL = 60,
        Watcom = 51,
        SybaseTSql = 50,
        SybaseAse = 50,
        UdbZOS = 41,
        UdbzOS = 41,
        UdbLuw = 40,
        DataHub = 35,
        MySQL = 30,
        Azure = 21,
        TSql = 20,
        Ora = 10,
        Oracle = 10,
    }

    /// <summary>
    /// Each member is a distinct single bit, so members combine with bitwise OR; Odbc | SqlAzure
    /// gives 0x11.
    /// </summary>
    public enum LanguageExtensions
    {
        HostedLanguage = 0x0002,
        ExtDBInternalSyntax = 0x0004,
        SybaseClusteredEnvironment = 0x0020,
        Db2OracleCompatibility = 0x0008,
        HeterogeneousQuery = 0x0040,
        CurlyBracedMethods = 0x0080,
        SqlAzure = 0x0010,
        Obiee = 0x0100,
        Odbc = 0x0001,
    }

    /// <summary>
    /// Nil is zero and every other member is one bit, so Comments | DataTokens is 0x05000000.
    /// </summary>
    public enum ParseInfoFlag
    {
        Nil = 0,

        WithoutNodes = 0x00000020,
        WithoutTokenLocations = 0x00000040,
        WithUndelimitedValues = 0x00000080,

        WithNodeLocations = 0x20000000,

        DataTokens = 0x01000000,
        LanguageTokens = 0x02000000,
        Comments = 0x04000000,
        WithTokenCat = 0x00800000,

        EmbeddedSqlInfo = 0x08000000,
    }

    public enum MessageType
    {
        Syntax = 0x1,
        VersionDependency = 0x2,
        Formatter = 0x3,
        CannotBeParsed = 0x4,
    }

    public enum NewlineStyle
    {
        LF = 0,
        CRLF = 1,
        CR = 2,
    }

    public enum KeywordListStyle
    {
        AllKeywords = 0,
        ReservedKeywordsOnly = 1,
    }

    /// <summary>
    /// The values occupy bits 16 through 19, 0x10000 to 0x80000.
    /// </summary>
    public enum OptGuiExtension
	{
	    SuppressExampleWindow         = 0x0000_0001_0000,
	    AddRecommendationComments     = 0x0000_0002_0000,
		AddCodeReviewOptions          = 0x0000_0004_0000,
		AddProfilerDependencyOptions  = 0x0000_0008_0000,
	}

    public interface IParsable
    {
        string Text { get; }
        string Name { get; }

        ChunkTypes ChunkType { get; }
        ChunkTypes ChunkSubtype { get; }

        int Line { get; }
        int Column { get; }

        int Offset { get; }
        int Size { get; }

        XmlDocument ParseInfo(ParseInfoFlag flags);
        string ParseInfoAsString(ParseInfoFlag flags);
        /// <summary>
        /// The bool result is marshalled as one byte rather than the default four-byte form.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool WriteParseInfoIntoHandle(ParseInfoFlag flags, SafeFileHandle file_handle);
    }
}
