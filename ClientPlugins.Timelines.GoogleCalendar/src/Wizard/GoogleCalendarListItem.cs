/*
 * Holds one calendar row of the Google wizard's list. Only IsChecked raises PropertyChanged, and
 * only when its value actually changes, so a binding sees each toggle once.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>A calendar of the account in the wizard's list.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public Brush BackgroundColor { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;

                isChecked = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        /// <summary>
        /// The empty delegate lets PropertyChanged be raised without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
