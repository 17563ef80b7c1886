using System.Runtime.CompilerServices;

namespace Prinelix.Tests;

static class TestHome
{
    /// <summary>Every per-user folder of the launcher goes under one temp folder for the run.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "prinelix-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home"));
    }

    /// <summary>A new empty folder for one test.</summary>
    public static string Folder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        return path;
    }
}
