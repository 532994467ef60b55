using System.Runtime.CompilerServices;

namespace Dash.Tests;

/// <summary>Points HOME at a fresh temporary folder (with Documents and .local/share) before any store is touched.</summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "dash-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
    }
}
