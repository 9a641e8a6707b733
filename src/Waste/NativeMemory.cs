using System;
using System.Runtime.InteropServices;

namespace Waste
{
    /// <summary>
    /// What a native block is used for.
    /// </summary>
    public enum NativeMemoryType
    {
        AssetBundle,
    }

    /// <summary>
    /// Unmanaged memory for text and asset buffers. Every block from Alloc must go back through
    /// Free.
    /// </summary>
    public static unsafe class NativeMemory
    {
        public static void* Alloc(Int32 bytes, NativeMemoryType type)
        {
            if (bytes < 0)
                throw new ArgumentOutOfRangeException("bytes");

            // At least one byte, so an empty block still has an address that Free accepts.
            return Marshal.AllocHGlobal(bytes > 0 ? bytes : 1).ToPointer();
        }

        public static void Free(void* block)
        {
            if (block == null)
                return;
            Marshal.FreeHGlobal(new IntPtr(block));
        }

        public static void Free(IntPtr block)
        {
            Free(block.ToPointer());
        }
    }
}
