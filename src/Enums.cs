/*
 * Named choices for the weather, sky, fog, wind, sound and menu settings; the weather sync sets
 * Weather plus the matching intensity, sky cover and fog value from a forecast code.
 */
namespace DesktopRain;

internal enum BatteryMode { Normal, SaveEnergy, Pause }

internal enum FlakeSize { Fine, Mixed, Large }

internal enum FogLevel { Off, Mist, Fog, Dense }

internal enum HailIntensity { Light, Moderate, Severe }

internal enum HailSize { Pea, Marble, GolfBall }

/// <summary>
/// Thunderstorm is a rain intensity, so forecast code 95 keeps the rain layer with lightning.
/// </summary>
internal enum Intensity { Drizzle, Light, Moderate, Heavy, Thunderstorm }

internal enum LeafAmount { Off, Few, Many }

internal enum MenuGlyph
{
    None, Pause, Play, Rain, Snowflake, Hailstones, Sleet, Sun, Fog, Drift, Puddle, Drip, Glass,
    Umbrella, Gear, Roof, Level, Cloud, Storm, Wind, Eye, Window, Splash, Bolt, Wave, Speaker,
    Volume, Fullscreen, Power, Exit, Leaf, Key, Pin, Info, Display, Rainbow, Moon, Battery,
}

internal enum SkyCover { Clear, PartlyCloudy, Overcast }

internal enum SleetIntensity { Light, Moderate, Heavy, FreezingRain }

/// <summary>
/// Weather codes never select Blizzard directly; snow switches to it once the wind speed exceeds 12
/// m/s.
/// </summary>
internal enum SnowIntensity { Flurries, Light, Moderate, Heavy, Blizzard }

internal enum SoundSurface { OpenAir, Window, TinRoof, Tent, Forest }

internal enum Weather { Rain, Snow, Hail, Sleet, Clear }

internal enum WindSetting { Calm, BreezeLeft, BreezeRight, GustyLeft, GustyRight }
