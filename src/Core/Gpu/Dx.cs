/*
 * Calls DXGI and Direct3D 11 through raw COM pointers: each wrapper reads its target method from
 * the object's vtable by slot, turns it into a cached delegate and passes blittable structs that
 * mirror the native descriptions. Pointers these calls return carry a COM reference that the
 * caller drops with Release, and results come back as int HRESULTs to compare with the constants
 * here.
 */
using System.Runtime.InteropServices;

namespace OldSnap.Core.Gpu;

/// <summary>Raw DXGI / D3D11 interop.</summary>
internal static class Dx
{
    /// <summary>
    /// These are the signed forms of the DXGI and Win32 HRESULTs, so they compare directly with the
    /// int that each vtable call returns.
    /// </summary>
    public const int DXGI_ERROR_INVALID_CALL = -2005270527;
    public const int DXGI_ERROR_NOT_FOUND = -2005270526;
    public const int DXGI_ERROR_UNSUPPORTED = -2005270524;
    public const int DXGI_ERROR_DEVICE_REMOVED = -2005270523;
    public const int DXGI_ERROR_DEVICE_RESET = -2005270521;
    public const int DXGI_ERROR_NOT_CURRENTLY_AVAILABLE = -2005270494;
    public const int DXGI_ERROR_ACCESS_LOST = -2005270490;
    public const int DXGI_ERROR_WAIT_TIMEOUT = -2005270489;
    public const int DXGI_ERROR_SESSION_DISCONNECTED = -2005270488;
    public const int E_ACCESSDENIED = -2147024891;

    /// <summary>
    /// B8G8R8A8 stores 4 bytes per pixel in blue, green, red, alpha order; the color-space value is
    /// what an output in HDR10 (PQ, BT.2020) mode reports in its DESC1.
    /// </summary>
    public const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    public const int DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020 = 12;

    /// <summary>
    /// These are DXGI_MODE_ROTATION values, as found at OD_Rotation or in OutduplDesc.Rotation;
    /// UNSPECIFIED (0) is a separate value from IDENTITY (1).
    /// </summary>
    public const int ROT_UNSPECIFIED = 0;
    public const int ROT_IDENTITY = 1;
    public const int ROT_90 = 2;
    public const int ROT_180 = 3;
    public const int ROT_270 = 4;

    /// <summary>
    /// D3D11CreateDevice needs the UNKNOWN driver type whenever a specific adapter is passed.
    /// </summary>
    public const int D3D_DRIVER_TYPE_UNKNOWN = 0;
    public const uint D3D11_SDK_VERSION = 7;

    public const int D3D11_USAGE_DEFAULT = 0;
    /// <summary>
    /// Map with D3D11_MAP_READ needs a STAGING texture created with CPU_ACCESS_READ, while a
    /// DEFAULT texture with SHADER_RESOURCE stays on the GPU.
    /// </summary>
    public const int D3D11_USAGE_STAGING = 3;
    public const uint D3D11_BIND_SHADER_RESOURCE = 8;
    public const uint D3D11_CPU_ACCESS_READ = 0x20000;
    public const int D3D11_MAP_READ = 1;

    public const int SM_REMOTESESSION = 4096;

