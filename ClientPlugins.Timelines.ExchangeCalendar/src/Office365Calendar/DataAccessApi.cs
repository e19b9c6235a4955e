using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads the user's calendars, their events and the mailbox time zone from the Microsoft Graph REST API with the user's access token.
/// The setting OFFICE365_GRAPH_URL gives another address of the API.
/// </summary>
public class DataAccessApi
{
    private static readonly HttpClient HttpClient = new HttpClient();

    private readonly string baseAddress = (Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

    public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
    {
        var page = await Get<Page<Models.Office365Calendar>>(accessToken, $"{baseAddress}/me/calendars").ConfigureAwait(false);
        return page.Value;
    }

    /// <summary>The calendar's events that overlap the range, page by page as the API gives them.</summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        var url = $"{baseAddress}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                  $"?startDateTime={Uri.EscapeDataString(from.ToString("o"))}&endDateTime={Uri.EscapeDataString(to.ToString("o"))}";
        while (url != null)
        {
            var page = await Get<Page<CalendarItem>>(accessToken, url).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            url = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        return Get<Office365TimeZone>(accessToken, $"{baseAddress}/me/mailboxSettings/timeZone");
    }

    private static async Task<T> Get<T>(string accessToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web).ConfigureAwait(false);
    }

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
