/*
 * Copies managed bytes into newly allocated native memory and returns that handle as IFrameData,
 * so the result is independent of the source array.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.Messages
{
    public static class FrameDataFactory
    {
        public static IFrameData FromBytes(byte[] data)
        {
            return ToNative(data);
        }

        public static IFrameData FromBytes(ArraySegment<byte> data)
        {
            return ToNative(data);
        }

        private static IFrameData ToNative(byte[] data)
        {
            var safeNativeMemoryHandle = new SafeNativeMemoryHandle(data.Length);
            Marshal.Copy(data, 0, safeNativeMemoryHandle.DangerousGetHandle(), data.Length);
            return safeNativeMemoryHandle;
        }

        /// <summary>
        /// Copies only the segment's window. Example: with Offset 4 and Count 10, bytes 4 through
        /// 13 of the backing array become a 10-byte payload.
        /// </summary>
        private static IFrameData ToNative(ArraySegment<byte> data)
        {
            var safeNativeMemoryHandle = new SafeNativeMemoryHandle(data.Count);
            Marshal.Copy(data.Array, data.Offset, safeNativeMemoryHandle.DangerousGetHandle(), data.Count);
            return safeNativeMemoryHandle;
        }
    }
}
