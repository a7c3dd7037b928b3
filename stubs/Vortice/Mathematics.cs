// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: the two Vortice.Mathematics values the renderer passes to the device context, which
// draws nothing and so reads neither.
namespace Vortice.Mathematics;

internal readonly struct Color4
{
    public Color4(float r, float g, float b, float a) { }
}

internal readonly struct Viewport
{
    public Viewport(float width, float height) { }
}
