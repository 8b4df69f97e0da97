using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nail.WinUI.Tests;

/// <summary>
/// Gives every test a cache path of its own, so the stand-in engine starts each one with an
/// empty store. MailCore.CachePath is static, so the tests run one at a time.
/// </summary>
public abstract class Engine : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "nail-tests", Guid.NewGuid().ToString("N"));

    protected Engine()
    {
        Directory.CreateDirectory(Folder);
        MailCore.CachePath = Path.Combine(Folder, "mail.sqlite");
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
