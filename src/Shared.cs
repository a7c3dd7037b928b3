/*
 * Per-instance drawing records: each Instance tags its shape with a float code from Kinds, so
 * streaks, flakes, clouds and the rest share one layout.
 */
using System.Numerics;

namespace DesktopRain;

internal static class Kinds
{
    /// <summary>
    /// Codes are whole-number floats so they fit the same float field as Len, Width and Alpha.
    /// </summary>
    public const float Streak = 0f, Ring = 1f, Mist = 2f, Sky = 3f, Cloud = 4f, Bolt = 5f,
                       BoltLayer = 6f, Flake = 7f, Hail = 8f, Pile = 9f, Water = 10f, Glaze = 11f,
                       Icicle = 12f, Rainbow = 13f, Umbrella = 14f, GlassDrop = 15f, Frost = 16f,
                       Leaf = 17f, Star = 18f, Moon = 19f;
}

// Drawn-instance data: position, direction, length, width, alpha, then the kind.
struct Instance
{
    public Vector2 Pos;
    public Vector2 Dir;
    public float Len, Width, Alpha, Kind;
}

struct CloudParams
{
    public Vector4 Light, Dark, Motion;
}
