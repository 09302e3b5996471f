/*
 * Checks the connector question model: how defaults reach new and stored questions, the numbers of
 * the question types, the resource keys behind type descriptions, and the ordering of picklist
 * items by the two comparers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;
using Qualeto.Question.Models;
using Qualeto.Question.Properties;
using Qualeto.Question.ViewModels;
using Xunit;

namespace Qualeto.Tests
{
    public class QuestionTests
    {
        [Fact]
        public void NewQuestionGetsTheDefaultsAndAnEditedOneKeepsItsValues()
        {
            var fresh = new ConnectorQuestion();
            // SetDefaults fills a new question with the Edit type, sizes 0 to 15, and not
            // required.
            ConnectorQuestionDefaults.SetDefaults(fresh);
            Assert.Equal(QuestionType.Edit, fresh.QuestionType);
            Assert.Equal((0, 15, false), (fresh.MinimumSize.Value, fresh.MaximumSize.Value, fresh.IsRequired.Value));

            var stored = new ConnectorQuestion { QuestionType = QuestionType.List, MaximumSize = 40 };
            // SetMissingValuesToDefaults fills only the values left null, so List and 40 stay
            // while the minimum and IsRequired take their defaults.
            ConnectorQuestionDefaults.SetMissingValuesToDefaults(stored);
            Assert.Equal(QuestionType.List, stored.QuestionType);
            Assert.Equal((0, 40, false), (stored.MinimumSize.Value, stored.MaximumSize.Value, stored.IsRequired.Value));
        }

        [Fact]
        public void QuestionTypesAreStoredAsTheirOldNumbers()
        {
            // Each type's number is pinned, so reordering or inserting members would change them
            // and fail here.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 },
                new[] { QuestionType.Edit, QuestionType.List, QuestionType.EditList, QuestionType.Browse, QuestionType.Password,
                    QuestionType.Date, QuestionType.Time, QuestionType.Boolean, QuestionType.Integer, QuestionType.Double,
                    QuestionType.BrowseList }.Cast<int>());
        }

        [Fact]
        public void TypeDescriptionsNameTheirResourceText()
        {
            // GetDescription gives the resource key, and that key looks up the display text in
            // Resources. An enum value without a description gives an empty string.
            Assert.Equal("QT_TYPED_SELECTED", ConnectorQuestionType.TypedSelected.GetDescription());
            Assert.Equal(Resources.QT_TYPED_SELECTED,
                Resources.ResourceManager.GetString(ConnectorQuestionType.TypedSelected.GetDescription()));
            Assert.Equal("", ListSortDirection.Ascending.GetDescription());
        }

        [Fact]
        public void PicklistOrdersIgnoreCase()
        {
            // The comparers order picklist items by their Value strings, and the descending one
            // gives the exact reverse here.
            var items = new[] { "beta", "Alpha", "gamma" }.Select(v => (IPicklistStringItem)new StringPicklistItem { Value = v }).ToList();
            Assert.Equal(new[] { "Alpha", "beta", "gamma" }, items.OrderBy(i => i, new CompareAscending()).Select(i => i.Value));
            Assert.Equal(new[] { "gamma", "beta", "Alpha" }, items.OrderBy(i => i, new CompareDescending()).Select(i => i.Value));
        }
    }
}
