/*
 * Creates a fresh temporary folder for each test, writes text files into it by relative name, and
 * deletes the whole folder recursively on dispose.
 */
namespace Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("plugins-tests").FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public string Write(string name, string text)
    {
        // Makes any missing parent folders first, so nested names like "sub/a.txt" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[name])!);
        File.WriteAllText(this[name], text);
        return this[name];
    }

    public void Dispose() => Directory.Delete(Path, true);
}
