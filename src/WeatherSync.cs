using System.Text.Json;

namespace DesktopRain;

// Live ambience from Open‑Meteo, which asks for no account or key. Your city becomes a lat/long
// once; the conditions after that are one small request every fifteen minutes.

sealed class WeatherSync : IDisposable
{
    // DESKTOP_RAIN_WEATHER_SERVER points both services at another server, for example a local
    // stand-in; unset, the lookups go to Open-Meteo itself.
    static string? Server => Environment.GetEnvironmentVariable("DESKTOP_RAIN_WEATHER_SERVER") is { Length: > 0 } server
        ? server.TrimEnd('/') + "/" : null;

    // One shared HttpClient rather than a new one per sync.
    static readonly HttpClient Http = CreateClient();

    readonly Settings _settings;
    /// <summary>
    /// The first tick comes fifteen minutes after construction; the timer does not sync at startup.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 * 60 * 1000 };
    readonly Action _commit;
    public event Action? StatusChanged;

    public string Status { get; private set; } = "";

    public WeatherSync(Settings settings, Action commit)
    {
        _settings = settings;
        _commit = commit;
        // SyncAsync catches its own request and parse failures, so they never escape this async
        // handler.
        _timer.Tick += async (_, _) => await SyncAsync();
        _timer.Start();
    }

    static HttpClient CreateClient()
    {
        HttpClient c = new() { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"DesktopRain/{Updater.Current}");
        return c;
    }

    // Turns a city name into a lat/long and remembers it. No results, or no connection, is only
    // a message, never an error dialog.
    public async Task FindAsync(string name)
    {
        name = name.Trim();
        // Blank input is ignored without touching the status.
        if (name.Length == 0) return;
        SetStatus($"Looking up “{name}”…");
        try
        {
            string url = (Server ?? "https://geocoding-api.open-meteo.com/") + "v1/search?name=" +
                         Uri.EscapeDataString(name) + "&count=1&language=en&format=json";
            using JsonDocument doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            if (!doc.RootElement.TryGetProperty("results", out JsonElement results) || results.GetArrayLength() == 0)
            {
                SetStatus($"Couldn't find “{name}”. Try a nearby city.");
                return;
            }
            JsonElement hit = results[0];
            // The typed name is stored; the shown place uses the service's spelling plus the
            // country when one is given.
            _settings.SyncCity = name;
            _settings.SyncLatitude = hit.GetProperty("latitude").GetDouble();
            _settings.SyncLongitude = hit.GetProperty("longitude").GetDouble();
            string place = hit.GetProperty("name").GetString() ?? name;
            string country = hit.TryGetProperty("country", out JsonElement c) ? c.GetString() ?? "" : "";
            _settings.SyncPlace = country.Length > 0 ? $"{place}, {country}" : place;
            // Finding a city also switches sync on, and the immediate sync applies it.
            _settings.WeatherSync = true;
            _commit();
            await SyncAsync();
        }
        catch (Exception)
        {
            // Any failure, including an unexpected response shape, is reported as unreachable.
            SetStatus("Couldn't reach the weather service. Check your connection and try again.");
        }
    }

