using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Export
{
    /// <summary>
    /// Безопасный контейнер с неуправляемой памяти типа <see cref="System.IntPtr"/>
    /// </summary>
    public sealed class ExportMessageDataHandle : SafeHandleZeroOrMinusOneIsInvalid, IMessageData
    {
        /// <summary>
        /// Размер памяти в байтах
        /// </summary>
        public int Size { get; }
        
        /// <summary>
        /// Есть ли память в контейнере
        /// </summary>
        public bool IsEmpty { get; }

        /// <param name="size">Размер памяти в байтах</param>
        public ExportMessageDataHandle(int size) : base(true)
        {
            Size = size;
            // A zero or negative size is marked empty and adds no GC memory pressure.
            IsEmpty = Size < 1;
            SetHandle(Marshal.AllocHGlobal(size));
            if (!IsEmpty)
            {
                GC.AddMemoryPressure(Size);
            }
        }
        
        /// <summary>
        /// Освобождение памяти
        /// </summary>
        /// <returns></returns>
        protected override bool ReleaseHandle()
        {
            // Returning false on a zero handle avoids freeing it twice.
            if (handle == IntPtr.Zero)
                return false;
            if (!IsEmpty)
            {
                // Must match the AddMemoryPressure call in the constructor, or the GC's estimate
                // drifts.
                GC.RemoveMemoryPressure(Size);
            }
            Marshal.FreeHGlobal(handle);
            handle = IntPtr.Zero;
            return true;
        }
        
        /// <summary>
        /// Записать данные из контейнера в поток
        /// </summary>
        /// <param name="stream">Поток</param>
        public void WriteTo(Stream stream)
        {
            // Copies in 80 KB chunks so large frames do not need one managed array of full size.
            const int defaultCopyBufferSize = 81920;
            byte[] buffer = new byte[defaultCopyBufferSize];

            var remaining = Size;

            while (remaining > 0)
            {
                var start = Size - remaining;
                var size = Math.Min(remaining, buffer.Length);
                Marshal.Copy(handle + start, buffer, 0, size);
                stream.Write(buffer, 0, size);
                remaining -= size;
            }
        }
    }
}
