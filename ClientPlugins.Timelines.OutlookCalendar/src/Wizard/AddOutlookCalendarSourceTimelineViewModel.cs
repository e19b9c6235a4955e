/*
 * On load, the page takes the title and the category switch from the timeline being edited, if
 * there is one. It lists every Outlook calendar folder, and checks those already on that timeline.
 * A failure to read the folders is logged and shown through Error. Moving on runs WriteChanges,
 * which refuses when nothing is checked. Otherwise it writes the settings and the checked folders
 * to the edited timeline, or to a new one from the factory, and adds or updates it in the wizard
 * state. This is the last page.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>The wizard page of an Outlook calendar timeline: its title, the Outlook calendar folders it shows and whether it groups by Outlook categories.</summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private string _title;
    private OutlookCalendarModelItem[] _calendarList = Array.Empty<OutlookCalendarModelItem>();
    private bool _useCategories = true;
    private Exception _error;

    public string Title
    {
        get { return _title; }
        set
        {
            // Each setter below raises PropertyChanged only when the value differs; Error is
            // compared by reference.
            if (_title == value)
                return;

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public OutlookCalendarModelItem[] CalendarList
    {
        get { return _calendarList; }
        set
        {
            if (_calendarList == value)
                return;

            _calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool UseCategories
    {
        get { return _useCategories; }
        set
        {
            if (_useCategories == value)
                return;

            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public Exception Error
    {
        get { return _error; }
        set
        {
            if (_error == value)
                return;

            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
        _timelineFactory = timelineFactory;

        Name = Translation.Current["OutlookCalendarPlugin"];
        Title = Translation.Current["OutlookCalendarPlugin"];
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // EditedTimeline is null when a new timeline is being added, and then the defaults set in
        // the constructor stay.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
        if (timeline != null)
        {
            // An empty display name falls back to the translated plug-in name.
            Title = !string.IsNullOrEmpty(timeline.DisplayName) ? timeline.DisplayName : Translation.Current["OutlookCalendarPlugin"];
            UseCategories = timeline.UseCategories;
        }

        try
        {
            // For a new timeline, the list of ids is empty, so no folder starts checked.
            var shownIds = timeline?.OutlookCalendars.Select(c => c.OutlookCalendarId).ToArray() ?? Array.Empty<string>();
            CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder, IsChecked = shownIds.Contains(folder.Id) })
                .ToArray();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            // Setting Error shows the failure on the page, and CalendarList keeps its previous
            // value.
            Error = ex;
        }
    }

    private bool WriteChanges()
    {
        var checkedFolders = CalendarList.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
        if (!checkedFolders.Any())
        {
            // Returning false keeps the wizard on this page, with the message in Error.
            Error = new ArgumentException(Translation.Current["You need to select at least one calendar!"]);
            return false;
        }

        // An earlier error is cleared once the input is valid.
        Error = null;
        // A new timeline is created under the type name "OutlookCalendar", with an empty second
        // argument.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline ?? (OutlookCalendarTimeline)_timelineFactory.Create(nameof(OutlookCalendar), "");
        timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["OutlookCalendarPlugin"];
        timeline.UpdateInterval = TimeSpan.FromMinutes(5);
        timeline.UseCategories = UseCategories;
        // The whole list is replaced, so unchecked folders are dropped. Each calendar's color
        // comes from RandomColorGenerator, given the folder's name.
        timeline.OutlookCalendars = checkedFolders
            .Select(folder => new OutlookCalendar { Name = folder.Name, Color = RandomColorGenerator.GetRandomColor(folder.Name), OutlookCalendarId = folder.Id })
            .ToList();

        // A new timeline is added to the wizard state; an edited one is updated in place.
        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        return true;
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The check runs synchronously, and its result is wrapped in a completed task.
        return Task.FromResult(WriteChanges());
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // No page follows, in keeping with IsLastPage.
        return null;
    }

    public override bool IsLastPage => true;
}
