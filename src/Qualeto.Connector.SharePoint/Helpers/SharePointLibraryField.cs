using System;
using System.ComponentModel;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>A column of the mapping library and the expression its value is set from.</summary>
    public class SharePointLibraryField : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty, not null. The setter accepts any value, null included.
        /// </summary>
        private string _value = "";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The column's internal name.</summary>
        public string Key { get; set; }

        public string Title { get; set; }

        /// <summary>The column's type name (TypeAsString).</summary>
        public string Type { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                // Raised on every set, even when the value is unchanged. No other property raises
                // it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public Guid Guid { get; set; }

        /// <summary>
        /// Guid.Empty unless the column is a taxonomy column whose schema names a term set.
        /// TermStoreGuid works the same way with the term store.
        /// </summary>
        public Guid TermSetGuid { get; set; }

        public Guid TermStoreGuid { get; set; }
    }
}
