namespace LordeRix.Tests;

/// <summary>A fresh folder under the system temp folder, deleted on Dispose.</summary>
sealed class TempFolder : IDisposable
{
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
