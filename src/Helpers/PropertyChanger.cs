using System.ComponentModel;

namespace Braridex.IO.Helpers
{
    /// <summary>
    /// Base class that raises <see cref="PropertyChanged"/> for its subclasses.
    /// </summary>
    public abstract class PropertyChanger : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after a property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
