// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: the two Vortice.Mathematics values the renderer passes to the device context.
namespace Vortice.Mathematics;

internal readonly struct Color4(float r, float g, float b, float a)
{
    public float R { get; } = r;
    public float G { get; } = g;
    public float B { get; } = b;
    public float A { get; } = a;
}

internal readonly struct Viewport(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
}
