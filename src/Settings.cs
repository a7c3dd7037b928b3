/*
 * Keeps the user's preferences and stores them as indented JSON in settings.json. The folder comes
 * from DESKTOP_RAIN_DATA when that variable is set and otherwise from the roaming AppData folder.
 * Load returns defaults when the file is missing, holds JSON null or can't be parsed. Save creates
 * the folder first and ignores any failure. Properties marked JsonIgnore live only for the
 * session.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopRain;

sealed class Settings
{
    /// <summary>
    /// This reads only the old "Visibility" key. The getter returns null, so WhenWritingNull keeps
    /// the key out of files that are saved. "Subtle" maps to 0.6 opacity, "Bold" maps to 1.6, and
    /// any other value leaves Opacity as it is.
    /// </summary>
    [JsonPropertyName("Visibility"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldVisibility
    {
        get => null;
        set => Opacity = value switch { "Subtle" => 0.6f, "Bold" => 1.6f, _ => Opacity };
    }

    public Weather Weather { get; set; }
    public float? CustomWind { get; set; }
    public Intensity Intensity { get; set; } = Intensity.Moderate;
    public SnowIntensity SnowIntensity { get; set; } = SnowIntensity.Moderate;
    public HailIntensity HailIntensity { get; set; } = HailIntensity.Moderate;
    public SleetIntensity SleetIntensity { get; set; } = SleetIntensity.Moderate;
    public SkyCover SkyCover { get; set; } = SkyCover.PartlyCloudy;
    public FlakeSize FlakeSize { get; set; } = FlakeSize.Mixed;
    public FogLevel Fog { get; set; }
    public LeafAmount Leaves { get; set; }
    public HailSize HailSize { get; set; } = HailSize.Marble;

    public bool PileUp { get; set; } = true;
 public bool Umbrella { get; set; }
    public WindSetting Wind { get; set; } = WindSetting.BreezeRight;
    public float Opacity { get; set; } = 1.0f;
    public float DensityScale { get; set; } = 1.0f;

    public bool Clouds { get; set; } = true;
    public bool TimeOfDay { get; set; } = true;
    public bool Rainbows { get; set; } = true;
    public bool Puddles { get; set; } = true;
    public bool Drips { get; set; } = true;
    public BatteryMode OnBattery { get; set; } = BatteryMode.SaveEnergy;
    public bool GlassEffects { get; set; } = true;
    public bool SplashOnWindows { get; set; } = true;
    public bool InFrontOfWindows { get; set; } = true;
    public bool NaturalVariation { get; set; } = true;
    public bool Lightning { get; set; } = false;
    public bool Sound { get; set; } = false;
    public bool ThunderSound { get; set; } = true;
    public SoundSurface Surface { get; set; }
    public string? CustomSoundFile { get; set; }
    public float Volume { get; set; } = 0.5f;

    public bool PauseInFullscreen { get; set; } = true;

    public bool Hotkey { get; set; } = true;

    /// <summary>
    /// Each entry is compared with a monitor's device name in ScreenGeometry.SetDisabledMonitors.
    /// </summary>
    public string[] DisabledMonitors { get; set; } = Array.Empty<string>();

    public string SyncCity { get; set; } = "";
    public string SyncPlace { get; set; } = "";

    [JsonIgnore]
    public bool Paused { get; set; }    // session only

    [JsonIgnore]
    public bool? SyncIsDay { get; set; }    // the sky at the synced place, once resolved

    /// <summary>
    /// The copy is shallow, so both copies share the same DisabledMonitors array until one of them
    /// is given a new array.
    /// </summary>
    public Settings Clone() => (Settings)MemberwiseClone();

    public bool AutoUpdate { get; set; } = true;
    public bool Welcomed { get; set; }

    public double? SyncLatitude { get; set; }
    public double? SyncLongitude { get; set; }
    public bool WeatherSync { get; set; }

    public static string Folder
    {
        get
        {
            // An empty variable counts as unset. A relative path is resolved against the current
            // directory.
            string? overridden = Environment.GetEnvironmentVariable("DESKTOP_RAIN_DATA");
            return !string.IsNullOrEmpty(overridden)
                ? Path.GetFullPath(overridden)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopRain");
        }
    }
    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Enums are written by name. A name in the file that no enum member matches makes
    /// deserialization throw, and Load then drops every setting, not only that one.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception) { /* a stale or hand-edited file falls back to defaults below */ }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception) { /* nowhere to save — keep the running settings */ }
    }
}
