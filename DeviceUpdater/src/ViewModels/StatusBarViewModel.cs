using System.Reflection;
using CoreResources.MVVM;

namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// Defines the <see cref="StatusBarViewModel" />
    /// </summary>
    public class StatusBarViewModel : BindableBase
    {
        #region Properties

        /// <summary>
        /// Gets the ApplicationVersion
        /// </summary>
        public string ApplicationVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #endregion
    }
}
