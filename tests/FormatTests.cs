/*
 * Checks the SQL formatter as reached through a Chunk, together with the options editor that holds
 * formatter options as XML. Each test gets a new Shell for Oracle, turns text into a ChunkList and
 * formats its first chunk, mostly with the built-in formatter from Shell.GetBuiltinFormatter.
 * Options set on that formatter by XML, by INI file or by newline style affect every later Format
 * call in the same test. Dispose releases the list and the shell, deletes the temporary INI file
 * and then runs Shell.Cleanup. The OptGui tests cover its XML data, its modified flag and storing
 * its options into the shared INI file and loading them back.
 */
using System;
using System.IO;
using System.Linq;
using Quest.QP5;
using Xunit;

namespace ManagedQP5.Tests
{
    public class FormatTests : IDisposable
    {
        private readonly Shell shell;
        /// <summary>
        /// GetTempFileName creates an empty file under a fresh name for each test instance; the INI
        /// tests overwrite it several times, and Dispose deletes it.
        /// </summary>
        private readonly string ini = Path.GetTempFileName();
        /// <summary>
        /// Holds only the most recent list, so the helper can dispose it when it chunks new text
        /// and Dispose can free the last one.
        /// </summary>
        private ChunkList list;

        public FormatTests()
        {
            // xUnit builds a new instance for every test, so Init runs before each Shell is made,
            // and Cleanup in Dispose pairs with it.
            Shell.Init();
            shell = new Shell(Language.Oracle);
        }

        public void Dispose()
        {
            // The list stays null in tests that never call the helper, so the null-conditional
            // call is needed; the list is released before the shell that produced it.
            list?.Dispose();
            shell.Dispose();
            File.Delete(ini);
            Shell.Cleanup();  // the built-in formatter goes back to its defaults
        }

        private Chunk Chunk(string text)
        {
            // Disposes the earlier list first, so at most one list made by this helper is open at
            // a time.
            list?.Dispose();
            list = shell.Chunks(text);
            // Only the first statement is returned; any further statements in the text remain in
            // the stored list.
            return list.First();
        }

        private string Format(string text)
        {
            return Chunk(text).FormattedText();
        }

        [Fact]
        public void BuiltinFormatterPutsEachClauseOnALine()
        {
            Chunk chunk = Chunk("select a,b from emp where x=1 order by a");
            // Default output puts each clause on its own line, upper-cases keywords, adds a space
            // after a comma and around "=", and ends lines with "\n".
            Assert.Equal("SELECT a, b\nFROM emp\nWHERE x = 1\nORDER BY a", chunk.FormattedText());
            // The parameterless overload gives the same text as passing the built-in formatter
            // explicitly.
            Assert.Equal(chunk.FormattedText(), chunk.FormattedText(Shell.GetBuiltinFormatter()));
        }

        [Fact]
        public void OptionsChangeCaseAndIndentation()
        {
            Formatter formatter = Shell.GetBuiltinFormatter();
            // AddOrReplaceXmlOptions merges the given options into the current set; IndentSize 4
            // is why the subquery lines start with four spaces.
            Assert.True(formatter.AddOrReplaceXmlOptions(
                "<Options><Option name=\"KeywordCase\" value=\"Lower\"/><Option name=\"IndentSize\" value=\"4\"/></Options>"));
            Assert.Equal("select a\nfrom (\n    select b\n    from t)", Format("SELECT a FROM (SELECT b FROM t)"));
            // This merge keeps the earlier lower-case keywords, which is why the result is "select
            // A".
            Assert.True(formatter.AddOrReplaceXmlOptions("<Options><Option name=\"IdentifierCase\" value=\"Upper\"/></Options>"));
            Assert.Equal("select A\nfrom T", Format("select a from t"));
            // LoadXmlOptions replaces the whole set instead of merging, so keywords go back to
            // upper case while identifiers become lower case.
            Assert.True(formatter.LoadXmlOptions("<Options><Option name=\"IdentifierCase\" value=\"Lower\"/></Options>"));
            Assert.Equal("SELECT a\nFROM t", Format("select A from T"));
        }

        [Fact]
        public void NewlineStyleEndsTheLines()
        {
            Formatter formatter = Shell.GetBuiltinFormatter();
            // The style stays on the shared formatter, and a later call to SetNewlineStyle
            // replaces it, as the CR case that follows shows.
            formatter.SetNewlineStyle(NewlineStyle.CRLF);
            Assert.Equal("SELECT a\r\nFROM t", Format("select a from t"));
            formatter.SetNewlineStyle(NewlineStyle.CR);
            Assert.Equal("SELECT a\rFROM t", Format("select a from t"));
        }

