/*
 * Names the input kinds a question can take.
 */
namespace Qualeto.Question.Helpers
{
    public enum QuestionType
    {
        Edit,
        List,
        EditList,
        Browse,
        Password,
        Date,
        Time,
        Boolean,
        Integer,
        Double,
        BrowseList,
        /// <summary>
        /// Alias of Edit: both names share one value and compare equal.
        /// </summary>
        Text = Edit
    }
}
