/*
 * Migrates a legacy flag file into the rules file location, seeds a sample rules file and keeps
 * the jump-list retriever's enabled state in step with application settings. All file work happens
 * once, in the constructor, from a single settings snapshot; afterwards only the settings
 * subscription acts, calling UpdateJumpListRetrieverEnabledState on each change. File errors are
 * logged and never stop construction.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _appSettingsSnapshotChangeSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        var appSettingsSnapshot = appSettings.GetSnapshot();
        // The legacy flag file is looked up in the data directory and moved onto the local rules
        // file path returned by the title retriever.
        MoveTrackRecentAppsFlagFile(Path.Combine(appSettingsSnapshot.DataDir(), "track.recent.apps.flag"), _customTitleRetreiver.GetLocalRulesFilePath());
        CreateSampleRulesFile(_customTitleRetreiver.GetLocalRulesFilePath());

        // Subscribing and then applying the current snapshot sets the initial state at once,
        // without waiting for the first settings change.
        _appSettingsSnapshotChangeSubscription = appSettings.SafeSubscribe(UpdateJumpListRetrieverEnabledState);
        UpdateJumpListRetrieverEnabledState(appSettingsSnapshot);
    }

    private void UpdateJumpListRetrieverEnabledState(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // A missing or null setting counts as false, so the retriever stays disabled unless the
        // setting is explicitly true.
        var isEnabled = appSettingsSnapshot.Get<bool?>("CustomTitle.Enabled") ?? false;

        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }

    /// <summary>
    /// Если файл с предыдущим наименованием существует, переносим на новое место.
    /// </summary>
    private void MoveTrackRecentAppsFlagFile(string sourcePath, string destinationPath)
    {
        try
        {
            if (!File.Exists(sourcePath))
            {
                return;
            }

            // A legacy file that still holds only the sample text has nothing user-written in it,
            // so it is deleted instead of moved.
            if (File.ReadAllText(sourcePath) == Resource.SampleRulesFileContents)
            {
                File.Delete(sourcePath);
                return;
            }

            if (File.Exists(destinationPath))
            {
                // An existing rules file with edited content takes priority; the legacy file is
                // then left where it is.
                if (File.ReadAllText(destinationPath) != Resource.SampleRulesFileContents)
                {
                    return;
                }

                // A rules file holding only the sample text is removed so the legacy file can
                // replace it, since File.Move fails if the target exists.
                File.Delete(destinationPath);
            }
            else
            {
                EnsureDirectoryExists(destinationPath);
            }

            File.Move(sourcePath, destinationPath);
        }
        catch (Exception ex)
        {
            // Any I/O failure is only logged, so plugin construction still completes.
            ApplicationLog.WriteError(ex);
        }
    }

    /// <summary>
    /// Если файла правил нет, создаём его с примером содержимого.
    /// </summary>
    private void CreateSampleRulesFile(string destinationRulesPath)
    {
        try
        {
            // An existing rules file is never overwritten.
            if (File.Exists(destinationRulesPath))
            {
                return;
            }

            EnsureDirectoryExists(destinationRulesPath);
            File.WriteAllText(destinationRulesPath, Resource.SampleRulesFileContents);
            ApplicationLog.WriteInfo("Created rules file {0}", new object[] { destinationRulesPath });
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    public void Dispose()
    {
        // Ending the subscription stops further calls to UpdateJumpListRetrieverEnabledState.
        _appSettingsSnapshotChangeSubscription.Dispose();

        _customTitleRetreiver.Dispose();
    }

    private static void EnsureDirectoryExists(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path, and then nothing is created.
        if (directory != null)
        {
            var directoryExists = Directory.Exists(directory);
            if (directoryExists == false)
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
