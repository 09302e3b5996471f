// Stand-in for ScannerVision.Client.Ui.Common.ViewModels: the view model base with property
// notification, and the commands the parts bind to.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace ScannerVision.Client.Ui.Common.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        protected ViewModelBase() : this(null)
        {
        }

        protected ViewModelBase(Window owner)
        {
            Owner = owner;
        }

        public Window Owner { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Raises PropertyChanged; null names every property.</summary>
        public void NotifyOfPropertyChange(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        protected void SetNotifyingProperty<T>(Expression<Func<T>> property, ref T field, T value)
        {
            field = value;
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        /// <summary>Asks a yes/no question and runs the answer's action before it returns.</summary>
        public void DialogBox(string caption, string message, Action yes, Action no, Window owner, string yesText, string noText)
        {
            TelerikWindowManager.Confirm(caption, message, yes, no, owner, yesText, noText);
        }

        protected virtual void OnDispose()
        {
        }

        public void Dispose()
        {
            OnDispose();
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }

    public class ActionCommand : RelayCommand
    {
        public ActionCommand(Action<object> execute) : base(execute)
        {
        }

        public ActionCommand(Action<object> execute, Func<object, bool> canExecute) : base(execute, o => canExecute(o))
        {
        }
    }
}
