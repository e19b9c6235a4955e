/*
 * Wraps an Office 365 calendar data API so that every public call first makes sure the shared
 * credentials hold an access token that is not about to expire, then passes that token to the data
 * API. Renewed tokens and the token cache can be written back into a timeline object and saved
 * through the timelines message client. The service thus returns calendars, their items over a
 * time range, view-model rows for picking calendars, and the account's time-zone setting.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    /// <summary>
    /// The credentials object is shared: EnsureAuthenticated reads its expiry and token cache, and
    /// every data call reads its AccessToken after authentication has run.
    /// </summary>
    readonly Office365Authentication _authentication;
    readonly Office365Credentials _credentials;
    readonly TimelinesMessageClient _timelinesMessageClient;
    readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(
        Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _credentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Returns the calendars selected on the timeline (or the default calendars) with their items in the given range.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
        var selectedCalendarIds = timeline?.SelectedCalendars;
        // When the timeline lists selected calendar IDs, only account calendars with those IDs are
        // kept, so an ID the account no longer has is dropped. With no timeline or no selection,
        // only the default calendars are kept.
        if (!selectedCalendarIds.IsNullOrEmpty())
        {
            calendars = calendars.Where(cal => selectedCalendarIds.Contains(cal.Id)).ToArray();
        }
        else
        {
            calendars = calendars.Where(cal => cal.IsDefault).ToArray();
        }

        foreach (var calendar in calendars)
        {
            // Calendars are handled one at a time, and each calendar's items are fully collected
            // before that calendar is yielded to the caller.
            var calendarItems = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync();
            yield return new CalendarWithItems(calendar, calendarItems);
        }

        async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime fromTime, DateTime toTime)
        {
            await foreach (var calendarItem in _dataAccessApi.GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, fromTime, toTime).ConfigureAwait(false))
            {
                yield return calendarItem;
            }
        }
    }

    /// <summary>
    /// Returns all calendars of the Office 365 account.
    /// If a timeline is given, renewed authentication is stored in it.
    /// </summary>
    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // Calendars without a colour get the default calendar colour. Each row starts unchecked,
        // so the caller must apply any existing selection.
        return (await GetCalendars().ConfigureAwait(false))
            .Select(calendar => new Office365CalendarViewModelItem
            {
                Id = calendar.Id,
                Name = calendar.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(
                    calendar.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get()
                        : calendar.Color.ToArgb())
            }).ToArray();
    }

    private async Task EnsureAuthenticated(ExchangeCalendarTimeline timeline, CancellationToken cancellation = default)
    {
        // The value is used as minutes. If it is 5, the time is 10:00 and the token is valid until
        // 10:03, then 10:03 < 10:05, so the token is renewed early.
        var refreshTokenIfInMinutes = ConstantTables.GetInt(11);
        var needToRefreshToken = _credentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(refreshTokenIfInMinutes);
        if (needToRefreshToken)
        {
            // Without a stored token cache a full authentication runs; otherwise the token is
            // refreshed silently from the cache.
            if (_credentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellation).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellation).ConfigureAwait(false);
            }


            // Without a timeline the renewed token stays only in the shared credentials and is not
            // saved.
            if (timeline != null)
            {
                StoreAuthenticationInTimeline(timeline);
            }
        }
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureAuthenticated(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
    }

    private void StoreAuthenticationInTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
        // The token cache bytes are stored as an int array, one element per byte.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        // The call blocks until the save completes. The returned timestamp is copied back so that
        // later saves of the same timeline object carry the stored timestamp.
        var savedTimeline =_timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

        timeline.Timestamp = savedTimeline.Timestamp;
    }
}
