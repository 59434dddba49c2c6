/*
 * Lists all channels or only the visible ones, never returning null. It finds a single channel by
 * marker or by marker hash, returning null when none matches.
 */
using Common.Annotations;

using System.Collections.Generic;

namespace Core.Services
{
    public interface IChannelsProvider
    {
        [NotNull]
        [ItemNotNull]
        IReadOnlyList<IChannel> GetAllChannels();

        [NotNull]
        [ItemNotNull]
        IReadOnlyList<IChannel> GetVisibleChannels();

        [CanBeNull]
        IChannel FindChannelByMarker(string channelMarker);

        [CanBeNull]
        IChannel FindChannelByMarkerHash(string markerHash);
    }
}
