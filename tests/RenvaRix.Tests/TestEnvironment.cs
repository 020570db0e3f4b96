using System.Runtime.CompilerServices;

namespace RenvaRix.Tests;

internal static class TestEnvironment
{
    /// <summary>LocalApplicationData (XDG_DATA_HOME on Linux) points at a temporary folder before any code reads it.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "renvarix-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any test in the assembly, so the variable is set before anything reads the data
    /// folder. The process id keeps concurrent runs in separate folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
