using Example;

namespace Tests;

/// <summary>A temporary folder for the host's settings, data, content and plug-in folders.</summary>
public sealed class TestHostDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("plugin-tests").FullName;

    public HostOptions Options => HostOptions.InDirectory(Root);

    public string ContentDir(string plugin) => Path.Combine(Options.ContentDir, plugin);

    public PluginHost Load() => PluginHost.Load(Options);

    public void Dispose() => Directory.Delete(Root, true);
}
