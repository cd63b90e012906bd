using System.ComponentModel;

namespace Obsavio.UI
{
    /// <summary>
    /// Base for view models whose properties the views bind to.
    /// </summary>
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
