/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities, and lists the calendar folders a user can pick from. GetEvents attaches to a running
 * Outlook or starts one, and loads the profile's categories into an OutlookGroups list. For each
 * requested calendar it narrows the items to the from–to window, rechecks each item's range, and
 * converts it to an Activity grouped by category or by subject. GetAllCalendarFolders walks the
 * folder tree through GetChildFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// Returns activities for all given calendars in calendar order, with each calendar's items
    /// sorted by start. getNewGroup and getNewActivity only supply fresh objects for this method to
    /// fill, and dayStartShift affects only the all-day check.
    /// </summary>
    public static Activity[] GetEvents(
      List<OutlookCalendar> outlookCalendars,
      bool useCategories,
      Func<Group> getNewGroup,
      Func<Activity> getNewActivity,
      DateTime from,
      DateTime to,
      TimeSpan dayStartShift)
    {
      object outlook = null;
      try
      {
        try
        {
          try
          {
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
          catch (FileNotFoundException ex)
          {
            // A FileNotFoundException is retried once only when its message contains "0002"; any
            // other one propagates. A COMException from the retry falls through to the outer catch
            // below.
            if (!ex.Message.Contains("0002"))
              throw;
            ApplicationLog.WriteError(ex);
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException ex)
        {
          // No running instance could be reached, so a new Outlook is started through its ProgID.
          ApplicationLog.WriteError(ex);
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }
        var session = outlook.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, outlook, new object[0]);
        var activities = new List<Activity>();
        var outlookGroups = new OutlookGroups();
        var mapiNamespace = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlook, new object[1] {
          "MAPI"
        });
        // If reading categories fails with a COMException, the list has no category groups and
        // GetGroup falls back to each calendar's default group. An unmapped category color throws
        // ArgumentOutOfRangeException, which is not caught here and ends the import.
        try
        {
          var categories = (System.Collections.IEnumerable) mapiNamespace.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, mapiNamespace, new object[0]);
          foreach (var category in categories)
          {
            var newGroup = getNewGroup();
            newGroup.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, new object[0]).ToString();
            newGroup.SourceId = newGroup.DisplayName;
            newGroup.DisplayKey = newGroup.DisplayName;
            newGroup.Color = OutlookGroups.MapOutlookColorToColor((int) category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, new object[0]));
            outlookGroups.Add(newGroup);
          }
          Marshal.ReleaseComObject(categories);
        }
        catch (COMException)
        {
        }
        // This is a coarse overlap filter for Restrict: an item qualifies when it starts no later
        // than to and ends no earlier than from, compared at minute precision in the yyyy-MM-dd
        // HH:mm text form. The loop repeats the check on full DateTime values.
        var filter = "[Start] <= \"" + to.ToString("yyyy-MM-dd HH:mm") + "\" AND [END] >= \"" + from.ToString("yyyy-MM-dd HH:mm") + "\"";
        foreach (var outlookCalendar in outlookCalendars)
        {
          object folder;
          // A calendar with a null id means the folder returned by GetDefaultFolder(9). Otherwise
          // the folder is looked up through the session by its EntryID.
          if (outlookCalendar.OutlookCalendarId == null)
            folder = InvokeMember(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
          else
            folder = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
          var items = InvokeMember(folder, "Items", BindingFlags.InvokeMethod, null);
          var calendarGroup = getNewGroup();
          calendarGroup.DisplayName = outlookCalendar.Name;
          calendarGroup.DisplayKey = calendarGroup.DisplayName;
          calendarGroup.Color = outlookCalendar.Color;
          calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
          // The calendar's own group becomes the fallback for items with empty or unknown
          // categories. Setting it replaces the previous calendar's default inside outlookGroups.
          outlookGroups.SetDefaultGroup(calendarGroup);
          // Sort by [Start] and IncludeRecurrences must both be set before Restrict, so that
          // recurring appointments appear as individual occurrences in the restricted collection.
          // The ascending sort also fixes the order of the returned activities.
          InvokeMember(items, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
          InvokeMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);
          var restrictedItems = InvokeMember(items, "Restrict", BindingFlags.InvokeMethod, filter);
          var item = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod, null);
          var groupsBySubject = new Dictionary<string, Group>();
          while (item != null)
          {
            var start = (DateTime) InvokeMember(item, "Start", BindingFlags.GetProperty, null);
            var end = (DateTime) InvokeMember(item, "End", BindingFlags.GetProperty, null);
            var isAllDayEvent = (bool) InvokeMember(item, "AllDayEvent", BindingFlags.GetProperty, null);
            // All-day events pass when their start, converted by FromUnshiftedDateTime, is not
            // after the requested day's start from AsStartDate(dayStartShift). Timed events must
            // overlap the window and have positive length, so an appointment whose start equals
            // its end is skipped.
            var isInRange = isAllDayEvent
              ? DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)
              : start <= to && end >= from && start < end;
            if (isInRange)
            {
              var subject = InvokeMember(item, "Subject", BindingFlags.GetProperty, null).ToString();
              var body = InvokeMember(item, "Body", BindingFlags.GetProperty, null).ToString();
              var location = InvokeMember(item, "Location", BindingFlags.GetProperty, null).ToString();
              var entryId = InvokeMember(item, "EntryID", BindingFlags.GetProperty, null).ToString();
              var itemCategories = InvokeMember(item, "Categories", BindingFlags.GetProperty, null).ToString();
              var newActivity = getNewActivity();
              newActivity.SourceId = entryId;
              string locationSuffix;
              if (!string.IsNullOrEmpty(location))
                locationSuffix = " (at " + location + ")";
              else
                locationSuffix = "";
              newActivity.DisplayName = subject + locationSuffix;
              var groupCategories = InvokeMember(item, "Categories", BindingFlags.GetProperty, null).ToString();
              // With categories enabled, GetGroup picks the group from the item's category string
              // using only the first category. Otherwise groups are keyed by subject within this
              // calendar, so the same subject in two calendars gets two separate groups.
              if (useCategories)
              {
                newActivity.Group = outlookGroups.GetGroup(groupCategories);
              }
              else
              {
                var groupName = subject;
                // Keys are lower-cased, so "Standup" and then "standup" share one group, whose
                // name and color come from the first spelling seen.
                if (!groupsBySubject.ContainsKey(groupName.ToLower()))
                {
                  var subjectGroup = getNewGroup();
                  subjectGroup.DisplayName = groupName;
                  subjectGroup.DisplayKey = subjectGroup.DisplayName;
                  subjectGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                  subjectGroup.SourceId = groupName;
                  groupsBySubject.Add(groupName.ToLower(), subjectGroup);
                }
                newActivity.Group = groupsBySubject[groupName.ToLower()];
              }
              // Traced: body "Agenda" with categories "Red; Blue" gives "Notes:", newline,
              // "Agenda", newline, "Red; Blue". Body only gives "Notes:", newline, body.
              // Categories only gives the bare category string, and both empty gives "".
              var description = !(string.IsNullOrEmpty(body) & string.IsNullOrEmpty(itemCategories)) ? (!string.IsNullOrEmpty(body) ? (!string.IsNullOrEmpty(itemCategories) ? "Notes:" + Environment.NewLine + body + Environment.NewLine + itemCategories : "Notes:" + Environment.NewLine + body) : itemCategories) : "";
              newActivity.TooltipDescription = description;
              newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(description);
              newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(description);
              // An all-day event that passed the check spans the whole requested window and is
              // marked inactive, instead of keeping its own start and end.
              if (isAllDayEvent)
              {
                newActivity.StartTime = from;
                newActivity.EndTime = to;
                newActivity.IsActive = false;
              }
              else
              {
                // Timed events are clipped to the window. Example: with from 09:00 and to 17:00,
                // an event from 08:00 to 10:00 becomes 09:00–10:00, and one from 16:30 to 18:00
                // becomes 16:30–17:00.
                newActivity.StartTime = from > start ? from : start;
                newActivity.EndTime = to < end ? to : end;
              }
              activities.Add(newActivity);
            }
            // Each item is released after its values are read, whether or not it was kept, before
            // GetNext moves on.
            Marshal.ReleaseComObject(item);
            item = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod, null);
          }
          Marshal.ReleaseComObject(restrictedItems);
          Marshal.ReleaseComObject(items);
          Marshal.ReleaseComObject(folder);
        }
        Marshal.ReleaseComObject(mapiNamespace);
        Marshal.ReleaseComObject(session);
        return activities.ToArray();
      }
      finally
      {
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Lists calendar folders from the session's folder tree, each with a slash-separated path name
    /// and its EntryID. Unlike GetEvents, it always creates an instance through the ProgID instead
    /// of attaching to a running one. It throws InvalidOperationException when the ProgID is not
    /// registered.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlook = null;
      try
      {
        var typeFromProgId = Type.GetTypeFromProgID("Outlook.Application");
        if (typeFromProgId == null)
          throw new InvalidOperationException("Microsoft Outlook is not installed.");
        outlook = Activator.CreateInstance(typeFromProgId);
        var session = outlook.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, outlook, new object[0]);
        var rootFolders = session.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, session, new object[0]);
        var folders = new List<OutlookCalendarFolder>();
        GetChildFolders(folders, "", rootFolders, 0);
        Marshal.ReleaseComObject(session);
        Marshal.ReleaseComObject(rootFolders);
        return folders;
      }
      finally
      {
        if (outlook != null)
          Marshal.ReleaseComObject(outlook);
      }
    }

    /// <summary>
    /// Walks one Folders collection with GetFirst/GetNext, adds folders whose DefaultItemType is 1,
    /// and recurses as decided below. level is 0 for the session's top-level folders.
    /// </summary>
    private static void GetChildFolders(
      List<OutlookCalendarFolder> folders,
      string path,
      object parentFolders,
      int level)
    {
      var folder = InvokeMember(parentFolders, "GetFirst", BindingFlags.InvokeMethod, null);
      while (folder != null)
      {
        try
        {
          var defaultItemType = Convert.ToInt32(folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, folder, new object[0]));
          var name = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, folder, new object[0]);
          if (defaultItemType == 1)
          {
            var entryId = folder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, folder, new object[0]);
            // Example: a matching folder "Calendar" under the top-level folder "Mailbox" is named
            // "Mailbox/Calendar". A matching top-level folder keeps its bare name.
            folders.Add(new OutlookCalendarFolder()
            {
              Name = string.IsNullOrEmpty(path) ? name.ToString() : path + "/" + name,
              Id = entryId.ToString()
            });
          }
          var childFolders = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, folder, new object[0]);
          // Folders of type 1 are searched at any depth; other folders only at levels 0 and 1.
          // Example: in Mailbox (0) → Inbox (1) → Sub (2), Sub's children are visited only if Sub
          // is of type 1.
          if (defaultItemType == 1 || level <= 1)
            GetChildFolders(folders, string.IsNullOrEmpty(path) ? name.ToString() : path + "/" + name, childFolders, level + 1);
          Marshal.ReleaseComObject(childFolders);
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
        }
        finally
        {
          // The finally block runs after a logged error too, so one failing folder is released and
          // its siblings are still visited. An exception from GetNext itself ends the walk.
          Marshal.ReleaseComObject(folder);
          folder = InvokeMember(parentFolders, "GetNext", BindingFlags.InvokeMethod, null);
        }
      }
    }

    /// <summary>
    /// Calls the member late-bound on the object's runtime COM type. Passing a lone null gives a
    /// null argument array, which InvokeMember treats as no arguments.
    /// </summary>
    private static object InvokeMember(object target, string name, BindingFlags invokeAttr, params object[] args)
    {
      return target.GetType().InvokeMember(name, invokeAttr, null, target, args);
    }
  }
}
