/*
 * Checks parsing of single chunks and the XML parse information built from them. A helper chunks
 * text with a fresh Shell and returns the first chunk. Tests cover success and failure with their
 * messages, the effect of each ParseInfoFlag on the XML, rebuilding SQL from that XML, output to a
 * file handle, the chunk's state XML and the global indentation switch. Lists are disposed as they
 * are replaced and again when the test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Quest.QP5;
using Xunit;

namespace ManagedQP5.Tests
{
    public class ParseTests : IDisposable
    {
        /// <summary>
        /// Both token kinds together, so that every token appears in the output; most tests start
        /// from this set.
        /// </summary>
        private const ParseInfoFlag AllTokens = ParseInfoFlag.DataTokens | ParseInfoFlag.LanguageTokens;
        private readonly Shell shell;
        private ChunkList list;

        public ParseTests()
        {
            Shell.Init();
            shell = new Shell(Language.Oracle);
        }

        public void Dispose()
        {
            list?.Dispose();
            shell.Dispose();
        }

        private Chunk Chunk(string text)
        {
            list?.Dispose();
            list = shell.Chunks(text);
            return list.First();
        }

        [Fact]
        public void ParsingGoodSqlGivesNoMessages()
        {
            Chunk chunk = Chunk("select a from t where b = 'x'");
            // CanBeParsed reports whether the chunk is a statement kind the parser handles; here
            // it is, and parsing leaves no messages.
            Assert.True(chunk.CanBeParsed);
            Assert.True(chunk.Parse());
            Assert.Equal(0, chunk.MessageCount);
            Assert.False(chunk.HasErrorMessages);
            Assert.Empty(chunk.Messages);
        }

        [Theory]
        [InlineData("select (a from t", "unclosed '(' at line 1, column 8")]
        [InlineData("select a) from t", "unmatched ')' at line 1, column 9")]
        [InlineData("select 'abc from t", "unterminated string at line 1, column 8")]
        [InlineData("select \"abc from t", "unterminated quoted identifier at line 1, column 8")]
        [InlineData("select a\n  /* from t", "unterminated comment at line 2, column 3")]
        public void SyntaxErrorsNameLineAndColumn(string text, string message)
        {
            Chunk chunk = Chunk(text);
            Assert.False(chunk.Parse());
            Assert.True(chunk.HasErrorMessages);
            Message m = Assert.Single(chunk.Messages);
            // Only the end of the text is checked, which leaves room for any prefix before the
            // location.
            Assert.EndsWith(message, m.Text);
            Assert.Equal(Severity.Error, m.Severity);
            Assert.Equal(MessageType.Syntax, m.Type);
        }

        [Fact]
        public void AnUnknownChunkCannotBeParsed()
        {
            // Text the parser does not know cannot be parsed. Parse returns false, but the only
            // message is an Info of type CannotBeParsed, not an error.
            Chunk chunk = Chunk("frobnicate the widgets");
            Assert.False(chunk.CanBeParsed);
            Assert.False(chunk.Parse());
            Assert.False(chunk.HasErrorMessages);
            Message m = Assert.Single(chunk.Messages);
            Assert.Equal(Severity.Info, m.Severity);
            Assert.Equal(MessageType.CannotBeParsed, m.Type);
        }

        [Fact]
        public void AMessageListEnumeratesAgainAfterReset()
        {
            // Two faults, an unclosed "(" and an unterminated string, give two messages.
            Chunk chunk = Chunk("select (a, 'b from t");
            MessageList messages = chunk.Messages;
            Assert.Equal(2, messages.Count);
            // The list is enumerated here through LINQ, and the MoveNext that follows returns
            // false, so this first pass leaves it at its end.
            string[] first = messages.Select(m => m.Text).ToArray();
            Assert.Equal(2, first.Length);
            Assert.False(messages.MoveNext());
            // After Reset, the same texts come back and keep coming back on a further pass.
            messages.Reset();
            Assert.Equal(first, messages.Select(m => m.Text));
            Assert.Equal(first, messages.Select(m => m.Text));
        }

        [Fact]
        public void ParseInfoGivesTokensExpressionsAndComments()
        {
            // The comment does not count as a token. The tokens select, a, ",", "(", b, "+", 1,
            // ")", from and emp give the count of 10.
            Chunk chunk = Chunk("select a, (b + 1) from emp -- c");
            XmlDocument doc = chunk.ParseInfo(AllTokens | ParseInfoFlag.Comments | ParseInfoFlag.WithTokenCat);
            Assert.Equal("33", doc.SelectSingleNode("/PARSEINFO/@version").Value);
            Assert.Equal("Oracle", doc.SelectSingleNode("/PARSEINFO/@language").Value);
            Assert.Equal("Select", doc.SelectSingleNode("/PARSEINFO/CHUNK/@type").Value);
            XmlElement b = (XmlElement)doc.SelectSingleNode("/PARSEINFO/CHUNK/EXPR/TOKEN[2]");
            Assert.Equal("b", b.InnerText);
            // Worked numbers: b is at index 11 of the text, so its column is 12 and its size 1.
            // WithTokenCat adds the cat attribute.
            Assert.Equal(new[] { "identifier", "1", "12", "11", "1" },
                new[] { "cat", "line", "col", "offset", "size" }.Select(a => b.GetAttribute(a)));
            Assert.Equal(10, doc.SelectNodes("//TOKEN").Count);
            Assert.Equal("-- c", doc.SelectSingleNode("/PARSEINFO/CHUNK/COMMENT").InnerText);
            // The rebuilt SQL joins the tokens with single spaces and keeps the comment.
            Assert.Equal("select a , ( b + 1 ) from emp -- c", shell.BuildSqlFromXml(doc.OuterXml));
            Assert.Equal(0, chunk.ParseInfo(ParseInfoFlag.Nil).SelectNodes("//TOKEN").Count);
            // The version set here applies to parse information requested afterwards, which then
            // reports 32.
            Assert.True(chunk.SetParseInfoVersion(ParseInfoVersion.v32));
            Assert.Contains("version=\"32\"", chunk.ParseInfoAsString(ParseInfoFlag.Nil));
            // With comments included, the rebuilt text keeps the block comment and the line break
            // that ends the line comment.
            Assert.Equal("select /* b */ a -- x\nfrom emp",
                shell.BuildSqlFromXml(Chunk("select /* b */ a -- x\nfrom emp").ParseInfoAsString(AllTokens | ParseInfoFlag.Comments)));
        }

        [Fact]
        public void EachParseInfoFlagHasItsEffect()
        {
            // The tokens are select, 'it''s', ",", "Q", from, "(", t and ")". Three of them are
            // data tokens and five are language tokens, eight in all.
            Chunk chunk = Chunk("select 'it''s', \"Q\" from (t)");
            Func<ParseInfoFlag, string, int> count = (flags, xpath) => chunk.ParseInfo(flags).SelectNodes(xpath).Count;
            Assert.Equal(3, count(ParseInfoFlag.DataTokens, "//TOKEN"));
            Assert.Equal(5, count(ParseInfoFlag.LanguageTokens, "//TOKEN"));
            // Without WithTokenCat no token gets a cat attribute, but token locations are written
            // by default unless WithoutTokenLocations is given.
            Assert.Equal(0, count(AllTokens, "//TOKEN/@cat"));
            Assert.Equal(8, count(AllTokens, "//TOKEN/@offset"));
            Assert.Equal(0, count(AllTokens | ParseInfoFlag.WithoutTokenLocations, "//TOKEN/@offset"));
            // Node locations are off by default; WithNodeLocations alone puts them on the CHUNK
            // and on its single EXPR.
            Assert.Equal(0, count(AllTokens, "//CHUNK/@offset | //EXPR/@offset"));
            Assert.Equal(2, count(ParseInfoFlag.WithNodeLocations, "//CHUNK/@offset | //EXPR/@offset"));
            Assert.Equal(1, count(AllTokens, "//EXPR"));
            // WithoutNodes drops the EXPR level, so all eight tokens sit directly under CHUNK.
            Assert.Equal(0, count(AllTokens | ParseInfoFlag.WithoutNodes, "//EXPR"));
            Assert.Equal(8, count(AllTokens | ParseInfoFlag.WithoutNodes, "/PARSEINFO/CHUNK/TOKEN"));
            // An undelimited value has its quotes removed and its doubled quote collapsed.
            Assert.Equal(new[] { "it's", "Q" }, chunk.ParseInfo(AllTokens | ParseInfoFlag.WithUndelimitedValues)
                .SelectNodes("//@undelimited_value").Cast<XmlNode>().Select(n => n.Value));
            // EmbeddedSqlInfo changes nothing for this plain statement.
            Assert.Equal(chunk.ParseInfoAsString(AllTokens), chunk.ParseInfoAsString(AllTokens | ParseInfoFlag.EmbeddedSqlInfo));
            Assert.Equal("Nil", shell.GetParseInfoFlagsAsString(ParseInfoFlag.Nil));
            // The names come back in a fixed order joined by "|", not in the order the flags were
            // written.
            Assert.Equal("WithNodeLocations|DataTokens|Comments",
                shell.GetParseInfoFlagsAsString(ParseInfoFlag.DataTokens | ParseInfoFlag.Comments | ParseInfoFlag.WithNodeLocations));
        }

        [Fact]
        public void ParseInfoIsWrittenIntoAFileHandle()
        {
            Chunk chunk = Chunk("select a from t");
            string path = Path.GetTempFileName();
            // The using statement closes the stream before the file is read back, and the content
            // equals the string form of the same flags.
            using (FileStream file = new FileStream(path, FileMode.Create))
                Assert.True(chunk.WriteParseInfoIntoHandle(AllTokens, file.SafeFileHandle));
            Assert.Equal(chunk.ParseInfoAsString(AllTokens), File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void ChunkXmlShowsTheChunksState()
        {
            // The state XML records the type, the object name, the parsed flag, the message count,
            // the text and one token element for each of drop, table, hr, "." and emp.
            Chunk chunk = Chunk("drop table hr.emp");
            chunk.Parse();
            XmlElement e = chunk.ChunkXml().DocumentElement;
            Assert.Equal(new[] { "DropTable", "hr.emp", "1", "0" }, new[] { "type", "name", "parsed", "messages" }.Select(a => e.GetAttribute(a)));
            Assert.Equal("drop table hr.emp", e.SelectSingleNode("text").InnerText);
            Assert.Equal(5, e.SelectNodes("token").Count);
            Assert.Equal(e.OuterXml, chunk.ChunkXmlAsString());
        }

        [Fact]
        public void IndentXmlSpreadsTheXmlOverLines()
        {
            Chunk chunk = Chunk("select a from t");
            // The indentation switch is global, so it is turned off straight after use to keep the
            // rest of the output on one line.
            Shell.IndentXml(true);
            string indented = chunk.ParseInfoAsString(AllTokens);
            Shell.IndentXml(false);
            Assert.Contains("\n  <CHUNK", indented);
            Assert.DoesNotContain("\n", chunk.ParseInfoAsString(AllTokens));
        }

        [Fact]
        public void BuildSqlFromMalformedXmlGivesEmptyText()
        {
            // XML with an unclosed TOKEN element yields an empty string rather than an exception.
            Assert.Equal("", shell.BuildSqlFromXml("<PARSEINFO><TOKEN>a</PARSEINFO>"));
        }
    }
}
