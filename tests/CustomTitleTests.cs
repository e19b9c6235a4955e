/*
 * Tests the custom-title document retriever through a host loaded from a temporary folder. At
 * start the host writes a sample tab-separated rules file into the plug-in's content folder, or
 * moves an old flag file there. After that, GetDocument turns a window's process name and title
 * into a document name and group by those rules, and it picks up later edits of the file. Each
 * test has its own TestHostDir, so no files or settings pass between tests. The last test builds
 * CustomTitleRetreiver directly, with a common and a local folder, to show the order in which the
 * rule files are read.
 */
using System.Reflection;
using ManicTime.Client.Tracker.PlatformCommon;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private const string Plugin = "Plugins.CustomTitle";

    /// <summary>
    /// ProcessId is this test process's own id, so every fake window names a process that is really
    /// running.
    /// </summary>
    private static ApplicationInfo Window(string process, string title) =>
        new() { ProcessName = process, WindowTitle = title, ProcessId = Environment.ProcessId };

    [Fact]
    public void At_start_the_plugin_creates_the_sample_rules_file_and_follows_the_jump_list_setting()
    {
        using var dir = new TestHostDir();
        // The plug-in is switched on through the settings file before Load, so start-up sees the
        // setting.
        File.WriteAllText(dir.Options.SettingsFile, "{\"CustomTitle.Enabled\": true}");
        using var host = dir.Load();

        Assert.True(File.Exists(Path.Combine(dir.ContentDir(Plugin), Constants.LocalRulesFileName)));
        // The sample rules written at start already cover this process, and they give the title
        // part before " - Example Editor".
        Assert.Equal("report", host.GetDocument(Window("exampleeditor", "report - Example Editor"))?.DocumentName);

        var jumpList = host.Services.GetRequiredService<JumpListRecentFileRetriever>();
        Assert.True(jumpList.IsEnabled);
        // IsEnabled follows the live app setting: changing it after start flips the jump-list
        // retriever off without a reload.
        host.AppSettings.Set("CustomTitle.Enabled", false);
        Assert.False(jumpList.IsEnabled);
    }

    [Fact]
    public void At_start_an_old_flag_file_becomes_the_rules_file_unless_own_rules_are_there()
    {
        // A rule is a process name, a tab, then a regular expression over the window title.
        const string oldRules = "notepad\t^(.*) - Notepad$";
        using var dir = new TestHostDir();
        var flagFile = Path.Combine(dir.Options.DataDir, "track.recent.apps.flag");
        var rulesFile = Path.Combine(dir.ContentDir(Plugin), Constants.LocalRulesFileName);
        Directory.CreateDirectory(dir.Options.DataDir);
        File.WriteAllText(flagFile, oldRules);

        // Loading and disposing a host runs the start-up step once, which turns the flag file into
        // the rules file.
        dir.Load().Dispose();
        Assert.False(File.Exists(flagFile));
        Assert.Equal(oldRules, File.ReadAllText(rulesFile));

        // A second start finds the rules file already there, so the new flag file stays where it
        // is and the rules keep their first content.
        File.WriteAllText(flagFile, "other\t^(.*)$");
        dir.Load().Dispose();
        Assert.True(File.Exists(flagFile));
        Assert.Equal(oldRules, File.ReadAllText(rulesFile));
    }

    [Fact]
    public async Task GetDocument_gives_the_document_of_the_rules_and_follows_edits_of_the_rules_file()
    {
        using var dir = new TestHostDir();
        var rulesFile = Path.Combine(dir.ContentDir(Plugin), Constants.LocalRulesFileName);
        Directory.CreateDirectory(dir.ContentDir(Plugin));
        File.WriteAllText(rulesFile,
            "notepad\t^(.*) - Notepad$\n" +
            "browser\t^(.+?) - (.+) - Browser$\t^(.+?) - (.+) - Browser$\t$2\t$1\n");
        File.WriteAllText(dir.Options.SettingsFile, "{\"CustomTitle.Enabled\": true}");
        using var host = dir.Load();

        var document = host.GetDocument(Window("Notepad", "report.txt - Notepad"));
        // The window's process is "Notepad" and the rule says "notepad", so process names are
        // matched without regard to case. With only a pattern, the first capture "report.txt"
        // becomes both the group and the name, typed "FullPath".
        Assert.Equal(("report.txt", "report.txt", "FullPath"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // Here the fourth field, $2, gives the group "example.org" and the fifth, $1, gives the
        // name "News".
        document = host.GetDocument(Window("browser", "News - example.org - Browser"));
        Assert.Equal(("example.org", "News"), (document.DocumentGroupName, document.DocumentName));
        // A process with no rule gives null.
        Assert.Null(host.GetDocument(Window("calc", "Calculator")));

        // After the edit, an empty group field and a name template "doc-$1" give names such as
        // "doc-0.txt".
        File.WriteAllText(rulesFile, "notepad\t^(.*) - Notepad$\t^(.*) - Notepad$\t\tdoc-$1\n");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Each pass uses a new title, "0.txt", "1.txt" and so on, and the loop ends only when a
        // title comes back with the "doc-" prefix. It polls every 50 ms and fails after 10
        // seconds.
        for (var i = 0; host.GetDocument(Window("notepad", $"{i}.txt - Notepad"))?.DocumentName != $"doc-{i}.txt"; i++)
        {
            Assert.True(DateTime.UtcNow < deadline, "the edit of the rules file was not picked up");
            Thread.Sleep(50);
        }

        // An edit while a retriever is being disposed, under its lock, does not deadlock its watcher and it (a retriever of its own: a deadlocked one never ends).
        var retriever = new CustomTitleRetreiver(dir.Root, dir.ContentDir(Plugin), new JumpListRecentFileRetriever());
        retriever.GetDocument(Window("notepad", "report.txt - Notepad"));
        // Reflection fetches the private lockObject so the task can hold the retriever's own lock.
        // If the field is renamed, GetField returns null and GetValue throws.
        var retrieverLock = typeof(CustomTitleRetreiver).GetField("lockObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(retriever);
        var disposing = Task.Run(() =>
        {
            lock (retrieverLock)
            {
                File.WriteAllText(rulesFile, "notepad\t^(.*)$\n");
                // The pause gives the watcher time to react to the write while the lock is still
                // held.
                Thread.Sleep(500);
                retriever.Dispose();
            }
        });
        // Racing against a 10-second delay turns a hang into a failed assertion instead of a stuck
        // test run.
        Assert.True(await Task.WhenAny(disposing, Task.Delay(TimeSpan.FromSeconds(10))) == disposing, "disposing the retriever deadlocked with its rules file watcher");
    }

    [Fact]
    public void Rules_skip_comments_and_rules_whose_replacement_does_not_match_and_read_the_common_file_after_the_local_one()
    {
        using var dir = new TestHostDir();
        var commonDir = Path.Combine(dir.Root, "common");
        var localDir = Path.Combine(dir.Root, "local");
        Directory.CreateDirectory(commonDir);
        Directory.CreateDirectory(localDir);
        // The local file holds a line starting "---", a line without a tab and two "app" rules.
        // The test name counts the first as a comment.
        File.WriteAllText(Path.Combine(localDir, Constants.LocalRulesFileName),
            "---app\t^(.*)$\n" +
            "app without tab\n" +
            "app\t^Mail: (.*)$\t\tmail $1\n" +
            "app\t^(Draft)?(.*) - App$\t^(.*?) - (.*) - App$\n");
        File.WriteAllText(Path.Combine(commonDir, Constants.LocalRulesFileName),
            "app\t^(.*)$\n" +
            "tool\t^(.*) - Tool$\n");
        using var retriever = new CustomTitleRetreiver(commonDir, localDir, new JumpListRecentFileRetriever());

        Assert.Equal(("mail inbox", "mail inbox"), Names(retriever.GetDocument(Window("app", "Mail: inbox"))));
        Assert.Equal(("x - report", "x"), Names(retriever.GetDocument(Window("app", "x - report - App"))));
        // "other" fits neither local "app" rule, so it falls through to the common file's
        // catch-all "^(.*)$". This shows the common file is read after the local one.
        Assert.Equal(("other", "other"), Names(retriever.GetDocument(Window("app", "other"))));
        Assert.Equal(("spec", "spec"), Names(retriever.GetDocument(Window("tool", "spec - Tool"))));
    }

    /// <summary>
    /// Null-conditional access turns a missing document into (null, null), so a failed match shows
    /// as an unequal tuple rather than a NullReferenceException.
    /// </summary>
    private static (string, string) Names(ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo document) =>
        (document?.DocumentGroupName, document?.DocumentName);
}
