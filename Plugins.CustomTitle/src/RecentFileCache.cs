using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.PlatformCommon;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Remembers the document found for the application asked about last (the same process and window title),
    /// so that its window is not looked up again while it stays active.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 5;

        private ApplicationInfo application;
        private DocumentInfo document;
        private int jumpListFileRetries;

        /// <summary>The document cached for this application; for another application, forgets the cached one and returns null.</summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (IsCachedApplication(application))
                return document;

            this.application = application;
            document = null;
            jumpListFileRetries = 0;
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            this.application = application;
            this.document = document;
        }

        /// <summary>Counts one more lookup that found no jump-list file (when <paramref name="increment"/> is set) and says whether there were more than it retries.</summary>
        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            if (increment)
                jumpListFileRetries++;

            return jumpListFileRetries > MaxJumpListFileRetries;
        }

        private bool IsCachedApplication(ApplicationInfo other)
        {
            return application != null
                && application.ProcessId == other.ProcessId
                && string.Equals(application.ProcessName, other.ProcessName, StringComparison.OrdinalIgnoreCase)
                && application.WindowTitle == other.WindowTitle;
        }
    }
}
