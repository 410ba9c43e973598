// Stand-in for the maker's native memory helper (MELTALIX.Enhancer.DllLoader): unmanaged
// buffers for the renderer's pictures.
using System;
using System.Runtime.InteropServices;

namespace MELTALIX.Enhancer.DllLoader
{
    /// <summary>
    /// Allocates, fills and copies unmanaged picture memory.
    /// </summary>
    public unsafe class MManager : IDisposable
    {
        public void* AllocMemory(int size)
        {
            return Marshal.AllocHGlobal(size).ToPointer();
        }

        public void FreeMemory(void* memory)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        public void SetMemoryByte(byte value, byte* destination, int count)
        {
            for (int i = 0; i < count; i++)
            {
                destination[i] = value;
            }
        }

        /// <summary>
        /// Copies a plane of height rows of width bytes, each side with its own stride.
        /// </summary>
        public void CopyMemoryManagedByte(byte* destination, int destinationStride, byte* source, int sourceStride, int width, int height, uint flag)
        {
            for (int row = 0; row < height; row++)
            {
                Buffer.MemoryCopy(source + (long)row * sourceStride, destination + (long)row * destinationStride, width, width);
            }
        }

        public void Dispose()
        {
        }
    }
}
