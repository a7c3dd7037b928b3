// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: a Direct3D 11 device and context that draw nothing. Buffers hold real memory, so what the
// renderer writes into them is there to read, and the context counts what each draw call would
// have drawn for the render log (see RenderLog in DXGI.cs).
using System.Runtime.InteropServices;
using DesktopRain;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

internal static class D3D11
{
    /// <summary>Always succeeds: the stand-in device needs no adapter and supports every level asked for.</summary>
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        device = new ID3D11Device();
        immediateContext = device.ImmediateContext;
        return default;
    }
}

internal sealed class ID3D11Device : ComObject
{
    /// <summary>The one context the device draws through, which the swap chain reads the frame's tally from.</summary>
    internal ID3D11DeviceContext ImmediateContext { get; } = new();

    public T QueryInterface<T>() where T : ComObject, new() => new();

    public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => new();
    public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => new();
    public ID3D11InputLayout CreateInputLayout(InputElementDescription[] inputElements, byte[] shaderBytecode) => new();
    public ID3D11Buffer CreateBuffer(BufferDescription description) => new(description);
    public ID3D11BlendState CreateBlendState(BlendDescription description) => new();
    public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new();
    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new();
    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new();
    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Texture2D resource) => new();
    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Texture2D resource) => new();
}

internal sealed class ID3D11DeviceContext : ComObject
{
    private ID3D11Buffer? _vertices;
    private uint _stride, _offset;

    /// <summary>What this frame has drawn so far, while the render log wants this frame; otherwise null.</summary>
    internal InstanceTally? Tally;

    public MappedSubresource Map(ID3D11Buffer resource, MapMode mode) => new() { DataPointer = resource.Memory };

    /// <summary>The memory stays as it was written, like a buffer the GPU now reads from.</summary>
    public void Unmap(ID3D11Buffer resource, uint subresource)
    {
    }

    public void IASetVertexBuffer(uint slot, ID3D11Buffer buffer, uint stride, uint offset)
    {
        _vertices = buffer;
        _stride = stride;
        _offset = offset;
    }

    /// <summary>Counts the instances this call would draw out of the bound vertex buffer.</summary>
    public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation, uint startInstanceLocation)
    {
        if (Tally != null && _vertices != null)
            Tally.Add(_vertices, _stride, _offset, startInstanceLocation, instanceCount);
    }

    /// <summary>Unbinds the vertex buffer, the only binding the stand-in keeps.</summary>
    public void ClearState() => _vertices = null;

    public void Flush()
    {
    }

    public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 color)
    {
    }

    public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView, ID3D11DepthStencilView? depthStencilView)
    {
    }

    public void OMSetBlendState(ID3D11BlendState blendState)
    {
    }

    public void RSSetState(ID3D11RasterizerState rasterizerState)
    {
    }

    public void RSSetViewport(Viewport viewport)
    {
    }

    public void IASetPrimitiveTopology(PrimitiveTopology topology)
    {
    }

    public void IASetInputLayout(ID3D11InputLayout inputLayout)
    {
    }

    public void VSSetShader(ID3D11VertexShader? vertexShader)
    {
    }

    public void VSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer)
    {
    }

    public void PSSetShader(ID3D11PixelShader? pixelShader)
    {
    }

    public void PSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer)
    {
    }

    public void PSSetSampler(uint slot, ID3D11SamplerState? sampler)
    {
    }

    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? shaderResourceView)
    {
    }
}

/// <summary>
/// How many instances of each kind one frame drew. An instance drawn twice (a cloud quad drawn
/// into its layer and then onto the frame) counts once.
/// </summary>
internal sealed class InstanceTally
{
    private bool[] _seen = [];

    /// <summary>Instances drawn, by kind number.</summary>
    public readonly SortedDictionary<int, int> Counts = [];