    public async Task SyncAsync()
    {
        if (!_settings.WeatherSync)
        {
            // Commits only when SyncIsDay actually changes, so idle ticks with sync off write
            // nothing.
            if (_settings.SyncIsDay is not null)
            {
                _settings.SyncIsDay = null;
                _commit();
            }
            return;
        }
        if (_settings.SyncLatitude is not double lat || _settings.SyncLongitude is not double lon)
        {
            SetStatus("Type your city and press Find.");
            return;
        }
        try
        {
            // Invariant formatting keeps a dot as decimal separator in any culture; 52.52437 is
            // sent as 52.5244.
            string url = FormattableString.Invariant(
                $"{Server ?? "https://api.open-meteo.com/"}v1/forecast?latitude={lat:0.####}&longitude={lon:0.####}") +
                "&current=weather_code,wind_speed_10m,wind_direction_10m,is_day,temperature_2m&wind_speed_unit=ms";
            using JsonDocument doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            JsonElement now = doc.RootElement.GetProperty("current");
            int code = now.GetProperty("weather_code").GetInt32();
            float speed = now.GetProperty("wind_speed_10m").GetSingle();      // m/s
            float direction = now.GetProperty("wind_direction_10m").GetSingle(); // where the wind blows FROM
            bool isDay = now.GetProperty("is_day").GetInt32() != 0;
            float temp = now.GetProperty("temperature_2m").GetSingle();

            if (!_settings.WeatherSync) return; // switched off while the request was in flight

            Apply(code, speed, direction, isDay);
            _commit();
            SetStatus($"{_settings.SyncPlace}: {Describe(code)}, {temp:0}°C, wind {speed:0.#} m/s. " +
                      $"Updated {DateTime.Now:t}.");
        }
        catch (Exception)
        {
            SetStatus("Couldn't reach the weather service; trying again in 15 minutes.");
        }
    }

    // Weather codes are WMO standard codes, see open-meteo.com/en/docs. Conditions without a
    // setting of their own (freezing drizzle) map to their nearest equivalent.
    void Apply(int code, float speed, float direction, bool isDay)
    {
        Settings s = _settings;

        // A wind from the east blows leftward, so the sine of the direction is negated; the
        // result is clamped to ±12.
        s.SyncIsDay = isDay;
        float x = -MathF.Sin(direction * MathF.PI / 180f);
        // Example: wind from the east (90°) at 10 m/s gives -1 × 10 × 0.7 = -7.0; the ±12 clamp
        // starts near 17.1 m/s.
        s.CustomWind = MathF.Round(Math.Clamp(x * speed * 0.7f, -12f, 12f), 1);

        // Which layer is showing. Thunderstorm is treated as rain so lightning stays available.
        void Sky(SkyCover cover) { s.Weather = Weather.Clear; s.SkyCover = cover; }
        void Rain(Intensity intensity) { s.Weather = Weather.Rain; s.Intensity = intensity; }
        void Snow(SnowIntensity intensity) { s.Weather = Weather.Snow; s.SnowIntensity = intensity; }
        void Hail(HailIntensity intensity) { s.Weather = Weather.Hail; s.HailIntensity = intensity; }

        // Fog and lightning are reset on every sync, before the switch.
        s.Fog = code is 45 or 48 ? FogLevel.Fog : FogLevel.Off;
        // Codes 96 and 99 show hail, yet lightning stays on for them.
        s.Lightning = code is 95 or 96 or 99;

        // Codes not listed leave the previous weather and intensity as they were.
        switch (code)
        {
            case 0: Sky(SkyCover.Clear); break;                      // clear sky
            case 1 or 2: Sky(SkyCover.PartlyCloudy); break;          // mainly clear, partly cloudy
            case 3: Sky(SkyCover.Overcast); break;                   // overcast
            case 45 or 48: Sky(SkyCover.Overcast); break;            // fog
            case 51 or 53 or 55: Rain(Intensity.Drizzle); break;
            case 56 or 57 or 66 or 67:
                s.Weather = Weather.Sleet; s.SleetIntensity = SleetIntensity.FreezingRain;
                break;
            case 61 or 80: Rain(Intensity.Light); break;
            case 63 or 81: Rain(Intensity.Moderate); break;
            case 65 or 82: Rain(Intensity.Heavy); break;
            case 71 or 85: Snow(SnowIntensity.Light); break;
            case 73: Snow(SnowIntensity.Moderate); break;
            case 75 or 86: Snow(SnowIntensity.Heavy); break;
            case 77: Snow(SnowIntensity.Flurries); break;
            case 95: Rain(Intensity.Thunderstorm); break;
            case 96: Hail(HailIntensity.Moderate); break;
            case 99: Hail(HailIntensity.Severe); break;
        }
        // Snow in a strong wind becomes a blizzard.
        if (s.Weather == Weather.Snow && speed > 12f) s.SnowIntensity = SnowIntensity.Blizzard;
    }

    /// <summary>
    /// The wording is separate from Apply; code 77 reads "snow grains" while the scene shows
    /// flurries.
    /// </summary>
    static string Describe(int code) => code switch
    {
        0 => "clear sky", 1 => "mainly clear", 2 => "partly cloudy", 3 => "overcast",
        45 or 48 => "fog", 51 or 53 or 55 => "drizzle", 56 or 57 => "freezing drizzle",
        61 or 80 => "light rain", 63 or 81 => "rain", 65 or 82 => "heavy rain",
        66 or 67 => "freezing rain", 71 or 85 => "light snow", 73 => "snow", 75 or 86 => "heavy snow",
        77 => "snow grains", 95 => "thunderstorm", 96 or 99 => "thunderstorm with hail",
        _ => "unknown conditions",
    };

    void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose() => _timer.Dispose();
}