        [Fact]
        public void CaseOnlyFormattingKeepsEveryOtherCharacter()
        {
            // Case-only output changes only the case of keywords: the double space, the comma, the
            // line break, identifier B and the words inside the comment and inside the string
            // literal are all left as they were.
            Assert.Equal("SELECT a,B  FROM emp -- from\nWHERE x='select'", Chunk("select a,B  from emp -- from\nwhere x='select'").FormattedCaseOnlyText());
        }

        [Fact]
        public void FormattingRulesForPunctuationJoinsAndComments()
        {
            // Spaces inside parentheses and around dots are dropped, but a space is kept between
            // the function name and "(".
            Assert.Equal("SELECT f (a, b), hr.emp.c\nFROM hr.emp", Format("select f ( a , b ) , hr . emp.c from hr.emp"));
            // Each join begins its own line and keeps its ON condition on that line.
            Assert.Equal("SELECT *\nFROM a\nLEFT OUTER JOIN b ON a.x = b.x\nJOIN c ON 1 = 1",
                Format("select * from a left outer join b on a.x=b.x join c on 1=1"));
            // Comments stay where they were, at the end of their line, and UNION ALL gets a line
            // of its own between the two queries.
            Assert.Equal("SELECT a -- c\nFROM t /* b */\nWHERE x = 1\nGROUP BY a\nHAVING count (*) > 1\nUNION ALL\nSELECT 1\nFROM dual",
                Format("select a -- c\nfrom t /* b */ where x=1 group by a having count(*)>1 union all select 1 from dual"));
            Assert.Equal("UPDATE t\nSET a = 1", Format("update t set a = 1"));
            Assert.Equal("INSERT INTO t (a)\nVALUES (1)", Format("insert into t (a) values (1)"));
        }

        [Fact]
        public void BadOptionsGiveMessages()
        {
            Formatter formatter = Shell.GetBuiltinFormatter();
            // Truncated XML makes the load fail with exactly one message, an Error of type
            // Formatter.
            Assert.False(formatter.LoadXmlOptions("<Options><Option name=\"KeywordCase\""));
            Assert.True(formatter.HasErrorMessages);
            Message error = Assert.Single(formatter.Messages);
            Assert.Equal(new object[] { Severity.Error, MessageType.Formatter }, new object[] { error.Severity, error.Type });

            // An unknown option name and an IndentSize of 99 each produce a warning only, so the
            // load still succeeds with two messages and no error.
            Assert.True(formatter.LoadXmlOptions("<Options><Option name=\"Colour\" value=\"Red\"/>" +
                "<Option name=\"IndentSize\" value=\"99\"/><Option name=\"KeywordCase\" value=\"Lower\"/></Options>"));
            Assert.Equal(2, formatter.MessageCount);
            Assert.False(formatter.HasErrorMessages);
            Assert.All(formatter.Messages, m => Assert.Equal(Severity.Warning, m.Severity));
            // The two-space indent shows that 99 was not applied, while KeywordCase Lower from the
            // same load was applied.
            Assert.Equal("select a\nfrom (\n  select b)", Format("select a from (select b)"));
        }

        [Fact]
        public void OptionsLoadFromIniFiles()
        {
            Formatter formatter = Shell.GetBuiltinFormatter();
            // Only the [Formatter] section is read, so the Upper in [Other] is ignored; IndentSize
            // 0 leaves the subquery at the start of its line.
            File.WriteAllText(ini, "[Other]\nKeywordCase=Upper\n[Formatter]\nKeywordCase=Lower\nIndentSize=0\n");
            Assert.True(formatter.LoadOptionsFromInifile(ini));
            Assert.Equal("select a\nfrom (\nselect b)", Format("select a from (select b)"));
            File.WriteAllText(ini, "[Formatter]\nIdentifierCase=Upper\n");
            // Like the XML merge, this keeps the lower-case keywords from the previous load.
            Assert.True(formatter.AddOrReplaceOptionsFromInifile(ini));
            Assert.Equal("select A\nfrom T", Format("select a from t"));
            File.WriteAllText(ini, "[Formatter]\nIdentifierCase=Lower\n");
            // The static loader acts on the same built-in formatter and replaces its whole set, so
            // keywords go back to upper case.
            Shell.LoadFormatOptionsFile(ini);
            Assert.Equal("SELECT a\nFROM t", Format("select A from T"));
            // A file that does not exist makes the load fail and leaves an error message on the
            // formatter.
            Assert.False(formatter.LoadOptionsFromInifile(ini + ".missing"));
            Assert.True(formatter.HasErrorMessages);
        }

