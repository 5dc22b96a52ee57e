/*
 * Auto-scrolls a ListView to newly added items while an attached bool is true. Turning it on
 * subscribes a handler to the ListView's Items collection-changed event and records it in a static
 * dictionary keyed by ListView. Turning it off looks up that same delegate to unsubscribe it. Each
 * add notification scrolls the last added item into view. Targets that are not ListViews are
 * ignored.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace DeviceUpdater.AttachedBehaviors
{
    public class ListViewAutoScrollBehavior : DependencyObject
    {
        public static readonly DependencyProperty IsAutoScrollingProperty =
            DependencyProperty.RegisterAttached(
                "IsAutoScrolling",
                typeof(bool),
                typeof(ListViewAutoScrollBehavior),
                new UIPropertyMetadata(
                    false,
                    StateChanged));

        public static object GetIsAutoScrolling(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(IsAutoScrollingProperty);
        }

        public static void SetIsAutoScrolling(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(IsAutoScrollingProperty, value);
        }

        #region Handlers

        /// <summary>
        /// Maps each enabled ListView to its subscribed delegate; an entry is removed only when the
        /// property is set back to false.
        /// </summary>
        private static Dictionary<ListView, NotifyCollectionChangedEventHandler> handlers = new Dictionary<ListView, NotifyCollectionChangedEventHandler>();

        #endregion

        #region helper

        internal static void StateChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // Non-ListView targets, or a ListView whose Items is null, do nothing.
            if ((target as ListView)?.Items == null)
                return;

            var listView = target as ListView;

            //CollectionView is the default CollectionView for ListViews: the Items property of the ListView
            NotifyCollectionChangedEventHandler handler = (s, e) => OnAutoScrollToCurrentItem(listView, e);

            // A fresh lambda is built on every call but is only kept when enabling.
            if ((bool)args.NewValue)
            {
                // Prevents a second subscription if the property is set to true again.
                if (handlers.ContainsKey(listView))
                    return;
                ((INotifyCollectionChanged)listView.Items).CollectionChanged += handler;
                handlers.Add(listView, handler);
            }
            else
            {
                // Unsubscribing needs the stored delegate, because the lambda just built is a
                // different instance and removing it would have no effect.
                if (!handlers.TryGetValue(listView, out var eventhandler))
                    return;
                ((INotifyCollectionChanged)listView.Items).CollectionChanged -= eventhandler;
                handlers.Remove(listView);
            }
        }

        public static void OnAutoScrollToCurrentItem(ListView listView, NotifyCollectionChangedEventArgs e)
        {
            // Remove and Reset notifications carry no NewItems, so they never scroll.
            if (e.NewItems == null)
                return;
            // Scrolls to the last of the new items, e.g. an add of three items goes to
            // NewItems[2].
            listView.ScrollIntoView(e.NewItems[e.NewItems.Count - 1]);
        }

        #endregion
    }
}
