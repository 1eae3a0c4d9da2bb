/*
 * Tests how Shell.Chunks splits SQL into a ChunkList of Chunk objects: types, names, positions and
 * terminators, the shell settings that change tokenizing and splitting, fragment lists, canceling,
 * and the lifetime of engine lists. Each test gets a fresh Oracle Shell from the constructor, so
 * settings a test changes do not reach the next test. Texts and Cats read chunk texts and token
 * categories, and LiveLists counts live engine lists after forcing collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Quest.QP5;
using Xunit;

namespace ManagedQP5.Tests
{
    public class ChunkingTests : IDisposable
    {
        /// <summary>
        /// Four statements: a select with a ';' inside a string literal, a line comment before an
        /// insert, a PL/SQL block closed by 'END;' plus a '/' line, and a view with no terminator
        /// at all.
        /// </summary>
        internal const string Script =
            "select a, b from emp where x = 'a;b';\n" +
            "-- note\n" +
            "insert into t values (1);\n" +
            "BEGIN\n" +
            "  null;\n" +
            "END;\n" +
            "/\n" +
            "create or replace view hr.v as select 1 from dual\n";

        private readonly Shell shell;

        public ChunkingTests()
        {
            Shell.Init();
            shell = new Shell(Language.Oracle);
        }

        public void Dispose()
        {
            shell.Dispose();
        }

        private string[] Texts(string text)
        {
            using (ChunkList list = shell.Chunks(text))
                return list.Select(c => c.Text).ToArray();
        }

        // the categories of a chunk's tokens, from its chunk XML
        internal static string[] Cats(Chunk chunk)
        {
            // The XPath selects the cat attribute of every token element in document order, so
            // index i is the category of the chunk's i-th token.
            return chunk.ChunkXml().SelectNodes("//token/@cat").Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        [Fact]
        public void SplitsAScriptIntoTypedChunks()
        {
            using (ChunkList list = shell.Chunks(Script))
            {
                // The script gives only four chunks, because neither the ';' inside 'a;b' nor the
                // '/' after the block starts a new one.
                Assert.Equal(4, list.Count);
                Assert.Equal(Language.Oracle, list.Language);
                Chunk[] c = list.ToArray();
                Assert.Equal(new[] { ChunkTypes.Select, ChunkTypes.Insert, ChunkTypes.Block, ChunkTypes.CreateView },
                    c.Select(x => x.ChunkType));
                Assert.Equal(c.Select(x => x.ChunkType), c.Select(x => x.ContentType));
                Assert.Equal(c.Select(x => x.ChunkType), c.Select(x => x.ChunkSubtype));
                // Line and column are 1-based, while Offset is a 0-based character index into the
                // script.
                Assert.Equal(new[] { 1, 1, 0 }, new[] { c[0].Line, c[0].Column, c[0].Offset });
                Assert.Equal("select a, b from emp where x = 'a;b'", c[0].Text);
                Assert.StartsWith("-- note\ninsert", c[1].Text);
                // The block's inner 'null;' stays in its text, while the closing ';' and the '/'
                // line go to Terminator.
                Assert.Equal("BEGIN\n  null;\nEND", c[2].Text);
                Assert.Equal(";\n/\n", c[2].Terminator);
                Assert.Equal(new[] { "", "", "", "hr.v" }, c.Select(x => x.Name));
                Assert.Equal(new[] { 8, 1 }, new[] { c[3].Line, c[3].Column });
                // Offset and Size index the original string: for the insert, which begins with its
                // comment line, Substring(38, 32) is exactly its text.
                Assert.All(c, x => Assert.Equal(x.Text, Script.Substring(x.Offset, x.Size)));
                Assert.All(c, x => Assert.Equal(Language.Oracle, x.Language));
            }
        }

        [Fact]
        public void SplitsAFileAndGivesNullForAMissingOne()
        {
            string path = Path.GetTempFileName();
            // The file is written with a UTF-8 byte order mark and a non-ASCII character, and the
            // character must come back unchanged in the chunk text.
            File.WriteAllText(path, "select 1 from dual; select 'é' from dual", new UTF8Encoding(true));
            using (ChunkList list = shell.Chunks(new FileInfo(path)))
                Assert.Equal(new[] { "select 1 from dual", "select 'é' from dual" }, list.Select(c => c.Text));
            File.Delete(path);
            Assert.Null(shell.Chunks(new FileInfo(path)));
        }

        [Fact]
        public void AnEmptyScriptGivesAnEmptyList()
        {
            using (ChunkList list = shell.Chunks(""))
            {
                Assert.Equal(0, list.Count);
                Assert.Empty(list);
            }
        }

        [Fact]
        public void ParseInfoVersionIsSetOnShellListAndChunks()
        {
            using (ChunkList list = shell.Chunks("select 1 from dual; select 2 from dual", ParseInfoVersion.v32))
            {
                Assert.Equal(ParseInfoVersion.v32, list.ParseInfoVersion);
                Assert.All(list, c => Assert.Equal(ParseInfoVersion.v32, c.ParseInfoVersion));
                // Setting the version on the list returns true and changes every chunk already in
                // the list.
                Assert.True(list.SetParseInfoVersion(ParseInfoVersion.v33));
                Assert.All(list, c => Assert.Equal(ParseInfoVersion.v33, c.ParseInfoVersion));
                Assert.False(list.SetParseInfoVersion((ParseInfoVersion)7));
                Assert.Equal(ParseInfoVersion.v33, list.ParseInfoVersion);
            }
            Assert.True(shell.SetParseInfoVersion(ParseInfoVersion.v32));
            Assert.False(shell.SetParseInfoVersion((ParseInfoVersion)7));
            using (ChunkList list = shell.Chunks("select 1 from dual"))
                Assert.Equal(ParseInfoVersion.v32, list.First().ParseInfoVersion);
        }

        [Fact]
        public void FragmentListHoldsTheChunksThatOverlapTheRange()
        {
            using (ChunkList list = shell.Chunks(Script))
            {
                Chunk insert = list.ElementAt(1), block = list.ElementAt(2);
                // With the insert at offset 38 and size 32, this range is offset 41, length 1,
                // which lies inside the insert only.
                using (ChunkList one = list.GetFragmentChunkList(insert.Offset + 3, 1))
                    Assert.Equal(new[] { insert.Text }, one.Select(c => c.Text));
                // Start 38+32-1 = 69 and length 72-38-32+2 = 4 cover the insert's last character
                // through the block's first, at 72, so both chunks overlap the range.
                using (ChunkList two = list.GetFragmentChunkList(insert.Offset + insert.Size - 1, block.Offset - insert.Offset - insert.Size + 2))
                    Assert.Equal(new[] { ChunkTypes.Insert, ChunkTypes.Block }, two.Select(c => c.ChunkType));
                // Offset 70 is the ';' after the insert, which belongs to neither chunk's text, so
                // the fragment list is empty.
                using (ChunkList none = list.GetFragmentChunkList(insert.Offset + insert.Size, 1))
                    Assert.Equal(0, none.Count);
                Assert.Equal(4, list.Count);
            }
        }

        [Fact]
        public void CancelingStopsParsingAndFormattingUntilStopped()
        {
            using (ChunkList list = shell.Chunks("select 1 from dual"))
            {
                Chunk chunk = list.First();
                list.StartCanceling();
                // While the list is canceling, Parse fails, and formatting and parse info give
                // empty strings even for a chunk taken before the call.
                Assert.False(chunk.Parse());
                Assert.Equal("", chunk.FormattedText());
                Assert.Equal("", chunk.ParseInfoAsString(ParseInfoFlag.DataTokens));
                list.StopCanceling();
                Assert.True(chunk.Parse());
                Assert.Equal("SELECT 1\nFROM dual", chunk.FormattedText());
            }
        }

        [Fact]
        public void DisposingAListMarksItDisposed()
        {
            ChunkList list = shell.Chunks("select 1 from dual");
            Assert.False(list.Disposed);
            list.Dispose();
            Assert.True(list.Disposed);
            // a list that is dropped without Dispose is freed when it is collected
            int live = LiveLists();
            ((Action)(() => shell.Chunks("select 1 from dual").GetFragmentChunkList(0, 1)))();
            Assert.Equal(live, LiveLists());
            // but not while the messages or the snippets of one of its chunks are held
            MessageList messages = ((Func<MessageList>)(() => shell.Chunks("select (1 from dual").First().Messages))();
            SqlMatchingSnippetList snippets = ((Func<SqlMatchingSnippetList>)(() =>
                shell.Chunks("select 1 from dual").First().SqlMatchingSnippets("dual", SqlSearchFlag.StatementCompare)))();
            Assert.Equal(live + 2, LiveLists());
            Assert.StartsWith("Syntax error: unclosed '('", messages.Single().Text);
            Assert.Equal("dual", snippets.Single().Text);
        }

        // the engine's live chunk lists, once every dropped list has been collected
        private static int LiveLists()
        {
            // Collect, then wait for finalizers, so every dropped list has been released before
            // the engine is probed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // RuntimeProbe returns a text report; the regex takes the number after ' List=', and a
            // report without that entry counts as 0.
            Match m = Regex.Match(Shell.RuntimeProbe(), " List=([0-9]+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        [Fact]
        public void TerminatorInsideStringsCommentsAndParenthesesDoesNotSplit()
        {
            // The ';' inside a string, a block comment, parentheses and a line comment does not
            // split; TrimEnd drops the newline after '-- ;' because chunk text loses trailing
            // whitespace.
            Assert.Equal(new[] { "select ';' /* ; */ from t where f(1;2) -- ;\n", "select 2" }.Select(s => s.TrimEnd()),
                Texts("select ';' /* ; */ from t where f(1;2) -- ;\n; select 2"));
        }

        [Fact]
        public void ChangedTerminatorSplitsInstead()
        {
            // With '$$' as terminator a plain ';' no longer ends a chunk, so 'select 2; select 3'
            // stays together.
            shell.ChunkTerminator = "$$";
            Assert.Equal(new[] { "select 1", "select 2; select 3" }, Texts("select 1 $$ select 2; select 3"));
        }

        [Fact]
        public void WhitespaceIsTrimmedUnlessKept()
        {
            const string text = "  select 1  ;\n\n select 2 ";
            Assert.Equal(new[] { "select 1", "select 2" }, Texts(text));
            shell.KeepAllWhitespaceInChunkText = true;
            using (ChunkList list = shell.Chunks(text))
            {
                Assert.Equal(new[] { "  select 1  ", "\n\n select 2 " }, list.Select(c => c.Text));
                // Kept whitespace also moves the offsets: '  select 1  ' spans 0 to 11 and the ';'
                // sits at 12, so the second chunk starts at 13.
                Assert.Equal(new[] { 0, 13 }, list.Select(c => c.Offset));
            }
        }

        [Fact]
        public void CommentedTerminatorEndsAChunkWhenEnabled()
        {
            const string text = "select 1\n-- ;\nselect 2";
            Assert.Single(Texts(text));
            shell.CommentedTerminatorEnabled = true;
            Assert.Equal(new[] { "select 1", "select 2" }, Texts(text));
        }

        [Fact]
        public void BlocksKeepTheirTerminatorsAndASlashLineEndsAChunk()
        {
            Assert.Single(Texts("begin if x then y; end if; loop z; end loop; end;"));
            // A CASE ... END inside a query does not open a block, so the ';' after it still
            // splits.
            Assert.Equal(2, Texts("select case when a then 1 end from t; select 2").Length);
            Assert.Equal(new[] { "select 1 from dual", "select 2 from dual" }, Texts("select 1 from dual\n/\nselect 2 from dual"));
            Assert.Equal(new[] { "select 4 / 2 from dual" }, Texts("select 4 / 2 from dual"));
        }

        [Fact]
        public void MySqlQuotesAndHashCommentsFollowTheSettings()
        {
            using (Shell mysql = new Shell(Language.MySQL))
            {
                // In MySQL a double-quoted value is a string and '#' starts a comment by default,
                // so neither ';' in this text splits it.
                const string text = "select \"a;b\" from t # c;\nwhere x = 1";
                using (ChunkList list = mysql.Chunks(text))
                {
                    Assert.Equal(1, list.Count);
                    Assert.Equal(new[] { "keyword", "string", "keyword", "identifier", "comment" }, Cats(list.First()).Take(5));
                }
                mysql.MySqlAnsiQuotes = true;
                using (ChunkList list = mysql.Chunks(text))
                    Assert.Equal("quoted identifier", Cats(list.First())[1]);
            }
            Assert.Equal(2, Texts("select 1 # c;\nfrom t").Length);
        }

        [Fact]
        public void StringDelimiterParameterPrefixAndDecimalCommaChangeTokens()
        {
            // Under default Oracle settings '1,5' is two numbers around a comma, ':p' is a
            // parameter, '@q' is an operator and an identifier, and a double-quoted name is a
            // quoted identifier.
            using (ChunkList list = shell.Chunks("select 1,5, :p, @q, \"s\" from t"))
                Assert.Equal(new[] { "keyword", "number", "punctuation", "number", "punctuation", "parameter", "punctuation",
                    "operator", "identifier", "punctuation", "quoted identifier" }, Cats(list.First()).Take(11));
            // After these settings '1,5' is one number, ':p' becomes an operator and an
            // identifier, '@q' becomes the parameter and the double-quoted text a string.
            shell.DecimalPointIsComma = true;
            shell.ParameterPrefix = "@";
            shell.StringDelimiter = "\"";
            using (ChunkList list = shell.Chunks("select 1,5, :p, @q, \"s\" from t"))
                Assert.Equal(new[] { "keyword", "number", "punctuation", "operator", "identifier", "punctuation",
                    "parameter", "punctuation", "string" }, Cats(list.First()).Take(9));
        }

        [Fact]
        public void BatchesSplitAtLinesMatchingTheExpression()
        {
            const string text = "select 1; select 2\ngo\nupdate t set a = 1";
            using (Shell tsql = new Shell(Language.TSql))
            {
                tsql.UserBatchRegexp = "GO";
                tsql.BatchChunkTypeIsBatch = true;
                using (ChunkList list = tsql.Chunks(text))
                {
                    // Within a batch the ';' does not split, so the first batch holds both selects
                    // and the 'go' line becomes its terminator.
                    Assert.Equal(new[] { "select 1; select 2", "update t set a = 1" }, list.Select(c => c.Text));
                    Assert.Equal(new[] { ChunkTypes.Batch, ChunkTypes.Batch }, list.Select(c => c.ChunkType));
                    Assert.Equal(new[] { ChunkTypes.Select, ChunkTypes.Update }, list.Select(c => c.ChunkSubtype));
                    Assert.Equal("\ngo\n", list.First().Terminator);
                }
                tsql.BatchChunkTypeIsTopItem = true;
                using (ChunkList list = tsql.Chunks(text))
                    Assert.Equal(new[] { ChunkTypes.Select, ChunkTypes.Update }, list.Select(c => c.ChunkType));
                using (ChunkList list = tsql.Chunks("select 'x\ngo\ny' from t"))
                    Assert.Equal(1, list.Count);
            }
        }

        [Fact]
        public void ChunkTypesAndNamesComeFromTheLeadingKeywords()
        {
            using (ChunkList list = shell.Chunks("create package body pk.b is end; drop table \"T\"; with x as (select 1 from dual) select * from x; " +
                "/* only */; frobnicate the widgets; truncate table t"))
            {
                Assert.Equal(new[] { ChunkTypes.CreatePackageBody, ChunkTypes.DropTable, ChunkTypes.Select, ChunkTypes.BlockComment,
                    ChunkTypes.Unknown, ChunkTypes.TruncateTable }, list.Select(c => c.ChunkType));
                Assert.Equal(new[] { "pk.b", "\"T\"", "", "", "", "t" }, list.Select(c => c.Name));
            }
        }

        [Fact]
        public void CataloguesNameTheChunkTypesAndKeywords()
        {
            var types = shell.SupportedChunkTypes;
            Assert.Equal("Select", types[ChunkTypes.Select]);
            Assert.Equal("Batch", types[ChunkTypes.Batch]);
            Assert.Equal(types.Keys, shell.SupportedFriendlyChunkTypes.Keys);
            Assert.Equal("Create View", shell.SupportedFriendlyChunkTypes[ChunkTypes.CreateView]);
            // Name lookup ignores case ('createview'); an unknown name gives 0 and an unknown id
            // the empty string.
            Assert.Equal(73, Shell.GetChunkTypeIdByString("createview"));
            Assert.Equal(0, Shell.GetChunkTypeIdByString("NoSuchType"));
            Assert.Equal("CreateView", Shell.GetChunkTypeStringById(73));
            Assert.Equal("Create View", Shell.GetChunkTypeFriendlyStringById(73));
            Assert.Equal("", Shell.GetChunkTypeStringById(9999));
            string[] all = shell.GetKeywordList(KeywordListStyle.AllKeywords).Split('\n');
            string[] reserved = shell.GetKeywordList(KeywordListStyle.ReservedKeywordsOnly).Split('\n');
            Assert.Contains("SELECT", reserved);
            Assert.Contains("LOOP", all);
            Assert.DoesNotContain("LOOP", reserved);
        }

        [Fact]
        public void PassThroughsReachTheEngine()
        {
            using (ChunkList list = shell.Chunks("select 1 from dual"))
            {
                Chunk chunk = list.First();
                // The generic entry points pass a numeric code to the engine; each assertion pins
                // the result this test sees for one code, and an unknown code gives null.
                Assert.Equal(chunk.Text, chunk.GenericStringLongLong(5321, 0, 0));
                Assert.Null(chunk.GenericStringLongLong(9999, 0, 0));
                Shell.Experimental(5056, 1, 0);
                Assert.Contains("\n", chunk.ParseInfoAsString(ParseInfoFlag.DataTokens));
                // Shell.Experimental is static, so the setting is turned off again before the test
                // ends and later tests are not affected.
                Shell.Experimental(5056, 0, 0);
                Assert.DoesNotContain("\n", chunk.ParseInfoAsString(ParseInfoFlag.DataTokens));
                Formatter builtin = Shell.FormatterExperimental(5051, "", 0);
                Assert.Equal("SELECT 1\nFROM dual", chunk.FormattedText(builtin));
                Assert.Equal(Shell.ProductVersion, builtin.FormatterExperimental(5003, 0, 0));
                Assert.True(builtin.FormatterExperimental(5032, "", 0).IsValid());
                using (XPathIter iter = chunk.CreateXPathIterator("*"))
                    Assert.Equal(Shell.ProductVersion, iter.GenericInternal(5003, "", 0));
            }
        }

        [Fact]
        public void ExampleProgramPrintsEachChunk()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, Script + "; select (a from t");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The example assembly is loaded by name and its Main is invoked with the file
                // path; it returns 0 despite the syntax error, because only a null chunk list
                // changes the status.
                MethodInfo main = Assembly.Load("example").EntryPoint;
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { path } }));
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(path);
                // Main ends with Shell.Cleanup, so the engine is initialized again for the tests
                // that follow.
                Shell.Init();
            }
            string text = output.ToString();
            Assert.Contains("-- line 1, column 1: Select\nselect a, b from emp where x = 'a;b'\n", text);
            Assert.Contains("-- line 8, column 1: CreateView\n", text);
            Assert.Contains("-- Error (Syntax): Syntax error: unclosed '(' at line 9, column 10\n", text);
            Assert.Contains("-- formatted:\nSELECT a, b\nFROM emp\nWHERE x = 'a;b'\n", text);
        }
    }
}
