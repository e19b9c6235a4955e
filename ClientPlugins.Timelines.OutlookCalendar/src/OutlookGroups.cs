/*
 * Holds the groups built from Outlook categories together with one default group for items without
 * a usable category, and maps category color indexes to RGB colors. The importer fills it with
 * category groups, replaces the default once per calendar through SetDefaultGroup, and then asks
 * GetGroup for each item's group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookGroups : List<Group>
  {
    private Group defaultGroup;

    public Group DefaultGroup => defaultGroup;

    /// <summary>
    /// The previous default is removed from the list before the new one is added, so earlier
    /// calendars' groups don't pile up. On the first call the field is null and nothing is removed.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(this.defaultGroup))
        Remove(this.defaultGroup);
      this.defaultGroup = defaultGroup;
      Add(this.defaultGroup);
    }

    /// <summary>
    /// Indexes 0 through 25 each map to a fixed RGB color; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor(185, 185, 185);
        case 1:
          return ColorHelper.RgbValuesToColor(255, 187, 187);
        case 2:
          return ColorHelper.RgbValuesToColor(255, 209, 187);
        case 3:
          return ColorHelper.RgbValuesToColor(255, 238, 187);
        case 4:
          return ColorHelper.RgbValuesToColor(179, 219, 187);
        case 5:
          return ColorHelper.RgbValuesToColor(205, 221, 187);
        case 6:
          return ColorHelper.RgbValuesToColor(187, 221, 211);
        case 7:
          return ColorHelper.RgbValuesToColor(187, 213, 225);
        case 8:
          return ColorHelper.RgbValuesToColor(200, 187, 221);
        case 9:
          return ColorHelper.RgbValuesToColor(245, 187, 221);
        case 10:
          return ColorHelper.RgbValuesToColor(225, 171, 170);
        case 11:
          return ColorHelper.RgbValuesToColor(225, 181, 137);
        case 12:
          return ColorHelper.RgbValuesToColor(243, 225, 137);
        case 13:
          return ColorHelper.RgbValuesToColor(163, 195, 137);
        case 14:
          return ColorHelper.RgbValuesToColor(172, 195, 143);
        case 15:
          return ColorHelper.RgbValuesToColor(143, 194, 169);
        case 16:
          return ColorHelper.RgbValuesToColor(143, 177, 196);
        case 17:
          return ColorHelper.RgbValuesToColor(181, 143, 195);
        case 18:
          return ColorHelper.RgbValuesToColor(198, 143, 196);
        case 19:
          return ColorHelper.RgbValuesToColor(204, 143, 151);
        case 20:
          return ColorHelper.RgbValuesToColor(206, 110, 113);
        case 21:
          return ColorHelper.RgbValuesToColor(211, 149, 77);
        case 22:
          return ColorHelper.RgbValuesToColor(203, 191, 85);
        case 23:
          return ColorHelper.RgbValuesToColor(103, 161, 83);
        case 24:
          return ColorHelper.RgbValuesToColor(87, 168, 93);
        case 25:
          return ColorHelper.RgbValuesToColor(93, 160, 143);
        default:
          throw new ArgumentOutOfRangeException("Unmapped color: " + outlookColor);
      }
    }

    /// <summary>
    /// SetDefaultGroup must be called first. Only the first semicolon-separated category counts; it
    /// is trimmed and matched case-sensitively against DisplayName in list order. For example,
    /// "Blue; Red" looks up "Blue", and a name with no matching group returns the default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
      if (DefaultGroup == null)
        throw new Exception("Default group is not set.");
      if (string.IsNullOrEmpty(categories))
        return DefaultGroup;
      var firstCategory = categories.Split(';').First().Trim();
      return this.FirstOrDefault(p => p.DisplayName == firstCategory) ?? DefaultGroup;
    }
  }
}
