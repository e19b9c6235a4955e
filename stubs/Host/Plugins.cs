// Stand-in for the client program's plug-in SDK: what a plug-in is given and how it registers itself.
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Adds a plug-in's services to the host's container before the plug-ins are created.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class that the host creates, from its container, when it loads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    /// <summary>The plug-in's name and its folders: where its assembly lies and where it keeps its content.</summary>
    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
