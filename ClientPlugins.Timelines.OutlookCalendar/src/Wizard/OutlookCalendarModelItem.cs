/*
 * Bindable row that pairs an Outlook calendar folder with a checked flag and raises
 * PropertyChanged only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public bool IsChecked
    {
        get { return _isChecked; }
        set
        {
            // An equal value returns early, so setting the same state again raises no event.
            if (_isChecked == value)
                return;

            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get { return _outlookCalendarFolder; }
        set
        {
            if (_outlookCalendarFolder == value)
                return;

            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts with an empty handler so OnPropertyChanged can invoke it without a null check even
    /// when nothing is subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
