using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// Base view model.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting an observable property that invokes an update to the View.
        /// </summary>
        /// <remarks>
        /// We should also respect the fact that setting a value that is the same as the existing value will not result in a call to update the View.
        /// </remarks>
        /// <param name="field">The underlying 'backing' field on which the property is based.</param>
        /// <param name="value">The value to set the field to.</param>
        /// <param name="propertyName">The name of the property to update.</param>
        /// <returns>True if the field was set, false if it was unchanged.</returns>
        protected bool SetPropertyValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if ((value == null && field != null) || (value != null && !value.Equals(field)))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setting an observable property that invokes an update to the View.
        /// </summary>
        /// <param name="propertyName">The name of the property to update.</param>
        /// <returns>True in all cases.</returns>
        protected bool SetPropertyValue<T>([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        protected void OnViewModelChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ViewModel"));
        }

        /// <summary>
        /// Event raised when a property is changed on a component.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
