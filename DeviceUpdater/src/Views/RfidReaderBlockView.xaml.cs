namespace DeviceUpdater.Views
{
    #region usings

    using System.Windows.Controls;

    #endregion

    /// <summary>
    ///     Interaction logic for RfidReaderBlockView.xaml
    /// </summary>
    public partial class RfidReaderBlockView : UserControl
    {
        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public RfidReaderBlockView()
        {
            // The layout and bindings come entirely from the XAML. This class has no other
            // code-behind.
            InitializeComponent();
        }

        #endregion
    }
}
