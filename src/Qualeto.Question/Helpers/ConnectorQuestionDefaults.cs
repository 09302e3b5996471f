/*
 * Holds fixed default values for connector questions and writes them onto an IQuestion.
 * SetDefaults overwrites the type, minimum size, maximum size and required flag.
 * SetMissingValuesToDefaults hands each current value, with a setter for its default, to the
 * inherited SetProperty, which decides whether the setter runs.
 */
using Qualeto.CSCommon;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;

namespace Qualeto.Question.Helpers
{
    public class ConnectorQuestionDefaults : DefaultsBase
    {
        #region Default Values & Methods

        public static bool StatusDefault
        {
            get { return true; }
        }

        public static QuestionType TemplateQuestionTypeDefault
        {
            get { return QuestionType.Text; }
        }

        public static int MinimumSizeDefault
        {
            get { return 0; }
        }

        public static int MaximumSizeDefault
        {
            get { return 15; }
        }

        public static bool IsRequiredDefault
        {
            get { return false; }
        }

        public static void SetDefaults(IQuestion question)
        {
            // A null question is ignored and no exception is raised.
            if (question != null)
            {
                question.QuestionType = TemplateQuestionTypeDefault;
                question.MinimumSize = MinimumSizeDefault;
                question.MaximumSize = MaximumSizeDefault;
                question.IsRequired = IsRequiredDefault;
            }
        }

        public static void SetMissingValuesToDefaults(IQuestion question)
        {
            if (question != null)
            {
                // Each lambda captures question, so the setter writes to the same object that
                // supplied the value being checked.
                SetProperty(question.IsRequired, () => question.IsRequired = IsRequiredDefault);
                SetProperty(question.QuestionType, () => question.QuestionType = TemplateQuestionTypeDefault);
                SetProperty(question.MinimumSize, () => question.MinimumSize = MinimumSizeDefault);
                SetProperty(question.MaximumSize, () => question.MaximumSize = MaximumSizeDefault);

            }
        }
        #endregion
    }
}
