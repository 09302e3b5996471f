/*
 * Plain data holder for one connector question, implementing IQuestion through private backing
 * fields and pass-through properties with no checks. The type, both sizes and the required flag
 * are nullable, so a question can exist with them unset until ConnectorQuestionDefaults is
 * applied. The grid item reads the text fields for display.
 */
using System.Collections.Generic;
using Qualeto.Question.Helpers;
using Qualeto.Question.Interfaces;

namespace Qualeto.Question.Models
{
    public class ConnectorQuestion : IQuestion
    {
        #region Attributes

        private string _tagname;
        private string _question;
        private string _tooltip;
        private string _defaultvalue;
        private string _regex;
        private string _sample;
        /// <summary>
        /// Null means no value was given. No range is enforced, so any pair of sizes is stored as
        /// given, including a minimum above the maximum.
        /// </summary>
        private QuestionType? _qtype;
        private int? _minsize;
        private int? _maxsize;
        private bool? _isrequired;
        /// <summary>
        /// Starts as an empty list, so reading Picklist on a new question gives no null. The setter
        /// stores the caller's list reference, so later changes to that list show here, and null is
        /// accepted.
        /// </summary>
        private List<PicklistItem> _picklist = new List<PicklistItem>();

        #endregion

        #region Properties

        public string TagName
        {
            get { return _tagname; }
            set { _tagname = value; }
        }

        public string Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            set { _tooltip = value; }
        }

        public string DefaultValue
        {
            get { return _defaultvalue; }
            set { _defaultvalue = value; }
        }

        public string Regex
        {
            get { return _regex; }
            set { _regex = value; }
        }

        public string Sample
        {
            get { return _sample; }
            set { _sample = value; }
        }

        public QuestionType? QuestionType
        {
            get { return _qtype; }
            set { _qtype = value; }
        }

        public int? MinimumSize
        {
            get { return _minsize; }
            set { _minsize = value; }
        }

        public int? MaximumSize
        {
            get { return _maxsize; }
            set { _maxsize = value; }
        }

        public bool? IsRequired
        {
            get { return _isrequired; }
            set { _isrequired = value; }
        }

        public List<PicklistItem> Picklist
        {
            get { return _picklist; }
            set { _picklist = value; }
        }
        #endregion
    }
}
