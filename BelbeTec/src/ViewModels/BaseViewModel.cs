/*
 * Shared view-model base; NotifyPropertyChanged forwards a property name to the toolkit's change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelbeTec.ViewModels
{
    public class BaseViewModel : ObservableObject
    {
        protected void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }
    }
}
