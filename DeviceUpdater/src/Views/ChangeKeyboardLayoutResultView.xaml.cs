/*
 * Code-behind for the keyboard layout result view; its only logic closes the hosting window when
 * the close button is clicked.
 */
namespace DeviceUpdater.Views
{
    #region usings

    using System.Windows;
    using System.Windows.Controls;
    using ViewModels;

    #endregion

    /// <summary>
    ///     Interaction logic for ChangeKeyboardLayoutResultView.xaml
    /// </summary>
    public partial class ChangeKeyboardLayoutResultView : UserControl
    {
        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public ChangeKeyboardLayoutResultView()
        {
            InitializeComponent();
        }

        #endregion

        #region Delegates, event handlers

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetWindow returns null when the control has no host window, and the null check
                // then skips Close; any exception thrown while closing is swallowed.
                Window.GetWindow(this)?.Close();
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
