/*
 * Lets derived classes raise PropertyChanged from a setter by calling OnPropertyChanged().
 * CallerMemberName fills in the setter's property name, and nothing happens while no handler is
 * attached.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common
{
    /// <summary>
    /// Base for objects that report property changes.
    /// </summary>
    public abstract class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
