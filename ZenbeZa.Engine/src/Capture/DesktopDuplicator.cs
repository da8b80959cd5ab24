/*
 * Captures one desktop display as CPU-readable BGRA frames, through DXGI output duplication when
 * it opens and through a GDI BitBlt copy into a DIB section otherwise. The constructor tries
 * duplication several times before falling back to GDI, then each TryAcquire call fills a
 * CaptureResult and MapLastFrame passes the latest pixels to a callback. On the duplication path
 * frames are copied into a staging texture and new cursor shapes are converted to BGRA; on the GDI
 * path changes are found by comparing with the previous frame, and duplication is retried on a
 * timer. DisposeResources frees both sets of handles, both when switching paths and on Dispose.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenbeZa.Engine.Capture;

/// <summary>Captura de escritorio con Desktop Duplication API. Devuelve frames con accesibilidad de CPU (staging).</summary>
public sealed partial class DesktopDuplicator : IDisposable
{
    /// <summary>
    /// Device objects used to copy acquired frames into _staging and to map it; all are released in
    /// DisposeResources.
    /// </summary>
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _dup;
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// Set once a frame has been copied or captured; cleared by OpenGdi, so the first GDI frame
    /// always counts as changed.
    /// </summary>
    private bool _hasFrame;
    // Fallback GDI: cuando DuplicateOutput no abre la sesión (bloqueo/UAC) se
    // captura el escritorio con BitBlt.
    private bool _gdi;
    /// <summary>
    /// Screen DC, memory DC, DIB section, the object first selected into the memory DC (restored
    /// before deletion), and the DIB's pixel pointer.
    /// </summary>
    private IntPtr _gdiScreen, _gdiMem, _gdiBmp, _gdiOld, _gdiBits;
    /// <summary>
    /// Tick count of the previous GDI capture, used to space captures about 66 ms apart.
    /// </summary>
    private long _gdiLast;
    private long _gdiRetryAt;                 // cuándo reintentar DuplicateOutput
    private IntPtr _gdiCursor = IntPtr.Zero;
    private int _gdiHotX, _gdiHotY;

    /// <summary>
    /// Field order and types mirror the Win32 header so sequential marshalling gives the layout
    /// CreateDIBSection expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
    }
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [StructLayout(LayoutKind.Sequential)] private struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public int x, y; }
    [StructLayout(LayoutKind.Sequential)] private struct ICONINFO { public int fIcon, xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int w, int h, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);

    public DisplayInfo Display { get; private set; } = null!;
    public int Width => Display.Width;
    public int Height => Display.Height;

    /// <summary>
    /// Index is the position in the returned list, so it counts attached outputs across all
    /// adapters; the primary flag is set when the output starts at (0,0). Example: Left=1920,
    /// Top=0, Right=3840, Bottom=1080 gives a 1920×1080 display at (1920,0), not primary.
    /// </summary>
    public static IReadOnlyList<DisplayInfo> EnumerateDisplays()
    {
        var list = new List<DisplayInfo>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Both loops stop at the first index whose enumeration call fails, i.e. when adapters or
        // outputs run out.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var desc = output.Description;
                        // Detached outputs are skipped without taking an index.
                        if (!desc.AttachedToDesktop) continue;
                        var r = desc.DesktopCoordinates;
                        list.Add(new DisplayInfo(list.Count, desc.DeviceName, r.Left, r.Top,
                            r.Right - r.Left, r.Bottom - r.Top,
                            r.Left == 0 && r.Top == 0));
                    }
                }
            }
        }
        return list;
    }

    // true si el duplicador actual es el fallback GDI.
    public bool IsGdi => _gdi;

    // Texto del último error de apertura, para diagnóstico.
    public string LastError { get; private set; } = "";

    // GDI: frame anterior para detectar cambios.
    private byte[] _gdiPrev = Array.Empty<byte>();

    /// <summary>
    /// Worst case is 8 failed attempts 250 ms apart, about 2 s, before falling back; each failure
    /// message is kept in LastError.
    /// </summary>
    public DesktopDuplicator(int displayIndex)
    {
        // PPR_FORCE_GDI=1 fuerza el fallback GDI (diagnóstico).
        bool forceGdi = Environment.GetEnvironmentVariable("PPR_FORCE_GDI") == "1";
        // DuplicateOutput puede fallar un momento al arrancar; se reintenta breve
        // y, si sigue fallando, se pasa a GDI.
        const int tries = 8;
        for (int i = 0; i < tries && !forceGdi; i++)
        {
            try { Open(displayIndex); return; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Thread.Sleep(250);
            }
        }
        // Reached after every attempt failed or when GDI is forced; OpenGdi throws if even the DIB
        // cannot be created.
        OpenGdi(displayIndex);
    }

    /// <summary>Intenta capturar el siguiente frame. Devuelve false si no hay datos de imagen.</summary>
    public bool TryAcquire(int timeoutMs, out CaptureResult result)
    {
        // Returns true with a default result on timeout, and false only after a failure, when the
        // capture has already been reopened (possibly on GDI) and the caller simply calls again.
        result = default;
        if (_gdi) return TryAcquireGdi(out result);
        var hr = _dup!.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        if (hr.Code == ResultCode.WaitTimeout.Code) return true; // sin cambios
        // The acquired resource is disposed and the session rebuilt by Reopen; this path returns
        // before the try, so ReleaseFrame is not called for it.
        if (hr.Code == ResultCode.AccessLost.Code || hr.Failure) { resource?.Dispose(); Reopen(); return false; }
        try
        {
            // Pointer-only updates leave the staging texture untouched, so MapLastFrame keeps
            // returning the previous image.
            bool updated = info.LastPresentTime != 0 && info.AccumulatedFrames > 0;
            if (updated)
            {
                using var tex = resource!.QueryInterface<ID3D11Texture2D>();
                // The copy must happen before ReleaseFrame in the finally block, after which the
                // acquired surface is no longer ours to read.
                _context!.CopyResource(_staging!, tex);
                _hasFrame = true;
            }
            PointerShape? shape = null;
            // Shape data is present only when the cursor shape changed; otherwise NewShape stays
            // null.
            if (info.PointerShapeBufferSize > 0) shape = ReadPointerShape(info.PointerShapeBufferSize);
            result = new CaptureResult
            {
                ImageUpdated = updated,
                PointerMoved = info.LastMouseUpdateTime != 0,
                PointerVisible = info.PointerPosition.Visible,
                PointerX = info.PointerPosition.Position.X,
                PointerY = info.PointerPosition.Position.Y,
                NewShape = shape,
            };
            return true;
        }
        finally
        {
            resource?.Dispose();
            // The frame is released on every path past acquisition, including exceptions from the
            // copy or shape read, so the next AcquireNextFrame can proceed.
            _dup.ReleaseFrame();
        }
    }

    public bool HasFrame => _hasFrame;

    /// <summary>Mapea el staging para leer píxeles BGRA. RowPitch puede ser mayor que Width·4.</summary>
    public void MapLastFrame(Action<IntPtr, int> use)
    {
        // Fallback GDI: el DIB BI_RGB 32bpp se lee directo (fila = Width*4).
        if (_gdi) { use(_gdiBits, Display.Width * 4); return; }
        // The pointer and RowPitch are valid only inside the callback, since the texture is
        // unmapped right after it returns.
        var map = _context!.Map(_staging!, 0, MapMode.Read, MapFlags.None);
        try { use(map.DataPointer, (int)map.RowPitch); }
        finally { _context.Unmap(_staging!, 0); }
    }

    // ===== Captura GDI: fallback cuando DuplicateOutput no abre la sesión (lock / UAC) ==
    // Se captura el escritorio por GDI (BitBlt) en un DIB con pitch=Width·4. No hay
    // pointer shape aquí.

    private void OpenGdi(int displayIndex)
    {
        // Frees any duplication objects first, so this works both from the constructor and when
        // switching paths mid-session.
        DisposeResources();
        DisplayInfo? d = null;
        // Enumeration errors are swallowed; the display is chosen by index, else the first one,
        // else the primary screen size from system metrics 0 and 1 at the origin.
        try { var all = EnumerateDisplays(); d = all.FirstOrDefault(x => x.Index == displayIndex) ?? all.FirstOrDefault(); } catch { }
        Display = d ?? new DisplayInfo(0, "DISPLAY", 0, 0,
            GetSystemMetrics(0), GetSystemMetrics(1), true);
        _gdiScreen = GetDC(IntPtr.Zero);
        _gdiMem = CreateCompatibleDC(_gdiScreen);
        var bmi = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = Display.Width, biHeight = -Display.Height, // top-down
            biPlanes = 1, biBitCount = 32, biCompression = 0 /*BI_RGB*/,
        };
        _gdiBmp = CreateDIBSection(_gdiMem, ref bmi, 0, out _gdiBits, IntPtr.Zero, 0);
        if (_gdiBmp == IntPtr.Zero || _gdiBits == IntPtr.Zero)
            throw new InvalidOperationException("No se pudo capturar la pantalla (ni duplicación ni GDI): " + LastError);
        // Selecting the DIB into the memory DC makes BitBlt write straight into _gdiBits; the
        // previous object is kept for restoring on dispose.
        _gdiOld = SelectObject(_gdiMem, _gdiBmp);
        // One byte array per full frame, e.g. 1920×1080×4 = 8,294,400 bytes.
        _gdiPrev = new byte[Display.Width * Display.Height * 4];
        // Reintento de DuplicateOutput tras ~15s en GDI.
        _gdiRetryAt = Environment.TickCount64 + 15_000;
        _hasFrame = false;
        _gdi = true;
    }

    private unsafe bool TryAcquireGdi(out CaptureResult result)
    {
        result = default;
        long now = Environment.TickCount64;
        // Sleeps the remainder of 66 ms since the last capture, at least 1 ms: 20 ms elapsed
        // sleeps 46 ms, 100 ms elapsed sleeps 1 ms.
        Thread.Sleep((int)Math.Clamp(66 - (now - _gdiLast), 1, 66)); // ~15 fps
        // Timestamp is taken after the sleep so the next interval is measured from this capture.
        _gdiLast = now = Environment.TickCount64;
        // Reintento de DuplicateOutput: si ya abre, vuelta al camino DXGI.
        if (now >= _gdiRetryAt && Environment.GetEnvironmentVariable("PPR_FORCE_GDI") != "1")
        {
            int idx = Display.Index;
            // On success, returns false with no data so the next call uses duplication; on failure
            // GDI is rebuilt (which sets a 15 s retry) and the retry is pushed to 60 s instead.
            try { Open(idx); return false; }
            catch { OpenGdi(idx); _gdiRetryAt = now + 60_000; }
        }
        // Copies from the display's desktop coordinates into the DIB origin; a failed blit returns
        // a default result, meaning no update.
        if (!BitBlt(_gdiMem, 0, 0, Display.Width, Display.Height,
                _gdiScreen, Display.Left, Display.Top, 0x00CC0020)) // SRCCOPY
            return true; // sin datos este ciclo, reintenta
        // The span and _gdiPrev have the same length, Width·Height·4, so the compare and copy
        // cover the whole frame.
        var frame = new Span<byte>((void*)_gdiBits, _gdiPrev.Length);
        // changed se deduce del diff con el frame anterior.
        bool changed = !_hasFrame || !frame.SequenceEqual(_gdiPrev);
        if (changed) frame.CopyTo(_gdiPrev);
        _hasFrame = true;
        // No pointer data is available on the GDI path, so those fields stay at their defaults.
        result = new CaptureResult { ImageUpdated = changed };
        return true;
    }

    /// <summary>
    /// GDI teardown restores the original object before deleting the DIB and DC, then releases the
    /// screen DC; zeroing the handles makes a second call skip the GDI part.
    /// </summary>
    private void DisposeResources()
    {
        if (_gdiMem != IntPtr.Zero)
        {
            if (_gdiOld != IntPtr.Zero) SelectObject(_gdiMem, _gdiOld);
            if (_gdiBmp != IntPtr.Zero) DeleteObject(_gdiBmp);
            DeleteDC(_gdiMem);
        }
        if (_gdiScreen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, _gdiScreen);
        _gdiScreen = _gdiMem = _gdiBmp = _gdiOld = _gdiBits = IntPtr.Zero;
        _gdi = false;
        _staging?.Dispose(); _staging = null;
        _dup?.Dispose(); _dup = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
    }

    public void Dispose() => DisposeResources();

    /// <summary>
    /// Reused for every shape read; grows to the requested size and never shrinks.
    /// </summary>
    private byte[] _shapeBuffer = new byte[64 * 1024];

    /// <summary>Lee la nueva forma del cursor y la convierte a BGRA 32bpp con alfa real.</summary>
    private unsafe PointerShape? ReadPointerShape(uint size)
    {
        if (_shapeBuffer.Length < size) _shapeBuffer = new byte[(int)size];
        OutduplPointerShapeInfo shape;
        fixed (byte* ptr = _shapeBuffer)
        {
            var hr = _dup!.GetFramePointerShape(size, (IntPtr)ptr, out _, out shape);
            if (hr.Failure) return null;
        }
        // Monochrome data stacks the AND mask above the XOR mask, so the cursor is half the buffer
        // height: a 32×64 buffer gives 32×32, with XOR row y at buffer row y+32.
        int w = (int)shape.Width, pitch = (int)shape.Pitch;
        int h = (int)(shape.Type == (int)OutduplPointerShapeType.Monochrome ? shape.Height / 2 : shape.Height);
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int s = y * pitch, d = (y * w + x) * 4;
                switch (shape.Type)
                {
                    case (int)OutduplPointerShapeType.Monochrome:
                        {
                            // One bit per pixel, most significant first: x=3 selects 0x10 in byte
                            // x/8 = 0.
                            int bit = 0x80 >> (x % 8);
                            bool and = (_shapeBuffer[y * pitch + x / 8] & bit) != 0;
                            bool xor = (_shapeBuffer[(y + h) * pitch + x / 8] & bit) != 0;
                            if (and && !xor) { bgra[d + 3] = 0; break; } // transparente
                            // AND 0 with XOR 0 gives opaque black, AND 0 with XOR 1 opaque white.
                            byte v = xor ? (byte)0xFF : (byte)0x00;
                            if (and && xor) v = 0x00; // screen→negro fiable en cliente (invertir por software)
                            bgra[d] = bgra[d + 1] = bgra[d + 2] = v;
                            bgra[d + 3] = 0xFF;
                            break;
                        }
                    case (int)OutduplPointerShapeType.Color:
                        // Color rows are 4 bytes per pixel starting at row offset s.
                        Buffer.BlockCopy(_shapeBuffer, s + x * 4, bgra, d, 4); // ya trae alfa
                        break;
                    case (int)OutduplPointerShapeType.MaskedColor:
                        {
                            // Máscara 0: color opaco; máscara con color 0: transparente; resto: negro.
                            int p = s + x * 4;
                            byte b = _shapeBuffer[p], g = _shapeBuffer[p + 1], r = _shapeBuffer[p + 2];
                            // The fourth byte acts as the mask flag, not as alpha.
                            if (_shapeBuffer[p + 3] == 0)
                            {
                                bgra[d] = b; bgra[d + 1] = g; bgra[d + 2] = r;
                                bgra[d + 3] = 0xFF;
                            }
                            else if ((b | g | r) == 0) bgra[d + 3] = 0;
                            else bgra[d + 3] = 0xFF;
                            break;
                        }
                }
            }
        }
        return new PointerShape(w, h, shape.HotSpot.X, shape.HotSpot.Y, bgra);
    }

    /// <summary>
    /// Up to 20 attempts 250 ms apart, about 5 s on the caller's thread, before falling back to
    /// GDI.
    /// </summary>
    private void Reopen()
    {
        int idx = Display.Index;
        // Reintentos holgados antes de pasar a GDI.
        for (int i = 0; i < 20; i++)
        {
            try { Open(idx); return; }
            catch (Exception ex) { LastError = ex.Message; Thread.Sleep(250); }
        }
        OpenGdi(idx);
    }

    /// <summary>
    /// A default value means no image update, no pointer movement or visibility, and no new shape.
    /// </summary>
    public readonly struct CaptureResult
    {
        public bool ImageUpdated { get; init; }
        public bool PointerMoved { get; init; }
        public bool PointerVisible { get; init; }
        public int PointerX { get; init; }
        public int PointerY { get; init; }
        public PointerShape? NewShape { get; init; }
    }
}
