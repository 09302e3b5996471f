/*
 * Pins how the metadata expression editor reads and edits text around the caret.
 * GetExpressionState reports where the caret sits and, through opening, the index of the '[' or
 * '(' that began the current name or function. InsertText uses that state and index to splice a
 * picked item in. The file also fixes the bounds rules of the string helpers and the name-only
 * equality of metadata items.
 */
using System;
using System.Collections.Generic;
using Qualeto.Metadata.Ui.Helpers;
using Qualeto.Metadata.Ui.Models;
using Xunit;
using State = Qualeto.Metadata.Ui.Helpers.ExpressionHelper.ExpressionState;

namespace Qualeto.Tests
{
    public class MetadataExpressionTests
    {
        /// <summary>
        /// Worked cases: in "x [Na" at 5 the caret is inside a tag name begun by '[' at 2, and in
        /// "[Name(tr" at 8 it is inside a function begun by '(' at 5. After a closing ']', or
        /// inside quotes, the caret counts as in a string. A space after a tag name expects a
        /// function. Opening is -1 except in the two name states.
        /// </summary>
        [Theory]
        [InlineData("", 0, State.Emtpy, -1)]
        [InlineData("abc", 3, State.Emtpy, -1)]
        [InlineData("x [Na", 5, State.InMetadataData, 2)]
        [InlineData("[Name(tr", 8, State.InFunction, 5)]
        [InlineData("[Name(trim)", 11, State.InsertFunction, -1)]
        [InlineData("[Name] ", 7, State.InString, -1)]
        [InlineData("[\"ab", 4, State.InString, -1)]
        [InlineData("[Name ", 6, State.InsertFunction, -1)]
        public void ExpressionStateAtTheCaret(string text, int offset, State expected, int expectedOpening)
        {
            Assert.Equal(expected, ExpressionHelper.GetExpressionState(text, offset, out var opening));
            Assert.Equal(expectedOpening, opening);
        }

        /// <summary>
        /// With opening 0, "[Na] z" becomes "[Name] z": the text from after the '[' up to the ']'
        /// is replaced, and when there is no ']' none is added. InsertFunction wraps the name in
        /// parentheses before the ']', and InMetadataTag leaves the text unchanged.
        /// </summary>
        [Theory]
        [InlineData(State.Emtpy, "ab", "[T]", 1, -1, "a[T]b")]
        [InlineData(State.InString, "[\"x\"]", "T", 2, -1, "[\"Tx\"]")]
        [InlineData(State.InMetadataData, "[Na] z", "Name", 3, 0, "[Name] z")]
        [InlineData(State.InMetadataData, "[Na", "Name", 3, 0, "[Name")]
        [InlineData(State.InFunction, "[N(tr)]", "trim", 5, 2, "[N(trim)]")]
        [InlineData(State.InsertFunction, "[N]", "trim", 2, -1, "[N(trim)]")]
        [InlineData(State.InMetadataTag, "[N]", "x", 1, 0, "[N]")]
        public void InsertTextForEachState(State state, string text, string insert, int caret, int opening, string expected)
        {
            Assert.Equal(expected, ExpressionHelper.InsertText(state, text, insert, caret, opening));
        }

        [Fact]
        public void ReplaceKeepsWithinTheText()
        {
            // For Replace(start, length, text): a negative start throws, and a start past the end
            // appends. A length past the end, or a negative one, removes up to the end, and zero
            // just inserts.
            Assert.Throws<ArgumentOutOfRangeException>(() => "abc".Replace(-1, 1, "x"));
            Assert.Equal("abcx", "abc".Replace(5, 1, "x"));
            Assert.Equal("ax", "abc".Replace(1, 5, "x"));
            Assert.Equal("axbc", "abc".Replace(1, 0, "x"));
            Assert.Equal("ax", "abc".Replace(1, -1, "x"));
            Assert.Equal("axc", "abc".Replace(1, 1, "x"));
        }

        [Fact]
        public void SafeIndexOfAcceptsTheEndOfTheText()
        {
            // Starts past the end give -1 instead of throwing. SafeLastIndexOf accepts the length
            // itself as a start, finding '[' at 1 from 3.
            Assert.Equal(-1, "a[b".SafeIndexOf('[', 4));
            Assert.Equal(-1, "a[b".SafeIndexOf('[', 3));
            Assert.Equal(-1, "a[b".SafeIndexOf('[', 2));
            Assert.Equal(-1, "a[b".SafeLastIndexOf('[', 4));
            Assert.Equal(1, "a[b".SafeLastIndexOf('[', 3));
            Assert.Equal(-1, "a[b".SafeLastIndexOf('[', 0));
        }

        [Fact]
        public void MetadataItemsWithTheSameNameAreEqualThroughTheInterface()
        {
            // Contains compares through IMetadataItem's Equals, so an item with the same name but
            // another value counts as present.
            var items = new List<IMetadataItem> { new MetadataItem("Client", "ACME") };
            Assert.Contains(new MetadataItem("Client", "Other"), items);
        }
    }
}
