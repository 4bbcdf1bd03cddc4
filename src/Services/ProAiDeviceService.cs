/*
 * Lists hardware DXGI adapters on Windows as ProAiDevice records that DirectML can target by
 * adapter index. It calls the COM methods through raw vtable pointers and releases each pointer it
 * obtains. GetDevices creates a factory, walks the adapter indices and reads each description.
 * PreferredDevice then picks one adapter from that list. On other platforms, or when DXGI fails,
 * the list is empty or holds only the adapters read before the failure.
 */
using System.Runtime.InteropServices;

namespace FreeVideoConverter.Services;

public sealed record ProAiDevice(int AdapterIndex, string Name, ulong DedicatedVideoMemory, uint VendorId, uint DeviceId)
{
    /// <summary>
    /// Joins the index, the four-digit hex vendor and device IDs, and the name. For example,
    /// adapter 0 with vendor 0x1234, device 0xABCD and name "X" gives "0:1234:ABCD:X".
    /// </summary>
    public string Identity => $"{AdapterIndex}:{VendorId:X4}:{DeviceId:X4}:{Name}";
}

/// <summary>Lists DirectML adapters without making ordinary file operations depend on hardware acceleration.</summary>
public static class ProAiDeviceService
{
    /// <summary>
    /// Field order and sizes must match the native description exactly, because GetDesc writes into
    /// this struct by layout. The nuint fields stay pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow; public int LuidHigh;
        public uint Flags;
    }
    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters(nint factory, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc(nint adapter, out AdapterDescription desc);

    public static IReadOnlyList<ProAiDevice> GetDevices()
    {
        var result = new List<ProAiDevice>();
        if (!OperatingSystem.IsWindows()) return result;
        nint factory = 0;
        try
        {
            var dxgiFactoryIid = new Guid("770AAE78-F26F-4DBA-A829-253C83D1B387");
            if (CreateDXGIFactory1(ref dxgiFactoryIid, out factory) < 0) return result;
            var enumAdapters = Function<EnumAdapters>(factory, 12);
            // Enumeration stops at the first failing return code or after 32 indices, whichever
            // comes first.
            for (uint i = 0; i < 32; i++)
            {
                if (enumAdapters(factory, i, out var adapter) < 0) break;
                try
                {
                    // DXGI_ADAPTER_FLAG_SOFTWARE = 2: skip the Microsoft Basic Render Driver, which is not a DirectML adapter.
                    if (Function<GetDesc>(adapter, 10)(adapter, out var desc) >= 0 && (desc.Flags & 2U) == 0)
                        result.Add(new(unchecked((int)i), desc.Description.TrimEnd('\0'), desc.DedicatedVideoMemory, desc.VendorId, desc.DeviceId));
                }
                finally { Marshal.Release(adapter); }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException or TypeLoadException) { }
        finally { if (factory != 0) Marshal.Release(factory); }
        return result;
    }

    /// <summary>
    /// The adapter with the most dedicated video memory wins. OrderByDescending is stable, so on a
    /// tie the earlier-enumerated adapter wins, and an empty list gives null.
    /// </summary>
    internal static ProAiDevice? PreferredDevice() => GetDevices().OrderByDescending(d => d.DedicatedVideoMemory).FirstOrDefault();
    /// <summary>
    /// Follows the COM layout, where an object's first pointer is its vtable and slot n sits at n ×
    /// pointer size. For example, slot 12 is at byte 96 on 64-bit.
    /// </summary>
    private static T Function<T>(nint instance, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));
}
