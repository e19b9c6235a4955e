using System.ComponentModel;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>A calendar of the account in the wizard's list.</summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; }
        public System.Windows.Media.Color CalendarColor { get; set; }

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

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The color of a calendar that has none of its own, as ARGB.</summary>
        public static int Get()
        {
            return "#4286F4".ToArgb();
        }
    }

    public enum ExchangeCalendarProperty
    {
        SavedCredentialAccountUsername
    }
}
