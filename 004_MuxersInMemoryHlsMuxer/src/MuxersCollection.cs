/*
 * Creates in-memory HLS muxers and keeps them reachable by id. VideoMuxersFactory builds each
 * muxer with its provider set, adds it to MuxersCollection to get a new id, and initializes the
 * muxer with that id. The muxer's Dispose calls back into Remove. MuxersModule registers one
 * MuxersCollection singleton under both its class and its interface, plus the factory.
 */
using Core;
using Core.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Muxers.InMemoryHlsMuxer
{
    /// <summary>
    /// Keeps the live muxers under generated ids; a disposed muxer leaves it.
    /// </summary>
    public sealed class MuxersCollection : IMuxersCollection
    {
        private readonly ConcurrentDictionary<string, IVideoMuxer> _muxers = new ConcurrentDictionary<string, IVideoMuxer>();

        public string AddMuxer(IVideoMuxer muxer)
        {
            if (muxer == null) throw new ArgumentNullException(nameof(muxer));

            // Each call makes a fresh 32-digit hex id, so adding one muxer twice gives it two ids.
            var id = Guid.NewGuid().ToString("N");
            _muxers[id] = muxer;
            return id;
        }

        public IMediaChunk GetChunk(string muxerID, int chunkID, PlaylistType playlistType)
        {
            // An unknown or null id gives null rather than throwing.
            if (muxerID == null || !_muxers.TryGetValue(muxerID, out var muxer))
                return null;

            return muxer.GetChunk(chunkID, playlistType);
        }

        internal void Remove(string muxerID)
        {
            // Removing an absent id does nothing, so a repeated Remove is harmless.
            if (muxerID != null)
                _muxers.TryRemove(muxerID, out _);
        }

        public void Dispose()
        {
            // Only forgets the muxers; it does not dispose them.
            _muxers.Clear();
        }
    }

    /// <summary>
    /// Sizes keep the first playlist quick: Short lists 5 one-block chunks, the others 3 chunks
    /// of up to 3 s.
    /// </summary>
    internal sealed class VideoMuxersFactory : IVideoMuxersFactory
    {
        private static readonly TimeSpan ShortChunkDuration = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan LongChunkDuration = TimeSpan.FromSeconds(3);

        private readonly MuxersCollection _muxersCollection;

        public VideoMuxersFactory(MuxersCollection muxersCollection)
        {
            _muxersCollection = muxersCollection ?? throw new ArgumentNullException(nameof(muxersCollection));
        }

        public Task<IVideoMuxer> CreateAsync(CancellationToken cancellationToken)
        {
            // Live muxer: unpaced at speed 1, with Short, Long and KeyFrameOnly providers. The
            // lambda builds new providers each time it is called, which RefreshPlaylist relies on.
            return Task.FromResult(Register(new InMemoryHlsMuxer(
                () => new Dictionary<PlaylistType, PlaylistProvider>
                {
                    [PlaylistType.Short] = new ShortPlaylistProvider(5, ShortChunkDuration),
                    [PlaylistType.Long] = new LongPlaylistProvider(3, LongChunkDuration),
                    [PlaylistType.KeyFrameOnly] = new KeyFramePlaylist(3, LongChunkDuration)
                },
                false, 1f, _muxersCollection.Remove)));
        }

        public Task<IVideoMuxer> CreateArchiveAsync(double initialSpeed, CancellationToken cancellationToken)
        {
            // Archive muxer: one Archive provider, which GetProvider returns for any playlist
            // type, paced at the given speed cast to float.
            return Task.FromResult(Register(new InMemoryHlsMuxer(
                () => new Dictionary<PlaylistType, PlaylistProvider>
                {
                    [PlaylistType.Archive] = new LongPlaylistProvider(3, LongChunkDuration)
                },
                true, (float)initialSpeed, _muxersCollection.Remove)));
        }

        private IVideoMuxer Register(InMemoryHlsMuxer muxer)
        {
            // The id must exist before Initialize, which passes it on to every provider.
            muxer.Initialize(_muxersCollection.AddMuxer(muxer));
            return muxer;
        }
    }

    public class MuxersModule : IServicesModule
    {
        public void RegisterServices(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<MuxersCollection>();
            // Forwards the interface to the same instance. The factory needs the concrete class
            // for Remove, so it and interface users share one collection.
            serviceCollection.AddSingleton<IMuxersCollection>(provider => provider.GetRequiredService<MuxersCollection>());
            serviceCollection.AddSingleton<IVideoMuxersFactory, VideoMuxersFactory>();
        }
    }
}
