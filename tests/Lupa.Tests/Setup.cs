using System.Runtime.CompilerServices;

namespace Lupa.Tests;

internal static class Setup
{
    /// <summary>
    /// Storage keeps its files under the user's ApplicationData, which .NET takes from
    /// XDG_CONFIG_HOME on Linux: the tests point it at a folder of their own before anything runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lupa-tests").FullName);
}
