/*
 * Pairs a calendar folder with a check state for the wizard list. Each property raises
 * PropertyChanged only when its value changes, and the wizard view listens for this to rebuild the
 * timeline's calendar list.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    public bool IsChecked
    {
        get => _isChecked;
        set {
            // Setting the same value twice raises only one notification, so the view does not
            // rebuild its list for no change.
            if(_isChecked == value) {
                return;
            }
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }
    
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set {
            // Assigning the same folder again raises no notification.
            if(_outlookCalendarFolder == value) {
                return;
            }
            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
