/*
 * Code-behind for the setup window. It creates PowerSharpViewModel from the settings and turns its
 * saved and cancelled events into DialogResult. It wires Ctrl+M chord shortcuts, F5 execution,
 * Ctrl+wheel font zoom and auto-scrolling of the output grid. Window position, size and editor
 * font size are restored on load and written to Properties.Settings on close. Closing with unsaved
 * changes asks for confirmation unless TaskCancelError is set.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualeto.Connector.PowerSharp.ViewModels;
using ScannerVision.Client.Ui.Common;
using Telerik.Windows.Controls;

namespace Qualeto.Connector.PowerSharp.Views
{
    /// <summary>
    /// Interaction logic for PowerSharpSetup.xaml
    /// </summary>
    public partial class PowerSharpSetup
    {
        private readonly PowerSharpViewModel _viewModel;

        public PowerSharpSetup(PowerSharpConnectorSettings settings)
        {
            InitializeComponent();
            _viewModel = new PowerSharpViewModel(this, settings);
            // Saved and cancelled from the view model become DialogResult true and false for
            // whoever opened the window.
            _viewModel.SavedEvent += (o, args) => DialogResult = true;
            _viewModel.CancelledEvent += (o, args) => DialogResult = false;
            // Hooked before DataContext is set, so every output row added afterwards triggers the
            // scroll.
            OutputGrid.Items.CollectionChanged += ItemsOnCollectionChanged;
            DataContext = _viewModel;
            _viewModel.InitialiseCsScript();
            // False means a close still goes through the unsaved-changes check.
            TaskCancelError = false;
        }

        /// <summary>
        /// The content's DataContext is cast to ConnectorEditorViewModel, so the shortcuts and zoom
        /// assume the connector editor is loaded.
        /// </summary>
        private ConnectorEditorViewModel ConnectorEditor => (ConnectorEditorViewModel) _viewModel.Content.DataContext;

        private void ItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            if (OutputGrid.Items.Count == 0) return;
            // Scrolls to the last row and the first column. The empty-grid return above avoids
            // indexing Items[-1].
            OutputGrid.ScrollIntoView(OutputGrid.Items[OutputGrid.Items.Count - 1], OutputGrid.Columns[0]);
        }

        private void RadPanePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            HandleMouseWheel(ConnectorEditor.CodeEditor, e);
        }

        /// <summary>
        /// Acts only while Ctrl is held. Wheel up grows the font by one point, e.g. 12 to 13. Wheel
        /// down shrinks it but never below 1, since at size 1 nothing changes.
        /// </summary>
        private static void HandleMouseWheel(Control control, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) <= 0) return;
            if (e.Delta > 0)
                control.FontSize++;
            else if (control.FontSize > 1)
                control.FontSize--;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Height = Properties.Settings.Default.WindowHeight;
            Width = Properties.Settings.Default.WindowWidth;
            Top = Properties.Settings.Default.WindowTop;
            Left = Properties.Settings.Default.WindowLeft;
            ConnectorEditor.CodeEditor.FontSize = Properties.Settings.Default.FontSize;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (TaskCancelError == false)
            {
                var closeWithoutSave = false;
                if (_viewModel.Modified)
                {
                    // closeWithoutSave is read right after Confirm returns. Only a confirmation
                    // handled before that return lets the window close; otherwise the close is
                    // cancelled.
                    TelerikWindowManager.Confirm("PowerSharp Connector", "You have unsaved changes. \n\nAre you sure you want to close without saving?", () => { closeWithoutSave = true; }, () => { }, Owner);
                    if (!closeWithoutSave)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            // Runs on every close that isn't cancelled, including when TaskCancelError skipped the
            // prompt.
            Properties.Settings.Default.WindowTop = Top;
            Properties.Settings.Default.WindowLeft = Left;
            Properties.Settings.Default.WindowHeight = Height;
            Properties.Settings.Default.WindowWidth = Width;
            Properties.Settings.Default.FontSize = ConnectorEditor.CodeEditor.FontSize;
            Properties.Settings.Default.Save();
        }

        private void RadPanePreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Runs on key up and only when the command's CanExecute allows it.
            if (e.Key == Key.F5 && _viewModel.ExecuteScriptCommand.CanExecute(null))
                _viewModel.ExecuteScriptCommand.Execute(null);
        }
        /// <summary>
        /// Set by Ctrl+M and consumed by the next Ctrl+P/N/D/L/W/E, giving chords such as Ctrl+M,
        /// Ctrl+L for a log call.
        /// </summary>
        private bool _inMultiKey;

        private void RadPanePreviewKeyDown(object sender, KeyEventArgs e)
        {
            void DoCommand(ICommand command)
            {
                // Without a preceding Ctrl+M the key is swallowed but does nothing; after running,
                // the flag is cleared so each chord fires once.
                if (!_inMultiKey) return;
                command.Execute(null);
                _inMultiKey = false;
            }

            // Any key pressed without Ctrl breaks a pending chord.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _inMultiKey = false;
                return;
            }

            // The chord keys are marked handled even without Ctrl+M, so the editor never sees
            // Ctrl+P, Ctrl+N and the rest.
            e.Handled = true;

            switch (e.Key)
            {
                case Key.M:
                    _inMultiKey = true;
                    break;
                case Key.P:
                    DoCommand(ConnectorEditor.InsertParseExpressionCommand);
                    break;
                case Key.N:
                    DoCommand(ConnectorEditor.InsertDocumentNameCommand);
                    break;
                case Key.D:
                    DoCommand(ConnectorEditor.InsertDebugCommand);
                    break;
                case Key.L:
                    DoCommand(ConnectorEditor.InsertLogCommand);
                    break;
                case Key.W:
                    DoCommand(ConnectorEditor.InsertWarningCommand);
                    break;
                case Key.E:
                    DoCommand(ConnectorEditor.InsertErrorCommand);
                    break;
                default:
                    // Other Ctrl keys, such as Ctrl+C, pass through to the editor and leave a
                    // pending chord intact.
                    e.Handled = false;
                    break;
            }
        }

        /// <summary>
        /// Public flag; when true, closing skips the unsaved-changes prompt.
        /// </summary>
        public bool TaskCancelError;

        private void RadListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Returns only for an unselected RadListBoxItem; any other sender type goes on. The
            // sender is the command parameter, and focus then returns to the editor.
            if (sender is RadListBoxItem {IsSelected: false}) return;
            _viewModel.AvailableTagsInsertCommand.Execute(sender);
            ConnectorEditor.CodeEditor.Focus();
        }

        private void ShowQuestionBtn_Click(object sender, RoutedEventArgs e)
        {
            // The caption is toggled by comparing the button's current text with the show caption,
            // and the panel's visibility is flipped with it.
            ShowQuestionBtn.Content = ShowQuestionBtn.Content.ToString() == 
                                      _viewModel.ShowQuestionsCaption ? 
                _viewModel.HideQuestionsCaption : 
                _viewModel.ShowQuestionsCaption;
            QuestionDockPanel.Visibility = QuestionDockPanel.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