    public static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    public static readonly Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    public static readonly Guid IID_IDXGIOutput6 = new("068346e8-aaec-4b84-add7-137f513f77a1");
    public static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [DllImport("dxgi.dll", ExactSpelling = true)] public static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
    [DllImport("d3d11.dll", ExactSpelling = true)] public static extern int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint numFeatureLevels,
        uint sdkVersion, out nint device, out int featureLevel, out nint context);
    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", ExactSpelling = true)] public static extern void CopyMemory(nint dst, nint src, nint length);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);

    // COM vtable methods are __stdcall.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int QIFn(nint self, ref Guid iid, out nint ppv);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumFn(nint self, uint index, out nint ppv);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DescBufFn(nint self, nint desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DuplicateOutputFn(nint self, nint device, out nint dup);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void DupGetDescFn(nint self, out OutduplDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AcquireFn(nint self, uint timeoutMs, out FrameInfo info, out nint resource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int NoArgFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTex2DFn(nint self, ref Tex2DDesc desc, nint initialData, out nint tex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void TexGetDescFn(nint self, out Tex2DDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(nint self, nint resource, uint subresource, int mapType, uint mapFlags, out Mapped mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(nint self, nint resource, uint subresource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyRegionFn(nint self, nint dst, uint dstSub, uint dstX, uint dstY, uint dstZ,
        nint src, uint srcSub, ref Box box);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyResourceFn(nint self, nint dst, nint src);

    /// <summary>
    /// Field order and sizes mirror D3D11_TEXTURE2D_DESC, with its DXGI_SAMPLE_DESC flattened into
    /// SampleCount and SampleQuality.
    /// </summary>
    public struct Tex2DDesc
    {
        public uint Width, Height, MipLevels, ArraySize;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Usage;
        public uint BindFlags, CPUAccessFlags, MiscFlags;
    }

    public struct Box
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    /// <summary>
    /// Mirrors DXGI_OUTDUPL_DESC: the mode description's fields inline, then Rotation, then a
    /// 4-byte BOOL for DesktopImageInSystemMemory.
    /// </summary>
    public struct OutduplDesc
    {
        public uint Width, Height, RefreshNum, RefreshDen;
        public int Format, ScanlineOrdering, Scaling, Rotation;
        public int DesktopImageInSystemMemory;
    }

    /// <summary>
    /// Mirrors DXGI_OUTDUPL_FRAME_INFO; its BOOL members are ints, and PointerX, PointerY and
    /// PointerVisible flatten the pointer-position struct.
    /// </summary>
    public struct FrameInfo
    {
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced;
        public int ProtectedContentMaskedOut;
        public int PointerX, PointerY;
        public int PointerVisible;
        public uint TotalMetadataBufferSize;
        public uint PointerShapeBufferSize;
    }

    /// <summary>
    /// RowPitch is the byte stride between mapped rows and can be larger than Width × 4, so rows
    /// must be addressed through it.
    /// </summary>
    public struct Mapped
    {
        public nint Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    /// <summary>
    /// Byte offsets into DXGI_OUTPUT_DESC: a DeviceName of 32 WCHARs fills 64 bytes, then the
    /// desktop RECT sits at 64–76, AttachedToDesktop at 80, Rotation at 84 and the HMONITOR at 88.
    /// </summary>
    public const int OD_Left = 64, OD_Top = 68, OD_Right = 72, OD_Bottom = 76;
    /// <summary>
    /// With an 8-byte HMONITOR, as in a 64-bit process, the DESC1 layout continues with
    /// BitsPerColor at 96 and ColorSpace at 100.
    /// </summary>
    public const int OD_Attached = 80, OD_Rotation = 84, OD_Monitor = 88, OD1_ColorSpace = 100;
    /// <summary>
    /// This is the size of the unmanaged buffer that the GetDesc calls write into; DESC1 ends well
    /// before 256 bytes.
    /// </summary>
    public const int OutputDescBufferSize = 256;

    static readonly Dictionary<(nint, Type), Delegate> _cache = new();

    /// <summary>
    /// The function address sits at slot × pointer size in the vtable: EnumAdapters1's slot 12 on
    /// 64-bit reads offset 96. The cache is keyed on address and delegate type, so objects sharing
    /// a vtable reuse one delegate, and the lock guards it across threads.
    /// </summary>
    static T Fn<T>(nint obj, int slot) where T : Delegate
    {
        if (obj == 0) throw new ArgumentNullException(nameof(obj));
        var vtbl = Marshal.ReadIntPtr(obj);
        var ptr = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
        lock (_cache)
        {
            if (!_cache.TryGetValue((ptr, typeof(T)), out var d))
            {
                d = Marshal.GetDelegateForFunctionPointer<T>(ptr);
                _cache[(ptr, typeof(T))] = d;
            }
            return (T)d;
        }
    }

    /// <summary>
    /// Release errors are swallowed and the caller's variable is zeroed, so a second call on the
    /// same field does nothing.
    /// </summary>
    public static void Release(ref nint p)
    {
        if (p == 0) return;
        try { Marshal.Release(p); } catch { }
        p = 0;
    }

    /// <summary>
    /// Slots count up from the base interface: QueryInterface is IUnknown's slot 0, and
    /// EnumAdapters1 comes after 3 IUnknown, 4 IDXGIObject and 5 IDXGIFactory methods.
    /// </summary>
    public static int QueryInterface(nint obj, Guid iid, out nint ppv) => Fn<QIFn>(obj, 0)(obj, ref iid, out ppv);
    public static int EnumAdapters1(nint factory, uint i, out nint adapter) => Fn<EnumFn>(factory, 12)(factory, i, out adapter);
    public static int EnumOutputs(nint adapter, uint i, out nint output) => Fn<EnumFn>(adapter, 7)(adapter, i, out output);
    public static int OutputGetDesc(nint output, nint desc) => Fn<DescBufFn>(output, 7)(output, desc);
    public static int DuplicateOutput(nint output1, nint device, out nint dup) => Fn<DuplicateOutputFn>(output1, 22)(output1, device, out dup);
    public static int Output6GetDesc1(nint output6, nint desc) => Fn<DescBufFn>(output6, 27)(output6, desc);
    public static void DupGetDesc(nint dup, out OutduplDesc desc) => Fn<DupGetDescFn>(dup, 7)(dup, out desc);
    /// <summary>
    /// Each acquired frame must be released with ReleaseFrame before the next acquire;
    /// DXGI_ERROR_WAIT_TIMEOUT means no new frame arrived within timeoutMs.
    /// </summary>
    public static int AcquireNextFrame(nint dup, uint timeoutMs, out FrameInfo info, out nint resource) =>
        Fn<AcquireFn>(dup, 8)(dup, timeoutMs, out info, out resource);
    public static int ReleaseFrame(nint dup) => Fn<NoArgFn>(dup, 14)(dup);
    /// <summary>
    /// No initial data is passed, so the texture's contents are undefined until a copy fills them.
    /// </summary>
    public static int CreateTexture2D(nint device, ref Tex2DDesc desc, out nint tex) =>
        Fn<CreateTex2DFn>(device, 5)(device, ref desc, 0, out tex);
    public static void Texture2DGetDesc(nint tex, out Tex2DDesc desc) => Fn<TexGetDescFn>(tex, 10)(tex, out desc);
    /// <summary>
    /// Always maps subresource 0 for reading with no flags, and each successful Map needs a
    /// matching Unmap on the same resource.
    /// </summary>
    public static int Map(nint ctx, nint res, out Mapped mapped) => Fn<MapFn>(ctx, 14)(ctx, res, 0, D3D11_MAP_READ, 0, out mapped);
    public static void Unmap(nint ctx, nint res) => Fn<UnmapFn>(ctx, 15)(ctx, res, 0);
    /// <summary>
    /// Copies the Box region of src subresource 0 to (x, y) in dst; Box Right and Bottom are
    /// exclusive.
    /// </summary>
    public static void CopySubresourceRegion(nint ctx, nint dst, uint x, uint y, nint src, ref Box box) =>
        Fn<CopyRegionFn>(ctx, 46)(ctx, dst, 0, x, y, 0, src, 0, ref box);
    public static void CopyResource(nint ctx, nint dst, nint src) => Fn<CopyResourceFn>(ctx, 47)(ctx, dst, src);
}
