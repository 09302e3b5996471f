/*
 * Code-behind of the metadata expression editor. The view model is built over the Editor control,
 * the starting expression and the tags, which become an empty array when null. Expression reads
 * its text straight from Editor but writes through the view model. Tree selection and double-click
 * feed the view model's SelectedTag and its insert command. Save and Cancel only set DialogResult.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Qualeto.Metadata.Ui.Models;
using Qualeto.Metadata.Ui.ViewModels;

namespace Qualeto.Metadata.Ui.Views
{
    /// <summary>
    /// Edits a metadata expression over the tags it is given; Save hands back the edited Expression.
    /// </summary>
    public partial class MetadataEditorWindow
    {
        private readonly MetadataEditorViewModel _viewModel;

        public MetadataEditorWindow(IEnumerable<IMetadataItem> metadata, string expression)
        {
            InitializeComponent();
            _viewModel = new MetadataEditorViewModel(Editor, expression, metadata ?? new IMetadataItem[0]);
            DataContext = _viewModel;
        }

        public string Expression
        {
            get => Editor.Text;
            set => _viewModel.SetExpression(value);
        }

        private void TagSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Tree items are name/item pairs; any other node, or none, clears SelectedTag.
            _viewModel.SelectedTag = e.NewValue is KeyValuePair<string, IEditorMetadataItem> tag ? tag.Value : null;
        }

        private void TagDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no tag selected inserts nothing.
            if (_viewModel.SelectedTag != null)
                _viewModel.AvailableTagsInsertCommand.Execute(null);
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
