using Lupa.Services;

namespace Lupa.Tests;

public class AppSettingsTests
{
    [Fact]
    public void LoadMovesOldSettingsToTheDefaults()
    {
        Storage.Save("settings.json", new { Version = 2, Opacity = 1.0, ServerUrl = "http://203.0.113.10/api", TextScale = 1.1 });

        var settings = AppSettings.Load();

        Assert.Equal(0.88, settings.Opacity);
        Assert.Equal(AppSettings.DefaultServerUrl, settings.ServerUrl);
        Assert.Equal(1.1, settings.TextScale);
        // Both migrations are saved, so the next start reads them back as they are.
        settings.Opacity = 0.5;
        settings.Save();
        Assert.Equal(0.5, AppSettings.Load().Opacity);
    }
}
