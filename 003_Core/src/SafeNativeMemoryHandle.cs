/*
 * Owns one block of unmanaged memory as frame data. The constructor allocates the block and
 * reports its size to the GC as memory pressure. ReleaseHandle removes that pressure and frees the
 * block, and SafeHandle runs it once when the handle is disposed or finalized.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Core.Messages;

using Microsoft.Win32.SafeHandles;

namespace Core
{
    public sealed class SafeNativeMemoryHandle : SafeHandleZeroOrMinusOneIsInvalid, IFrameData
    {
        public int Size { get; }

        public bool IsEmpty { get; }

        public SafeNativeMemoryHandle(int size)
            : base(ownsHandle: true)
        {
            Size = size;
            IsEmpty = Size < 1;

            SetHandle(Marshal.AllocHGlobal(size));

            // Zero-size blocks add no pressure, and ReleaseHandle skips the removal in the same
            // case, so the add and remove calls stay balanced.
            if (!IsEmpty)
            {
                GC.AddMemoryPressure(Size);
            }
        }

        protected override bool ReleaseHandle()
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            if (!IsEmpty)
            {
                GC.RemoveMemoryPressure(Size);
            }

            Marshal.FreeHGlobal(handle);
            // Zeroing the field makes any later release attempt hit the early return instead of
            // freeing the memory twice.
            handle = IntPtr.Zero;

            return true;
        }

        public void WriteTo(Stream stream)
        {
            // Copies in 81920-byte slices, which keeps the buffer under the 85,000-byte large
            // object heap threshold. Example: a 200000-byte block is written as 81920, 81920 and
            // 36160 bytes.
            var buffer = new byte[80 * 1024];
            var restSize = Size;

            while (restSize > 0)
            {
                var offsetGlobal = Size - restSize;
                var bytesToRead = Math.Min(restSize, buffer.Length);
                Marshal.Copy(handle + offsetGlobal, buffer, 0, bytesToRead);
                stream.Write(buffer, 0, bytesToRead);
                restSize -= bytesToRead;
            }
        }
    }
}
