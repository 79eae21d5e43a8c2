using System.Runtime.InteropServices;

namespace OldSnap.Core.Gpu;

/// <summary>
/// Screen capture through DXGI desktop duplication: one duplication per attached output, kept open
/// between grabs, each with a staging texture that holds its last frame. Callers fall back to GDI
/// whenever <see cref="TryGrab"/> returns false.
/// </summary>
public static class DesktopDup
{
    sealed class Output
    {
        public nint Device, Context, Dup, Staging;
        public int Left, Top, Right, Bottom;     // desktop coordinates, physical pixels
        public int Rotation;
        public int TexW, TexH;                   // the surface, un-rotated
        public bool HasFrame;
    }

    // Guards every field below and the immediate contexts, which are not thread-safe.
    static readonly object _lock = new();
    static List<Output>? _outputs;
    static bool _broken;
    static long _retryAt;

    /// <summary>Settings.GpuCapture.</summary>
    public static bool Enabled { get; set; }
    /// <summary>False once duplication failed for good here (remote session, HDR, no support) until <see cref="Invalidate"/>.</summary>
    public static bool Usable => Enabled && !_broken;
    public static string? LastError { get; private set; }

    /// <summary>Drops every duplication; the next grab opens them again, also after a failure for good.</summary>
    public static void Invalidate()
    {
        lock (_lock) { Close(); _broken = false; _retryAt = 0; }
    }

