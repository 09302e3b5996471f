// Stand-in for Telerik UI for WPF: each control is the nearest WPF control, with only the members
// the parts use (a RadGridView is a DataGrid, a RadComboBox a ComboBox, a RadPane a TabItem).
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox
    {
        public string EmptyText
        {
            // EmptyText is kept as the tooltip, while the real RadComboBox shows it inside the box
            // while nothing is selected.
            get => ToolTip as string;
            set => ToolTip = value;
        }
    }

    public class RadListBox : ListBox
    {
        public RadListBox()
        {
            SelectionMode = SelectionMode.Extended;
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadListBoxItem;
    }

    public class RadListBoxItem : ListBoxItem
    {
    }

    public class RadDocking : DockPanel
    {
    }

    public enum DockState
    {
        DockedLeft,
        DockedRight,
        DockedTop,
        DockedBottom
    }

    public class RadSplitContainer : DockPanel
    {
        /// <summary>
        /// InitialPosition only sets DockPanel.Dock on the container, while the real
        /// RadSplitContainer is placed by RadDocking's own layout.
        /// </summary>
        public DockState InitialPosition
        {
            get => (DockState)GetValue(InitialPositionProperty);
            set => SetValue(InitialPositionProperty, value);
        }

        public static readonly DependencyProperty InitialPositionProperty = DependencyProperty.Register(
            nameof(InitialPosition), typeof(DockState), typeof(RadSplitContainer),
            new PropertyMetadata(DockState.DockedLeft, (d, e) => SetDock((UIElement)d,
                (DockState)e.NewValue == DockState.DockedBottom ? Dock.Bottom
                : (DockState)e.NewValue == DockState.DockedTop ? Dock.Top
                : (DockState)e.NewValue == DockState.DockedRight ? Dock.Right : Dock.Left)));
    }

    public class RadPaneGroup : TabControl
    {
    }

    public class RadPane : TabItem
    {
    }

    [ContentProperty(nameof(Columns))]
    public class RadGridView : DataGrid
    {
        public static readonly RoutedEvent SortedEvent = EventManager.RegisterRoutedEvent(
            nameof(Sorted), RoutingStrategy.Bubble, typeof(System.EventHandler<GridViewSortedEventArgs>), typeof(RadGridView));

        public event System.EventHandler<GridViewSortedEventArgs> Sorted
        {
            add => AddHandler(SortedEvent, value);
            remove => RemoveHandler(SortedEvent, value);
        }

        public new GridViewItems Items => new GridViewItems(base.Items);

        /// <summary>
        /// Adding to SortDescriptors does not sort the grid, and OnSorting only refills it from the
        /// columns after a header click, while Telerik's grid sorts its data by the descriptors it
        /// is given.
        /// </summary>
        public SortDescriptorCollection SortDescriptors { get; } = new SortDescriptorCollection();

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            base.OnSorting(eventArgs);
            SortDescriptors.Clear();
            foreach (var column in Columns.Where(c => c.SortDirection != null))
                SortDescriptors.Add(new SortDescriptor { Member = column.SortMemberPath, SortDirection = column.SortDirection.Value });
            RaiseEvent(new GridViewSortedEventArgs(SortedEvent, this));
        }
    }

    /// <summary>The grid's items, with their change event public as in Telerik's DataItemCollection.</summary>
    public class GridViewItems
    {
        private readonly ItemCollection _items;

        internal GridViewItems(ItemCollection items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public object this[int index] => _items[index];

        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged
        {
            add => ((System.Collections.Specialized.INotifyCollectionChanged)_items).CollectionChanged += value;
            remove => ((System.Collections.Specialized.INotifyCollectionChanged)_items).CollectionChanged -= value;
        }
    }

    public static class ParentOfTypeExtensions
    {
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
                if (parent is T found) return found;
            return null;
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : DataGridRow
    {
    }

    public class GridViewSortedEventArgs : RoutedEventArgs
    {
        public GridViewSortedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}

namespace Telerik.Windows.Data
{
    public interface ISortDescriptor
    {
        ListSortDirection SortDirection { get; }
    }

    public class SortDescriptor : ISortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class SortDescriptorCollection : Collection<ISortDescriptor>
    {
    }
}
