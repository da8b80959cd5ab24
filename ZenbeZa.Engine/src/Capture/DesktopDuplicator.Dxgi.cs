using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenbeZa.Engine.Capture;

public sealed partial class DesktopDuplicator
{
    /// <summary>Camino DXGI: duplica la salida conectada número displayIndex (contada como en
    /// EnumerateDisplays) sobre un dispositivo D3D11 de su adaptador. Lanza si no se puede.</summary>
    private void Open(int displayIndex)
    {
        // Se sale del estado GDI (o de un DXGI anterior) antes de abrir.
        DisposeResources();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        int n = 0;
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var desc = output.Description;
                        if (!desc.AttachedToDesktop || n++ != displayIndex) continue;
                        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                            null!, out _device, out _context).CheckError();
                        using (var output1 = output.QueryInterface<IDXGIOutput1>())
                            _dup = output1.DuplicateOutput(_device);
                        var r = desc.DesktopCoordinates;
                        int w = r.Right - r.Left, h = r.Bottom - r.Top;
                        // Copia legible por la CPU del tamaño de la salida.
                        _staging = _device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm,
                            (uint)w, (uint)h, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                        Display = new DisplayInfo(displayIndex, desc.DeviceName, r.Left, r.Top, w, h,
                            r.Left == 0 && r.Top == 0);
                        _hasFrame = false;
                        return;
                    }
                }
            }
        }
        throw new InvalidOperationException($"No existe la pantalla {displayIndex}");
    }
}
