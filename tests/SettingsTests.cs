/*
 * Writes Settings to settings.json under Settings.Folder and reads them back: stored fields
 * survive, Paused does not, an old Visibility key is turned into Opacity on load and left out of
 * the next save, and JSON that can't be parsed gives defaults.
 */
namespace DesktopRain.Tests;

// Settings.Folder follows DESKTOP_RAIN_DATA, which run.sh points at a fresh folder for the run.
public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripThroughTheFile()
    {
        var s = new Settings { Weather = Weather.Snow, FlakeSize = FlakeSize.Large, Volume = 0.25f, DisabledMonitors = ["\\\\.\\DISPLAY2"], Paused = true };
        s.Save();

        var back = Settings.Load();
        Assert.Equal(Weather.Snow, back.Weather);
        Assert.Equal(FlakeSize.Large, back.FlakeSize);
        Assert.Equal(0.25f, back.Volume);
        Assert.Equal(["\\\\.\\DISPLAY2"], back.DisabledMonitors);
        Assert.False(back.Paused); // session only
        // Weather is written by its name in quotes, not as a number.
        Assert.Contains("\"Snow\"", File.ReadAllText(Path.Combine(Settings.Folder, "settings.json")));
    }

    [Fact]
    public void OldVisibilityKeyBecomesOpacityAndIsNotWrittenBack()
    {
        Directory.CreateDirectory(Settings.Folder);
        string file = Path.Combine(Settings.Folder, "settings.json");
        File.WriteAllText(file, """{ "Visibility": "Subtle", "Weather": "Hail" }""");

        var s = Settings.Load();
        // The old value Subtle comes back as an Opacity of 0.6.
        Assert.Equal(0.6f, s.Opacity);
        Assert.Equal(Weather.Hail, s.Weather);
        s.Save();
        Assert.DoesNotContain("Visibility", File.ReadAllText(file));

        File.WriteAllText(file, "{ not json");
        Assert.Equal(Weather.Rain, Settings.Load().Weather); // a broken file falls back to defaults
    }
}
