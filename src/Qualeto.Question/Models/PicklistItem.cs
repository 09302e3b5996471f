/*
 * Defines picklist entries as an abstract base carrying the display name and the child flag. Three
 * subclasses add a typed Value as a string, a nullable int or a nullable double, and each also
 * implements its matching interface.
 */
using Qualeto.Question.Interfaces;

namespace Qualeto.Question.Models
{
    /// <summary>
    /// Models a PicklistItem containing the 
    /// DisplayName and the HasChildren.
    /// </summary>
    public abstract class PicklistItem : IPicklistItem
    {
        #region Attributes

        private string _displayname;
        private bool _haschildren;

        #endregion

        #region Properties

        public string DisplayName
        {
            get { return _displayname; }
            set { _displayname = value; }
        }

        public bool HasChildren
        {
            get { return _haschildren; }
            set { _haschildren = value; }
        }

        #endregion
    }

    /// <summary>
    /// The base has no Value, so code holding a PicklistItem, such as ConnectorQuestion.Picklist,
    /// must check for or cast to the concrete type to read it.
    /// </summary>
    public class StringPicklistItem : PicklistItem, IPicklistStringItem
    {
        #region Attributes

        private string _value;

        #endregion

        #region Properties

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        #endregion
    }

    public class IntegerPicklistItem : PicklistItem, IPicklistIntegerItem
    {
        #region Attributes

        /// <summary>
        /// Nullable, so an item may carry no number. The same holds for DoublePicklistItem.
        /// </summary>
        private int? _value;

        #endregion

        #region Properties

        public int? Value
        {
            get { return _value; }
            set { _value = value; }
        }

        #endregion
    }

    public class DoublePicklistItem : PicklistItem, IPicklistDoubleItem
    {
        #region Attributes

        private double? _value;

        #endregion

        #region Properties

        public double? Value
        {
            get { return _value; }
            set { _value = value; }
        }

        #endregion
    }
}
