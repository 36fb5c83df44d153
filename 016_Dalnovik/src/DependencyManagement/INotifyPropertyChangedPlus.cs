/*
 * Extends INotifyPropertyChanged so a caller can raise the change notification for one named
 * property.
 */
namespace Dalnovik.DependencyManagement
{
    public interface INotifyPropertyChangedPlus : System.ComponentModel.INotifyPropertyChanged
    {
        void OnPropertyChanged(string propertyName);
    }
}