    /// <summary>Copies the desktop region (physical pixels) into dst, top-down BGRA with the given
    /// stride; parts no output covers are black. False when disabled or failed.</summary>
    internal static bool TryGrab(int x, int y, int w, int h, nint dst, int stride)
    {
        if (!Usable || Environment.TickCount64 < _retryAt) return false;
        lock (_lock)
        {
            // A lost duplication (mode change, secure desktop, a fullscreen app) usually opens
            // again at once, so one reopen is tried before giving the grab to GDI.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (_outputs == null) { _outputs = Open(); LastError = null; }
                    Copy(x, y, w, h, dst, stride);
                    return true;
                }
                catch (Exception ex)
                {
                    Close();
                    LastError = ex.Message;
                    bool transient = ex is DxException dx && Transient(dx.HResult32);
                    if (transient && attempt == 0) continue;
                    // A transient failure rests the GPU path for 2 s so a recorder does not reopen every frame.
                    if (transient) _retryAt = Environment.TickCount64 + 2000;
                    else _broken = true;
                    return false;
                }
            }
        }
    }

    static bool Transient(int hr) => hr is Dx.DXGI_ERROR_ACCESS_LOST or Dx.E_ACCESSDENIED or Dx.DXGI_ERROR_WAIT_TIMEOUT
        or Dx.DXGI_ERROR_DEVICE_REMOVED or Dx.DXGI_ERROR_DEVICE_RESET or Dx.DXGI_ERROR_SESSION_DISCONNECTED
        or Dx.DXGI_ERROR_NOT_CURRENTLY_AVAILABLE or Dx.DXGI_ERROR_INVALID_CALL;

    static void Check(string what, int hr)
    {
        if (hr < 0) throw new DxException(what, hr);
    }

    static List<Output> Open()
    {
        if (Dx.GetSystemMetrics(Dx.SM_REMOTESESSION) != 0)
            throw new InvalidOperationException(Lang.T("远程桌面下不可用", "not available over remote desktop"));
        var iid = Dx.IID_IDXGIFactory1;
        Check("CreateDXGIFactory1", Dx.CreateDXGIFactory1(ref iid, out var factory));
        var list = new List<Output>();
        var desc = Marshal.AllocHGlobal(Dx.OutputDescBufferSize);
        try
        {
            for (uint a = 0; Dx.EnumAdapters1(factory, a, out var adapter) == 0; a++)
            {
                // One device per adapter: an output can only be duplicated by a device on its own adapter.
                nint device = 0, ctx = 0;
                try
                {
                    for (uint o = 0; Dx.EnumOutputs(adapter, o, out var output) == 0; o++)
                    {
                        nint out1 = 0, out6 = 0;
                        try
                        {
                            Check("GetDesc", Dx.OutputGetDesc(output, desc));
                            if (Marshal.ReadInt32(desc, Dx.OD_Attached) == 0) continue;
                            int l = Marshal.ReadInt32(desc, Dx.OD_Left), t = Marshal.ReadInt32(desc, Dx.OD_Top);
                            int r = Marshal.ReadInt32(desc, Dx.OD_Right), b = Marshal.ReadInt32(desc, Dx.OD_Bottom);
                            // An HDR output would come back as 8-bit frames that do not look like the screen; GDI is used there.
                            if (Dx.QueryInterface(output, Dx.IID_IDXGIOutput6, out out6) == 0 && Dx.Output6GetDesc1(out6, desc) == 0
                                && Marshal.ReadInt32(desc, Dx.OD1_ColorSpace) == Dx.DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020)
                                throw new InvalidOperationException(Lang.T("有 HDR 显示器", "an HDR display is on"));
                            if (device == 0)
                                Check("D3D11CreateDevice", Dx.D3D11CreateDevice(adapter, Dx.D3D_DRIVER_TYPE_UNKNOWN, 0, 0, 0, 0,
                                    Dx.D3D11_SDK_VERSION, out device, out _, out ctx));
                            Check("QueryInterface(IDXGIOutput1)", Dx.QueryInterface(output, Dx.IID_IDXGIOutput1, out out1));
                            Check("DuplicateOutput", Dx.DuplicateOutput(out1, device, out var dup));
                            Dx.DupGetDesc(dup, out var dd);
                            // Each output holds its own reference to the shared device and context.
                            Marshal.AddRef(device); Marshal.AddRef(ctx);
                            list.Add(new Output { Device = device, Context = ctx, Dup = dup, Left = l, Top = t, Right = r, Bottom = b, Rotation = dd.Rotation });
                        }
                        finally { Dx.Release(ref out1); Dx.Release(ref out6); Dx.Release(ref output); }
                    }
                }
                finally { Dx.Release(ref ctx); Dx.Release(ref device); Dx.Release(ref adapter); }
            }
        }
        catch
        {
            foreach (var o in list) Free(o);
            throw;
        }
        finally { Marshal.FreeHGlobal(desc); Dx.Release(ref factory); }
        if (list.Count == 0) throw new InvalidOperationException(Lang.T("没有可复制的显示输出", "no display output to duplicate"));
        return list;
    }

    static void Free(Output o)
    {
        Dx.Release(ref o.Staging); Dx.Release(ref o.Dup); Dx.Release(ref o.Context); Dx.Release(ref o.Device);
    }

    static void Close()
    {
        if (_outputs != null) foreach (var o in _outputs) Free(o);
        _outputs = null;
    }

    /// <summary>Brings the output's staging texture up to the current screen.</summary>
    static void Acquire(Output o)
    {
        // With a frame staged, timeout 0 only asks whether anything changed since.
        int hr = Dx.AcquireNextFrame(o.Dup, o.HasFrame ? 0u : 500u, out var info, out var res);
        if (hr == Dx.DXGI_ERROR_WAIT_TIMEOUT && o.HasFrame) return;
        Check("AcquireNextFrame", hr);
        nint tex = 0;
        try
        {
            // A zero present time means only the pointer moved; the staged image still holds.
            if (info.LastPresentTime == 0 && o.HasFrame) return;
            Check("QueryInterface(ID3D11Texture2D)", Dx.QueryInterface(res, Dx.IID_ID3D11Texture2D, out tex));
            if (o.Staging == 0)
            {
                Dx.Texture2DGetDesc(tex, out var d);
                d.MipLevels = 1; d.ArraySize = 1; d.SampleCount = 1; d.SampleQuality = 0;
                d.Usage = Dx.D3D11_USAGE_STAGING; d.BindFlags = 0; d.CPUAccessFlags = Dx.D3D11_CPU_ACCESS_READ; d.MiscFlags = 0;
                Check("CreateTexture2D", Dx.CreateTexture2D(o.Device, ref d, out o.Staging));
                o.TexW = (int)d.Width; o.TexH = (int)d.Height;
            }
            Dx.CopyResource(o.Context, o.Staging, tex);
            o.HasFrame = true;
        }
        finally { Dx.Release(ref tex); Dx.Release(ref res); Dx.ReleaseFrame(o.Dup); }
    }

    static unsafe void Copy(int x, int y, int w, int h, nint dst, int stride)
    {
        long covered = 0;
        foreach (var o in _outputs!)
            covered += (long)Math.Max(0, Math.Min(x + w, o.Right) - Math.Max(x, o.Left)) * Math.Max(0, Math.Min(y + h, o.Bottom) - Math.Max(y, o.Top));
        // Gaps between monitors of a ragged layout are black, as GDI gives them.
        if (covered < (long)w * h)
            for (int row = 0; row < h; row++) new Span<byte>((byte*)dst + (long)row * stride, w * 4).Clear();

        foreach (var o in _outputs)
        {
            int l = Math.Max(x, o.Left), t = Math.Max(y, o.Top), r = Math.Min(x + w, o.Right), b = Math.Min(y + h, o.Bottom);
            if (l >= r || t >= b) continue;
            Acquire(o);
            Check("Map", Dx.Map(o.Context, o.Staging, out var m));
            try
            {
                byte* src = (byte*)m.Data;
                long pitch = m.RowPitch;
                int tw = o.TexW, th = o.TexH;
                for (int yy = t; yy < b; yy++)
                {
                    uint* d = (uint*)((byte*)dst + (long)(yy - y) * stride + (l - x) * 4);
                    int dy = yy - o.Top;
                    if (o.Rotation is Dx.ROT_IDENTITY or Dx.ROT_UNSPECIFIED)
                    {
                        Buffer.MemoryCopy(src + dy * pitch + (l - o.Left) * 4, d, (r - l) * 4, (r - l) * 4);
                        continue;
                    }
                    // The surface stays un-rotated; ROT_90 means the desktop is the surface turned
                    // 90° clockwise, so desktop (dx, dy) reads surface (dy, th - 1 - dx).
                    for (int xx = l; xx < r; xx++)
                    {
                        int dx = xx - o.Left;
                        (int sx, int sy) = o.Rotation switch
                        {
                            Dx.ROT_90 => (dy, th - 1 - dx),
                            Dx.ROT_180 => (tw - 1 - dx, th - 1 - dy),
                            _ => (tw - 1 - dy, dx),
                        };
                        d[xx - l] = *(uint*)(src + sy * pitch + sx * 4);
                    }
                }
            }
            finally { Dx.Unmap(o.Context, o.Staging); }
        }
    }
}
