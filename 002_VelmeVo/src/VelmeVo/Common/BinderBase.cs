/*
 * Lets derived classes raise PropertyChanged by calling Notify with the changed property's name;
 * with no handler subscribed, nothing is raised.
 */
using System.ComponentModel;

namespace VelmeVo.Common
{
    public abstract class BinderBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
