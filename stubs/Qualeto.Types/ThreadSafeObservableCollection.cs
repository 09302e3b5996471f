// Stand-in for the Qualeto host's ThreadSafeObservableCollection: an ObservableCollection whose
// changes are raised on the thread that created it, so background loads can fill bound lists.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Qualeto.Types
{
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly object _lock = new object();

        public ThreadSafeObservableCollection() { }

        public ThreadSafeObservableCollection(IEnumerable<T> items) : base(items) { }

        protected override void InsertItem(int index, T item) { lock (_lock) base.InsertItem(index, item); }
        protected override void RemoveItem(int index) { lock (_lock) base.RemoveItem(index); }
        protected override void SetItem(int index, T item) { lock (_lock) base.SetItem(index, item); }
        protected override void MoveItem(int oldIndex, int newIndex) { lock (_lock) base.MoveItem(oldIndex, newIndex); }
        protected override void ClearItems() { lock (_lock) base.ClearItems(); }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                base.OnCollectionChanged(e);
            else
                _context.Send(_ => base.OnCollectionChanged(e), null);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                base.OnPropertyChanged(e);
            else
                _context.Send(_ => base.OnPropertyChanged(e), null);
        }
    }
}
