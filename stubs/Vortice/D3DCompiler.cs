// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: the HLSL compiler. There is no GPU to run bytecode on, so the shaders compile to nothing.
namespace Vortice.D3DCompiler;

internal static class Compiler
{
    public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile)
        => ReadOnlyMemory<byte>.Empty;
}
