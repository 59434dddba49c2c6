/*
 * Stores finished MPEG-TS chunks for serving. MpegTsChunk holds a chunk's bytes as an array.
 * ChunksCollection keeps a bounded, lock-guarded map from index to chunk and drops indices in the
 * order they were first added.
 */
using Core;
using NetVideo.Codec.Muxing;
using System;
using System.Collections.Generic;
using System.IO;

namespace Muxers.InMemoryHlsMuxer
{
    public class MpegTsChunk : IMediaChunk
    {
        private readonly byte[] _data;

        public MpegTsChunk(MuxerChunk chunk)
        {
            _data = chunk.ToArray();
        }

        public string ContentType => "video/MP2T";

        public Stream GetStream()
        {
            // Each call gets its own read-only stream over the shared array, so concurrent readers
            // don't disturb one another's position.
            return new MemoryStream(_data, false);
        }
    }

    /// <summary>
    /// Keeps the latest chunks by index; the oldest leave first.
    /// </summary>
    public class ChunksCollection : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Dictionary<int, IMediaChunk> _chunks = new Dictionary<int, IMediaChunk>();
        private readonly Queue<int> _order = new Queue<int>();

        public ChunksCollection(int capacity)
        {
            if (capacity <= 0) throw new ArgumentException("Capacity MUST be greater than zero!");
            Capacity = capacity;
        }

        public int Capacity { get; }

        public void AddChunk(IMediaChunk chunk, int index)
        {
            lock (_sync)
            {
                // Replacing an existing index keeps its old place in the queue, so the queue and
                // the map always hold the same indices.
                if (!_chunks.ContainsKey(index))
                    _order.Enqueue(index);
                _chunks[index] = chunk;
                // With capacity 3, adding indices 1, 2, 3 and 4 removes index 1.
                while (_order.Count > Capacity)
                {
                    _chunks.Remove(_order.Dequeue());
                }
            }
        }

        public IMediaChunk GetChunk(int index)
        {
            lock (_sync)
            {
                // An evicted or never-added index gives null.
                return _chunks.TryGetValue(index, out var chunk) ? chunk : null;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _chunks.Clear();
                _order.Clear();
            }
        }
    }
}
