/*
 * Checks the finish step of the Outlook wizard page. The page comes from the registry's factory
 * and gets a fresh wizard state and a folder list built by hand. CanMoveToNextPage then either
 * sets Error and adds no timeline, or adds one OutlookCalendarTimeline holding the checked
 * folders.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public async Task Wizard_refuses_to_finish_without_a_checked_folder_and_then_stores_the_checked_ones()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();
        var page = (AddOutlookCalendarSourceTimelineViewModel)host.Registry.GetAddTimelineViewModelFactory(OutlookCalendarPlugin.SourceTypeName)();
        page.State = new TimelineEditorWizardState();
        page.UseCategories = false;
        // Neither folder starts checked, which is the case the first call must refuse.
        page.CalendarList = new[]
        {
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Mailbox/Calendar", Id = "folder-1" } },
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Mailbox/Holidays", Id = "folder-2" } }
        };

        Assert.False(await page.CanMoveToNextPage());
        Assert.NotNull(page.Error);
        Assert.Empty(page.State.AddedTimelines);

        page.CalendarList[1].IsChecked = true;
        Assert.True(await page.CanMoveToNextPage());
        var timeline = Assert.IsType<OutlookCalendarTimeline>(Assert.Single(page.State.AddedTimelines));
        // Only the checked folder is stored, with its name and id.
        Assert.Equal(("Mailbox/Holidays", "folder-2"), (timeline.OutlookCalendars.Single().Name, timeline.OutlookCalendars.Single().OutlookCalendarId));
        // The UseCategories choice made on the page carries over to the stored timeline.
        Assert.False(timeline.UseCategories);
    }
}
