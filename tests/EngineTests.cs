/*
 * Checks the engine's process-wide values and a Shell's settings: the version strings and time
 * after Init, the language a shell keeps, the defaults and round trips of its string and boolean
 * settings, and the lookups between language names and ids. Each test instance calls Shell.Init
 * first. The assembly-wide attribute stops tests from running in parallel because they share one
 * engine state.
 */
using System;
using Quest.QP5;
using Xunit;

// The engine is one process-wide state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedQP5.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so Init runs before every test.
        /// </summary>
        public EngineTests()
        {
            Shell.Init();
        }

        [Fact]
        public void StartUpGivesVersionsAndTime()
        {
            Assert.NotEqual("", Shell.ProductVersion);
            // The first space-separated word of ProductVersion must begin FullProductVersion, yet
            // the two strings must differ.
            Assert.StartsWith(Shell.ProductVersion.Split(' ')[0], Shell.FullProductVersion);
            Assert.NotEqual(Shell.ProductVersion, Shell.FullProductVersion);
            Assert.True(Shell.Time >= 0);
            Assert.Equal(ParseInfoVersion.v33, Shell.HighestParseInfoVersion);
        }

        [Fact]
        public void ShellKeepsItsLanguageAndRefusesAnUnknownOne()
        {
            using (Shell shell = new Shell(Language.TSql))
            {
                Assert.Equal(Language.TSql, shell.Language);
                Assert.Equal(ParseInfoVersion.v33, shell.HighestShellParseInfoVersion);
            }
            using (Shell unknown = new Shell((Language)999))
                Assert.Equal(0, (int)unknown.Language);
        }

        [Fact]
        public void StringSettingsHaveDefaultsAndRoundTrip()
        {
            using (Shell shell = new Shell(Language.Oracle))
            {
                // The defaults are a ';' terminator, single-quote strings and a ':' parameter
                // prefix, with an empty suffix, escape and batch pattern.
                Assert.Equal(new[] { ";", "'", ":", "", "", "" }, new[] {
                    shell.ChunkTerminator, shell.StringDelimiter, shell.ParameterPrefix,
                    shell.ParameterSuffix, shell.ParameterEscape, shell.UserBatchRegexp });
                shell.ChunkTerminator = "$$";
                shell.StringDelimiter = "\"";
                shell.ParameterPrefix = "@";
                shell.ParameterSuffix = "}";
                shell.ParameterEscape = "\\";
                shell.UserBatchRegexp = "GO";
                Assert.Equal(new[] { "$$", "\"", "@", "}", "\\", "GO" }, new[] {
                    shell.ChunkTerminator, shell.StringDelimiter, shell.ParameterPrefix,
                    shell.ParameterSuffix, shell.ParameterEscape, shell.UserBatchRegexp });
            }
        }

        [Fact]
        public void BooleanSettingsAreOffAndRoundTrip()
        {
            using (Shell shell = new Shell(Language.Oracle))
            {
                // The lambda reads all six properties again on each call, so it always returns
                // their current values.
                Func<bool[]> all = () => new[] {
                    shell.CommentedTerminatorEnabled, shell.KeepAllWhitespaceInChunkText, shell.MySqlAnsiQuotes,
                    shell.DecimalPointIsComma, shell.BatchChunkTypeIsBatch, shell.BatchChunkTypeIsTopItem };
                Assert.All(all(), Assert.False);
                shell.CommentedTerminatorEnabled = true;
                shell.KeepAllWhitespaceInChunkText = true;
                shell.MySqlAnsiQuotes = true;
                shell.DecimalPointIsComma = true;
                shell.BatchChunkTypeIsBatch = true;
                shell.BatchChunkTypeIsTopItem = true;
                Assert.All(all(), Assert.True);
                shell.MySqlAnsiQuotes = false;
                // Clearing one flag leaves the other five set.
                Assert.Equal(new[] { true, true, false, true, true, true }, all());
            }
        }

        [Fact]
        public void LanguageNamesAndIdsGoBothWays()
        {
            Assert.Equal("TSql", Shell.GetLanguageStringById(Language.TSql));
            Assert.Equal("MySQL", Shell.GetLanguageStringById(Language.MySQL));
            // Name lookup ignores case, and 'UdbLuw' maps to Udb; an unknown id gives the empty
            // string.
            Assert.Equal(Language.Oracle, Shell.GetLanguageIdByString("oracle"));
            Assert.Equal(Language.Udb, Shell.GetLanguageIdByString("UdbLuw"));
            Assert.Equal("", Shell.GetLanguageStringById((Language)999));
        }

        [Fact]
        public void UnknownLanguageNameGivesZero()
        {
            // An unknown language name maps to 0 rather than throwing.
            Assert.Equal(0, (int)Shell.GetLanguageIdByString("Cobol"));
        }
    }
}
