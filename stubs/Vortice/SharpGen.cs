// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: the COM object base and the HRESULT wrapper the bindings are built on (SharpGen.Runtime).
namespace SharpGen.Runtime;

/// <summary>A stand-in holds nothing native, so disposing it has nothing to let go of unless a subclass says so.</summary>
internal abstract class ComObject : IDisposable
{
    public virtual void Dispose()
    {
    }
}

/// <summary>The outcome of a call. Nothing here fails, so every result is success.</summary>
internal readonly struct Result
{
    public bool Failure => false;

    public void CheckError()
    {
    }
}
