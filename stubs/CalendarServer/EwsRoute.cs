// Part of the calendar server stand-in (for the remote calendar services the plug-ins call); see CalendarServer.cs.
using System.Globalization;
using System.Xml.Linq;

namespace CalendarServer;

/// <summary>The Exchange Web Services route that the legacy Exchange client calls: FindItem with a calendar view, over SOAP, with Basic credentials.</summary>
public static class EwsRoute
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Map(WebApplication app, CalendarData data)
    {
        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            if (!CalendarServerApp.HasBasicCredentials(context.Request, data))
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }

            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            var view = request.Descendants(M + "CalendarView").FirstOrDefault();
            if (view == null)
                return Results.BadRequest("Only FindItem with a calendar view is served here.");

            var from = ParseDate(view.Attribute("StartDate")?.Value);
            var to = ParseDate(view.Attribute("EndDate")?.Value);
            // The folder named in the request is ignored. Exchange searches the folders given in
            // ParentFolderIds, but this stub always answers from the default calendar of the data
            // file.
            var calendar = data.Calendars.First(c => c.IsDefault);
            // ChangeKey is fixed at 1 here, whereas Exchange gives a key that changes with each
            // edit of the item.
            var items = CalendarServerApp.EventsIn(calendar, from, to).Select(e => new XElement(T + "CalendarItem",
                new XElement(T + "ItemId", new XAttribute("Id", e.Id), new XAttribute("ChangeKey", "1")),
                new XElement(T + "Subject", e.Subject),
                e.Categories == null ? null : new XElement(T + "Categories", e.Categories.Select(c => new XElement(T + "String", c))),
                new XElement(T + "Start", e.Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(T + "End", e.End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                new XElement(T + "Location", e.Location ?? "")));
            return Results.Content(Envelope(new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                new XElement(M + "ResponseCode", "NoError"),
                new XElement(M + "RootFolder", new XElement(T + "Items", items)))), "text/xml");
        });
    }

    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static string Envelope(XElement responseMessage) =>
        new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                    new XElement(M + "ResponseMessages", responseMessage))))).ToString();
}
