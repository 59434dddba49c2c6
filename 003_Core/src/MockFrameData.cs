/*
 * Managed, serializable frame payload backed by a byte array. ToNativeData copies it into native
 * memory, and WriteTo streams the array out.
 */
using System;
using System.IO;

using Common.Annotations;

using Core.Messages;

using Core.Services;

namespace Core
{
    [Serializable]
    public sealed class MockFrameData : IFrameData
    {
        [System.Runtime.Serialization.DataMember]
        public int Size { get; }

        public bool IsEmpty => Data.Length < 1;

        [System.Runtime.Serialization.DataMember]
        private byte[] Data { get; }

        /// <summary>
        /// Reads Length bytes from the stream's current position in a single Read call, so the
        /// stream has to be positioned at 0 beforehand.
        /// </summary>
        public MockFrameData([NotNull] Stream data)
        {
            Data = new byte[data.Length];
            Size = Data.Length;
            data.Read(Data, 0, (int)data.Length);
        }

        public IFrameData ToNativeData()
        {
            return FrameDataFactory.FromBytes(Data);
        }

        public void WriteTo(Stream stream)
        {
            stream.Write(Data, 0, Data.Length);
        }
    }
}
