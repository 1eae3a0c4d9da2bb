/*
 * Checks matching between SQL statements and the diagnostic switches of the shell. Chunks are
 * compared with text or with other chunks under SqlCompareFlag rules. SqlMatchingPieces and
 * SqlMatchingSnippets search a chunk for a pattern chunk, piece or regular expression, returning
 * null when nothing matches or the expression is bad. Further tests cover HTML and RTF tagging,
 * the call trace, runtime checks and probes, and the system-message callback. Every list created
 * is kept until Dispose, so pattern chunks and searched chunks stay in lists that have not been
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quest.QP5;
using Xunit;

namespace ManagedQP5.Tests
{
    public class SearchTests : IDisposable
    {
        private const string Sql = "select a from emp where a = 1 and a = 2";
        private readonly Shell shell;
        /// <summary>
        /// Unlike the other test classes, earlier lists are not disposed when new text is chunked;
        /// they are all released in Dispose.
        /// </summary>
        private readonly List<ChunkList> lists = new List<ChunkList>();

        public SearchTests()
        {
            Shell.Init();
            shell = new Shell(Language.Oracle);
        }

        public void Dispose()
        {
            lists.ForEach(l => l.Dispose());
            shell.Dispose();
        }

        private Chunk Chunk(string text)
        {
            lists.Add(shell.Chunks(text));
            return lists.Last().First();
        }

        // the text of each piece, through an XPath iterator on it
        private static IEnumerable<string> Texts(IEnumerable<Piece> pieces)
        {
            // Each piece yields the value and offset of its own node, for example "a@24"; offsets
            // count from the start of the chunk's text.
            foreach (Piece piece in pieces)
                foreach (PiItem item in new XPathIter(".", piece))
                    yield return item.Value + "@" + item.Offset;
        }

        [Fact]
        public void ComparesWithSqlTextIgnoringConstants()
        {
            Chunk chunk = Chunk("SELECT a FROM emp WHERE id = 1");
            // Case of keywords and identifiers and the values of constants (1 against 42) are
            // ignored. The trailing comment matters unless IgnoreComments is given.
            Assert.True(chunk.ComparesWithSql("select A from EMP where ID = 42 -- x", SqlCompareFlag.IgnoreComments));
            Assert.False(chunk.ComparesWithSql("select A from EMP where ID = 42 -- x", 0));
            Assert.False(chunk.ComparesWithSql("select b from emp where id = 1", SqlCompareFlag.IgnoreComments));
            // A trailing semicolon does not make the statements differ.
            Assert.True(chunk.ComparesWithSql("select a from emp where id = 1;", 0));
        }

        [Fact]
        public void ComparesWithAnotherChunk()
        {
            ChunkList list = shell.Chunks("select a from t where b = 'x'; select A from T where B = 'y'; select a from t where b = 1");
            lists.Add(list);
            Chunk[] c = list.ToArray();
            // The strings 'x' and 'y' count as equal constants, but a number in place of a string
            // does not.
            Assert.True(c[0].ComparesWithSql(c[1], 0));
            Assert.False(c[0].ComparesWithSql(c[2], 0));
        }

        [Fact]
        public void TokenEqualityRules()
        {
            Chunk chunk = Chunk("select \"A\", :p, 'x', 1 /* c */ from t");
            // Bind variable names and the values of literals may differ. The case of a quoted
            // identifier, the kind of literal and the text of a comment may not, and an extra
            // token always breaks the match.
            Assert.True(chunk.ComparesWithSql("SELECT \"A\", :q, 'y', 2 /* c */ FROM T", 0));
            Assert.False(chunk.ComparesWithSql("select \"a\", :p, 'x', 1 /* c */ from t", 0));
            Assert.False(chunk.ComparesWithSql("select \"A\", :p, 1, 1 /* c */ from t", 0));
            Assert.False(chunk.ComparesWithSql("select \"A\", :p, 'x', 1 /* C */ from t", 0));
            Assert.True(chunk.ComparesWithSql("select \"A\", :p, 'x', 1 from t", SqlCompareFlag.IgnoreComments));
            Assert.False(chunk.ComparesWithSql("select \"A\", :p, 'x', 1 from t where", SqlCompareFlag.IgnoreComments));
        }

        [Fact]
        public void MatchingPiecesOfAChunkFindEachPlace()
        {
            Chunk chunk = Chunk(Sql);
            Chunk pattern = Chunk("a = 9");
            // Sql has "a" at index 7 in the select list and at 24 and 34 in the two conditions.
            // The pattern "a = 9" matches both conditions, and each match is reported by its first
            // piece.
            SqlMatchingPieceList found = chunk.SqlMatchingPieces(pattern, SqlSearchFlag.StatementCompare);
            Assert.Equal(new[] { "a@24", "a@34" }, Texts(found).ToArray());
            // The result can be enumerated again with the same outcome, and it can also be stepped
            // by hand after Reset.
            Assert.Equal(new[] { "a@24", "a@34" }, Texts(found).ToArray());
            found.Reset();
            Assert.True(found.MoveNext());
            Assert.Equal(new[] { "a@24" }, Texts(new[] { found.Current }));
            // No match gives null rather than an empty list.
            Assert.Null(chunk.SqlMatchingPieces(Chunk("b = 1"), SqlSearchFlag.StatementCompare));
        }

        [Fact]
        public void MatchingPiecesOfAPieceAndOfARegex()
        {
            Chunk chunk = Chunk(Sql);
            // The regular expression is tried against single pieces, so the select-list "a" at 7
            // matches too.
            Assert.Equal(new[] { "a@7", "a@24", "a@34" }, Texts(chunk.SqlMatchingPieces("^a$", SqlSearchFlag.StatementCompare)));
            // The last piece of "x = 5" is the constant 5, which matches the constants 1 at 28 and
            // 2 at 38.
            Piece one = Chunk("x = 5").Pieces.Last();
            Assert.Equal(new[] { "1@28", "2@38" }, Texts(chunk.SqlMatchingPieces(one, SqlSearchFlag.StatementCompare)));
            Assert.Null(chunk.SqlMatchingPieces("^zz$", SqlSearchFlag.StatementCompare));
        }

        [Fact]
        public void MatchingSnippetsCutTheirTextOutOfTheScript()
        {
            string script = "select 1 from dual;\n" + Sql + " -- a = 3";
            Chunk chunk = shell.Chunks(script).ElementAt(1);
            // With IgnoreComments the "a = 3" inside the comment is skipped; the StatementCompare
            // search below finds it as a third snippet.
            List<Snippet> snippets = chunk.SqlMatchingSnippets("a = [0-9]", SqlSearchFlag.IgnoreComments).ToList();
            Assert.Equal(new[] { "a = 1", "a = 2" }, snippets.Select(s => s.Text));
            Assert.All(snippets, s => Assert.Equal(s.Text, script.Substring(s.Offset, s.Size)));
            Assert.Equal(new[] { 2, 25 }, new[] { snippets[0].Line, snippets[0].Column });
            SqlMatchingSnippetList all = chunk.SqlMatchingSnippets("a = [0-9]", SqlSearchFlag.StatementCompare);
            // Counting twice gives 3 both times, so the snippet list can be enumerated again.
            Assert.Equal(3, all.Count());
            Assert.Equal(3, all.Count());
            all.Reset();
            Assert.True(all.MoveNext());
            Assert.Equal("a = 1", all.Current.Text);
            Assert.Null(chunk.SqlMatchingSnippets("nothing", SqlSearchFlag.StatementCompare));
        }

        [Fact]
        public void ABadRegexGivesNullAndASyntaxError()
        {
            Chunk chunk = Chunk(Sql);
            // Both bad expressions return null, and each leaves a Syntax error message on the
            // chunk, two in all.
            Assert.Null(chunk.SqlMatchingPieces("a(", SqlSearchFlag.StatementCompare));
            Assert.Null(chunk.SqlMatchingSnippets("[", SqlSearchFlag.StatementCompare));
            Assert.Equal(2, chunk.MessageCount);
            Assert.True(chunk.HasErrorMessages);
            Assert.All(chunk.Messages, m => Assert.Equal(MessageType.Syntax, m.Type));
        }

        [Fact]
        public void TagSqlColoursHtmlAndRtf()
        {
            // The text holds a "<", a bind variable and a comment with braces, so both output
            // styles have to escape characters.
            const string sql = "select 'x' from t where n < 1 and m = :p -- {c}\n";
            // HTML wraps each token in a font tag with a colour for its category and escapes "<"
            // as "&lt;".
            string html = shell.TagSql(sql, SqlTaggingStyle.SyntaxColoredHtml);
            Assert.StartsWith("<font color=\"#0000FF\">select</font> <font color=\"#FF0000\">'x'</font>", html);
            Assert.Contains("n &lt; <font color=\"#800080\">1</font>", html);
            Assert.Contains("<font color=\"#808000\">:p</font> <font color=\"#008000\">-- {c}</font>\n", html);
            // RTF switches colours with \cf indices, escapes braces with a backslash and ends each
            // line with \par.
            string rtf = shell.TagSql(sql, SqlTaggingStyle.SyntaxColoredRTF);
            Assert.StartsWith("{\\rtf1", rtf);
            Assert.Contains("\\cf1 select\\cf0  \\cf2 'x'\\cf0 ", rtf);
            Assert.Contains("\\cf5 -- \\{c\\}\\cf0 \\par\n}", rtf);
        }

        [Fact]
        public void TraceWritesALinePerCallAndTheMarks()
        {
            string path = Path.GetTempFileName();
            GC.Collect();
            GC.WaitForPendingFinalizers();  // no dropped list is freed, and traced, while the trace is on
            // Tracing is switched on only around the calls being checked, and the second Language
            // call comes after it is off.
            Shell.Trace(path, true);
            Assert.Equal(Language.Oracle, shell.Language);
            Shell.TraceMark("here");
            Shell.Trace(path, false);
            Assert.Equal(Language.Oracle, shell.Language);
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            // The file must hold exactly three lines: the second records the traced call and the
            // third the mark.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("QP5Proc16(5139,", lines[1]);
            Assert.Equal("mark: here", lines[2]);
        }

        [Fact]
        public void RuntimeCheckLogsRefusedCallsAndProbeCountsObjects()
        {
            string path = Path.GetTempFileName();
            // While the runtime check is on, an unknown request number makes the call return null
            // and is written to the log file.
            Shell.RuntimeCheck(path, true);
            Chunk chunk = Chunk(Sql);
            Assert.Null(chunk.GenericStringLongLong(9999, 0, 0));
            Shell.RuntimeCheck(path, false);
            Assert.Contains("message 9999", File.ReadAllText(path));
            File.Delete(path);
            // The probe report names the Shell count among the objects it counts.
            Assert.Contains("Shell=", Shell.RuntimeProbe());
        }

        [Fact]
        public void SystemMessagesReachTheCallbackUntilReset()
        {
            List<string> got = new List<string>();
            // The callback records the message text, the caption and the type in one string.
            SystemMessageCallbackDelegate callback = (msg, caption, type) => got.Add(msg + "|" + caption + "|" + type);
            Shell.SetSystemMessageCallback(callback);
            Shell.GenerateTestSystemMessage(2);
            // After the reset, message 3 reaches nobody, so only message 2 is recorded.
            Shell.ResetSystemMessageCallback();
            Shell.GenerateTestSystemMessage(3);
            Assert.Equal(new[] { "QP5 test system message|QP5|2" }, got);
            // Keeps the delegate object from being collected before this point, while it may still
            // be called.
            GC.KeepAlive(callback);
        }
    }
}
