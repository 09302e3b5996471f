/*
 * Describes a question's text, type, validation settings and picklist; nullable members let a
 * setting stay unset instead of taking a default.
 */
using Qualeto.Question.Helpers;
using Qualeto.Question.Models;
using System.Collections.Generic;

namespace Qualeto.Question.Interfaces
{
    public interface IQuestion
    {
        string TagName { get; set; }
        string Question { get; set; }
        string Tooltip { get; set; }
        string DefaultValue { get; set; }
        string Regex { get; set; }
        string Sample { get; set; }

        QuestionType? QuestionType { get; set; }

        int? MinimumSize { get; set; }
        int? MaximumSize { get; set; }

        bool? IsRequired { get; set; }

        /// <summary>
        /// Typed as the concrete PicklistItem model, not the IPicklistItem interface.
        /// </summary>
        List<PicklistItem> Picklist { get; set; }
    }
}