        [Fact]
        public void OffsetsMapBetweenInputAndFormattedText()
        {
            // Offsets on the input count from the start of the whole text, across both statements;
            // the second chunk is the one used.
            const string text = "select 1 from dual;  select a,b from   emp where x=1";
            Chunk chunk = shell.Chunks(text).ElementAt(1);
            string formatted = chunk.FormattedText();
            int input = text.IndexOf("emp"), output = formatted.IndexOf("emp");
            Assert.Equal(output, chunk.GetOffsetInput2Formatted(input));
            // Worked numbers: "emp" is at 39 in the input and at 17 in the formatted text after
            // "SELECT a, b\nFROM ". An offset inside the token, such as 41, also maps to 17, the
            // start of the token.
            Assert.Equal(output, chunk.GetOffsetInput2Formatted(input + 2));
            // The reverse map also snaps to the token start, so formatted offset 18 gives input
            // offset 39.
            Assert.Equal(input, chunk.GetOffsetFormatted2Input(output + 1));
            // The end of the input maps to the end of the formatted text.
            Assert.Equal(formatted.Length, chunk.GetOffsetInput2Formatted(text.Length));
        }

        [Fact]
        public void DisposingTheBuiltinFormatterKeepsItForOthers()
        {
            Formatter formatter = Shell.GetBuiltinFormatter();
            Assert.True(formatter.IsValid());
            // Disposing this handle invalidates only the handle itself; the built-in formatter
            // still formats the next chunk.
            formatter.Dispose();
            Assert.False(formatter.IsValid());
            Assert.Equal("SELECT a\nFROM t", Format("select a from t"));
        }

        [Fact]
        public void OptionsGuiHoldsOptionsAndSettings()
        {
            Assert.NotEqual("", OptGui.Version);
            // The editor is created with a zero window handle, and the flag suppresses its example
            // window.
            using (OptGui gui = new OptGui(Language.Oracle, IntPtr.Zero, OptGuiExtension.SuppressExampleWindow))
            {
                // The default data carries three options in a fixed order, including IndentSize 2.
                Assert.Equal("<Options><Option name=\"KeywordCase\" value=\"Upper\"/><Option name=\"IdentifierCase\" value=\"Unchanged\"/>" +
                    "<Option name=\"IndentSize\" value=\"2\"/></Options>", gui.Data);
                gui.Data = "<Options><Option name=\"KeywordCase\" value=\"Lower\"/></Options>";
                Assert.Contains("value=\"Lower\"", gui.Data);
                // Assigning Data does not count as a modification.
                Assert.False(gui.IsModified());
                // SetPageDefaults restores Upper and does set the modified flag, which
                // ResetModified then clears.
                gui.SetPageDefaults();
                Assert.True(gui.IsModified());
                Assert.Contains("value=\"Upper\"", gui.Data);
                gui.ResetModified();
                Assert.False(gui.IsModified());
                gui.ExampleSettings = "select 1";
                gui.ControlSettings = "tab=2";
                // The example and control settings are returned just as they were assigned.
                Assert.Equal(new[] { "select 1", "tab=2" }, new[] { gui.ExampleSettings, gui.ControlSettings });
                gui.Resize();
            }
        }

        [Fact]
        public void OptionsGuiStoresAndLoadsIniFiles()
        {
            // The file is prepared with an unrelated section, a formatter section and an old
            // example setting, so the test can check what storing keeps and what it replaces.
            File.WriteAllText(ini, "[Other]\nKeep=1\n[Formatter]\nKeywordCase=Upper\n[Settings]\nExampleSettings=old\n");
            using (OptGui gui = new OptGui(Language.Oracle, IntPtr.Zero))
            {
                gui.Data = "<Options><Option name=\"KeywordCase\" value=\"Lower\"/></Options>";
                gui.ExampleSettings = "new";
                // Formatter options are written to [Formatter] and the other settings to
                // [Settings]; [Other] is left as it was.
                Assert.True(gui.StoreQP5OptionsIntoInifile(ini));
                Assert.True(gui.StoreNonQP5OptionsIntoInifile(ini));
            }
            string stored = File.ReadAllText(ini);
            Assert.Contains("[Other]\nKeep=1\n", stored);
            Assert.Contains("[Formatter]\nKeywordCase=Lower\n", stored);
            // ControlSettings is written with an empty value because it was never assigned, and
            // the old example value is gone.
            Assert.Contains("[Settings]\nExampleSettings=new\nControlSettings=\n", stored);
            Assert.DoesNotContain("old", stored);
            // A file written by the editor loads into the formatter, which then uses the stored
            // Lower keyword case.
            Assert.True(Shell.GetBuiltinFormatter().LoadOptionsFromInifile(ini));
            Assert.Equal("select a\nfrom t", Format("SELECT a FROM t"));
            using (OptGui gui = new OptGui(Language.Oracle, IntPtr.Zero))
            {
                Assert.True(gui.LoadOptionsFromInifile(ini));
                // Unlike assigning Data, loading from a file marks the editor as modified.
                Assert.True(gui.IsModified());
                Assert.Contains("value=\"Lower\"", gui.Data);
                Assert.False(gui.LoadOptionsFromInifile(ini + ".missing"));
            }
        }
    }
}
