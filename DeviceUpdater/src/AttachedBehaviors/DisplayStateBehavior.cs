/*
 * Three attached properties drive an element's visual state from a bound value: Setting any of
 * them calls StateChanged. StateChanged turns a non-null value into a state name with ToString and
 * moves the element into that state with no transition. The three properties share one callback
 * and keep no state of their own, so whichever was set last wins. A null value leaves the current
 * visual state unchanged.
 */
using System.Windows;

namespace DeviceUpdater.AttachedBehaviors
{
    public class DisplayStateBehavior : DependencyObject
    {
        #region StateProperty

        /// <summary>
        /// Typed as object so an enum or string can be bound; an enum value such as
        /// RfidReaderUpdateState.UpdaterRunning selects the state named "UpdaterRunning".
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached(
                "State",
                typeof(object),
                typeof(DisplayStateBehavior),
                new UIPropertyMetadata(
                    null,
                    StateChanged));

        public static object GetState(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(StateProperty);
        }

        public static void SetState(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(StateProperty, value);
        }

        #endregion

        #region UpdaterStateProperty

        public static readonly DependencyProperty UpdaterStateProperty =
            DependencyProperty.RegisterAttached(
                "UpdaterState",
                typeof(object),
                typeof(DisplayStateBehavior),
                new UIPropertyMetadata(
                    null,
                    StateChanged));

        public static object GetUpdaterState(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(UpdaterStateProperty);
        }

        public static void SetUpdaterState(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(UpdaterStateProperty, value);
        }

        #endregion

        public static readonly DependencyProperty UpdateStateProperty =
            DependencyProperty.RegisterAttached(
                "UpdateState",
                typeof(object),
                typeof(DisplayStateBehavior),
                new UIPropertyMetadata(
                    null,
                    StateChanged));

        public static object GetUpdateState(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(UpdateStateProperty);
        }

        public static void SetUpdateState(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(UpdateStateProperty, value);
        }

        #region helper

        /// <summary>
        /// Shared change callback for all three properties; the target must be a FrameworkElement,
        /// or the cast throws InvalidCastException.
        /// </summary>
        internal static void StateChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // Clearing the property to null is ignored rather than resetting the visual state.
            if (args.NewValue == null)
            {
                return;
            }
            // The bool returned by GoToState is discarded, so a name with no matching visual state
            // fails silently; false means the switch is immediate, without transitions.
            VisualStateManager.GoToState((FrameworkElement)target, args.NewValue.ToString(), false);
        }

        #endregion
    }
}
