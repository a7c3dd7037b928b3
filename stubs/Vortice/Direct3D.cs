// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: the shared Direct3D enums. The values are Direct3D's own.
namespace Vortice.Direct3D;

internal enum PrimitiveTopology
{
    TriangleStrip = 5,
}

internal enum DriverType
{
    Hardware = 1,
}

internal enum FeatureLevel
{
    Level_10_0 = 0xa000,
    Level_10_1 = 0xa100,
    Level_11_0 = 0xb000,
}
