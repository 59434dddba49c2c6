/*
 * Builds HLS media playlist text over a sliding window of chunks. M3U8File keeps up to Capacity
 * (name, seconds) pairs under a lock, along with a count of every chunk added since Initialize.
 * GetContent renders version 3 text whose media sequence is that count minus the window size, so
 * clients can tell which chunks have left. M3U8Playlist only carries finished text and its content
 * type.
 */
using Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Muxers.InMemoryHlsMuxer
{
    public class M3U8FileHeader
    {
        public TimeSpan TargetDuration { get; set; }
    }

    public class M3U8Playlist : IPlaylist
    {
        public M3U8Playlist(string content, string contentType)
        {
            Content = content;
            ContentType = contentType;
        }

        public string Content { get; }
        public string ContentType { get; }
    }

    /// <summary>
    /// HLS media playlist of the latest chunks; older chunks leave it as new ones come.
    /// </summary>
    public class M3U8File : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Queue<(string Name, double Seconds)> _chunks = new Queue<(string, double)>();
        private M3U8FileHeader _header = new M3U8FileHeader();
        /// <summary>
        /// Counts dropped chunks too; it yields the media sequence number.
        /// </summary>
        private long _addedCount;

        public M3U8File(int capacity)
        {
            if (capacity <= 0) throw new ArgumentException("Capacity MUST be greater than zero!");
            Capacity = capacity;
        }

        public int Capacity { get; }

        public int CurrentChunksCount
        {
            get
            {
                lock (_sync)
                {
                    return _chunks.Count;
                }
            }
        }

        /// <summary>
        /// Starts the playlist anew with the given header.
        /// </summary>
        public void Initialize(M3U8FileHeader header)
        {
            lock (_sync)
            {
                _header = header ?? throw new ArgumentNullException(nameof(header));
                _chunks.Clear();
                // Resetting the count starts the media sequence at 0 again.
                _addedCount = 0;
            }
        }

        public void AddChunk(string name, double seconds)
        {
            lock (_sync)
            {
                _chunks.Enqueue((name, seconds));
                _addedCount++;
                // One chunk goes in, at most one goes out. With capacity 3 and five chunks added,
                // the last three stay and the media sequence is 5 - 3 = 2, the zero-based number
                // of the oldest chunk listed.
                if (_chunks.Count > Capacity)
                {
                    _chunks.Dequeue();
                }
            }
        }

        public string GetContent()
        {
            lock (_sync)
            {
                // The target duration may not be less than any chunk's rounded duration.
                var longest = _chunks.Select(c => c.Seconds).DefaultIfEmpty(0).Max();
                // With a header of 3 s and chunks of 2.0 and 3.4 s, 3.4 rounds up to 4. With no
                // chunks, the header value rounded up is used.
                var targetDuration = (int)Math.Ceiling(Math.Max(_header.TargetDuration.TotalSeconds, longest));

                var builder = new StringBuilder();
                builder.Append("#EXTM3U\n");
                builder.Append("#EXT-X-VERSION:3\n");
                builder.Append("#EXT-X-TARGETDURATION:").Append(targetDuration).Append('\n');
                builder.Append("#EXT-X-MEDIA-SEQUENCE:").Append(_addedCount - _chunks.Count).Append('\n');
                foreach (var (name, seconds) in _chunks)
                {
                    // Invariant culture keeps the decimal point a dot: 2.5 s is written as 2.500.
                    builder.Append("#EXTINF:").Append(seconds.ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
                    builder.Append(name).Append('\n');
                }

                return builder.ToString();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _chunks.Clear();
            }
        }
    }
}