    public unsafe void Add(ID3D11Buffer buffer, uint stride, uint offset, uint start, uint count)
    {
        // The draw can't read past the end of the buffer, so neither does the count.
        int held = (int)((buffer.Description.ByteWidth - offset) / stride);
        int end = (int)Math.Min((long)start + count, held);
        if (_seen.Length < held) Array.Resize(ref _seen, held);
        for (int i = (int)start; i < end; i++)
        {
            if (_seen[i]) continue;
            _seen[i] = true;
            // The kind is p.w in the vertex shader, read back as the shader rounds it.
            var instance = (Instance*)((byte*)buffer.Memory + offset + (long)i * stride);
            int kind = (int)(instance->Kind + 0.5f);
            Counts.TryGetValue(kind, out int n);
            Counts[kind] = n + 1;
        }
    }
}

internal sealed class ID3D11Buffer(BufferDescription description) : ComObject
{
    public BufferDescription Description { get; } = description;

    /// <summary>What Map hands out: as many bytes as the description asks for, kept until the buffer is disposed.</summary>
    internal nint Memory { get; private set; } = Marshal.AllocHGlobal((int)description.ByteWidth);

    public override void Dispose()
    {
        Marshal.FreeHGlobal(Memory);
        Memory = 0;
    }
}

internal sealed class ID3D11Texture2D : ComObject;
internal sealed class ID3D11RenderTargetView : ComObject;
internal sealed class ID3D11ShaderResourceView : ComObject;
internal sealed class ID3D11DepthStencilView : ComObject;
internal sealed class ID3D11VertexShader : ComObject;
internal sealed class ID3D11PixelShader : ComObject;
internal sealed class ID3D11InputLayout : ComObject;
internal sealed class ID3D11BlendState : ComObject;
internal sealed class ID3D11RasterizerState : ComObject;
internal sealed class ID3D11SamplerState : ComObject;

internal struct MappedSubresource
{
    public nint DataPointer;
}

internal readonly struct InputElementDescription
{
    /// <summary>There is no input assembler to feed, so the element's layout is not kept.</summary>
    public InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset, uint slot,
        InputClassification slotClass, uint stepRate)
    {
    }
}

/// <summary>Only the size is kept: it is how much memory the buffer holds.</summary>
internal readonly struct BufferDescription
{
    public BufferDescription(uint byteWidth, BindFlags bindFlags, ResourceUsage usage, CpuAccessFlags cpuAccessFlags)
        => ByteWidth = byteWidth;

    public uint ByteWidth { get; }
}

internal struct Texture2DDescription
{
    public uint Width, Height, MipLevels, ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
}

internal readonly struct BlendDescription
{
    /// <summary>Nothing blends here, so the blend given is not kept; only the per-target slots are there to fill.</summary>
    public BlendDescription(Blend sourceBlend, Blend destinationBlend) => RenderTarget = new RenderTargetBlendDescription[8];

    public RenderTargetBlendDescription[] RenderTarget { get; }
}

internal struct RenderTargetBlendDescription
{
    public bool BlendEnable;
    public Blend SourceBlend, DestinationBlend;
    public BlendOperation BlendOperation;
    public Blend SourceBlendAlpha, DestinationBlendAlpha;
    public BlendOperation BlendOperationAlpha;
    public ColorWriteEnable RenderTargetWriteMask;
}

internal readonly struct RasterizerDescription
{
    public static readonly RasterizerDescription CullNone = new();
}

internal readonly struct SamplerDescription
{
    public static readonly SamplerDescription LinearClamp = new();
}

// The enum values are Direct3D's own.

[Flags]
internal enum DeviceCreationFlags
{
    BgraSupport = 0x20,
}

internal enum InputClassification
{
    PerInstanceData = 1,
}

[Flags]
internal enum BindFlags
{
    VertexBuffer = 0x1,
    ConstantBuffer = 0x4,
    ShaderResource = 0x8,
    RenderTarget = 0x20,
}

internal enum ResourceUsage
{
    Default = 0,
    Dynamic = 2,
}

[Flags]
internal enum CpuAccessFlags
{
    Write = 0x10000,
}

internal enum MapMode
{
    WriteDiscard = 4,
}

internal enum Blend
{
    One = 2,
    InverseSourceAlpha = 6,
}

internal enum BlendOperation
{
    Max = 5,
}

[Flags]
internal enum ColorWriteEnable
{
    All = 0xf,
}
