using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CoreResources.MVVM
{
    /// <summary>
    /// This class implements the INotifyPropertyChanged interface and
    /// exposes a Set method to update the property fields and raise the
    /// property changed event.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        protected bool IsInDesignMode
        {
            get
            {
                // A new DependencyObject must be created on a thread with a dispatcher, so reading
                // this off the UI thread can throw.
                return DesignerProperties.GetIsInDesignMode(new DependencyObject());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Methods

        /// <summary>
        /// Returns false and raises no event when the value is unchanged. CallerMemberName supplies
        /// the property name when this is called from a setter.
        /// </summary>
        public bool SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals boxes value types and uses the type's own Equals override, so two
            // equal but distinct objects count as unchanged.
            if (object.Equals(property, value)) return false;

            property = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is read once, so an unsubscribe from another thread between the check
            // and the call cannot cause a null dereference.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Methods
    }

}
