namespace DeviceUpdater.Views
{
    #region usings

    using System.Windows.Controls;

    #endregion

    /// <summary>
    ///     Interaction logic for HidReaderBlockView.xaml
    /// </summary>
    public partial class HidReaderBlockView : UserControl
    {
        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public HidReaderBlockView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
