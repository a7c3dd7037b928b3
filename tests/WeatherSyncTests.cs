using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DesktopRain.Tests;

// Runs stubs/weather_server.py, the stand-in for Open-Meteo, on a free port from a temporary
// folder, beside a places file of its own: one city to find, one place per weather code to map,
// and three windy places.
public sealed class WeatherServerFixture : IDisposable
{
    readonly Process _server;
    readonly string _folder = Path.Combine(Path.GetTempPath(), "weather-" + Guid.NewGuid().ToString("N"));

    public static readonly int[] Codes = [0, 2, 3, 45, 53, 57, 61, 82, 71, 77, 86, 95, 96, 99, 42];
    public static double CodeLatitude(int code) => 1 + code / 10.0;
    public const double Calm = -20, Gale = -21, Storm = -22;   // latitudes of the windy places

    public WeatherServerFixture()
    {
        // The stand-in reads weather_places.json from beside itself, so a copy runs from here.
        string root = Path.GetDirectoryName(typeof(WeatherServerFixture).Assembly.Location)!;
        while (!File.Exists(Path.Combine(root, "stubs", "weather_server.py"))) root = Path.GetDirectoryName(root)!;
        Directory.CreateDirectory(_folder);
        File.Copy(Path.Combine(root, "stubs", "weather_server.py"), Path.Combine(_folder, "weather_server.py"));
        var places = new List<object>
        {
            Place("Bergen", 60.3913, 5.3221, 73, 5.5, 90),
            Place("Calm", Calm, 0, 61, 4, 0),          // a north wind pushes no way
            Place("Gale", Gale, 0, 65, 30, 90),        // an east gale, past the clamp
            Place("Storm", Storm, 0, 73, 15, 270),     // snow in a west wind over 12 m/s
        };
        places.AddRange(Codes.Select(c => Place($"Code {c}", CodeLatitude(c), 0, c, 2, 180)));
        File.WriteAllText(Path.Combine(_folder, "weather_places.json"), JsonSerializer.Serialize(places));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(_folder, "weather_server.py")}\" {port}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(10)) { }
        }

        // WeatherSync reads this at each request, so the tests below ask this stand-in.
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_WEATHER_SERVER", $"http://127.0.0.1:{port}/");
    }

    static object Place(string name, double lat, double lon, int code, double speed, double direction) => new
    {
        name, country = "Testland", latitude = lat, longitude = lon, weather_code = code,
        temperature_2m = -1.5, wind_speed_10m = speed, wind_direction_10m = direction,
    };

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_folder, true);
    }
}

public class WeatherSyncTests : IClassFixture<WeatherServerFixture>
{
    int _commits;

    WeatherSync Sync(Settings s) => new(s, () => _commits++);

    // Syncs a place already found, as the 15-minute timer does.
    async Task<Settings> SyncAt(Settings s, double lat, double lon)
    {
        s.WeatherSync = true;
        s.SyncLatitude = lat;
        s.SyncLongitude = lon;
        using var sync = Sync(s);
        await sync.SyncAsync();
        return s;
    }

    [Fact]
    public async Task FindingACityFollowsItAndAppliesItsWeather()
    {
        var s = new Settings { Weather = Weather.Rain, Lightning = true };
        using var sync = Sync(s);
        await sync.FindAsync(" bergen ");

        Assert.True(s.WeatherSync);
        Assert.Equal("bergen", s.SyncCity);
        Assert.Equal("Bergen, Testland", s.SyncPlace);
        Assert.Equal((60.3913, 5.3221), (s.SyncLatitude, s.SyncLongitude));
        Assert.Equal((Weather.Snow, SnowIntensity.Moderate, false), (s.Weather, s.SnowIntensity, s.Lightning));
        Assert.Equal(-3.8f, s.CustomWind);   // 5.5 m/s from the east blows leftward
        Assert.NotNull(s.SyncIsDay);
        Assert.Equal(2, _commits);           // the place, then its weather
        Assert.StartsWith("Bergen, Testland: snow, ", sync.Status);
    }

    [Fact]
    public async Task AnUnknownOrBlankCityChangesNothing()
    {
        var s = new Settings();
        using var sync = Sync(s);
        await sync.FindAsync("Atlantis");
        Assert.Equal("Couldn't find “Atlantis”. Try a nearby city.", sync.Status);

        await sync.FindAsync("   ");
        Assert.Equal("Couldn't find “Atlantis”. Try a nearby city.", sync.Status);
        Assert.False(s.WeatherSync);
        Assert.Equal("", s.SyncPlace);
        Assert.Null(s.SyncLatitude);
        Assert.Equal(0, _commits);
    }

    [Fact]
    public async Task EachWeatherCodeShowsItsLayerFogAndLightning()
    {
        // One Settings through all the codes, so each must also undo what the one before set.
        var s = new Settings { Fog = FogLevel.Dense };
        var seen = new List<string>();
        foreach (int code in WeatherServerFixture.Codes)
        {
            await SyncAt(s, WeatherServerFixture.CodeLatitude(code), 0);
            object level = s.Weather switch
            {
                Weather.Clear => s.SkyCover, Weather.Snow => s.SnowIntensity, Weather.Hail => s.HailIntensity,
                Weather.Sleet => s.SleetIntensity, _ => s.Intensity,
            };
            seen.Add($"{code} {s.Weather} {level}{(s.Fog != FogLevel.Off ? " fog" : "")}{(s.Lightning ? " lightning" : "")}");
        }
        Assert.Equal(
        [
            "0 Clear Clear", "2 Clear PartlyCloudy", "3 Clear Overcast", "45 Clear Overcast fog",
            "53 Rain Drizzle", "57 Sleet FreezingRain", "61 Rain Light", "82 Rain Heavy",
            "71 Snow Light", "77 Snow Flurries", "86 Snow Heavy", "95 Rain Thunderstorm lightning",
            "96 Hail Moderate lightning", "99 Hail Severe lightning",
            "42 Hail Severe",   // an unknown code keeps the layer but clears the storm
        ], seen);
    }

    [Fact]
    public async Task WindFollowsThePlace()
    {
        Assert.Equal(0f, (await SyncAt(new Settings(), WeatherServerFixture.Calm, 0)).CustomWind);
        Assert.Equal(-12f, (await SyncAt(new Settings(), WeatherServerFixture.Gale, 0)).CustomWind);

        var storm = await SyncAt(new Settings(), WeatherServerFixture.Storm, 0);
        Assert.Equal((Weather.Snow, SnowIntensity.Blizzard, 10.5f), (storm.Weather, storm.SnowIntensity, storm.CustomWind));
    }

    [Fact]
    public async Task SyncOffUnplacedOrRefusedLeavesTheWeatherAlone()
    {
        // Switched off: the synced sky is forgotten, so the clock rules day and night again.
        var s = new Settings { Weather = Weather.Hail, SyncIsDay = false, SyncLatitude = 0, SyncLongitude = 0 };
        using var sync = Sync(s);
        await sync.SyncAsync();
        Assert.Null(s.SyncIsDay);
        Assert.Equal(1, _commits);

        s.WeatherSync = true;
        s.SyncLatitude = null;
        await sync.SyncAsync();
        Assert.Equal("Type your city and press Find.", sync.Status);

        // The stand-in refuses a place it has no conditions for, as the service refuses a bad request.
        s.SyncLatitude = 80;
        await sync.SyncAsync();
        Assert.Equal("Couldn't reach the weather service; trying again in 15 minutes.", sync.Status);
        Assert.Equal((Weather.Hail, 1), (s.Weather, _commits));
    }
}
