using System.Runtime.CompilerServices;

// FolderWatch and SelfTest keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeRix.Tests;

/// <summary>A fresh folder under the system temp folder, deleted on Dispose.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Points the user's application-data folder (new Vault(null), the updates cache) at a temp
    /// folder, so no test writes into the real one.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galmelix-appdata-" + Environment.ProcessId));

    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galmelix-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>failure.txt of a run's output folder, for an assertion message.</summary>
    public string Failure(string output)
    {
        var failure = System.IO.Path.Combine(output, "failure.txt");
        return System.IO.File.Exists(failure) ? System.IO.File.ReadAllText(failure) : "no failure.txt";
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
