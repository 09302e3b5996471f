/*
 * Lists connector question kinds, pairing each member with a Description attribute text that
 * reflection can read.
 */
using System.ComponentModel;

namespace Qualeto.Question.Helpers
{
    public enum ConnectorQuestionType
    {
        [Description("QT_TYPED")] Typed,
        [Description("QT_TYPED_SELECTED")] TypedSelected,
        [Description("QT_SELECTED")] Selected,
        [Description("QT_BROWSE")] Browse
    }
}
