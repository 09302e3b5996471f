/*
 * Wraps a ConnectorQuestion as a read-only view model for one grid row. Its five text properties
 * read straight through to the wrapped question. UpdateQuestions swaps in another question and
 * raises a change for every property, and the extension method builds a row from a question.
 */
using Qualeto.CSCommon;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;
using Qualeto.Question.Models;
using ScannerVision.Client.Ui.Common.ViewModels;
using System.Windows;

namespace Qualeto.Question.Helpers
{
    public class ConnectorQuestionGridItem : ViewModelBase
    {
        #region Constructors

        public ConnectorQuestionGridItem(ConnectorQuestion question)
            : base((Window)null)
        {
            // Every getter dereferences Instance, so passing a null question makes any property
            // read throw.
            Instance = question;
        }

        #endregion

        #region Public Properties

        public string TagName
        {
            get { return Instance.TagName; }
        }

        public string Question
        {
            get { return Instance.Question; }
        }

        public string DefaultValue
        {
            get { return Instance.DefaultValue; }
        }

        public string Regex
        {
            get { return Instance.Regex; }
        }

        public string Sample
        {
            get { return Instance.Sample; }
        }
        #endregion

        #region Public Methods

        public void UpdateQuestions(ConnectorQuestion question)
        {
            Instance = question;
            // The cast selects the string overload. A null name is the INotifyPropertyChanged
            // signal that every property changed, so bindings re-read all five values from the new
            // Instance.
            NotifyOfPropertyChange((string)null);
        }

        public ConnectorQuestion Instance { get; private set; }

        #endregion
    }
}

namespace Qualeto.Question.Helpers
{
    public static class ConnectorQuestionExtensions
    {
        public static ConnectorQuestionGridItem AsQuestionGridItem(this ConnectorQuestion question)
        {
            return new ConnectorQuestionGridItem(question);
        }
    }
}
