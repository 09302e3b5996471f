/*
 * Keeps a RadListBox's selection and a bound SelectedItems collection in step in both directions.
 * A selection change in the list box clears the bound collection and refills it from the list box.
 * A CollectionChanged on the bound collection clears the list box selection and refills it from
 * that collection. Each direction detaches both handlers before copying and reattaches them
 * afterwards, so the copy's own change events don't bounce back into the other handler.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using Telerik.Windows.Controls;

namespace Qualeto.Connector.PowerSharp
{

    public class RadListboxMultiSelectBehavior : Behavior<RadListBox>
    {
        /// <summary>
        /// Registered with a change callback so the CollectionChanged handler moves from the old
        /// collection to the new one whenever the binding swaps the collection instance.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(INotifyCollectionChanged),
                typeof(RadListboxMultiSelectBehavior), new PropertyMetadata(OnSelectedItemsPropertyChanged));

        private RadListBox RadListBox => AssociatedObject;

        public INotifyCollectionChanged SelectedItems
        {
            get => (INotifyCollectionChanged) GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        /// <summary>
        /// The property is registered on this behavior type, so target is always an instance of it
        /// and the casts rely on that.
        /// </summary>
        private static void OnSelectedItemsPropertyChanged(DependencyObject target,
            DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -=
                    ((RadListboxMultiSelectBehavior) target).ContextSelectedItems_CollectionChanged;
            if (args.NewValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged +=
                    ((RadListboxMultiSelectBehavior) target).ContextSelectedItems_CollectionChanged;
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            RadListBox.SelectionChanged += ListBoxSelectionChanged;
        }

        private void ListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unsubscribing first matters: Transfer clears and refills the bound collection, which
            // raises CollectionChanged and would otherwise copy straight back into the list box.
            UnsubscribeFromEvents();
            // If the bound collection doesn't implement IList, the as-cast gives null and Transfer
            // does nothing.
            Transfer(RadListBox.SelectedItems, SelectedItems as IList);
            SubscribeToEvents();
        }

        private void ContextSelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UnsubscribeFromEvents();
            Transfer(SelectedItems as IList, RadListBox.SelectedItems);
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            RadListBox.SelectionChanged += ListBoxSelectionChanged;
            if (SelectedItems != null) SelectedItems.CollectionChanged += ContextSelectedItems_CollectionChanged;
        }

        private void UnsubscribeFromEvents()
        {
            RadListBox.SelectionChanged -= ListBoxSelectionChanged;
            if (SelectedItems != null) SelectedItems.CollectionChanged -= ContextSelectedItems_CollectionChanged;
        }

        /// <summary>
        /// Replaces the target's contents with the source's items in source order; e.g. source [A,
        /// B] and target [C] leave the target as [A, B]. A null on either side makes it a no-op,
        /// and an empty source leaves the target empty.
        /// </summary>
        public static void Transfer(IList source, IList target)
        {
            if (source == null || target == null) return;

            target.Clear();

            foreach (var i in source) target.Add(i);
        }
    }
}
