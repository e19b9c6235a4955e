// Stand-in for the remote calendar services that the calendar plug-ins call (Office 365 Graph, Exchange Web Services,
// Google Calendar): one local server, bound to 127.0.0.1, answering from a JSON data file of calendars and their events.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CalendarServer;

public static class CalendarServerApp
{
    public static readonly string DefaultCertDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".calendar-server");

    /// <summary>
    /// Starts the server on 127.0.0.1: HTTP on <paramref name="httpPort"/>, and HTTPS (for Exchange Web Services) on <paramref name="httpsPort"/>
    /// with the certificate cert.pem/key.pem of <paramref name="certDir"/>, when it is there. Port 0 takes a free port.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string dataFile, int httpPort, int httpsPort, string certDir)
    {
        var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web);
        var certFile = Path.Combine(certDir, "cert.pem");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            if (File.Exists(certFile))
                kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certFile, Path.Combine(certDir, "key.pem"))));
        });

        var app = builder.Build();
        GraphRoutes.Map(app, data);
        EwsRoute.Map(app, data);
        GoogleRoutes.Map(app, data);
        await app.StartAsync();
        return app;
    }

    public static string[] Addresses(WebApplication app) => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToArray();

    public static async Task Main(string[] args)
    {
        var options = args.Chunk(2).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
        if (!options.TryGetValue("--data", out var dataFile))
        {
            Console.Error.WriteLine("usage: CalendarServer --data <file> [--port 5080] [--https-port 5443] [--cert-dir <dir with cert.pem and key.pem>]");
            Environment.Exit(2);
        }

        var app = await StartAsync(dataFile,
            int.Parse(options.GetValueOrDefault("--port", "5080")),
            int.Parse(options.GetValueOrDefault("--https-port", "5443")),
            options.GetValueOrDefault("--cert-dir", DefaultCertDir));
        Console.WriteLine("listening on " + string.Join(", ", Addresses(app)));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Whether the request carries the bearer token that the data file accepts.</summary>
    public static bool HasToken(HttpRequest request, CalendarData data) => request.Headers.Authorization == "Bearer " + data.AccessToken;

    public static bool HasBasicCredentials(HttpRequest request, CalendarData data) =>
        request.Headers.Authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data.Ews.Username + ":" + data.Ews.Password));

    /// <summary>The events of the calendar that overlap the range, earliest first.</summary>
    public static IEnumerable<CalendarEvent> EventsIn(CalendarInfo calendar, DateTimeOffset from, DateTimeOffset to) =>
        calendar.Events.Where(e => e.Start < to && e.End > from).OrderBy(e => e.Start);
}

public record CalendarData(string AccessToken, Credentials Ews, string TimeZone, CalendarInfo[] Calendars);

public record Credentials(string Username, string Password);

public record CalendarInfo(string Id, string Name, string Color, bool IsDefault, CalendarEvent[] Events);

/// <summary>An event; an all-day event starts and ends at midnight UTC.</summary>
public record CalendarEvent(string Id, string Subject, string Description, DateTimeOffset Start, DateTimeOffset End, bool IsAllDay,
    string Location, string[] Categories, bool IsOrganizer, string Response);
