namespace DaltaTra.Tests;

/// <summary>
/// Points ApplicationData ($XDG_CONFIG_HOME on Linux) at a fresh temporary folder for each test.
/// The classes that use it are put in one collection, so they never change it at the same time.
/// </summary>
public abstract class SettingsFolderTest : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected string Folder { get; } = Directory.CreateTempSubdirectory("daltatra-").FullName;

    protected SettingsFolderTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(Folder, true);
    }
}
