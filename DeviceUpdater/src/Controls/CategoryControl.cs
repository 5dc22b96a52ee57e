/*
 * A ContentControl that holds a title, a separate content object and a separator flag as
 * dependency properties, so a template or style can bind to them. Each is registered with
 * RegisterAttached but exposed through instance getters and setters. The defaults are null, null
 * and false. There are no change callbacks, so setting a value only stores it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace DeviceUpdater.Controls
{
    public class CategoryControl : ContentControl
    {
        #region attached properties

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.RegisterAttached(
                "Title",
                typeof(string),
                typeof(CategoryControl), new UIPropertyMetadata(default(string)));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty CategoryContentProperty =
            DependencyProperty.RegisterAttached(
                "CategoryContent",
                typeof(object),
                typeof(CategoryControl), new UIPropertyMetadata(default(object)));

        public object CategoryContent
        {
            get { return GetValue(CategoryContentProperty); }
            set { SetValue(CategoryContentProperty, value); }
        }


        /// <summary>
        /// Defaults to false, so no separator unless it is set.
        /// </summary>
        public static readonly DependencyProperty HasSeparatorProperty =
            DependencyProperty.RegisterAttached(
                "HasSeparator",
                typeof(bool),
                typeof(CategoryControl), new UIPropertyMetadata(false));

        public bool HasSeparator
        {
            get { return (bool)GetValue(HasSeparatorProperty); }
            set { SetValue(HasSeparatorProperty, value); }
        }

        #endregion
    }
}
