/*
 * Parses options and a command, loads the plug-ins through PluginHost, then runs one command. With
 * no command it lists the timeline types, source types and document retrievers. The dayview,
 * report and import commands print the activities of a timeline file, and titles names the
 * document for each window it reads from input. The exit code is 0 on success, 2 for an unknown
 * command or a wrong argument count, and 1 for a failure inside a command.
 */
using System.Globalization;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.PlatformCommon;

// The start: loads the plug-ins as the client program does and drives what it drives.
// Options (anywhere): --settings <file> --data <dir> --content <dir> --assemblies <dir>; they default to settings.json, data/, content/ and plugins/ here.
var defaults = HostOptions.InDirectory(Directory.GetCurrentDirectory());
var options = new Dictionary<string, string>();
var arguments = new List<string>();
// An argument starting with -- takes the next one as its value, and a repeat of an option
// overrides the earlier one. A -- argument with nothing after it is kept as a positional argument.
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length)
        options[args[i]] = args[++i];
    else
        arguments.Add(args[i]);
}
var hostOptions = new HostOptions(
    options.GetValueOrDefault("--settings", defaults.SettingsFile),
    options.GetValueOrDefault("--data", defaults.DataDir),
    options.GetValueOrDefault("--content", defaults.ContentDir),
    options.GetValueOrDefault("--assemblies", defaults.AssembliesDir));

// Loading runs before the try, so its failures do not give exit code 1. The host is disposed when
// the top-level statements end.
using var host = PluginHost.Load(hostOptions);
var command = arguments.FirstOrDefault();
try
{
    switch (command)
    {
        case null:
            foreach (var timelineType in host.Registry.TimelineTypes)
                Console.WriteLine($"timeline type\t{timelineType.TypeName}\t{timelineType.GetDefaultDisplayName()}");
            foreach (var sourceType in host.Registry.SourceTypes)
                Console.WriteLine($"source type\t{sourceType.Name}\t{sourceType.GetDisplayName()}");
            foreach (var retriever in host.DocumentRetrievers)
                Console.WriteLine($"document retriever\t{retriever.GetType().FullName}");
            return 0;
        // The when guards send a known command with the wrong number of arguments to the usage
        // message.
        case "dayview" when arguments.Count == 4:
            Print(host.LoadDayView(host.CreateTimeline(arguments[1]), ParseDay(arguments[2]), ParseDay(arguments[3])));
            return 0;
        case "report" when arguments.Count == 4:
            Print(host.Report(host.CreateTimeline(arguments[1]), DateOnly.FromDateTime(ParseDay(arguments[2])), DateOnly.FromDateTime(ParseDay(arguments[3]))));
            return 0;
        case "import" when arguments.Count == 4:
            Print(host.ImportExchangeCalendar(host.CreateTimeline(arguments[1]), ParseDay(arguments[2]), ParseDay(arguments[3])));
            return 0;
        case "titles" when arguments.Count == 1:
            string line;
            // Each line holds a process name, then optionally a window title and a process id,
            // separated by tabs. Without an id this program's own id is used, and a non-numeric id
            // ends the loop with exit code 1.
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split('\t');
                var document = host.GetDocument(new ApplicationInfo
                {
                    ProcessName = parts[0],
                    WindowTitle = parts.ElementAtOrDefault(1) ?? "",
                    ProcessId = parts.Length > 2 ? int.Parse(parts[2]) : Environment.ProcessId
                });
                Console.WriteLine(document == null ? "(none)" : $"{document.DocumentGroupName}\t{document.DocumentName}");
            }
            return 0;
        default:
            Console.Error.WriteLine("usage: example [dayview <timeline file> <from> <to> | report <timeline file> <first day> <last day> | import <timeline file> <from> <to> | titles] [--settings <file>] [--data <dir>] [--content <dir>] [--assemblies <dir>]");
            return 2;
    }
}
catch (Exception ex)
{
    // Takes the innermost exception's message, so an error wrapped in another exception still
    // shows its own text.
    Console.Error.WriteLine($"error: {ex.GetBaseException().Message}");
    return 1;
}

// Gives midnight of the day with an unspecified kind, and throws for anything but the exact
// yyyy-MM-dd form.
static DateTime ParseDay(string day) => DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"{activity.StartTime:u}\t{activity.EndTime:u}\t{activity.DisplayName}\t{activity.Group?.DisplayName}");
}
