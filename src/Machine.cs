/*
 * Measures installed physical memory and the dedicated video memory of the strongest graphics
 * adapter, both in MiB, and maps them to a quality tier from 1 to 3. The constructor does all the
 * work once. It queries memory through kernel32, then creates a DXGI factory and calls its methods
 * through raw vtable slots, using Method to turn each slot into a delegate. Any failure leaves
 * Ram, Video and GPU at their defaults.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class Machine
{
    /// <summary>
    /// Physical memory in MiB; it stays 0 if the query fails, which forces Recommendation to 1.
    /// </summary>
    public ulong Ram;
    public ulong Video;
    public string GPU = "Unknown adapter";

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
    private static extern bool GlobalMemoryStatusEx(ref Memory status);

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);

    private delegate int Next(IntPtr factory, uint index, out IntPtr gpu);

    private delegate int Describe(IntPtr gpu, out Adapter data);

    public Machine()
    {
        Memory memory = new Memory();
        // The API requires the length field to hold the struct size before the call, and Memory's
        // field order has to match the native layout for this to work.
        memory.Size = (uint)Marshal.SizeOf(typeof(Memory));
        if (GlobalMemoryStatusEx(ref memory))
        {
            // Shifting right by 20 converts bytes to MiB, so 17179869184 bytes becomes 16384.
            Ram = memory.RAM >> 20;
        }

        Guid factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        IntPtr factory = IntPtr.Zero;
        try
        {
            // A missing DLL or entry point is swallowed, so construction still succeeds with the
            // default values.
            try
            {
                // A negative HRESULT means failure, and returning here still runs the outer
                // finally block.
                if (CreateDXGIFactory1(ref factoryId, out factory) < 0)
                {
                    return;
                }

                // Enumerates adapter indexes 0 to 31 and stops at the first negative result, which
                // marks the end of the list.
                Next enumerate = (Next)Method(factory, 12, typeof(Next));
                for (uint index = 0; index < 32; index++)
                {
                    IntPtr gpu;
                    if (enumerate(factory, index, out gpu) < 0)
                    {
                        break;
                    }

                    try
                    {
                        Describe describe = (Describe)Method(gpu, 10, typeof(Describe));
                        Adapter adapter;
                        // Adapters whose description fails, or that carry flag bit 2, are skipped,
                        // but their reference is still released in the finally block.
                        if (describe(gpu, out adapter) < 0 || (adapter.Flags & 2) != 0)
                        {
                            continue;
                        }

                        ulong dedicated = adapter.Dedicated.ToUInt64() >> 20;
                        // Because the test is >=, a later adapter with equal memory wins, and the
                        // first described adapter replaces the default name even if it reports 0
                        // MiB.
                        if (dedicated >= Video)
                        {
                            Video = dedicated;
                            GPU = adapter.Name.Trim();
                        }
                    }
                    finally
                    {
                        // Each enumerated adapter holds a reference that must be released whether
                        // it was used or skipped.
                        Marshal.Release(gpu);
                    }
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
        finally
        {
            if (factory != IntPtr.Zero)
            {
                Marshal.Release(factory);
            }
        }
    }

    public int Recommendation
    {
        get
        {
            // Either value below its threshold gives tier 1. For example, Ram 16384 with Video
            // 8192 gives 3, Ram 8192 with Video 4096 gives 2, and Ram 16384 with Video 1024 gives
            // 1.
            if (Ram < 7680 || Video < 2048)
            {
                return 1;
            }

            return Ram >= 15360 && Video >= 6144 ? 3 : 2;
        }
    }

    /// <summary>
    /// Reads the vtable pointer from the object's first word, then the function pointer at the slot
    /// index scaled by pointer size (slot 12 is byte offset 96 on 64-bit). Because the result is a
    /// raw method, callers pass the object pointer as its first argument.
    /// </summary>
    private static Delegate Method(IntPtr obj, int slot, Type type)
    {
        IntPtr table = Marshal.ReadIntPtr(obj);
        IntPtr function = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer(function, type);
    }

    /// <summary>
    /// Sequential Unicode layout lets the native description, including its fixed 128-character
    /// name, marshal into this struct by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Adapter
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        public uint Vendor;
        public uint Device;
        public uint SubSystem;
        public uint Revision;
        public UIntPtr Dedicated;
        public UIntPtr System;
        public UIntPtr Shared;
        public long Luid;
        public uint Flags;
    }

    private struct Memory
    {
        public uint Size;
        public uint Load;
        public ulong RAM;
        public ulong Free;
        public ulong Page;
        public ulong FreePage;
        public ulong Virtual;
        public ulong FreeVirtual;
        public ulong Extended;
    }
}
