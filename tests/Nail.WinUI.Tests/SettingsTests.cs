/*
 * Round-trips a setting through the engine, and checks that an engine error reaches the caller
 * with its kind.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class SettingsTests : Engine
{
    [Fact]
    public void A_setting_is_written_and_read_back()
    {
        Assert.Null(MailCore.Setting("theme"));
        MailCore.SetSetting("theme", "dark");
        Assert.Equal("dark", MailCore.Setting("theme"));
        Assert.Equal("dark", MailCore.Settings()["theme"]);
    }

    [Fact]
    public void An_engine_error_reaches_the_caller_with_its_kind()
    {
        // An empty setting key is rejected by the engine with the invalid kind.
        var error = Assert.Throws<MailCoreException>(() => MailCore.Setting(""));
        Assert.Equal("invalid", error.Kind);
    }
}
