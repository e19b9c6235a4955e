// Stand-in for the third-party jump-list reading library, which no registry here serves.
// Reading Windows' jump-list file format would outgrow its callers, so this stand-in reads nothing:
// a jump list has no entries here (and no jump lists exist on this machine anyway).
namespace JumpList.Automatic
{
    /// <summary>One automatic jump list (an ".automaticDestinations-ms" file): the files an application opened recently.</summary>
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
        }

        public string SourceFile { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; } = Array.Empty<DestListEntry>();
    }

    public class DestListEntry
    {
        public string Path { get; set; }
    }
}
