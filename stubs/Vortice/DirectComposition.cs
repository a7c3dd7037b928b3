// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: a DirectComposition visual tree that puts nothing on the screen.
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DirectComposition;

internal static class DComp
{
    public static T DCompositionCreateDevice<T>(IDXGIDevice1 dxgiDevice) where T : ComObject, new() => new();
}

internal sealed class IDCompositionDevice : ComObject
{
    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target)
    {
        target = new IDCompositionTarget();
        return default;
    }

    public Result CreateVisual(out IDCompositionVisual visual)
    {
        visual = new IDCompositionVisual();
        return default;
    }

    public Result Commit() => default;
}

internal sealed class IDCompositionTarget : ComObject
{
    public Result SetRoot(IDCompositionVisual visual) => default;
}

internal sealed class IDCompositionVisual : ComObject
{
    public Result SetContent(IDXGISwapChain1 content) => default;
}
