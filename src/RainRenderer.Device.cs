using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace DesktopRain;

internal sealed partial class RainRenderer
{
    /// <summary>
    /// A hardware device with BGRA support, which DirectComposition swap chains need. Feature
    /// level 10 is enough for the vs_4_0 and ps_4_0 shaders, so older adapters still run.
    /// </summary>
    private static (ID3D11Device, ID3D11DeviceContext) CreateDevice()
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
            out var device, out var context).CheckError();
        return (device, context);
    }
}
