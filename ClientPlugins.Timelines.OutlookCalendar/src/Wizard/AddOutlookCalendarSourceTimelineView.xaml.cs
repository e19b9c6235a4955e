/*
 * Code-behind that only loads its XAML markup through InitializeComponent and has no logic of its
 * own.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows.Markup;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;
/// <summary>
/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
