using Plugins.CustomTitle;

namespace Tests;

public class RegistrationTests
{
    [Fact]
    public void Loading_the_plugins_registers_what_each_plugin_registers()
    {
        using var dir = new TestHostDir();
        using var host = dir.Load();

        Assert.Contains(host.DocumentRetrievers, r => r is CustomTitleRetreiver);
    }
}
