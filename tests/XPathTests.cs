/*
 * Runs XPath queries against the parse information of one chunk. The constructor chunks Sql once
 * for each test, and Dispose frees the list and the shell. Queries go through strings, compiled
 * XPathObj expressions carrying integer tags, or XPathIter iterators, and they return PiItem
 * results. Tests check the location, type and value of results and queries relative to an item or
 * a piece. They also check the piece list, the empty item returned when nothing matches and how
 * the list's ParseInfoFlag choice limits what queries can see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.QP5;
using Xunit;

namespace ManagedQP5.Tests
{
    public class XPathTests : IDisposable
    {
        /// <summary>
        /// Sql has ten tokens. The identifiers are a at offset 7, b at 10, emp at 17 and a at 27,
        /// and each column is its offset plus one.
        /// </summary>
        private const string Sql = "select a, b from emp where a > 10";
        private readonly Shell shell;
        private readonly ChunkList list;
        private readonly Chunk chunk;

        public XPathTests()
        {
            Shell.Init();
            shell = new Shell(Language.Oracle);
            list = shell.Chunks(Sql);
            chunk = list.First();
        }

        public void Dispose()
        {
            list.Dispose();
            shell.Dispose();
        }

        /// <summary>
        /// Drains an iterator with foreach into a list, so counts and values can be compared
        /// directly.
        /// </summary>
        private static List<PiItem> Items(XPathIter iter)
        {
            List<PiItem> items = new List<PiItem>();
            foreach (PiItem item in iter)
                items.Add(item);
            return items;
        }

        [Fact]
        public void SelectItemsFindsTokensWithTheirLocations()
        {
            PiItemList found = chunk.SelectItems("//TOKEN[@cat='identifier']");
            List<PiItem> items = found.ToList();
            // Counting the PiItemList again after ToList still gives 4, so the list can be
            // enumerated more than once.
            Assert.Equal(4, found.Count());
            Assert.Equal(new[] { "a", "b", "emp", "a" }, items.Select(i => i.Value));
            Assert.Equal(new[] { 8, 11, 18, 28 }, items.Select(i => i.Column));
            Assert.Equal(new[] { 7, 10, 17, 27 }, items.Select(i => i.Offset));
            Assert.All(items, i => Assert.Equal(i.Value, i.SqlText));
            Assert.All(items, i => Assert.Equal(new object[] { 1, PiItemValueType.TypeElement, "TOKEN", 0 },
                new object[] { i.Line, i.Type, i.Name, i.Tag }));
            // Size is the length of the token text: 1 for a and 3 for emp.
            Assert.Equal(new[] { 1, 3, 1 }, new[] { items[0].Size, items[2].Size, items[3].Size });
            // The context path is positional; the first identifier is TOKEN[2] because the keyword
            // select is TOKEN[1].
            Assert.Equal("/PARSEINFO/CHUNK/TOKEN[2]", items[0].ContextPath);
            // The parse information of an item covers only that element.
            Assert.Equal("a", items[0].ParseInfo().DocumentElement.InnerText);
            Assert.StartsWith("<TOKEN cat=\"identifier\"", items[0].ParseInfoAsString());
        }

        [Fact]
        public void StringValueOfAnExpression()
        {
            // An expression that is not a node set comes back as its string value. A malformed
            // expression gives an empty string rather than an error.
            Assert.Equal("10", chunk.SelectSingleItemStringValue("count(//TOKEN)"));
            Assert.Equal("emp", chunk.SelectSingleItemStringValue("//TOKEN[@cat='identifier'][3]"));
            Assert.Equal("", chunk.SelectSingleItemStringValue("//TOKEN["));
        }

        [Fact]
        public void XPathObjectRunsItsExpressionsInOrderWithTheirTags()
        {
            using (XPathObj xpo = shell.CreateEmptyXPathObject())
            {
                // Each result carries the tag of the expression that found it. The three keywords
                // come first, then the number.
                xpo.CompileAndAddXPathExpr("//TOKEN[@cat='keyword']", 1);
                xpo.CompileAndAddXPathExpr("//TOKEN[@cat='number']", 2);
                Assert.Equal(0, xpo.MessageCount);
                List<PiItem> items = chunk.SelectItems(xpo).ToList();
                Assert.Equal(new[] { "select", "from", "where", "10" }, items.Select(i => i.Value));
                Assert.Equal(new[] { 1, 1, 1, 2 }, items.Select(i => i.Tag));
                // The first result is select, with the keyword expression's tag 1.
                PiItem first = chunk.SelectSingleItem(xpo);
                Assert.Equal(new object[] { "select", 1 }, new object[] { first.Value, first.Tag });
                using (XPathIter iter = chunk.CreateXPathIterator(xpo))
                    Assert.Equal(4, Items(iter).Count);
            }
        }

        [Fact]
        public void BadExpressionsGiveSyntaxErrors()
        {
            XPathObj xpo = new XPathObj();
            // The malformed expression is rejected with one Syntax error and is not run. The valid
            // expression is still added, so selection returns only results tagged 2.
            xpo.CompileAndAddXPathExpr("//TOKEN[", 1);
            xpo.CompileAndAddXPathExpr("//TOKEN[1]", 2);
            Assert.Equal(1, xpo.MessageCount);
            Assert.True(xpo.HasErrorMessages);
            Message m = Assert.Single(xpo.Messages);
            Assert.Equal(new object[] { Severity.Error, MessageType.Syntax }, new object[] { m.Severity, m.Type });
            Assert.Equal(new[] { 2 }, chunk.SelectItems(xpo).Select(i => i.Tag));
            xpo.Dispose();

            // An iterator built from a malformed string yields no items and keeps an error message
            // that quotes the expression.
            using (XPathIter iter = chunk.CreateXPathIterator("//TOKEN["))
            {
                Assert.Empty(Items(iter));
                Assert.Equal(1, iter.MessageCount);
                Assert.True(iter.HasErrorMessages);
                Assert.Contains("//TOKEN[", iter.Messages.Single().Text);
            }
        }

        [Fact]
        public void ChildrenAndAttributes()
        {
            // The chunk element's children are its ten tokens. Attributes come back in document
            // order with type TypeAttribute, and a token has no child elements.
            Assert.Equal(10, chunk.Children().Count());
            Assert.Equal(new[] { "type", "line", "col", "offset", "size" }, chunk.Attributes().Select(i => i.Name));
            PiItem token = chunk.SelectSingleItem("//TOKEN[2]");
            Assert.Equal(new[] { "cat", "line", "col", "offset", "size" }, token.Attributes().Select(i => i.Name));
            Assert.All(token.Attributes(), i => Assert.Equal(PiItemValueType.TypeAttribute, i.Type));
            Assert.Empty(token.Children());
            // /PARSEINFO has a single child element, CHUNK.
            Assert.Equal(new[] { "CHUNK" }, chunk.SelectSingleItem("/PARSEINFO").Children().Select(i => i.Name));
        }

        [Fact]
        public void IteratorEnumeratesLimitsAndDisposes()
        {
            XPathIter iter = chunk.CreateXPathIterator("//TOKEN");
            Assert.Equal(10, Items(iter).Count);
            XPathIter limited = chunk.CreateXPathIterator("//TOKEN");
            // Set before iterating, the limit stops at the first three tokens in document order.
            limited.SetExpressionMaxResults(3);
            Assert.Equal(new[] { "select", "a", "," }, Items(limited).Select(i => i.Value));
            Assert.False(iter.Disposed);
            iter.Dispose();
            Assert.True(iter.Disposed);
            // After Dispose the iterator yields nothing rather than throwing.
            Assert.Empty(Items(iter));
        }

        [Fact]
        public void ResultsHaveTheTypeOfTheirValue()
        {
            Func<string, PiItem> one = xpath => chunk.SelectSingleItem(xpath);
            // Each result's type follows its XPath value: a count is TypeInt, "1 div 2" is
            // TypeFloat with value "0.5" and no name, a comparison is TypeBool, and concat gives
            // TypeText.
            Assert.Equal(PiItemValueType.TypeInt, one("count(//TOKEN)").Type);
            Assert.Equal(new object[] { PiItemValueType.TypeFloat, "0.5", "" }, new object[] { one("1 div 2").Type, one("1 div 2").Value, one("1 div 2").Name });
            Assert.Equal(new object[] { PiItemValueType.TypeBool, "true" }, new object[] { one("count(//TOKEN) > 2").Type, one("count(//TOKEN) > 2").Value });
            Assert.Equal(new object[] { PiItemValueType.TypeText, "abc" }, new object[] { one("concat('a', 'bc')").Type, one("concat('a', 'bc')").Value });
            Assert.Equal(PiItemValueType.TypeText, one("//TOKEN[1]/text()").Type);
            Assert.Equal(PiItemValueType.TypeAttribute, one("//TOKEN[1]/@cat").Type);
            Assert.Equal(PiItemValueType.TypeXPathRoot, one("/").Type);
            // A result that is not a node has no parse information, so its string form is empty.
            Assert.Equal("", one("1 div 2").ParseInfoAsString());
        }

        [Fact]
        public void ItemsAndPiecesRunRelativeExpressions()
        {
            // Queries from an item are relative to it: the sibling after emp is where, and emp's
            // offset attribute reads "17".
            PiItem emp = chunk.SelectSingleItem("//TOKEN[.='emp']");
            Assert.Equal("where", emp.SelectSingleItem("following-sibling::TOKEN[1]").Value);
            Assert.Equal(new[] { "identifier" }, emp.SelectItems("@cat").Select(i => i.Value));
            Assert.Equal("identifier", emp.GetAttribute("cat").Value);
            // A missing attribute gives an item of TypeUnknown, and its value reads as an empty
            // string.
            Assert.Equal(PiItemValueType.TypeUnknown, emp.GetAttribute("nope").Type);
            Assert.Equal("17", emp.GetAttributeValue("offset"));
            Assert.Equal("", emp.GetAttributeValue("nope"));
            using (XPathObj xpo = new XPathObj())
            {
                // The expression's tag 5 travels with results taken from the item; the previous
                // sibling of emp is from.
                xpo.CompileAndAddXPathExpr("preceding-sibling::TOKEN[1]", 5);
                Assert.Equal("from", Items(emp.CreateXPathIterator(xpo)).Single().Value);
                Assert.Equal(5, emp.SelectSingleItem(xpo).Tag);
                Assert.Single(emp.SelectItems(xpo));
                // The third piece is the comma, and its previous sibling token is a.
                Piece third = chunk.Pieces.Skip(2).First();
                Assert.Equal("a", Items(new XPathIter(xpo, third)).Single().Value);
            }
            // ".." moves from emp to CHUNK, whose first token is select.
            Assert.Equal("select", Items(emp.CreateXPathIterator("../TOKEN[1]")).Single().Value);
        }

        [Fact]
        public void PiecesComeInTokenOrder()
        {
            // Each token is one piece, so PieceCount and the list's Count are both 10.
            Assert.Equal(10, chunk.PieceCount);
            PieceList pieces = chunk.Pieces;
            Assert.Equal(10, pieces.Count);
            Assert.Equal(new[] { "select", "a", ",", "b", "from", "emp", "where", "a", ">", "10" },
                pieces.Select(p => Items(new XPathIter(".", p)).Single().Value));
            // Count stays 10 after the list has been enumerated, and the LINQ count agrees, so the
            // list can be enumerated more than once.
            Assert.Equal(10, pieces.Count);
            Assert.Equal(10, pieces.Count());
        }

        [Fact]
        public void AnItemThatFoundNothingAnswersEmptyValues()
        {
            // A query that finds nothing returns an item rather than null. Its type is
            // TypeUnknown, its strings are empty and its numbers are zero.
            PiItem none = chunk.SelectSingleItem("//NOPE");
            Assert.Equal(PiItemValueType.TypeUnknown, none.Type);
            Assert.Equal(new object[] { "", "", "", "", 0, 0, 0, 0, 0 }, new object[] {
                none.Name, none.Value, none.SqlText, none.ContextPath, none.Tag, none.Line, none.Column, none.Offset, none.Size });
            Assert.Equal("", none.ParseInfoAsString());
            // Selecting from that empty item gives an empty result rather than null.
            Assert.Empty(none.SelectItems("*"));
        }

        [Fact]
        public void ListFlagsDecideWhatXPathSees()
        {
            // With only DataTokens, the parse information holds the five data tokens a, b, emp, a
            // and 10, none of them with a cat attribute, and the pieces follow the same five.
            using (ChunkList data = shell.Chunks(Sql, ParseInfoVersion.v33, ParseInfoFlag.DataTokens))
            {
                Chunk c = data.First();
                Assert.Equal("5", c.SelectSingleItemStringValue("count(//TOKEN)"));
                Assert.Equal("0", c.SelectSingleItemStringValue("count(//@cat)"));
                Assert.Equal(5, c.PieceCount);
                PiItem whole = c.SelectSingleItem("/PARSEINFO/CHUNK");
                // The CHUNK location starts at the first data token, a at offset 7 and column 8,
                // and runs to the end of the 33-character text, so its size is 33 - 7 = 26.
                Assert.Equal(new[] { 1, 8, 7, 26 }, new[] { whole.Line, whole.Column, whole.Offset, whole.Size });
                Assert.Equal("a, b from emp where a > 10", whole.SqlText);
            }
            // The flags returned are those an expression needs. A category test needs both token
            // kinds and WithTokenCat, while EXPR/COMMENT needs Comments and WithNodeLocations.
            Assert.Equal((int)(ParseInfoFlag.DataTokens | ParseInfoFlag.LanguageTokens | ParseInfoFlag.WithTokenCat),
                Shell.GetParseInfoFlagsUsedWithXPathExpr("//TOKEN[@cat='keyword']"));
            Assert.Equal((int)(ParseInfoFlag.Comments | ParseInfoFlag.WithNodeLocations),
                Shell.GetParseInfoFlagsUsedWithXPathExpr("//EXPR/COMMENT"));
        }
    }
}
