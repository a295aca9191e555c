using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests change the shared .config file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Brings up the stand-ins of stubs/ in the test process, and lets a test run under a changed .config.
/// </summary>
static class StandIns
{
    public static void Start()
    {
        Stubs.Program.Start();
        Directory.CreateDirectory("logs");
    }

    /// <summary>
    /// Runs the action with the .config file's text changed, then puts it back.
    /// </summary>
    public static void WithConfig(string find, string replace, Action action)
    {
        string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        string original = File.ReadAllText(file);
        Assert.Contains(find, original);
        try
        {
            File.WriteAllText(file, original.Replace(find, replace));
            Reload();
            action();
        }
        finally
        {
            File.WriteAllText(file, original);
            Reload();
        }
    }

    public static void WithSetting(string key, string value, Action action)
    {
        WithConfig("<appSettings>", "<appSettings><add key=\"" + key + "\" value=\"" + value + "\" />", action);
    }

    /// <summary>
    /// Mono's ConfigurationManager keeps what it read, and System.Web puts its own reader in its
    /// place once used; a new ClientConfigurationSystem reads the file again.
    /// </summary>
    private static void Reload()
    {
        Type system = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
        typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(system, true));
    }

    /// <summary>
    /// Waits up to five seconds for what a one-way call delivers.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }
}
