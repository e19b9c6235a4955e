using System.Diagnostics;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a document by its file name in the jump lists (Windows' automatic destinations)
    /// that were written while the process's application ran.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private static readonly string JumpListDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        private volatile bool isEnabled;

        public bool IsEnabled => isEnabled;

        public void SetIsEnabled(bool isEnabled)
        {
            this.isEnabled = isEnabled;
        }

        /// <summary>
        /// The recent file named <paramref name="documentName"/> in the jump lists written since the process started (null if none names it),
        /// and whether there were such jump lists to look in.
        /// </summary>
        public (string Value, bool IsJumpListDocument) GetRecentFilePathDocument(string documentName, int processId)
        {
            try
            {
                var processStartTime = Process.GetProcessById(processId).StartTime;
                var processJumpLists = LoadJumpLists()
                    .Where(j => j.Timestamp >= processStartTime)
                    .OrderByDescending(j => j.Timestamp)
                    .ToArray();
                if (processJumpLists.Length == 0)
                    return (null, false);

                var path = processJumpLists
                    .SelectMany(j => j.AutomaticDestination.DestListEntries)
                    .Select(e => e.Path)
                    .FirstOrDefault(p => string.Equals(Path.GetFileName(p), documentName, StringComparison.OrdinalIgnoreCase));
                return (path, true);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return (null, false);
            }
        }

        private AutomaticDestinationWithTimestamp[] LoadJumpLists()
        {
            if (!Directory.Exists(JumpListDirectory))
                return Array.Empty<AutomaticDestinationWithTimestamp>();

            lock (jumpLists)
            {
                foreach (var file in Directory.GetFiles(JumpListDirectory, "*.automaticDestinations-ms"))
                {
                    var timestamp = File.GetLastWriteTime(file);
                    if (!jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
                        jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                }

                return jumpLists.Values.ToArray();
            }
        }
    }
}
